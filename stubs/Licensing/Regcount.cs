// Stand-in for the maker's licence counter (Regcount, used by AuLicense), which cannot be had.
// It always refuses: a licence key is never valid, and the machine's evaluation (no key) has run
// out: 0 days left, more than 30 days counted.
using System;

namespace SelraNix.ML.RCRemoting
{
	public class Regcount : IDisposable
	{
		private const int EVALUATIONDAYS = 30;
		private string key;

		public Regcount(string key)
		{
			this.key = key;
		}

		// only the evaluation (no key) is known here; no licence key is
		public bool IsLicKeyValid
		{
			get { return key == null || key.Length == 0; }
		}

		// true: the machine runs the evaluation; days: the days left of it, none
		public bool EvalExpiredNotification(ref int days)
		{
			days = 0;
			return true;
		}

		public int LastCountedTime
		{
			get { return EVALUATIONDAYS + 1; }
		}

		public void Dispose()
		{
		}
	}
}
