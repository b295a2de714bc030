using System;
using System.Windows.Forms;

namespace QssImport
{
	/// <summary>
	/// Imports an old quarantine into the running store; the store's URL is in QssImport.exe.config.
	/// </summary>
	public class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new ImportWindow());
		}
	}
}
