using System;
using System.IO;
using LANDETRO.Common.ModuleContext;

namespace SelraNix.ML.QSS
{
	/// <summary>
	/// A stream handed out by the store that holds a lease on its item id while it is open, so the
	/// discard queue keeps the item's files until the stream is closed; the rest is SponsoredStream's.
	/// </summary>
	public class QssMonitoredStream : SponsoredStream
	{
		private string m_id;
		private Server.QssDiscardQueueManager m_discard;

		public QssMonitoredStream(IMcx mcx, Stream stream, string itemId, Server.QssDiscardQueueManager discardQueueManager) : base(mcx, stream)
		{
			m_id = itemId;
			// a closed or missing stream holds no lease
			if (stream != null && (stream.CanRead || stream.CanWrite))
				m_discard = discardQueueManager;
			if (m_discard != null)
				m_discard.addLease(m_id);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (m_discard != null)
				m_discard.releaseLease(m_id);
			m_discard = null;
		}
	}

	/// <summary>
	/// A stream handed to remote callers: it stays alive as long as the caller holds it (no
	/// remoting lease expiry). Everything else goes to the wrapped stream.
	/// </summary>
	public class SponsoredStream : Stream
	{
		private Stream m_stream;

		public SponsoredStream(IMcx mcx, Stream stream)
		{
			m_stream = stream;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public override bool CanRead { get { return m_stream.CanRead; } }
		public override bool CanSeek { get { return m_stream.CanSeek; } }
		public override bool CanWrite { get { return m_stream.CanWrite; } }
		public override long Length { get { return m_stream.Length; } }
		public override long Position { get { return m_stream.Position; } set { m_stream.Position = value; } }
		public override void Flush() { m_stream.Flush(); }
		public override int Read(byte[] buffer, int offset, int count) { return m_stream.Read(buffer, offset, count); }
		public override long Seek(long offset, SeekOrigin origin) { return m_stream.Seek(offset, origin); }
		public override void SetLength(long value) { m_stream.SetLength(value); }
		public override void Write(byte[] buffer, int offset, int count) { m_stream.Write(buffer, offset, count); }

		protected override void Dispose(bool disposing)
		{
			if (disposing && m_stream != null)
				m_stream.Close();
			base.Dispose(disposing);
		}
	}
}
