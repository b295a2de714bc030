// Stand-in for the product's licence service behind SelraNix.ML.Configuration.RemotingHelper
// (016 Master.aspx.cs, warning.aspx.cs), published by the back-end service at RemotingHelper.
// It always refuses: there is no key, and the evaluation has run out (0 days left).
using System;
using System.Configuration;

namespace SelraNix.ML.Configuration
{
	public class RemotingHelper : MarshalByRefObject
	{
		public bool isEval()
		{
			return true;
		}

		public bool isEvalExpired()
		{
			return GetDaysLeft() <= 0;
		}

		public int GetDaysLeft()
		{
			return Math.Max(0, (int)Math.Ceiling((GetExpiryDate() - DateTime.Now).TotalDays));
		}

		/// <summary>
		/// With no key there is no evaluation period: it ended when the service started.
		/// </summary>
		public DateTime GetExpiryDate()
		{
			return System.Diagnostics.Process.GetCurrentProcess().StartTime;
		}

		public bool GetIsNfr()
		{
			return false;
		}

		public string GetEvalExtendWebAddressPath()
		{
			return ConfigurationManager.AppSettings["EvalExtendWebAddress"] + "";
		}

		public string GetBuyWebAddress()
		{
			return ConfigurationManager.AppSettings["BuyWebAddress"] + "";
		}

		public bool GetStatusNotifications()
		{
			return true;
		}

		public string GetLicenseKey()
		{
			return "evaluation";
		}

		/// <summary>
		/// Nothing is sent anywhere; the call is only traced.
		/// </summary>
		public void callHome(int reason)
		{
			System.Diagnostics.Trace.WriteLine("callHome(" + reason + ") refused: no licence service here", "RemotingHelper");
		}
	}
}
