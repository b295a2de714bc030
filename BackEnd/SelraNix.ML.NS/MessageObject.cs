using System;
using System.IO;
using MimeKit;

namespace SelraNix.ML.NS
{
	/// <summary>
	/// A message written as raw bytes, whose headers can then be read and set before it is
	/// submitted.
	/// </summary>
	public class MessageObject : IDisposable
	{
		private MemoryStream raw = new MemoryStream();
		private MimeMessage message = null;

		public MessageObject()
		{
		}

		public void Write(byte[] data)
		{
			raw.Write(data, 0, data.Length);
			message = null;
		}

		public void Flush()
		{
			raw.Position = 0;
			message = MimeMessage.Load(raw);
			raw.Position = raw.Length;
		}

		public string this[string headerName]
		{
			get
			{
				if (message == null)
					Flush();
				return message.Headers[headerName];
			}
			set
			{
				if (message == null)
					Flush();
				if (value == null)
					message.Headers.Remove(headerName);
				else
					message.Headers[headerName] = value;
			}
		}

		public void Submit(MessageEnvelope env)
		{
			if (message == null)
				Flush();
			Pickup.Submit(message, env);
		}

		public void Dispose()
		{
			raw.Dispose();
			message = null;
		}
	}
}
