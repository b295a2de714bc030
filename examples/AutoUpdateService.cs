/*
 * Runs one update cycle by passing a single Hashtable, built by Parameters, to the licence,
 * download, update and notify plug-ins in turn. Run reads LICENSEFINALSTATE, DOWNLOADFINALSTATE
 * and CHECKUPDATES back from that table to decide which step comes next. The service is passed to
 * every DoWork as the core context, so any progress report goes through UpdateState to the
 * console. Init is called on all four plug-ins before the first DoWork, and Uninit on all four
 * after notify. Run then lists the .eml files that appeared in the pickup folder since the cycle
 * began.
 */
using System;
using System.Collections;
using System.IO;
using LANDETRO.Common.AutoUpdate;
using LANDETRO.Common.AutoUpdate.Base;
using SelraNix.AutoUpdate;

namespace Examples
{
	/// <summary>
	/// The auto-update service's part: loads the four plug-ins, runs one cycle for one engine
	/// (licence first; download and publish only with a valid licence; the administrator mail
	/// last), and unloads them. Its settings point at this machine only.
	/// </summary>
	public class AutoUpdateService : IAUCoreContext
	{
		/// <summary>
		/// Receives progress reports through the core context; only the engine and the state are
		/// printed, and info is not used.
		/// </summary>
		public void UpdateState(string engineId, UPDATESTATE state, object info)
		{
			Console.WriteLine("engine " + engineId + ": " + state);
		}

		/// <summary>
		/// Builds a new table on each call; the licence key is the only input, and every other
		/// entry is fixed.
		/// </summary>
		public static Hashtable Parameters(string licensekey)
		{
			string home = AppDomain.CurrentDomain.BaseDirectory;
			Hashtable parm = new Hashtable();
			parm["LICENSEKEY"] = licensekey;
			parm["MSECPROPERTY_PRODUCTID"] = 1;
			parm["MSECPROPERTY_COMPONENTID"] = "EED";
			parm["MSECPROPERTY_ENGINEFLAG"] = 1;
			parm["MSECPROPERTY_REPID"] = "EED";
			parm["MSECPROPERTY_NOTIFYNEEDED"] = true;
			parm["MSECPROPERTY_NOTIFYONSUCCESS"] = true;
			parm["MSECPROPERTY_SUITEREGISTRYROOT"] = @"SOFTWARE\LANDETRO\MailSecurity";
			parm["MSECPROPERTY_DISPLAYNAME"] = "EED engine";
			parm["MSECPROPERTY_SALESEMAIL"] = "sales@localhost";
			parm["MSECPROPERTY_PRODUCTSHORTNAME"] = "MailSecurity";
			parm["ADMINISTRATOREMAIL"] = "postmaster@localhost";
			parm["ENGINEID"] = "EED";
			parm["WORKINGDIRECTORYBASE"] = Path.Combine(home, "AutoUpdate");
			parm["BASENAME"] = "eed";
			parm["CHECKUPDATES"] = false;
			parm["REMOTEPATH"] = "/eed";
			parm["USER"] = "";
			parm["PASSWORD"] = "";
			parm["PROXYENABLED"] = true;	// the update-server stand-in on this machine
			parm["PROXYESERVER"] = "127.0.0.1";
			parm["PROXYPORT"] = 8081;
			parm["PROXYAUTHENABLED"] = false;
			parm["PROXYUSER"] = "";
			parm["PROXYPW"] = "";
			parm["DIFFERENTIALUPDATE"] = true;
			parm["PRODCODE"] = "MSEC";
			parm["PRODVER"] = "1";
			parm["BUILD"] = "1";
			parm["INSTALLID"] = "";
			parm["MAXTRIES"] = 1;
			parm["MINRANDOMDELAY"] = 0;
			parm["MAXRANDOMDELAY"] = 0;
			parm["HTTPRESUMETIMESTAMPTHRESHOLD"] = 3600;
			parm["MAXDIFFRRETRIES"] = 1;
			parm["USEHTTPRESUMEDIFFUPDATE"] = false;
			// outputs the plug-ins read before any of them writes them
			parm["AUDOWNLOADSIZE"] = 0L;
			// AUDOWNLOADSIZE is boxed as a long (0L) because a boxed int cannot be unboxed as
			// long. The download state starts as CURRENT, so unless the download plug-in replaces
			// it with UPTODATE, Run skips the update step.
			parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_CURRENT;
			parm["UPDATEFINALSTATE"] = UPDATEFINALSTATE.UPDATE_NOERROR;
			return parm;
		}

