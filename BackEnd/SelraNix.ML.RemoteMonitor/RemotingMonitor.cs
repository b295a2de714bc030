namespace SelraNix.ML.RemoteMonitor
{
	using System;
	using FirebirdSql.Data.FirebirdClient;

	/// <summary>
	/// Counters of the back-end service for the console's warning page (missing from the first
	/// commit; written from warning.aspx.cs). Published by the service at SelraNix/RemoteMonitor;
	/// it counts in the quarantine store the service holds (its .config FBConnString): items
	/// taken in (their records), items in quarantine, items taken out and waiting to be purged.
	/// </summary>
	public class RemotingMonitor : MarshalByRefObject
	{
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public void getMonitorData(string uid, ref int historyCount, ref int queueCount, ref int tempCount)
		{
			System.Diagnostics.Trace.WriteLine("getMonitorData for " + uid, "RemoteMonitor");
			using (FbConnection conn = new FbConnection(System.Configuration.ConfigurationSettings.AppSettings["FBConnString"]))
			{
				conn.Open();
				queueCount = count(conn, "quaritemprops");
				tempCount = count(conn, "quaritems");
				historyCount = count(conn, "quardiscardqueue");
			}
		}

		private static int count(FbConnection conn, string table)
		{
			using (FbCommand cmd = new FbCommand("SELECT COUNT(*) FROM " + table, conn))
				return Convert.ToInt32(cmd.ExecuteScalar());
		}
	}
}
