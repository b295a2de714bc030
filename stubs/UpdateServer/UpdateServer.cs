// Stand-in for the maker's update servers (http://updateNNN.vendor.example/license/landetro.key),
// which cannot be reached. It listens on 127.0.0.1 and is reached as AuDownload's proxy
// (PROXYENABLED, PROXYESERVER, PROXYPORT), so the named hosts are never called. It answers
// AuDownload's form POST (license, path, ...) with the file <folder>/<path> and the content type
// AuDownload accepts for it, or 404 when there is no such file. It checks no licence.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
	/// <summary>
	/// Binds a TCP listener to a loopback port that the system picks and publishes it as Port. A
	/// background thread accepts connections until Dispose stops the listener. Each connection is
	/// served on the thread pool, which reads one request line, the headers and a Content-Length
	/// body parsed as a URL-encoded form, sends one reply and closes the connection.
	/// </summary>
	public class UpdateServer : IDisposable
	{
		private TcpListener listener;
		private string folder;
		public readonly int Port;

		public UpdateServer(string folder)
		{
			this.folder = folder;
			listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Thread t = new Thread(Run);
			t.IsBackground = true;
			t.Start();
		}

		private void Run()
		{
			while (true)
			{
				TcpClient client;
				try { client = listener.AcceptTcpClient(); }
				catch (Exception) { return; }
				ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
			}
		}

		private static string ReadLine(Stream s)
		{
			StringBuilder sb = new StringBuilder();
			int b;
			while ((b = s.ReadByte()) != -1 && b != '\n')
				if (b != '\r')
					sb.Append((char)b);
			return b == -1 && sb.Length == 0 ? null : sb.ToString();
		}

		private void Serve(TcpClient client)
		{
			using (client)
			using (NetworkStream ns = client.GetStream())
			{
				try
				{
					string[] request = (ReadLine(ns) ?? "").Split(' ');
					Hashtable headers = new Hashtable(StringComparer.OrdinalIgnoreCase);
					string line;
					while ((line = ReadLine(ns)) != null && line.Length > 0)
					{
						int colon = line.IndexOf(':');
						if (colon > 0)
							headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
					}
					if (string.Compare((string)headers["Expect"], "100-continue", true) == 0)
						Send(ns, "100 Continue", null, null, null);
					byte[] body = new byte[Convert.ToInt32(headers["Content-Length"] ?? "0")];
					for (int at = 0, n; at < body.Length; at += n)
						if ((n = ns.Read(body, at, body.Length - at)) <= 0)
							break;

					Hashtable form = new Hashtable();
					foreach (string pair in Encoding.ASCII.GetString(body).Split('&'))
					{
						int eq = pair.IndexOf('=');
						if (eq > 0)
							form[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
					}
					string path = (string)form["path"];
					if (request.Length < 2 || request[0] != "POST" || !request[1].EndsWith("/license/landetro.key") || path == null)
					{
						Send(ns, "400 Bad Request", "text/html", Encoding.ASCII.GetBytes("<html>bad request</html>"), null);
						return;
					}
					string file = Path.Combine(folder, path.TrimStart('/'));
					if (path.Contains("..") || !File.Exists(file))
					{
						Send(ns, "404 Not Found", "text/html", Encoding.ASCII.GetBytes("<html>not found</html>"), null);
						return;
					}
					string type = "application/octet-stream";
					if (file.EndsWith(".txt"))
						type = "text/plain";
					else if (file.EndsWith(".zip"))
						type = "application/zip";
					Send(ns, "200 OK", type, File.ReadAllBytes(file), File.GetLastWriteTimeUtc(file));
				}
				catch (IOException)
				{
				}
			}
		}

		private static void Send(Stream s, string status, string type, byte[] content, object modified)
		{
			StringBuilder head = new StringBuilder("HTTP/1.1 " + status + "\r\n");
			if (content != null)
			{
				head.Append("Content-Type: " + type + "\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n");
				if (modified != null)
					head.Append("Last-Modified: " + ((DateTime)modified).ToString("r") + "\r\n");
			}
			head.Append("\r\n");
			byte[] h = Encoding.ASCII.GetBytes(head.ToString());
			s.Write(h, 0, h.Length);
			if (content != null)
				s.Write(content, 0, content.Length);
			s.Flush();
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
