/*
 * Adapts a managed Stream to the COM IStream interface (UCOMIStream): each IStream call maps onto
 * the matching Stream operation, and counts and positions go back through native pointers only
 * when the caller passes a non-zero pointer. A clone wraps the same Stream object, so clones share
 * one position.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace LANDETRO.MimeCOM
{
    /// <summary>
    /// An IStream (UCOMIStream) over a managed stream, so managed streams can be handed to the
    /// MIME library and MIME data can be read through the IStream calls.
    /// </summary>
    public class ManagedIStream : UCOMIStream, IDisposable
    {
        Stream stm;

        public ManagedIStream(Stream stream)
        {
            stm = stream;
        }

        /// <summary>The managed stream underneath.</summary>
        public Stream BaseStream
        {
            get { return stm; }
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int total = 0, n;
            // Loops because Stream.Read may return fewer bytes than asked for; it stops at cb
            // bytes or at a zero read, so a count below cb in pcbRead means the end of the stream
            // was reached.
            while (total < cb && (n = stm.Read(pv, total, cb - total)) > 0)
            {
                total += n;
            }
            if (pcbRead != IntPtr.Zero) { Marshal.WriteInt32(pcbRead, total); }
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            stm.Write(pv, 0, cb);
            // Reports all cb bytes as written, since Stream.Write either writes every byte or
            // throws.
            if (pcbWritten != IntPtr.Zero) { Marshal.WriteInt32(pcbWritten, cb); }
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // The cast relies on IStream's origins SET, CUR and END being 0, 1 and 2, the same
            // values as SeekOrigin Begin, Current and End.
            long pos = stm.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero) { Marshal.WriteInt64(plibNewPosition, pos); }
        }

        public void SetSize(long libNewSize)
        {
            stm.SetLength(libNewSize);
        }

        public void CopyTo(UCOMIStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            // Copies in 51200-byte chunks; e.g. cb = 120000 reads 51200, 51200, then 17600. Both
            // out-counts get the bytes actually copied, which is less than cb when the stream ends
            // first.
            byte[] buf = new byte[51200];
            long done = 0;
            int n;
            while (done < cb && (n = stm.Read(buf, 0, (int)Math.Min(buf.Length, cb - done))) > 0)
            {
                pstm.Write(buf, n, IntPtr.Zero);
                done += n;
            }
            if (pcbRead != IntPtr.Zero) { Marshal.WriteInt64(pcbRead, done); }
            if (pcbWritten != IntPtr.Zero) { Marshal.WriteInt64(pcbWritten, done); }
        }

        public void Commit(int grfCommitFlags)
        {
            stm.Flush();
        }

        public void Revert()
        {
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG();
            // Only the type and size are filled; the other STATSTG fields keep their default
            // values.
            pstatstg.type = 2;  // STGTY_STREAM
            pstatstg.cbSize = stm.Length;
        }

        public void Clone(out UCOMIStream ppstm)
        {
            ppstm = new ManagedIStream(stm);
        }

        public void Dispose()
        {
            stm.Flush();
        }
    }
}
