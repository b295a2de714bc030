// Stand-in for the maker's diff plug-in that AuDownload loads through BackEnd.dll.plugins.xml
// (/Plugins/DiffPlugin), which cannot be had. It applies a patch in the public BSDIFF40 format
// (bsdiff's control, diff and extra blocks, each bzip2-compressed, read with SharpZipLib):
// OLDFILE + PATCH -> NEWFILE, and writes DIFFFINALSTATE.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.BZip2;
using LANDETRO.Common.AutoUpdate.Base;

namespace LANDETRO.Common.AutoUpdate
{
	public class AuDiff : IAUPlugin
	{
		private const string CATEGORY = "autoupdate";

		public AuDiff()
		{
		}

		public bool Init()
		{
			Trace.WriteLine("AuDiff::Init()", CATEGORY);
			return true;
		}

		public void Uninit()
		{
			Trace.WriteLine("AuDiff::Uninit()", CATEGORY);
		}

		public void DoWork(Hashtable parm, IAUCoreContext aucore)
		{
			Trace.WriteLine("AuDiff::DoWork() method " + parm["DIFFMETHOD"], CATEGORY);
			try
			{
				byte[] oldData = File.ReadAllBytes((string)parm["OLDFILE"]);
				byte[] patch = File.ReadAllBytes((string)parm["PATCH"]);
				File.WriteAllBytes((string)parm["NEWFILE"], BsPatch(oldData, patch));
				parm["DIFFFINALSTATE"] = DIFFFINALSTATE.DIFFFINALSTATE_HAVEPATCHED;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: AuDiff::DoWork() " + ex.Message, CATEGORY);
				parm["DIFFFINALSTATE"] = DIFFFINALSTATE.DIFFFINALSTATE_ERROR;
			}
		}

		private static long OffT(byte[] b, int at)
		{
			long y = b[at + 7] & 0x7F;
			for (int i = 6; i >= 0; i--)
				y = y * 256 + b[at + i];
			return (b[at + 7] & 0x80) != 0 ? -y : y;
		}

		private static Stream Block(byte[] patch, long offset, long length)
		{
			return new BZip2InputStream(new MemoryStream(patch, (int)offset, (int)length));
		}

		private static void ReadFully(Stream s, byte[] buf, long at, long count)
		{
			while (count > 0)
			{
				int n = s.Read(buf, (int)at, (int)count);
				if (n <= 0)
					throw new InvalidDataException("patch block too short");
				at += n;
				count -= n;
			}
		}

		private static byte[] BsPatch(byte[] oldData, byte[] patch)
		{
			if (patch.Length < 32 || Encoding.ASCII.GetString(patch, 0, 8) != "BSDIFF40")
				throw new InvalidDataException("not a BSDIFF40 patch");
			long ctrlLen = OffT(patch, 8), diffLen = OffT(patch, 16), newSize = OffT(patch, 24);
			byte[] newData = new byte[newSize];
			byte[] ctrl = new byte[24];
			using (Stream ctrlStream = Block(patch, 32, ctrlLen))
			using (Stream diffStream = Block(patch, 32 + ctrlLen, diffLen))
			using (Stream extraStream = Block(patch, 32 + ctrlLen + diffLen, patch.Length - 32 - ctrlLen - diffLen))
			{
				long oldPos = 0, newPos = 0;
				while (newPos < newSize)
				{
					ReadFully(ctrlStream, ctrl, 0, 24);
					long add = OffT(ctrl, 0), copy = OffT(ctrl, 8), seek = OffT(ctrl, 16);
					if (add < 0 || copy < 0 || newPos + add + copy > newSize)
						throw new InvalidDataException("corrupt patch");
					ReadFully(diffStream, newData, newPos, add);
					for (long i = 0; i < add; i++)
						if (oldPos + i >= 0 && oldPos + i < oldData.Length)
							newData[newPos + i] += oldData[oldPos + i];
					newPos += add;
					oldPos += add;
					ReadFully(extraStream, newData, newPos, copy);
					newPos += copy;
					oldPos += seek;
				}
			}
			return newData;
		}
	}
}
