/*
 * Exposes MimeKit messages through a COM-style MIME object model. Library hands out numbered
 * contexts and creates MimeMessageImpl objects, which parse a message from a stream and wrap each
 * MIME entity in a MimeEntityImpl built on demand. Callers edit headers directly, and they edit
 * part bodies through the MemoryStream copy that GetData returns. Save first writes changed copies
 * back into the MimeKit tree through commitData, then writes either MIME with CRLF line ends or
 * plain RFC822 text with UUencoded attachments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using MimeKit;
using MimeKit.Encodings;

namespace LANDETRO.MimeCOM
{
    /// <summary>One header of a MIME entity.</summary>
    public interface IHeaderField
    {
        string Value { get; }
    }

    public interface IHeaderCollection : IEnumerable
    {
    }

    /// <summary>
    /// A MIME entity: a message, a multipart or a body part. Only multipart/* entities are
    /// multipart; a message/rfc822 part is a leaf whose data is the attached message.
    /// </summary>
    public interface IMimeEntity
    {
        IMimeEntity[] Children { get; }
        bool IsMultipart { get; }
        string ContentType { get; }
        string FileName { get; }
        string Charset { get; }
        HeaderCollectionClass GetHeader(string name);
        /// <summary>The decoded body as a writable UCOMIStream.</summary>
        object GetData();
        void SetHeader(string name, string value);
        void AddHeader(string name, string value);
        IMimeEntity AddBodyPart(string contentType);
        void RemoveBodyPart(int index);
    }

    public interface IMimeMessage
    {
        /// <summary>Parses a message from a UCOMIStream or a Stream, from its current position.</summary>
        void Load(object stream);
        /// <summary>Writes the message to a UCOMIStream or a Stream.</summary>
        void Save(object stream, bool reserved);
        /// <summary>True (the default) saves as MIME; false saves as RFC822 text with UUencoded attachments.</summary>
        bool MimeFormatted { get; set; }
    }

    public class HeaderField : IHeaderField
    {
        string value;

        public HeaderField(string value)
        {
            this.value = value;
        }

        public string Value
        {
            get { return value; }
        }
    }

    /// <summary>The headers of one name; an index out of range gives null.</summary>
    public class HeaderCollectionClass : IHeaderCollection
    {
        ArrayList fields = new ArrayList();

        /// <summary>
        /// Keeps, in header order, the values of every header whose field name matches without
        /// regard to case; the result is a snapshot, so later header edits don't show in it.
        /// </summary>
        public HeaderCollectionClass(IEnumerable<Header> headers, string name)
        {
            foreach (Header h in headers)
            {
                if (String.Compare(h.Field, name, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    fields.Add(new HeaderField(h.Value));
                }
            }
        }

        public IHeaderField this[int index]
        {
            get { return (index >= 0 && index < fields.Count) ? (IHeaderField)fields[index] : null; }
        }

        public int Count
        {
            get { return fields.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return fields.GetEnumerator();
        }
    }

    /// <summary>
    /// A MIME entity on MimeKit. Data handed out by GetData is kept and written back into the
    /// part when the message is saved.
    /// </summary>
    public class MimeEntityImpl : IMimeEntity
    {
        protected MimeEntity entity;
        /// <summary>
        /// The decoded body copy: the first GetData call creates it and later calls reuse it, so
        /// edits through any returned stream add up in one buffer. It stays null until GetData is
        /// called.
        /// </summary>
        protected MemoryStream data;
        /// <summary>
        /// Wrappers for a multipart's children, built lazily by childList; AddBodyPart and
        /// RemoveBodyPart change this list and the MimeKit multipart together.
        /// </summary>
        protected List<MimeEntityImpl> children;

        public MimeEntityImpl(MimeEntity entity)
        {
            this.entity = entity;
        }

        public IMimeEntity[] Children
        {
            get { return childList().ToArray(); }
        }

        List<MimeEntityImpl> childList()
        {
            // The wrappers are built once and kept, because commitData walks this same list; only
            // these wrappers carry data handed out by GetData. A non-multipart entity gets an
            // empty list.
            if (children == null)
            {
                children = new List<MimeEntityImpl>();
                Multipart mp = entity as Multipart;
                if (mp != null)
                {
                    foreach (MimeEntity e in mp) { children.Add(new MimeEntityImpl(e)); }
                }
            }
            return children;
        }

        public bool IsMultipart
        {
            get { return entity is Multipart; }
        }

        public string ContentType
        {
            get { return entity.ContentType.MimeType; }
        }

        public string FileName
        {
            get
            {
                // A MimePart uses its own FileName; any other entity falls back to the
                // Content-Disposition filename, then to the Content-Type name parameter.
                MimePart part = entity as MimePart;
                if (part != null) { return part.FileName; }
                return (entity.ContentDisposition != null && entity.ContentDisposition.FileName != null) ? entity.ContentDisposition.FileName : entity.ContentType.Name;
            }
        }

        public string Charset
        {
            get { return entity.ContentType.Charset; }
        }

        public HeaderCollectionClass GetHeader(string name)
        {
            return new HeaderCollectionClass(entity.Headers, name);
        }

        public object GetData()
        {
            // A MimePart gives its decoded content and a MessagePart gives the embedded message as
            // written by MimeKit; a multipart, or a part with no content, gives an empty stream.
            if (data == null)
            {
                data = new MemoryStream();
                MimePart part = entity as MimePart;
                MessagePart msg = entity as MessagePart;
                if (part != null && part.Content != null)
                {
                    part.Content.DecodeTo(data);
                }
                else if (msg != null && msg.Message != null)
                {
                    msg.Message.WriteTo(data);
                }
            }
            // Rewinds on each call so every returned stream starts at the first byte; all returned
            // streams share this one MemoryStream.
            data.Position = 0;
            return new ManagedIStream(data);
        }

        public void SetHeader(string name, string value)
        {
            // Indexer assignment replaces the value of an existing header of that name or adds
            // one; AddHeader appends a further header even when one of that name exists.
            entity.Headers[name] = value;
        }

        public void AddHeader(string name, string value)
        {
            entity.Headers.Add(name, value);
        }

        public IMimeEntity AddBodyPart(string contentType)
        {
            // The cast throws InvalidCastException when this entity is not a multipart; the new
            // part starts with no content, and ContentType.Parse accepts parameters such as
            // "text/plain; charset=utf-8".
            Multipart mp = (Multipart)entity;
            MimePart part = new MimePart(MimeKit.ContentType.Parse(contentType));
            mp.Add(part);
            MimeEntityImpl child = new MimeEntityImpl(part);
            childList().Add(child);
            return child;
        }

        public void RemoveBodyPart(int index)
        {
            // Removes the same index from the wrapper list and then from the multipart. An index
            // out of range throws at the first removal, before either list has changed.
            childList().RemoveAt(index);
            ((Multipart)entity).RemoveAt(index);
        }

        /// <summary>Writes data handed out by GetData back into the parts.</summary>
        protected void commitData()
        {
            // Only MimeParts are written back. The old decoded bytes are compared with the copy,
            // so a part that was only read through GetData keeps its original content and
            // encoding.
            if (data != null && entity is MimePart)
            {
                MimePart part = (MimePart)entity;
                MemoryStream old = new MemoryStream();
                if (part.Content != null) { part.Content.DecodeTo(old); }
                if (!StructuralComparisons.StructuralEqualityComparer.Equals(old.ToArray(), data.ToArray()))
                {
                    // The new content is stored unencoded. A Content-Transfer-Encoding is chosen
                    // only when the part has none: the best one for the data that is safe for
                    // 7-bit transport.
                    part.Content = new MimeContent(new MemoryStream(data.ToArray()));
                    if (!part.Headers.Contains(HeaderId.ContentTransferEncoding))
                    {
                        part.ContentTransferEncoding = part.GetBestEncoding(EncodingConstraint.SevenBit);
                    }
                }
            }
            if (children != null)
            {
                // Recurses only into wrappers that were built, since a part no caller reached
                // cannot hold data.
                foreach (MimeEntityImpl c in children) { c.commitData(); }
            }
        }

        /// <summary>The leaf parts, depth first.</summary>
        protected static void leaves(MimeEntity e, List<MimeEntity> list)
        {
            // A multipart adds only its descendants; any other entity, including a message/rfc822
            // part, is a leaf.
            Multipart mp = e as Multipart;
            if (mp == null) { list.Add(e); return; }
            foreach (MimeEntity c in mp) { leaves(c, list); }
        }
    }

    public class MimeMessageImpl : MimeEntityImpl, IMimeMessage
    {
        bool mimeFormatted = true;

        public MimeMessageImpl() : base(new TextPart("plain"))
        {
        }

        public bool MimeFormatted
        {
            get { return mimeFormatted; }
            set { mimeFormatted = value; }
        }

        public void Load(object stream)
        {
            // The new entity makes the cached child wrappers and body copy stale, so both are
            // dropped.
            entity = MimeEntity.Load(toStream(stream));
            children = null;
            data = null;
        }

        public void Save(object stream, bool reserved)
        {
            // Pending body edits must be committed before writing, or the saved message would
            // carry the old bodies.
            commitData();
            Stream s = toStream(stream);
            if (mimeFormatted)
            {
                // The default options are cloned so that setting CRLF doesn't change MimeKit's
                // shared defaults.
                FormatOptions crlf = FormatOptions.Default.Clone();
                crlf.NewLineFormat = NewLineFormat.Dos;
                entity.WriteTo(crlf, s);
            }
            else
            {
                saveRfc822Uuencode(s);
            }
            s.Flush();
        }

        /// <summary>RFC822 text: the headers without MIME ones, the text, each attachment UUencoded.</summary>
        void saveRfc822Uuencode(Stream s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Header h in entity.Headers)
            {
                // The MIME structure headers are dropped because the written body is no longer
                // MIME.
                if (h.Id == HeaderId.ContentType || h.Id == HeaderId.ContentTransferEncoding || h.Id == HeaderId.MimeVersion || h.Id == HeaderId.ContentDisposition) { continue; }
                sb.Append(h.Field).Append(": ").Append(h.Value).Append("\r\n");
            }
            sb.Append("\r\n");
            List<MimeEntity> list = new List<MimeEntity>();
            leaves(entity, list);
            foreach (MimeEntity e in list)
            {
                MimePart part = e as MimePart;
                TextPart text = e as TextPart;
                // Inline text parts go into the body as decoded text; every other leaf, text
                // attachments included, is UUencoded. A part with no file name, or a message part,
                // is named "attachment" in the begin line.
                if (text != null && !text.IsAttachment)
                {
                    sb.Append(text.Text).Append("\r\n");
                    continue;
                }
                MemoryStream body = new MemoryStream();
                if (part != null && part.Content != null) { part.Content.DecodeTo(body); }
                else if (e is MessagePart) { ((MessagePart)e).Message.WriteTo(body); }
                string name = (part != null ? part.FileName : null) ?? "attachment";
                byte[] raw = body.ToArray();
                byte[] uu = new byte[new UUEncoder().EstimateOutputLength(raw.Length)];
                // Flush encodes the whole buffer in one call and returns the number of bytes it
                // wrote into uu. Line ends are then made CRLF by first turning CRLF into LF, so
                // none are doubled.
                int n = new UUEncoder().Flush(raw, 0, raw.Length, uu);
                sb.Append("\r\nbegin 644 ").Append(name).Append("\r\n");
                sb.Append(Encoding.ASCII.GetString(uu, 0, n).Replace("\r\n", "\n").Replace("\n", "\r\n"));
                sb.Append("end\r\n");
            }
            // The whole text is encoded once as UTF-8, so non-ASCII header values and text bodies
            // are written as UTF-8 bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
            s.Write(bytes, 0, bytes.Length);
        }

        static Stream toStream(object o)
        {
            // A ManagedIStream is unwrapped to its base stream. Any object other than a Stream is
            // cast to UCOMIStream and wrapped, which throws InvalidCastException if the object
            // isn't one.
            if (o is ManagedIStream) { return ((ManagedIStream)o).BaseStream; }
            if (o is Stream) { return (Stream)o; }
            return new MailEssentials.Utilities.NativeWrappers.Mime.COMStreamW((UCOMIStream)o);
        }
    }

    /// <summary>The library's entry points: a context names the folder for temporary files.</summary>
    public class Library
    {
        /// <summary>
        /// Maps each context number to its temp folder; lastContext only grows, so a number is not
        /// handed out again after Uninit.
        /// </summary>
        static Hashtable contexts = new Hashtable();
        static int lastContext = 0;

        public static void InitW(string tempDir, out int ctx)
        {
            // CreateDirectory does nothing if the folder exists. The first call returns context 1
            // and the next returns 2.
            Directory.CreateDirectory(tempDir);
            lock (contexts)
            {
                ctx = ++lastContext;
                contexts[ctx] = tempDir;
            }
        }

        public static IMimeMessage CreateMimeMessage(int ctx)
        {
            if (!contexts.ContainsKey(ctx))
            {
                throw new InvalidOperationException("MIME library not initialised");
            }
            return new MimeMessageImpl();
        }

        public static void Uninit(int ctx)
        {
            lock (contexts)
            {
                contexts.Remove(ctx);
            }
        }
    }
}
