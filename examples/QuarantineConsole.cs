using System;
using System.Collections;
using System.IO;
using MEC;
using SelraNix.ML.QSS;
using SelraNix.ML.QSS.DAL.QuarFilters;
using SelraNix.ML.QSS.Server;

namespace Examples
{
	/// <summary>
	/// The quarantine console's part (a program that is not part of this code): opens the
	/// quarantine store as the back-end service does, with the service's .config, and runs one
	/// operation on a stored item or a search folder. Item and part data go to standard output.
	/// </summary>
	class QuarantineConsole : MarshalByRefObject, IQssScanPlugInInfoManager
	{
		public static int Run(string[] args)
		{
			if (args.Length < 3)
			{
				Console.WriteLine("usage: Examples.exe quarantine <service .config> getitemdata|getitempartdata|approve|stripapprove|deletenotify|resubmit|list|savefilter|purgefilter <argument>...");
				Console.WriteLine("  <item id> [part index] | list <filter id> [page] | savefilter <display name> <property> <operator> <value> | purgefilter <filter id>");
				return 2;
			}
			// the service's settings are the .config of the application domain the store opens in
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = Path.GetFullPath(args[0]);
			AppDomain domain = AppDomain.CreateDomain("QuarantineStore", null, setup);
			QuarantineConsole console = (QuarantineConsole)domain.CreateInstanceAndUnwrap(typeof(QuarantineConsole).Assembly.FullName, typeof(QuarantineConsole).FullName);
			string[] arguments = new string[args.Length - 2];
			Array.Copy(args, 2, arguments, 0, arguments.Length);
			return console.Execute(args[1], arguments);
		}

		/// <summary>The console's scan plug-in table: none known, so a list names no top threat's plug-in.</summary>
		public Hashtable ScanPlugInInfoTable { get { return new Hashtable(); } }

		public int Execute(string operation, string[] arguments)
		{
			Hashtable service = SelraNix.ML.SVC.Attendant.Program.Start();
			QuarantineStore store = (QuarantineStore)service["store"];
			QuarManageItem items = store.getQuarManageItem();
			IQssDalQuarFilters filters = (IQssDalQuarFilters)service["filters"];
			string itemId = arguments[0];
			// part index, or page of a list
			int partIndex;
			Int32.TryParse(arguments.Length > 1 ? arguments[1] : "", out partIndex);
			Stream data = null;
			QSSRESULT ret;
			if (operation == "list")
				ret = List(filters, (IItemsDal)service["items"], store.CoreCtx.QssDirectoryServices, itemId, Math.Max(partIndex, 1));
			else if (operation == "savefilter")
			{
				IQuarFilterDef created;
				filters.createFilterDef(out created);
				QuarFilterDef def = new QuarFilterDef(created.FilterId, arguments[0], false, false, 0, false, 0, 0, false, "", "", "");
				new QuarSimpleFilter(arguments[1], (FILTEROPERATORS)Enum.Parse(typeof(FILTEROPERATORS), arguments[2]), arguments[3]).SaveToFilterDef(def);
				ret = filters.saveFilterDef(def);
				itemId = def.FilterId;
			}
			else if (operation == "purgefilter")
				ret = filters.purgeFilterDef(itemId);
			else if (operation == "getitemdata")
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
			if (data != null && ret == QSSRESULT.SUCCESS)
			{
				Stream stdout = Console.OpenStandardOutput();
				data.CopyTo(stdout);
				stdout.Flush();
				data.Close();
			}
			store.close();
			return ret == QSSRESULT.SUCCESS ? 0 : 1;
		}

		const int ItemsPerPage = 10;

		/// <summary>The search folder's items: their number and pages, then one line per item of the page.</summary>
		QSSRESULT List(IQssDalQuarFilters filters, IItemsDal items, IQssDirectoryServices dirsvc, string filterId, int page)
		{
			IQuarFilterDef def;
			QSSRESULT ret = filters.loadFilterDef(filterId, out def);
			if (ret != QSSRESULT.SUCCESS)
				return ret;
			IQuarSnapShotFromFilter snapshot = items.getSnapShotFromFilter(this, dirsvc, def, new QuarSortPropsCollection(), ItemsPerPage);
			int count, pages;
			snapshot.getNumOfItems(out count);
			snapshot.getNumPages(out pages);
			// an empty folder has no page to ask for
			ArrayList rows = new ArrayList();
			if (count > 0)
				ret = snapshot.getPage(page, out rows);
			Console.WriteLine(def.FilterDisplayName + ": " + count + " items, " + pages + " pages; page " + page);
			foreach (Hashtable row in rows ?? new ArrayList())
				Console.WriteLine(row[ItemSchema.PROPNAME_ItemId] + "\t" + row["ItemDisplaySrcAddr"] + "\t" + row["ItemDisplayDstAddr"] + "\t" + row[ItemSchema.PROPNAME_ItemSubject]
					+ "\t" + row[ItemSchema.PROPNAME_ItemDeliveryTime] + "\t" + row[ItemSchema.PROPNAME_ItemTopThreatPlugInDisplayName]);
			return ret;
		}
	}
}
