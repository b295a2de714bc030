namespace SelraNix.ML.RemoteMonitor
{
	using System;

	/// <summary>
	/// Counters of the back-end service for the console's warning page (missing from the first
	/// commit; written from warning.aspx.cs). Published by the service at SelraNix/RemoteMonitor.
	/// </summary>
	public class RemotingMonitor : MarshalByRefObject
	{
		public void getMonitorData(string uid, ref int historyCount, ref int queueCount, ref int tempCount)
		{
		}
	}
}
