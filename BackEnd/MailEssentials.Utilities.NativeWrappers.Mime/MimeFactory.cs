using System;
using System.Collections;
using LANDETRO.MimeCOM;

namespace MailEssentials.Utilities.NativeWrappers.Mime
{
    /// <summary>
    /// Entry points of the MIME library with the context as a handle: the same work as
    /// LANDETRO.MimeCOM.Library.
    /// </summary>
    public class MimeFactory
    {
        public static void InitW(string tempDir, ref IntPtr ctx)
        {
            int c;
            Library.InitW(tempDir, out c);
            ctx = new IntPtr(c);
        }

        public static IMimeMessage CreateMimeMessage(IntPtr ctx)
        {
            return Library.CreateMimeMessage(ctx.ToInt32());
        }

        public static void Uninit(IntPtr ctx)
        {
            Library.Uninit(ctx.ToInt32());
        }
    }
}
