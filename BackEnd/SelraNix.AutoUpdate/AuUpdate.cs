/*
 * Hands a downloaded update folder to a repository COM object for publishing, and records the
 * outcome in the caller's parameter table. DoWork fills a property bag with the source folder and,
 * when the revision file yields one, an erp counter. It then calls Publish with the repository id
 * taken from parm. On both success and failure it tries to read an erp level back from the bag and
 * copies it into parm. UPDATEFINALSTATE in parm carries the result back to the host.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using SelraNix.Repository;
using LANDETRO.Common.AutoUpdate.Base;

namespace SelraNix.AutoUpdate
{
	public class AuUpdate : IAUPlugin
	{
		private const string CATEGORY = "AutoUpdate";

		/// <summary>
		/// The bag is a managed PropertyHolder, and the return value of 0 is what DoWork's check
		/// treats as success.
		/// </summary>
		private static int CreatePropertyHolder(out IPropertyBag bag) { bag = new PropertyHolder(); return 0; }

		/// <summary>
		/// A default of -1 comes back from the Win32 call as UInt32.MaxValue, which
		/// read_erp_counter tests for.
		/// </summary>
		private static UInt32 GetPrivateProfileInt(
			string lpAppName,
			string lpKeyName,
			Int32 nDefault,
			string lpFileName
			) => Kernel32.PrivateProfile.GetPrivateProfileInt(lpAppName, lpKeyName, nDefault, lpFileName);

		public AuUpdate()
		{
			Trace.WriteLine("AuUpdate::AuUpdate()", CATEGORY);
		}

		#region IAUPlugin Members

		public Boolean Init()
		{
			Trace.WriteLine("AuUpdate::Init()", CATEGORY);
			return true;
		}

		public void DoWork(
			Hashtable parm,
			IAUCoreContext aucore
			)
		{
			Trace.WriteLine("AuUpdate::DoWork()", CATEGORY);
			IPropertyBag propbag = null;
			int ret = AuUpdate.CreatePropertyHolder(out propbag);
			if(ret != 0)
			{
				parm["UPDATEFINALSTATE"] = UPDATEFINALSTATE.UPDATE_FATAL_ERROR;
				return;
			}

			Trace.WriteLine("update dir=\"" + (string)parm["DOWNLOADFINALUPDATEDIRECTORY"] + "\"", CATEGORY);
			IRepository rep = null;
			object val;
			try
			{
				rep = new RepositoryClass();

				// send the repository the source folder for the update intact

				val = parm["DOWNLOADFINALUPDATEDIRECTORY"];
				propbag.Write("http://schemas.landetro.com/selranix/repository/srcfolder", ref val);
				// A value of -1 means no counter was read, and then the erpcounter property is not
				// written at all.
				int erpcount = read_erp_counter(parm);
				Trace.WriteLine("AuUpdate: erp count " + erpcount, CATEGORY);
				if(erpcount != -1)
				{
					val = erpcount;
					propbag.Write("http://schemas.landetro.com/selranix/repository/erpcounter", ref val);
				}

				// publish the update to the repository

				rep.Publish(
					(string)parm["MSECPROPERTY_REPID"],
					propbag
					);

				// This is reached only after Publish returns; if Publish throws, control goes to
				// the catch, which sets the fatal state and the error message instead.
				parm["UPDATEFINALSTATE"] = UPDATEFINALSTATE.UPDATE_NOERROR;

				// pick up ERP level if returned

				try
				{
					val = null;
					propbag.RemoteRead(
						"http://schemas.landetro.com/selranix/repository/erplevel",
						ref val,
						null,
						0,
						null
						);
					// The unboxing cast throws when the bag leaves val null or not an Int32, and
					// the catch below treats that as no erp level.
					Int32 erplevel = (Int32)val;
					Trace.WriteLine("AuUpdate: erplevel " + erplevel, CATEGORY);
					parm["http://schemas.landetro.com/selranix/repository/erplevel"] = val;
				}
				catch (Exception)
				{
					Trace.WriteLine("AuUpdate: no erplevel", CATEGORY);
				}

				try
				{
					// The repository is released here on success; on failure the outer catch
					// releases it instead.
					Marshal.ReleaseComObject(rep);
				}
				catch (InvalidCastException)
				{
					Trace.WriteLine("error: repository not a COM object", CATEGORY);
				}
				catch (NullReferenceException)
				{
					Trace.WriteLine("error: repository is null", CATEGORY);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("error: repository exception: " + ex.Message, CATEGORY);
				}
			}
			catch(Exception e)
			{
				Trace.WriteLine("Error updating local files: " + e.Message, CATEGORY);
				// rep is still null if constructing RepositoryClass threw.
				if(rep!=null && Marshal.IsComObject(rep))
					Marshal.ReleaseComObject(rep);
				try
				{	
					val = null;
					propbag.RemoteRead(
						"http://schemas.landetro.com/selranix/repository/erplevel",
						ref val,
						null,
						0,
						null
						);
					Int32 erplevel = (Int32)val;
					Trace.WriteLine("AuUpdate: erplevel " + erplevel, CATEGORY);
					parm["http://schemas.landetro.com/selranix/repository/erplevel"] = val;
				}
				catch (Exception)
				{
					Trace.WriteLine("AuUpdate: no erplevel", CATEGORY);
				}
				parm["UPDATEFINALSTATE"] = UPDATEFINALSTATE.UPDATE_FATAL_ERROR;
				parm["UPDATEFINALSTATEERROR"] = e.Message;
			}
			finally
			{
				// The property bag is released on every path after creation; the repository object
				// is released after the publish, or in the catch when it failed.
				if(propbag!=null)
				{
					try
					{
						Marshal.ReleaseComObject(propbag);
					}
					catch (InvalidCastException)
					{
						Trace.WriteLine("error: IPropertyBag not a COM object", CATEGORY);
					}
					catch (NullReferenceException)
					{
						Trace.WriteLine("error: IPropertyBag is null", CATEGORY);
					}
					catch (Exception e)
					{
						Trace.WriteLine("error: IPropertyBag exception: " + e.Message, CATEGORY);
					}
				}
			}
		}

		public void Uninit()
		{
			Trace.WriteLine("AuUpdate::Uninit()", CATEGORY);
		}

		#endregion

		// reads the erp counter from the revision file; -1 if it cannot be read

		private Int32 read_erp_counter(Hashtable parm)
		{
			// For example, base C:\w, engine e1 and basename b give
			// C:\w\e1\b_current_revision.txt.
			string version_file_name = (string)parm["WORKINGDIRECTORYBASE"] + "\\";
			version_file_name = version_file_name + (string)parm["ENGINEID"];
			version_file_name = version_file_name + "\\" + (string)parm["BASENAME"] + "_current_revision.txt";
			Trace.WriteLine("AuUpdate: version file: " + version_file_name, CATEGORY);
			// This reads key erpcount from section versiononfo; a missing file, section or key
			// yields the -1 default.
			UInt32 msec_erp_counter = GetPrivateProfileInt("versiononfo", "erpcount", -1, version_file_name);

			// MaxValue is the -1 default read as unsigned, so it is mapped back to -1 here.
			if (msec_erp_counter == System.UInt32.MaxValue)
				return -1;

			// Values above Int32.MaxValue, such as 3000000000, make Convert throw
			// OverflowException, which reaches DoWork's outer catch and ends in a fatal state.
			return Convert.ToInt32(msec_erp_counter);
		}
	}
}
