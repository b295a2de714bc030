using System;
using System.Collections;
using System.IO;
using SelraNix.ML.QSS;
using SelraNix.ML.QSS.Server;

namespace Examples
{
	/// <summary>
	/// The quarantine console's part (a program that is not part of this code): opens the
	/// quarantine store as the back-end service does, with the service's .config, and runs one
	/// operation on a stored item. Item and part data go to standard output.
	/// </summary>
	class QuarantineConsole : MarshalByRefObject
	{
		public static int Run(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("usage: Examples.exe quarantine <service .config> getitemdata|getitempartdata|approve|stripapprove|deletenotify|resubmit <item id> [part index]");
				return 2;
			}
			// the service's settings are the .config of the application domain the store opens in
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = Path.GetFullPath(args[0]);
			AppDomain domain = AppDomain.CreateDomain("QuarantineStore", null, setup);
			QuarantineConsole console = (QuarantineConsole)domain.CreateInstanceAndUnwrap(typeof(QuarantineConsole).Assembly.FullName, typeof(QuarantineConsole).FullName);
			return console.Execute(args[1], args[2], args.Length > 3 ? Convert.ToInt32(args[3]) : 0);
		}

		public int Execute(string operation, string itemId, int partIndex)
		{
			Hashtable service = SelraNix.ML.SVC.Attendant.Program.Start();
			QuarantineStore store = (QuarantineStore)service["store"];
			QuarManageItem items = store.getQuarManageItem();
			Stream data = null;
			QSSRESULT ret;
			if (operation == "getitemdata")
				ret = items.getItemData(itemId, out data);
			else if (operation == "getitempartdata")
				ret = items.getItemPartData(itemId, partIndex, out data);
			else if (operation == "resubmit")
				ret = items.resubmitItem(itemId, null);
			else
			{
				Hashtable addparams = new Hashtable();
				addparams["action"] = operation;
				ret = items.approveItem(itemId, addparams);
			}
			Console.WriteLine(operation + " " + itemId + ": " + ret);
			if (data != null)
			{
				Stream stdout = Console.OpenStandardOutput();
				data.CopyTo(stdout);
				stdout.Flush();
				data.Close();
			}
			store.close();
			return ret == QSSRESULT.SUCCESS ? 0 : 1;
		}
	}
}
