using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using SelraNix.ML.CS;
using SelraNix.ML.QSS.Server;
using MEC.NotificationServices;
using Mono.Unix;
using Mono.Unix.Native;

namespace SelraNix.ML.SVC.Attendant
{
	/// <summary>
	/// The back-end service: publishes the product's remoting objects on tcp://localhost:8013/ and runs until stopped.
	/// </summary>
	public class Program
	{
		static void Main(string[] args)
		{
			Hashtable props = Start();

			Trace.WriteLine("Attendant: listening on port " + props["port"], "Attendant");
			Console.WriteLine("Attendant: listening on port " + props["port"] + "; Ctrl+C stops it.");
			// the embedded Firebird engine takes SIGINT and SIGTERM for itself: wait for them here
			UnixSignal.WaitAny(new UnixSignal[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });
			((QuarantineStore)props["store"]).close();
			Trace.WriteLine("Attendant: stopped", "Attendant");
		}

		/// <summary>
		/// Opens the quarantine store and publishes the services; the examples start it the same way.
		/// </summary>
		public static Hashtable Start()
		{
			string port = ConfigurationManager.AppSettings["Port"];

			BinaryServerFormatterSinkProvider provider = new BinaryServerFormatterSinkProvider();
			provider.TypeFilterLevel = TypeFilterLevel.Full;
			Hashtable props = new Hashtable();
			props["port"] = Convert.ToInt32(port == null ? "8013" : port);
			ChannelServices.RegisterChannel(new TcpChannel(props, new BinaryClientFormatterSinkProvider(), provider), false);

			RemotingServices.Marshal(new ConfigurationService(), "ConfigurationServices", typeof(ConfigurationService));
			RemotingServices.Marshal(new NotificationServices(), "NotificationServices", typeof(NotificationServices));
			props["store"] = new QuarantineStore();
			RemotingServices.Marshal((QuarantineStore)props["store"], "QuarantineStore", typeof(QuarantineStore));
			props["items"] = ((QuarantineStore)props["store"]).CoreCtx.ItemsDal;
			props["filters"] = ((QuarantineStore)props["store"]).QuarFilters;
			RemotingServices.Marshal(new SelraNix.ML.Configuration.RemotingHelper(), "RemotingHelper", typeof(SelraNix.ML.Configuration.RemotingHelper));
			RemotingServices.Marshal(new SelraNix.ML.RemoteMonitor.RemotingMonitor(), "SelraNix/RemoteMonitor", typeof(SelraNix.ML.RemoteMonitor.RemotingMonitor));
			return props;
		}
	}
}
