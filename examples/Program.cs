using System;

namespace Examples
{
	/// <summary>
	/// Does the part of a caller that is a program of the product's maker and not part of this
	/// code: one verb per plug-in family.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			string verb = args.Length > 0 ? args[0] : "";
			string[] rest = new string[Math.Max(0, args.Length - 1)];
			Array.Copy(args, 1, rest, 0, rest.Length);
			switch (verb)
			{
				case "autoupdate":
					return AutoUpdateService.Run(rest);
				default:
					Console.WriteLine("usage: Examples.exe autoupdate [licence key]   one cycle of the auto-update service");
					return 2;
			}
		}
	}
}
