using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using LANDETRO.UserLookups;
using SelraNix.ML;
using MEC;
using SelraNix.ML.CS;
using SelraNix.ML.QAS.Plugins;

namespace Examples
{
	/// <summary>
	/// The mail-processing host's part for the QAS plug-in RAPlugin, and no more: one item through
	/// Init, ProcessItem and Uninit.
	/// qas &lt;raw message file&gt; &lt;source id&gt; &lt;source class id&gt; &lt;sender&gt; &lt;to&gt; &lt;rule path&gt;...
	/// </summary>
	public class Qas : IHost
	{
		private FileDirectory _directory;

		public object QueryForService(Services service)
		{
			// the host's own directory: the users file under ProductPath
			if (_directory == null)
			{
				_directory = new FileDirectory();
				_directory.Open(0, Path.Combine(ConfigurationManager.AppSettings["ProductPath"], "users.xml"));
			}
			return _directory;
		}

		public static int Run(string[] args)
		{
			if (args.Length < 6)
			{
				Console.Error.WriteLine("usage: qas <raw message file> <source id> <source class id> <sender> <to> <rule path>...");
				return 2;
			}
			Trace.Listeners.Add(new ConsoleTraceListener(true));

			// the host keeps the item's raw data in ProductPath/MiddleQueue
			string queue = Path.Combine(ConfigurationManager.AppSettings["ProductPath"], "MiddleQueue");
			Directory.CreateDirectory(queue);
			File.Copy(args[0], Path.Combine(queue, Path.GetFileName(args[0])), true);

			Item item = new Item();
			item.Properties[ItemSchema.PROPID_ItemRawDataFile] = Path.GetFileName(args[0]);
			item.Properties[ItemSchema.PROPID_ItemSourceId] = Convert.ToUInt32(args[1]);
			item.Properties[ItemSchema.PROPID_ItemSourceClassId] = Convert.ToUInt32(args[2]);
			item.Properties[ItemSchema.PROPID_ItemSenderEmailAddress] = args[3];
			item.Properties[ItemSchema.PROPID_ItemAddrTo] = args[4];

			// the rules the item broke, from the back-end service's configuration service
			ConfigurationService cs = (ConfigurationService)Activator.GetObject(typeof(ConfigurationService), "tcp://localhost:8013/ConfigurationServices");
			Hashtable infringedRules = new Hashtable();
			for (int i = 5; i < args.Length; i++)
				infringedRules[args[i]] = cs.Read(args[i]);

			RAPlugin plugin = new RAPlugin();
			PluginFlags flags = 0;
			plugin.Init(new Qas());
			plugin.ProcessItem(item, infringedRules, ref flags);
			plugin.Uninit();

			Console.WriteLine("To: " + item.Properties[ItemSchema.PROPID_ItemAddrTo]);
			Console.WriteLine("Cc: " + item.Properties[ItemSchema.PROPID_ItemAddrCc]);
			Console.WriteLine("Flags: " + flags);
			return 0;
		}
	}
}
