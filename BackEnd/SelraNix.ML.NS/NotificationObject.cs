using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using MimeKit;

namespace SelraNix.ML.NS
{
	/// <summary>
	/// A mail made from one of the notification templates, named by URI
	/// (http://templates.landetro.com/selranix/&lt;name&gt;), whose [PLACEHOLDERS] are filled in
	/// before it is submitted.
	/// </summary>
	public class NotificationObject : IDisposable
	{
		private string text;

		public NotificationObject(string templateUri)
		{
			string name = templateUri.Substring(templateUri.LastIndexOf('/') + 1);
			Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SelraNix.ML.NS.Templates." + name);
			if (s == null)
				throw new ArgumentException("no such template: " + templateUri);
			using (StreamReader r = new StreamReader(s, Encoding.UTF8))
			{
				text = r.ReadToEnd();
			}
		}

		public void ResolveTemplates(Hashtable values)
		{
			foreach (DictionaryEntry e in values)
				text = text.Replace((string)e.Key, e.Value == null ? "" : e.Value.ToString());
		}

		public void Submit(MessageEnvelope env)
		{
			MimeMessage message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(text)));
			if (message.From.Count == 0)
				message.From.Add(MailboxAddress.Parse(env.Sender));
			if (message.To.Count == 0)
				foreach (string rcpt in env.Recipients)
					message.To.Add(MailboxAddress.Parse(rcpt));
			message.Date = DateTimeOffset.Now;
			message.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId();
			Pickup.Submit(message, env);
		}

		public void Dispose()
		{
			text = null;
		}
	}
}