		public static int Run(string[] args)
		{
			AutoUpdateService core = new AutoUpdateService();
			IAUPlugin license = new AuLicense();
			IAUPlugin download = new AuDownload();
			IAUPlugin update = new AuUpdate();
			IAUPlugin notify = new AuNotify();
			IAUPlugin[] plugins = { license, download, update, notify };
			// A failed Init is only reported, and that plug-in is still given work below.
			foreach (IAUPlugin p in plugins)
				if (!p.Init())
					Console.WriteLine(p.GetType().Name + ": Init failed");

			// The first argument is the licence key; with no arguments an empty key is passed.
			Hashtable parm = Parameters(args.Length > 0 ? args[0] : "");
			// Set one second before now, so a mail whose write time falls within the second before
			// the cycle started is still counted at the end.
			DateTime start = DateTime.Now.AddSeconds(-1);

			license.DoWork(parm, core);
			Console.WriteLine("licence: " + parm["LICENSEFINALSTATE"]);
			// Parameters does not seed LICENSEFINALSTATE, so this unboxing depends on the licence
			// plug-in having written it; a missing entry makes the cast throw
			// NullReferenceException.
			if ((LICENSEFINALSTATE)parm["LICENSEFINALSTATE"] == LICENSEFINALSTATE.LFS_VALID)
			{
				download.DoWork(parm, core);
				Console.WriteLine("download: " + parm["DOWNLOADFINALSTATE"] + " " + parm["DOWNLOADFINALSTATEERROR"]);
				// Update runs only when CHECKUPDATES is false, as seeded, and the download state
				// is UPTODATE; the seeded CURRENT or any other state skips it.
				if (!(bool)parm["CHECKUPDATES"] && (DOWNLOADFINALSTATE)parm["DOWNLOADFINALSTATE"] == DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_UPTODATE)
				{
					update.DoWork(parm, core);
					Console.WriteLine("update: " + parm["UPDATEFINALSTATE"] + " " + parm["UPDATEFINALSTATEERROR"]);
				}
			}
			else
			{
				Console.WriteLine("no download and no update without a valid licence");
			}
			// Notify runs whatever the licence outcome; only this call is guarded, so a failure
			// here still lets the plug-ins be unloaded and the mails counted.
			try
			{
				notify.DoWork(parm, core);
			}
			catch (Exception ex)
			{
				Console.WriteLine("notify failed (is the registry seeded? scripts/seed-registry.sh): " + ex.Message);
			}

			// Uninit is called in the same order as Init.
			foreach (IAUPlugin p in plugins)
				p.Uninit();

			string pickup = SelraNix.ML.NS.Pickup.Folder();
			// A missing pickup folder gives the same result as an empty one: mails stays 0 and "no
			// mail" is printed.
			int mails = 0;
			if (Directory.Exists(pickup))
				foreach (string eml in Directory.GetFiles(pickup, "*.eml"))
					if (File.GetLastWriteTime(eml) >= start)
					{
						Console.WriteLine("mail: " + eml);
						mails++;
					}
			if (mails == 0)
				Console.WriteLine("no mail");
			// Returns 0 on every path that reaches this line, whatever the licence, download,
			// update or notify outcome.
			return 0;
		}
	}
}
