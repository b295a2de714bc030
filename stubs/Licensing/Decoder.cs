// Stand-in for the maker's licence-key decoder library (Decoder, used by AuLicense), which cannot
// be had. It always refuses: no licence key decodes. Only the machine's own evaluation (no key
// given) decodes, and Regcount reports that evaluation as run out, so no check passes.
// It lives in SelraNix.AutoUpdate so that AuLicense finds it before System.Text.Decoder.
using System;

namespace SelraNix.AutoUpdate
{
	public class Decoder
	{
		private bool decoded = false;

		public Decoder()
		{
		}

		public bool Init(int productId)
		{
			return true;
		}

		public bool Decode(string key)
		{
			decoded = (key == null || key.Length == 0);
			return decoded;
		}

		// the evaluation carries no purchase, no entitlement flags and no maintenance
		public int GetPurchaseYear() { return 0; }
		public int GetPurchasemonth() { return 0; }
		public int GetPurchaseday() { return 0; }
		public int GetNum(int i) { return 0; }
		public bool IsFlagSet(int mask) { return false; }
		public bool IsMaintenanceExpired() { return true; }
		public int GetMaintenanceMonths() { return 0; }
	}
}
