using System;
using System.Collections;

namespace SelraNix.ML.NS
{
	/// <summary>
	/// The SMTP envelope of a message: who sends it and to whom it goes.
	/// </summary>
	public class MessageEnvelope
	{
		private string sender = "";
		private ArrayList recipients = new ArrayList();

		public MessageEnvelope()
		{
		}

		public string Sender
		{
			get { return sender; }
			set { sender = value; }
		}

		public void AddRecipient(string recipient)
		{
			recipients.Add(recipient);
		}

		internal ArrayList Recipients
		{
			get { return recipients; }
		}
	}
}
