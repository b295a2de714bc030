// Stand-in for kernel32's GetPrivateProfileString and GetPrivateProfileInt, which do not exist
// off Windows: reads the INI file with the same results (section and key names without regard to
// case, the default when missing, leading digits as the number).
using System;
using System.IO;
using System.Text;

namespace Kernel32
{
	public static class PrivateProfile
	{
		private static string Lookup(string appName, string keyName, string fileName)
		{
			if (fileName == null || !File.Exists(fileName))
				return null;
			bool insection = false;
			foreach (string raw in File.ReadAllLines(fileName))
			{
				string line = raw.Trim();
				if (line.StartsWith("["))
				{
					insection = string.Compare(line.TrimStart('[').TrimEnd(']').Trim(), appName, true) == 0;
					continue;
				}
				int eq = line.IndexOf('=');
				if (insection && eq > 0 && string.Compare(line.Substring(0, eq).Trim(), keyName, true) == 0)
				{
					string val = line.Substring(eq + 1).Trim();
					if (val.Length >= 2 && val[0] == '"' && val[val.Length - 1] == '"')
						val = val.Substring(1, val.Length - 2);
					return val;
				}
			}
			return null;
		}

		public static int GetPrivateProfileString(string appName, string keyName, string defaultValue, StringBuilder returnedString, int size, string fileName)
		{
			string val = Lookup(appName, keyName, fileName);
			if (val == null)
				val = defaultValue == null ? "" : defaultValue;
			if (size <= 0)
				return 0;
			if (val.Length > size - 1)
				val = val.Substring(0, size - 1);
			returnedString.Length = 0;
			returnedString.Append(val);
			return val.Length;
		}

		public static uint GetPrivateProfileInt(string appName, string keyName, int defaultValue, string fileName)
		{
			string val = Lookup(appName, keyName, fileName);
			if (val == null)
				return unchecked((uint)defaultValue);
			int i = 0;
			bool negative = val.StartsWith("-");
			if (negative)
				i = 1;
			long n = 0;
			while (i < val.Length && char.IsDigit(val[i]) && n <= uint.MaxValue)
				n = n * 10 + (val[i++] - '0');
			return unchecked((uint)(negative ? -n : n));
		}
	}
}
