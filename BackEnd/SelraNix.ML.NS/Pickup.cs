using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Text;
using MimeKit;

namespace SelraNix.ML.NS
{
	/// <summary>
	/// Submits a message as an .eml file into the SMTP service's pickup folder, the envelope in
	/// x-sender and x-receiver lines ahead of the message. The folder is the host's appSetting
	/// PickupFolder, else Pickup beside the program.
	/// </summary>
	public class Pickup
	{
		private const string CATEGORY = "Notification";

		public static string Folder()
		{
			string folder = ConfigurationManager.AppSettings["PickupFolder"];
			if (folder == null || folder.Length == 0)
				folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pickup");
			return folder;
		}

		internal static string Submit(MimeMessage message, MessageEnvelope env)
		{
			if (env.Recipients.Count == 0)
				throw new InvalidOperationException("message has no recipient");
			string folder = Folder();
			Directory.CreateDirectory(folder);
			string name = Guid.NewGuid().ToString("N");
			string tmp = Path.Combine(folder, name + ".tmp");
			using (FileStream fs = new FileStream(tmp, FileMode.CreateNew))
			{
				StringBuilder head = new StringBuilder();
				head.Append("x-sender: " + env.Sender + "\r\n");
				foreach (string rcpt in env.Recipients)
					head.Append("x-receiver: " + rcpt + "\r\n");
				byte[] b = Encoding.ASCII.GetBytes(head.ToString());
				fs.Write(b, 0, b.Length);
				message.WriteTo(FormatOptions.Default.Clone(), fs);
			}
			// renamed when complete, so the SMTP service never picks up half a file
			string eml = Path.Combine(folder, name + ".eml");
			File.Move(tmp, eml);
			Trace.WriteLine("message submitted: " + eml, CATEGORY);
			return eml;
		}
	}
}
