/*
 * Runs one update download for an engine as a plug-in. DoWork copies settings from the shared
 * Hashtable into a CONTEXT, then tries randomly chosen update servers until download succeeds or
 * MAXTRIES runs out. For each server, download fetches a small INI-style version file. It then
 * either only records whether a newer version exists, or brings the local package up to date: by a
 * binary patch applied through the diff plug-in that Init loads, or failing that by a full zip
 * download. Results go back into the same Hashtable under keys such as DOWNLOADFINALSTATE, and
 * CONTEXT is passed by ref so each step sees the paths and counters the previous one set.
 */
using System;

using System.Net;
using System.Text;
using System.IO;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;
using System.Runtime.Remoting;
using System.Security.Cryptography;

using System.Runtime.InteropServices;
using System.Text.RegularExpressions;


using ICSharpCode.SharpZipLib.Zip;

using LANDETRO.Common.AutoUpdate.Base;

namespace LANDETRO.Common.AutoUpdate
{
	public class AuDownload : IAUPlugin
	{
		/// <summary>
		/// Diff plug-in created in Init from the plugins XML and released in Uninit;
		/// _download_patch calls it to build the new package from the old one and a patch, so it
		/// stays null until Init has created it.
		/// </summary>
		private IAUPlugin m_AuDiff = null;
		/// <summary>
		/// Trace category passed with every log line of this class.
		/// </summary>
		private const string CATEGORY = "autoupdate";
		
		/// <summary>
		/// Adapts the Kernel32 profile reader to uint sizes for read_version_info; the result is
		/// the number of characters copied into the buffer, 0 when the key is missing and the
		/// default is empty.
		/// </summary>
		private static uint GetPrivateProfileString(string lpAppName, 
			string lpKeyName, string lpDefault, StringBuilder lpReturnedString,
			uint nSize, string lpFileName) => (uint)Kernel32.PrivateProfile.GetPrivateProfileString(lpAppName, lpKeyName, lpDefault, lpReturnedString, (int)nSize, lpFileName);

		/// <summary>
		/// Reads an integer key from an INI-style file, returning nDefault when the key or file is
		/// absent.
		/// </summary>
		private static uint GetPrivateProfileInt(string lpAppName, 
			string lpKeyName, int nDefault, string lpFileName) => Kernel32.PrivateProfile.GetPrivateProfileInt(lpAppName, lpKeyName, nDefault, lpFileName);

		public AuDownload()
		{
		}

		/// <summary>
		/// Picks a random entry from context.serverlist and removes it, so no server is tried twice
		/// in one DoWork call, then builds the server root from it; the number is zero-padded to
		/// three digits, so 7 becomes 007 in the host name.
		/// </summary>
		private string GetUpdateServer(ref CONTEXT context)
		{
			int iPos = context.random.Next(context.serverlist.Count);
			
			int iNumber = (int) context.serverlist[iPos];
			
			context.serverlist.RemoveAt(iPos);
			
			return "http://update" + iNumber.ToString("D3") + ".vendor.example";
		}


		/// <summary>
		/// Entry point called by the core: sets up a fresh CONTEXT, reports the downloading state,
		/// and retries download on different servers with a random pause between attempts. Both
		/// wait handles are created here and closed in finally, so they are valid only during this
		/// call.
		/// </summary>
		public void DoWork(Hashtable parm, IAUCoreContext aucore)
		{
			Trace.WriteLine("AuDownload::DoWork()", CATEGORY);

			CONTEXT			context;
			context			= new CONTEXT();

			context.allDone				= new ManualResetEvent(false);
			context.stopevent			= new ManualResetEvent(false);
			// Content types the current request may accept; each download helper clears and
			// refills it before its request.
			context.accepted_content_type = new ArrayList();

			context.parm = parm;
			context.aucore = aucore;
			context.random	= new Random();

			context.serverlist = new ArrayList();
			
			// Use list of UpdateServers
			for (int i = 1; i <= 52; i++ )
			{
				// Server numbers 1 to 52 inclusive; GetUpdateServer draws from this list and
				// shrinks it.
				context.serverlist.Add(i);
			}

			try
			{
				// Reported before configuration is read, so the core sees DOWNLOADING even when
				// init_context then fails and DoWork returns early.
				aucore.UpdateState((string)parm["ENGINEID"], UPDATESTATE.UPDATESTATE_DOWNLOADING, null);

				//
				//	Get configuration
				//
				if (!init_context(parm, ref context))
				{
					return;
				}
				// Default outcome for the whole run; download and its helpers overwrite it with a
				// more specific state on their success and failure paths.
				parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_ERROR;

		
				// The cast throws if MAXTRIES is missing or not an int, which the catch below
				// logs.
				int MaxTries = (int)parm["MAXTRIES"];

				Trace.WriteLine("MAXTRIES: " + MaxTries, CATEGORY);

				for ( int i = 0; i < MaxTries; i++)
				{
					// Each attempt rebuilds every path in download from the newly chosen server.
					context.current_server = GetUpdateServer(ref context);

					// The core is only told DOWNLOADED here; the finer result, such as CURRENT or
					// UPTODATE, is in DOWNLOADFINALSTATE.
					if (download(ref context))
                    {
						aucore.UpdateState((string)parm["ENGINEID"], UPDATESTATE.UPDATESTATE_DOWNLOADED, null);
						return;
					}
					// No pause after the last attempt. Random.Next treats the upper bound as
					// exclusive, so MINRANDOMDELAY 10 and MAXRANDOMDELAY 60 give 10 to 59 seconds,
					// multiplied by 1000 for Sleep.
					if ( i != MaxTries - 1)
					{
						int delay = context.random.Next( (int)parm["MINRANDOMDELAY"], (int)parm["MAXRANDOMDELAY"]);
						
						Trace.WriteLine("Waiting " + delay + " seconds", CATEGORY);

						Thread.Sleep (delay*1000);
					}
				}

				aucore.UpdateState((string)parm["ENGINEID"], UPDATESTATE.UPDATESTATE_DOWNLOADED, null);
			}
			catch ( Exception ex )
			{
				Trace.WriteLine("error: AuDownload::DoWork() " + ex.ToString(), CATEGORY);
			}
			finally
			{
				// Both events are closed on every path out of the try, including the early return
				// after init_context fails.
				context.allDone.Close();
				context.stopevent.Close();
			}
		}

        /// <summary>
        /// Derives every local and remote path for the current server, then takes one of two modes.
        /// With checkupdates set it only downloads the version file and records whether the server
        /// has a newer version, keeping a .checked copy as the reference. Otherwise it compares
        /// local and remote versions and chooses between doing nothing, applying a patch, or
        /// downloading the full package. Returns false only when a step failed, so DoWork moves on
        /// to another server.
        /// </summary>
        private bool download(ref CONTEXT context)
        {
			Trace.WriteLine("AuDownload::download()", CATEGORY);
			
			context.engine_directory			= 
			context.workingdirectorybase + "\\" + 
			context.engineid;

			// The server side holds a revision file, a full zip that wraps the inner base-name
			// zip, and per-version patch files, all named from basename.
			context.version_file_name			=
			context.basename + "_current_revision.txt";

			context.full_file_name				=
			context.basename + "_current_version.zip";
			context.full_file_name_inner		=
			context.basename + ".zip";

			context.local_version_file			=
			context.engine_directory + "\\" +
			context.version_file_name;

			context.local_version_file_tmp		=
			context.local_version_file + ".tmp";

			context.local_version_file_checked	=
			context.local_version_file + ".checked";

			context.remote_baseurl				=
			context.current_server + context.remotepath;

			// Remote paths are server-relative; they are sent in the path form field of the POST
			// rather than used as request URLs.
			context.remote_version_file			=
			context.remotepath + "/" +
			context.version_file_name;
			context.remote_full_file			=
			context.remotepath + "/" +
			context.full_file_name;

			context.local_full_file_tmp			= 
			context.engine_directory + "\\" +
			context.full_file_name; 

			Trace.WriteLine("update server: " + context.current_server, CATEGORY);
			Trace.WriteLine("engine_directory: " + context.engine_directory, CATEGORY);
			Trace.WriteLine("version_file_name: " + context.version_file_name, CATEGORY);
			Trace.WriteLine("full_file_name: " + context.full_file_name, CATEGORY);
			Trace.WriteLine("full_file_name_inner: " + context.full_file_name_inner, CATEGORY);
			Trace.WriteLine("local_version_file: " + context.local_version_file, CATEGORY);
			Trace.WriteLine("local_version_file_tmp: " + context.local_version_file_tmp, CATEGORY);
			Trace.WriteLine("local_version_file_checked: " + context.local_version_file_checked, CATEGORY);
			Trace.WriteLine("remote_baseurl: " + context.remote_baseurl, CATEGORY);
			Trace.WriteLine("remote_version_file: " + context.remote_version_file, CATEGORY);
			Trace.WriteLine("remote_full_file: " + context.remote_full_file, CATEGORY);
			Trace.WriteLine("local_full_file_tmp: " + context.local_full_file_tmp, CATEGORY);
	
			//
			//	check if the directory exists, create if it doesn't
			//
			if ( !Directory.Exists(context.engine_directory) )
			{
				Trace.WriteLine("Directory '" + context.engine_directory + "' does not exist, creating...", CATEGORY);
				Directory.CreateDirectory(context.engine_directory);
			}

			if ( context.checkupdates )
			{
				// No .checked file means nothing has been compared yet, so any version on the
				// server counts as newer and its version file becomes the reference.
				if ( !File.Exists(context.local_version_file_checked))
				{
					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_NEWER;
					context.parm["DOWNLOADFINALSTATEERROR"] =
						"";

					if (!download_version(ref context))
					{
						Trace.WriteLine("AuDownload::download_version()", CATEGORY);
						return false;
					}
					// File.Move throws if the destination exists; this branch is only taken when
					// the .checked file is absent.
					File.Move(context.local_version_file_tmp,
						context.local_version_file_checked);
				}
				else
				{
					// The reference version comes from the .checked file; the freshly downloaded
					// one lands in local_version_file_tmp and is read next.
					read_version_info(context.local_version_file_checked,
						ref context.local_version);

					if (!download_version(ref context))
					{
						Trace.WriteLine("AuDownload::download_version()", CATEGORY);
						return false;
					}
					read_version_info(context.local_version_file_tmp,
						ref context.remote_version);

					// Only equality counts as current in check mode; a remote version lower than
					// the local one is also reported as NEWER.
					if (context.local_version.version == context.remote_version.version)
					{
						context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_CURRENT;
						context.parm["DOWNLOADFINALSTATEERROR"] =
							"";

						return true;
					}
					// update server has a new version
					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_NEWER;
					context.parm["DOWNLOADFINALSTATEERROR"] =
						"";

					// The old reference is deleted first because File.Move does not overwrite.
					File.Delete(context.local_version_file_checked);
					
					File.Move(context.local_version_file_tmp,
						context.local_version_file_checked);
				}
				// Check mode never downloads the package, so it returns true even when a newer
				// version was found.
				return true;
			}
			else
			{
				// Without a local version file there is nothing to patch from, so the full package
				// is fetched.
				if (File.Exists(context.local_version_file))
				{
					read_version_info(context.local_version_file,
						ref context.local_version);
				}
				else
				{
					Trace.WriteLine("warning: Local version file does not exists, downloading full version",
						CATEGORY);
					return download_full_update(ref context);
				}

				// download_version also sets context.remoteurl, which download_patch later reuses,
				// so it must run before any patch download.
				if (!download_version(ref context))
				{
					Trace.WriteLine("error: failed to download version file",
						CATEGORY);
					return false;
				}

				read_version_info(context.local_version_file_tmp,
					ref context.remote_version);

				// Versions are compared as plain integers read from the version files.
				if (context.local_version.version == context.remote_version.version)
				{
					Trace.WriteLine("local and remote versions are identical",
						CATEGORY);
					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_CURRENT;
					context.parm["DOWNLOADFINALSTATEERROR"] =
						"";

					return true;
				}
				else if (context.local_version.version >
					context.remote_version.version)
				{
					// When the local copy is ahead of the server by more than the
					// HTTPRESUMETIMESTAMPTHRESHOLD value it is replaced by a full download;
					// otherwise it is kept and reported as CURRENT. With a value of 5, local 20
					// and remote 12 differ by 8 and trigger a full download.
					int diffthreshhold = (int)context.parm["HTTPRESUMETIMESTAMPTHRESHOLD"];
					if ((context.local_version.version-context.remote_version.version) > diffthreshhold)
					{
						Trace.WriteLine(
							"warning: Local version newer than remote version, downloading full version",
							CATEGORY);
						return download_full_update(ref context);
					}
					else
					{
						context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_CURRENT;
						context.parm["DOWNLOADFINALSTATEERROR"] =
							"";

						return true;
					}
				}
				else
				{
					// oldestpatch is the lowest version the server still has patches from; local
					// version 8 with oldestpatch 10 cannot be patched and gets the full package.
					if (context.local_version.version < context.remote_version.oldestpatch)
					{
						Trace.WriteLine("warning: Patch file not availeable on update server, downloading full update", CATEGORY);
						return download_full_update(ref context);
					}

					// Published in the shared table next to the PATCH, OLDFILE and NEWFILE keys
					// set in _download_patch.
					context.parm["AUDIFFFROMVERSION"]			= context.local_version.version;
					context.parm["AUDIFFTOVERSION"]				= context.remote_version.version;

					// Each attempt downloads and applies the patch again; after MAXDIFFRRETRIES
					// failures, or at once when it is 0, the full package is downloaded instead.
					// Pauses use the same random delay range as DoWork.
					int maxretries = (int)context.parm["MAXDIFFRRETRIES"];
						
					bool retVal = false;

					for ( int i = 0; i < maxretries && ! retVal; i++)
					{
						retVal = _download_patch(ref context);

						if (retVal)
						{
							return true;
						}
						if ( i != maxretries - 1)
						{
							int delay = context.random.Next((int)context.parm["MINRANDOMDELAY"],(int)context.parm["MAXRANDOMDELAY"]);
						
							Trace.WriteLine("Waiting " + delay + " seconds", CATEGORY);
							
							Thread.Sleep ( delay * 1000 );
						}
					}

					Trace.WriteLine("error: Failed to apply patch, downloading full update", CATEGORY);

					return download_full_update(ref context);
				}
			}
		}

		/// <summary>
		/// Downloads the patch and hands it to the diff plug-in with the current inner zip as
		/// OLDFILE and a .tmp file as NEWFILE. The result is accepted only if the plug-in reports
		/// DIFFFINALSTATE_HAVEPATCHED and the new file's MD5 matches the remote version file. Only
		/// then are the package and version files swapped into place and the package unzipped; a
		/// failure before the swap leaves the old package and local version file untouched.
		/// </summary>
		private bool _download_patch(ref CONTEXT context)
		{
			if (download_patch(ref context))
			{
				Trace.WriteLine("Got patch, apply!", CATEGORY);

				string target_full_file = context.engine_directory + "\\" + context.full_file_name_inner;
				string target_full_file_tmp = target_full_file + ".tmp";
				Trace.WriteLine("target_full_file: " + target_full_file, CATEGORY);
				Trace.WriteLine("target_full_file_tmp: " + target_full_file_tmp, CATEGORY);
				context.parm["PATCH"] = context.local_full_patch_path;
				context.parm["NEWFILE"] = target_full_file_tmp;
				context.parm["OLDFILE"] = target_full_file;
				context.parm["DIFFMETHOD"] = context.remote_version.diffmethod;

				m_AuDiff.DoWork(context.parm, context.aucore);

				// The patch file is removed whatever the diff result, so each retry downloads it
				// again.
				File.Delete(context.local_full_patch_path);

				// A missing DIFFFINALSTATE key counts as failure, as does any state other than
				// HAVEPATCHED.
				if (!context.parm.Contains("DIFFFINALSTATE") ||
					((DIFFFINALSTATE)context.parm["DIFFFINALSTATE"] != DIFFFINALSTATE.DIFFFINALSTATE_HAVEPATCHED))

				{
					Trace.WriteLine("error: Failed to apply patch", CATEGORY);
					return false;
				}

				if (!verify_md5(context.remote_version.md5,target_full_file_tmp))
				{
					Trace.WriteLine("error: MD5 hash", CATEGORY);
					return false;
				}

				// Delete then Move because File.Move will not overwrite an existing file.
				File.Delete(target_full_file);
				File.Move(target_full_file_tmp,target_full_file);

				// The version file from download_version becomes the local version, so the next
				// run compares against the patched version.
				File.Delete(context.local_version_file);
				File.Move(context.local_version_file_tmp,context.local_version_file);

				File.Delete(context.local_version_file_checked);
				// The .checked reference is refreshed too, keeping check mode in step with the
				// installed package.
				File.Copy(context.local_version_file,
					context.local_version_file_checked);
					
				// The patched inner zip is extracted next to itself into a .unzipped folder, which
				// is reported as DOWNLOADFINALUPDATEDIRECTORY.
				context.unzip_source_file = target_full_file;
				context.unzip_target_dir = target_full_file + ".unzipped";
				if ( UnZip(ref context))
				{
					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_UPTODATE;
					context.parm["DOWNLOADFINALUPDATEDIRECTORY"] = context.unzip_target_dir;
					context.parm["DOWNLOADFINALSTATEERROR"] =
						"";

					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				Trace.WriteLine("error: Failed to download patch file",
					CATEGORY);
				return false;
			}
		}
		
		/// <summary>
		/// Prepares a POST for the patch file, whose name comes from both versions: base av, local
		/// 12 and remote 15 give av_rev12to15.bin. It sets no remoteurl of its own and relies on
		/// the one download_version set, and it may resume depending on USEHTTPRESUMEDIFFUPDATE.
		/// </summary>
		private bool download_patch(ref CONTEXT context)
		{
			Trace.WriteLine("AuDownload::download_patch()", CATEGORY);

			// Marks in the shared table that this run took the patch path; download_full_update
			// sets it to false.
			context.parm["AUUPDATEDDIFF"]	= true;

			//
			// file name
			//
			context.patch_file_name = context.basename + "_rev" +
				context.local_version.version + "to" +
				context.remote_version.version + ".bin";
			context.local_full_patch_path = context.engine_directory + "\\" +
				context.patch_file_name;
			string remote_patch_path = context.remotepath + "/" +
				context.patch_file_name;
					
			Trace.WriteLine("patch_file_name: " + context.patch_file_name, CATEGORY);
			Trace.WriteLine("context.local_full_patch_path: " + context.local_full_patch_path, CATEGORY);
			Trace.WriteLine("remote_patch_path: " + remote_patch_path, CATEGORY);

			// Patches are accepted only as application/octet-stream.
			context.accepted_content_type.Clear();

			context.accepted_content_type.Add("application/octet-stream");

			context.postdata = 
				"license="			+ context.licensekey +
				"&path="			+ remote_patch_path +
				"&email="			+ context.administratoremail +
				"&prodcode="		+ context.prodcode +
				"&prodver="			+ context.prodver +
				"&build="			+ context.build +
				"&InstallID="		+ context.installID;

			context.localdownloadpath = context.local_full_patch_path;

			// hide_license masks the license key before the form data reaches the trace log.
			Trace.WriteLine("postdata: " + hide_license(context.postdata, context.licensekey), CATEGORY);
			Trace.WriteLine("remoteurl: " + context.remoteurl, CATEGORY);
			Trace.WriteLine("localdownloadpath: " + context.localdownloadpath, CATEGORY);

			context.internal_use_http_resume =
				(bool)context.parm["USEHTTPRESUMEDIFFUPDATE"];

			// true makes the downloader add each received chunk to AUDOWNLOADSIZE.
			return DownloadFilePost(ref context,true);
		}

		/// <summary>
		/// Downloads the full package as an outer zip holding the version file and the inner
		/// package zip. The outer zip is extracted, and the inner zip's MD5 is checked against that
		/// version file. Both files are then copied into the engine directory, overwriting old
		/// copies, and the inner zip is extracted into its own .unzipped folder, which is reported
		/// as the update directory.
		/// </summary>
		private bool download_full_update(ref CONTEXT context)
		{
			Trace.WriteLine("AuDownload::download_full_update()", CATEGORY);

			context.parm["AUUPDATEDDIFF"]	= false;

			context.accepted_content_type.Clear();

			// Both common zip content types are accepted.
			context.accepted_content_type.Add("application/zip");
			context.accepted_content_type.Add("application/x-zip-compressed");

			context.postdata = 
				"license="			+ context.licensekey +
				"&path="			+ context.remote_full_file +
				"&email="			+ context.administratoremail +
				"&prodcode="		+ context.prodcode +
				"&prodver="			+ context.prodver +
				"&build="			+ context.build+
				"&InstallID="		+ context.installID;

			// Every request is POSTed to the same license endpoint path on the chosen server;
			// which file comes back depends on the path form field.
			context.remoteurl			= context.current_server + "/license/landetro.key";
			context.localdownloadpath	= context.local_full_file_tmp;

			// The first UnZip extracts the downloaded outer zip; these two fields are changed
			// below for the second UnZip.
			context.unzip_source_file = context.localdownloadpath;
			context.unzip_target_dir = context.unzip_source_file + ".unzipped";

			Trace.WriteLine("postdata: " + hide_license(context.postdata, context.licensekey), CATEGORY);
			Trace.WriteLine("remoteurl: " + context.remoteurl, CATEGORY);
			Trace.WriteLine("localdownloadpath: " + context.localdownloadpath, CATEGORY);
			Trace.WriteLine("unzip_source_file: " + context.unzip_source_file, CATEGORY);
			Trace.WriteLine("unzip_target_dir: " + context.unzip_target_dir, CATEGORY);


			// Full downloads use the same resume switch as patches.
			context.internal_use_http_resume =
				(bool)context.parm["USEHTTPRESUMEDIFFUPDATE"];

			if (DownloadFilePost(ref context,true))
			{
				if (UnZip(ref context))		
				{
					VERSIONINFO versioninfo = new VERSIONINFO();

					string version_file =
						context.unzip_target_dir +
						"\\" + context.version_file_name;

					string target_full_file =
						context.engine_directory + "\\" + 
						context.full_file_name_inner;

					string downloaded_full_file =
						context.unzip_target_dir + "\\" +
						context.full_file_name_inner;

					Trace.WriteLine("version_file: " + version_file, CATEGORY);
					Trace.WriteLine("target_full_file: " + target_full_file, CATEGORY);
					Trace.WriteLine("downloaded_full_file: " + downloaded_full_file, CATEGORY);

					// The version file inside the outer zip, not the one from download_version,
					// supplies the MD5 checked below.
					read_version_info(version_file, ref versioninfo);

					if (!verify_md5(versioninfo.md5,downloaded_full_file))
					{
						Trace.WriteLine("error: MD5 hash", CATEGORY);
						return false;
					}

					// Copying with overwrite true replaces any older local version file and
					// package, unlike the Delete and Move pairs used elsewhere.
					File.Copy(version_file,
						context.engine_directory + "\\" +
						context.version_file_name, true);
					File.Copy(downloaded_full_file,
						target_full_file, true);

					context.unzip_source_file = target_full_file;
					context.unzip_target_dir = target_full_file + ".unzipped";

					if (UnZip(ref context))
					{
						context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_UPTODATE;
						context.parm["DOWNLOADFINALUPDATEDIRECTORY"] = context.unzip_target_dir;
						context.parm["DOWNLOADFINALSTATEERROR"] =
							"";

						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}

		}

		/// <summary>
		/// Hashes the whole file and compares its Base64 form with the expected value, ignoring
		/// case. Exceptions, such as a missing file from FileMode.Open, propagate to the caller.
		/// </summary>
		private bool verify_md5(string MD5Base64, string file)
		{
			Trace.WriteLine("AuDownload::verify_md5("+MD5Base64+","+file+")",CATEGORY);

			MD5 md5 = new MD5CryptoServiceProvider(); 
            
			FileStream fs = new FileStream(file, FileMode.Open);

			byte[] result = md5.ComputeHash(fs);

			Trace.WriteLine("calculated MD5: " + Convert.ToBase64String(result), CATEGORY);

			fs.Close();

			return string.Compare(MD5Base64,Convert.ToBase64String(result),true)==0;
		}

		/// <summary>
		/// Fetches the remote version file into local_version_file_tmp. It sets remoteurl, which
		/// download_patch reuses, never resumes, and does not count toward AUDOWNLOADSIZE.
		/// </summary>
		private bool download_version(ref CONTEXT context)
		{
			Trace.WriteLine("AuDownload::download_version()", CATEGORY);

			context.accepted_content_type.Clear();

			// Only text/plain is accepted; the downloaders strip parameters such as a charset from
			// text/plain replies before comparing.
			context.accepted_content_type.Add("text/plain");

			context.postdata = 
				"license="			+ context.licensekey +
				"&path="			+ context.remote_version_file +
				"&email="			+ context.administratoremail +
				"&prodcode="		+ context.prodcode +
				"&prodver="			+ context.prodver +
				"&build="			+ context.build +
				"&InstallID="		+ context.installID;

			context.remoteurl			= context.current_server + "/license/landetro.key";
			context.localdownloadpath	= context.local_version_file_tmp;

			Trace.WriteLine("postdata: " + hide_license(context.postdata, context.licensekey), CATEGORY);
			Trace.WriteLine("remoteurl: " + context.remoteurl, CATEGORY);
			Trace.WriteLine("localdownloadpath: " + context.localdownloadpath, CATEGORY);

			context.internal_use_http_resume = false;

			return DownloadFilePost(ref context,false);
		}

		/// <summary>
		/// Reads the version file as INI data from the section named versiononfo. Missing integer
		/// keys become 0. MD5 and diffmethod are assigned only when a non-empty value was read;
		/// otherwise the VERSIONINFO keeps what it held. The 500-character buffer is reused for
		/// both strings.
		/// </summary>
		private void read_version_info(string version_file,
			ref VERSIONINFO versioninfo)
		{
			Trace.WriteLine("AuDownload::read_version_info(" + version_file + ")", CATEGORY);

			StringBuilder temp = new StringBuilder(500);

			// A missing file or key yields version 0.
			versioninfo.version =			
				GetPrivateProfileInt(
				"versiononfo",
				"version",
				0,
				version_file);

			uint length = GetPrivateProfileString(
				"versiononfo",
				"MD5",
				"",
				temp,
				(uint)temp.Capacity,
				version_file);

			if ( length > 0 )
			{
				versioninfo.md5 = temp.ToString();
			}

			versioninfo.oldestpatch =			
				GetPrivateProfileInt(
				"versiononfo",
				"oldestpatch",
				0,
				version_file);

			// Any non-zero nopatch value reads as true.
			versioninfo.nopatch =			
				GetPrivateProfileInt(
				"versiononfo",
				"nopatch",
				0,
				version_file) == 0 ? false : true;

			length = GetPrivateProfileString(
				"versiononfo",
				"diffmethod",
				"",
				temp,
				(uint)temp.Capacity,
				version_file);

			if ( length > 0 )
			{
				versioninfo.diffmethod = temp.ToString();
			}

			Trace.WriteLine("version: " + versioninfo.version, CATEGORY);
			Trace.WriteLine("md5: " + versioninfo.md5, CATEGORY);
			Trace.WriteLine("oldestpatch: " + versioninfo.oldestpatch, CATEGORY);
			Trace.WriteLine("nopatch: " + versioninfo.nopatch, CATEGORY);
			Trace.WriteLine("diffmethod: " + versioninfo.diffmethod, CATEGORY);
		}
		
		/// <summary>
		/// Loads the diff plug-in named in the plugins XML and initialises it. Returns false when
		/// the XML cannot be read or the type cannot be created or initialised; a patch can only be
		/// applied after a successful call.
		/// </summary>
		public bool Init()
		{
			Trace.WriteLine("AuDownload::Init()", CATEGORY);

			PLUGINS plugins = new PLUGINS();

			if (!read_plugins_config(ref plugins) )
			{
				return false;
			}

			try {
				// CreateInstance with an assembly name and a type name returns an ObjectHandle;
				// Unwrap yields the object, which must implement IAUPlugin or the cast throws into
				// the catch.
				ObjectHandle handle = Activator.CreateInstance(
					plugins.diffassembly,
					plugins.diffobjectclass);
				m_AuDiff = (IAUPlugin)handle.Unwrap();

				m_AuDiff.Init();

			} catch (Exception ex) {
				Trace.WriteLine("error: loading plug-ins exception " + ex.Message, CATEGORY);
				return false;
			}

			return true;
		}

		/// <summary>
		/// The XML sits next to this assembly, named after its file plus .plugins.xml. Each
		/// DiffPlugin child of the Plugins root supplies assembly and objectclass attributes, and
		/// when several exist the last one wins. Any error, such as a missing file, returns false.
		/// </summary>
		private bool read_plugins_config(ref PLUGINS plugins)
		{
			Trace.WriteLine("AuDownload::read_plugins_config()", CATEGORY);

			try	{
				string filename = new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath + ".plugins.xml";
					
				StreamReader pluginreader = new StreamReader(filename);

				// XmlDocument.Load throws on malformed XML before the XPath pass reads the file a
				// second time.
				XmlDocument document = new XmlDocument();
				document.Load(pluginreader);
				pluginreader.Close();

				XPathDocument doc = new XPathDocument(filename);

				XPathNavigator nav = doc.CreateNavigator();

				XPathExpression expr = nav.Compile("/Plugins/*");

				XPathNodeIterator iterator = nav.Select(expr);
				
				while (iterator.MoveNext())
				{
					if ( iterator.Current.LocalName.Equals("DiffPlugin"))
					{
						plugins.diffassembly =
							iterator.Current.GetAttribute("assembly","");
						plugins.diffobjectclass =
							iterator.Current.GetAttribute("objectclass","");
					}
				}

				return true;
			}
			catch ( Exception ex )
			{
				Trace.WriteLine(
					"error: Reading plugin config: " + ex.Message);
					
				return false;
			}
		}
		
		/// <summary>
		/// Shuts down the diff plug-in if one was loaded and drops the reference, so Init must run
		/// again before another patch.
		/// </summary>
		public void Uninit()
		{
			Trace.WriteLine("AuDownload::Uninit()", CATEGORY);

			if ( m_AuDiff != null )
			{
				m_AuDiff.Uninit();
			}
			m_AuDiff = null;
		}

		/// <summary>
		/// Copies settings from the shared table into the CONTEXT. A missing string key just yields
		/// null, but a missing bool or int key, or any value of the wrong type, throws; the error
		/// is logged and DoWork returns without downloading.
		/// </summary>
		private bool init_context(Hashtable parm, ref CONTEXT context)
		{
			Trace.WriteLine("AuDownload::init_context()", CATEGORY);

			try
			{
				//
				// copy all needed parameters from  the general parameter table 
				// to our internal context structure 
				//
				context.engineid					= (string)parm["ENGINEID"];
				context.workingdirectorybase		= (string)parm["WORKINGDIRECTORYBASE"];
				context.basename					= (string)parm["BASENAME"];
				context.checkupdates				= (bool)parm["CHECKUPDATES"];
				context.remotepath					= (string)parm["REMOTEPATH"];
				context.user						= (string)parm["USER"];
				context.password					= (string)parm["PASSWORD"];
				context.proxyenabled				= (bool)parm["PROXYENABLED"];
				context.proxyeserver				= (string)parm["PROXYESERVER"];
				context.proxyport					= (int)parm["PROXYPORT"];
				context.proxyauthenabled			= (bool)parm["PROXYAUTHENABLED"];
				context.proxyuser					= (string)parm["PROXYUSER"];
				context.proxypw						= (string)parm["PROXYPW"];
				context.differentialupdate			= (bool)parm["DIFFERENTIALUPDATE"];
				context.licensekey					= (string)parm["LICENSEKEY"];
				context.administratoremail			= (string)parm["ADMINISTRATOREMAIL"];
				context.prodcode					= (string)parm["PRODCODE"];
				context.prodver						= (string)parm["PRODVER"];
				context.build						= (string)parm["BUILD"];
				context.installID					= (string)parm["INSTALLID"];
				// -1 marks both values as unknown until a transfer's first response sets them.
				context.content_length				= -1;
				context.bytes_received_total		= -1;
			}
			catch (Exception e)
			{	
				Trace.WriteLine("error: initializing context exception " + e.ToString(), CATEGORY);
				return false;
			}
			return true;
		}

		//
		//	HTTP file downloader w/HTTP Post and optional HTTP resume
		//
		private bool DownloadFilePost(ref CONTEXT context, bool update_downloadcount)
		{
			context.bytes_received_total		= 0;
			context.download_first_part			= true;

			if (!context.internal_use_http_resume)
				return DownloadFilePost2(ref context,update_downloadcount);

			bool done = false;
			bool retVal = false;

			//
			//	Server might require multiple HTTP requests due to request time limit
			//	First request is HTTP POST, all subsequent are HTTP GET
			//
			while(!done)
			{
				if (context.download_first_part)
				{
					retVal = DownloadFilePost2(ref context,update_downloadcount);
				}
				else
				{
					retVal = DownloadFileDirect(ref context,update_downloadcount);
				}

				// ContentLength is -1 when the response carried no length, so whatever arrived is
				// taken as complete.
				if ((context.content_length == -1) || 
					(context.content_length == context.bytes_received_total))
				{
					// all data downloaded
					break;
				}

				if (context.bytes_received_in_last_request == 0)
				{
					retVal = false;
					// we didn't download anything in the last request, and we 
					// haven't got all data yet, so give up....
					break;
				}
				
				context.download_first_part = false;
			}
			return retVal;
		}


		//
		//	HTTP file downloader w/HTTP Post
		//
		private bool DownloadFilePost2(ref CONTEXT context, bool update_downloadcount)
		{
			Trace.WriteLine("AuDownload::DownloadFilePost()", CATEGORY);

			// Counted per request so DownloadFilePost can tell whether this request made progress.
			context.bytes_received_in_last_request = 0;

			BinaryWriter bw = null;
			BinaryReader br = null;
			HttpWebResponse response = null;

			try
			{
				//
				//	setup Http Post Request
				//
				string strServer = context.current_server;

				// Create a new WebRequest Object to the mentioned URL.
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(context.remoteurl);

				//
				//	Credentials
				CredentialCache myCredentialCache = new CredentialCache ();
				// Basic credentials are registered for both the request URL and the server root;
				// PreAuthenticate lets later requests send them without waiting for a challenge.
				myCredentialCache.Add (new Uri(context.remoteurl), "Basic", new NetworkCredential (context.user, context.password));
				myCredentialCache.Add (new Uri(strServer), "Basic", new NetworkCredential (context.user, context.password));
				
				request.Credentials = myCredentialCache;
				request.PreAuthenticate = true;

				//
				//	Proxy Server
				//
				if (context.proxyenabled)
				{
					// optional proxy server setup
					WebProxy myWebProxy = new WebProxy (context.proxyeserver+":"+context.proxyport);

					//
					//	Proxy Server Credentials
					//
					if (context.proxyauthenabled)
					{
						// Proxy credentials use an empty domain; without proxy authentication the
						// process's default credentials are offered.
						NetworkCredential credentials = new NetworkCredential(context.proxyuser,context.proxypw,"");
						myWebProxy.Credentials = credentials;
					}
					else
					{
						myWebProxy.Credentials = CredentialCache.DefaultCredentials;
					}
				
					request.Proxy = myWebProxy;
				}

				//
				// Send a "HTTP POST"
				//			
				RequestState myRequestState = new RequestState(ref context);			
				myRequestState.Request = request;

				request.ContentType="application/x-www-form-urlencoded";
				myRequestState.PostData = context.postdata;
				myRequestState.Request.Method = "POST";
				myRequestState.Request.ContentType = "application/x-www-form-urlencoded";

				// On resumed parts the Range header starts at the number of bytes already written
				// to the file.
				if (context.internal_use_http_resume && (!context.download_first_part))
				{
					request.AddRange(Convert.ToInt32(context.bytes_received_total));
				}


				Trace.WriteLine("Starting async request", CATEGORY);
				// The event is reset before BeginGetRequestStream so an earlier signal cannot
				// release the wait. ReadCallback writes the form data and sets the RequestState's
				// event in its finally block; GetResponse follows only after the body is written.
				context.allDone.Reset();
				request.BeginGetRequestStream(
					new AsyncCallback (ReadCallback), myRequestState);
				context.allDone.WaitOne();

				Trace.WriteLine("async request started, getting response", CATEGORY);

				response = (HttpWebResponse)request.GetResponse();
				
				Trace.WriteLine("got reponse", CATEGORY);

				//
				//	store for later...
				//
				context.http_status_code = response.StatusCode;

				Trace.WriteLine("StatusCode: " + response.StatusCode, CATEGORY);
				Trace.WriteLine("Last modified: " + response.LastModified.ToString(),CATEGORY);


				// The first part's Last-Modified is the baseline. A later part whose timestamp
				// differs from it by more than HTTPRESUMETIMESTAMPTHRESHOLD seconds is taken as a
				// different file, and the request fails.
				if (context.download_first_part)
				{
					context.last_modified_first_part	= response.LastModified;
				}
				else
				{
					context.last_modified_last_part		= response.LastModified;

					TimeSpan diff = context.last_modified_last_part.Subtract(context.last_modified_first_part);
					if ( Math.Abs(Convert.ToInt32(diff.TotalSeconds)) >
						(int)context.parm["HTTPRESUMETIMESTAMPTHRESHOLD"])
					{
						Trace.WriteLine("time difference too large (" +
							Math.Abs(Convert.ToInt32(diff.TotalSeconds)) +
							" seconds)",CATEGORY);
						return false;
					}
				}
								

				context.content_range				= "";			

				// A Content-Range header, when present, must parse and agree with the transfer so
				// far. With 500 bytes received and Content-Length 2000, bytes 500-1999/2000
				// passes, while a different total or start fails the request. Responses without
				// the header skip this check.
				foreach ( string headerkey in response.Headers.Keys)
				{
					if (headerkey == "Content-Range")
					{
						context.content_range		= response.Headers[headerkey];
						Trace.WriteLine("Content-Range: " + context.content_range,CATEGORY);

						long start,end,total;
						
						if (parse_content_range(
							context.content_range,
							out start,
							out end,
							out total) == true )
						{
							// determine expected length of content
							if ( total != context.content_length)
							{
								Trace.WriteLine("warning: content length mismatch, got " + total +
									", expetected " + context.content_length,CATEGORY);
								return false;
							}
							if ( start != context.bytes_received_total )
							{
								Trace.WriteLine("warning: range position mismatch, got " + start +
									", expected " + context.bytes_received_total,CATEGORY);
							
								return false;
							}
						}
						else
						{
							return false;
						}
						break;
					}
				}

				Trace.WriteLine("response URI: " + response.ResponseUri, CATEGORY);
				// Saved so DownloadFileDirect can GET later parts from the URI the server actually
				// answered from, after any redirect.
				context.content_uri = response.ResponseUri.ToString();
				
				// Only the first response defines the expected total; ranged replies report only
				// their own part's length.
				if (context.download_first_part)
				{
					context.content_length		= response.ContentLength;
				}

				string r_content_type = response.ContentType;
				
				Trace.WriteLine("Content-Length: " + response.ContentLength, CATEGORY);

                // Drops parameters such as charset so text/plain replies match the accepted list;
                // other types must match exactly as sent.
                if ( r_content_type.StartsWith("text/plain"))
                {
					r_content_type = "text/plain";
                }

				if ( context.accepted_content_type.Contains(r_content_type))
				{
					br = new BinaryReader (response.GetResponseStream());
					FileStream destinationfile = null;
			
					// Resumed parts append to the partial file; otherwise the file is recreated,
					// discarding any earlier content.
					if (context.internal_use_http_resume  && (!context.download_first_part))
					{
						destinationfile		= new FileStream(context.localdownloadpath, FileMode.Append);
						bw					= new BinaryWriter (destinationfile);
					}
					else
					{
						destinationfile		= new FileStream(context.localdownloadpath, FileMode.Create);
						bw					= new BinaryWriter (destinationfile);
					}


					// Read returns 0 at the end of the response stream, which ends the copy loop.
					byte[] fileData = new byte[8192];
					
					int read = br.Read (fileData, 0, 8192);

					while (read > 0)
					{
						bw.Write (fileData, 0, read);

						context.bytes_received_total				= context.bytes_received_total + read;
						context.bytes_received_in_last_request		= context.bytes_received_in_last_request + read;
				
						// AUDOWNLOADSIZE must already hold a long; the running total grows by each
						// chunk written.
						if (update_downloadcount)
						{
							long totalsize = (long)context.parm["AUDOWNLOADSIZE"];

							totalsize += Convert.ToInt64(read);

							context.parm["AUDOWNLOADSIZE"] = totalsize;
						}

						read = br.Read(fileData, 0, 8192);

						// The stop event is polled without blocking after each chunk; a stop
						// returns false and leaves the partial file on disk.
						if (context.stopevent.WaitOne(0,false))
						{
							Trace.WriteLine("Stop requested",CATEGORY);
							return false;
						}
					}

					response.Close();

					return true;
				}
				else
				{
					Trace.WriteLine("error: unexpected ContentType: " + response.ContentType, CATEGORY);
					Trace.WriteLine("error: StatusCode: " + (int)response.StatusCode, CATEGORY);

					// A reply of any content type outside the accepted list is reported as NOFILE
					// together with its status and type.
					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_NOFILE;
					context.parm["DOWNLOADFINALSTATEERROR"] =
						"Status: " + (int)response.StatusCode +
						" ContentType: " + response.ContentType;

					return false;
				}
			}
			catch ( WebException ex )
			{
				Trace.WriteLine("error: Web request error",CATEGORY);
					
				// ProtocolError means the server answered with an error status, so the response is
				// there to supply the code and description stored in DOWNLOADFINALSTATEERROR. Any
				// other status, such as a timeout or name lookup failure, is reported as CONNERR
				// with the exception message.
				if ( ex.Status == WebExceptionStatus.ProtocolError)
				{
					Trace.WriteLine("error: Protocol error",CATEGORY);
					Trace.WriteLine("error: Status: " + (int)((HttpWebResponse)ex.Response).StatusCode,CATEGORY);
						
					if (((HttpWebResponse)ex.Response).StatusDescription!=null)
					{
						Trace.WriteLine("error: Status Description: " + ((HttpWebResponse)ex.Response).StatusDescription,CATEGORY);
					}
                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_PROTOCOLERR;
					context.parm["DOWNLOADFINALSTATEERROR"] =
						"Server response: " +(int)((HttpWebResponse)ex.Response).StatusCode + " " +
						  (((HttpWebResponse)ex.Response).StatusDescription!=null ? 
						   ((HttpWebResponse)ex.Response).StatusDescription : "");
				}
				else
				{
					Trace.WriteLine("error: Status: " + ex.Status,CATEGORY);
					Trace.WriteLine("error: Message: " + ex.Message,CATEGORY);
						
					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_CONNERR;
					context.parm["DOWNLOADFINALSTATEERROR"] = ex.Message;
				}
				return false;
			}
			catch ( Exception ex )
			{
                Trace.WriteLine("error: DownloadFilePost2() exception: " + ex.ToString(), CATEGORY);
				context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_OTHERERR;
				context.parm["DOWNLOADFINALSTATEERROR"] = ex.Message;
				return false;
			}
			finally
			{
				// Closing the BinaryWriter and BinaryReader also closes the file and response
				// streams beneath them.
				if (bw != null)
				{
					bw.Close();
				}

				if (br != null)
				{
					br.Close();
				}

				if (response != null)
				{
					response.Close();
				}

			}
		}

		//
		//	HTTP direct file downloader w/optional HTTP Resume
		//	
		private bool DownloadFileDirect(ref CONTEXT context, bool update_downloadcount)
		{
			// Works like DownloadFilePost2 but sends a plain GET to content_uri with no form body;
			// DownloadFilePost uses it for the second and later parts of a resumed transfer. Its
			// timestamp check uses a fixed limit of 5 hours instead of the threshold parameter,
			// and it leaves content_uri unchanged.
			Trace.WriteLine("AuDownload::DownloadFileDirect()", CATEGORY);

			context.bytes_received_in_last_request = 0;

			BinaryWriter bw				= null;
			BinaryReader br				= null;
			HttpWebResponse response	= null;

			try
			{
				//
				//	setup Http Get Request
				//
				string strServer = context.current_server; 

				// Create a new WebRequest Object to the mentioned URL.
				HttpWebRequest request = 
					(HttpWebRequest)WebRequest.Create(context.content_uri);

				//
				//	Credentials
				CredentialCache myCredentialCache = new CredentialCache ();
				// Credentials are registered for remoteurl and the server root, while the request
				// itself goes to content_uri.
				myCredentialCache.Add (new Uri(context.remoteurl), "Basic", new NetworkCredential (context.user, context.password));
				myCredentialCache.Add (new Uri(strServer), "Basic", new NetworkCredential (context.user, context.password));
				
				request.Credentials = myCredentialCache;
				request.PreAuthenticate = true;

				//
				//	Proxy Server
				//
				if (context.proxyenabled)
				{
					// optional proxy server setup
					WebProxy myWebProxy = new WebProxy (context.proxyeserver+":"+context.proxyport);

					//
					//	Proxy Server Credentials
					//
					if (context.proxyauthenabled)
					{
						NetworkCredential credentials = new NetworkCredential(context.proxyuser,context.proxypw,"");
						myWebProxy.Credentials = credentials;
					}
					else
					{
						myWebProxy.Credentials = CredentialCache.DefaultCredentials;
					}
				
					request.Proxy = myWebProxy;
				}

				//
				// Send a "HTTP Get"
				//			
				if (context.internal_use_http_resume && (!context.download_first_part))
				{
					request.AddRange(Convert.ToInt32(context.bytes_received_total));
				}

				request.Method	= "GET";
				response		= (HttpWebResponse)request.GetResponse();
				
				Trace.WriteLine("got reponse", CATEGORY);

				//
				//	store for later...
				//
				context.http_status_code = response.StatusCode;

				Trace.WriteLine("StatusCode: " + response.StatusCode, CATEGORY);
				Trace.WriteLine("Last modified: " + response.LastModified.ToString(), CATEGORY);

				if (context.download_first_part)
				{
					context.last_modified_first_part	= response.LastModified;
				}
				else
				{
					context.last_modified_last_part		= response.LastModified;

					TimeSpan diff = context.last_modified_last_part.Subtract(context.last_modified_first_part);
					// Parts stamped 10:00 and 16:30 differ by 6.5 hours and fail; 10:00 and 14:00
					// pass.
					if ( Math.Abs(diff.TotalHours) > 5 )
					{
						Trace.WriteLine("time difference too large (" +
							Math.Abs(diff.TotalHours) +
							" hours)",CATEGORY );
						return false;
					}
				}

				context.content_range				= "";			

				foreach ( string headerkey in response.Headers.Keys)
				{
					if (headerkey == "Content-Range")
					{
						context.content_range		= response.Headers[headerkey];
						Trace.WriteLine("Content-Range: " + context.content_range,CATEGORY);

						long start,end,total;
						
						if (parse_content_range(
							context.content_range,
							out start,
							out end,
							out total) == true )
						{
							// determine expected length of content
							if ( total != context.content_length)
							{
								Trace.WriteLine("warning: content length mismatch, got " + total +
									", expetected " + context.content_length,CATEGORY);
								return false;
							}
							if ( start != context.bytes_received_total )
							{
								Trace.WriteLine("warning: range position mismatch, got " + start +
									", expected " + context.bytes_received_total,CATEGORY);
							
								return false;
							}
						}
						else
						{
							return false;
						}
						break;
					}
				}

				Trace.WriteLine("response URI: " + response.ResponseUri, CATEGORY);

				if (context.download_first_part)
				{
					context.content_length		= response.ContentLength;
				}

				string r_content_type = response.ContentType;
				
				Trace.WriteLine("Content-Length: " + response.ContentLength, CATEGORY);

                if ( r_content_type.StartsWith("text/plain"))
                {
					r_content_type = "text/plain";
                }

				if ( context.accepted_content_type.Contains(r_content_type) )
				{
					br = new BinaryReader (response.GetResponseStream());
			
					FileStream destinationfile = null;
			
					if (context.internal_use_http_resume  && (!context.download_first_part))
					{
						destinationfile= new FileStream(context.localdownloadpath, FileMode.Append);
						bw				= new BinaryWriter (destinationfile);
					}
					else
					{
						destinationfile = new FileStream(context.localdownloadpath, FileMode.Create);
						bw				= new BinaryWriter (destinationfile);
					}

					byte[] fileData = new byte[8192];
					
					int read = br.Read (fileData, 0, 8192);

					while (read > 0)
					{
						bw.Write (fileData, 0, read);

						context.bytes_received_total				= context.bytes_received_total + read;
						context.bytes_received_in_last_request		= context.bytes_received_in_last_request + read;
				
						if (update_downloadcount)
						{
							long totalsize = (long)context.parm["AUDOWNLOADSIZE"];

							totalsize += Convert.ToInt64(read);

							context.parm["AUDOWNLOADSIZE"] = totalsize;
						}

						read = br.Read(fileData, 0, 8192);

						if (context.stopevent.WaitOne(0,false))
						{
							Trace.WriteLine("Stop requested",CATEGORY);
							return false;
						}
					}

					context.allDone.WaitOne();

					response.Close();

					return true;
				}
				else
				{
					Trace.WriteLine("error: unexpected ContentType: " + response.ContentType, CATEGORY);
					Trace.WriteLine("error: StatusCode: " + (int)response.StatusCode, CATEGORY);

					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_NOFILE;
					context.parm["DOWNLOADFINALSTATEERROR"] =
						"Status: " + (int)response.StatusCode +
						" ContentType: " + response.ContentType;

					return false;
				}
			}
			catch ( WebException ex )
			{
				Trace.WriteLine("error: Web request error",CATEGORY);
					
				if ( ex.Status == WebExceptionStatus.ProtocolError)
				{
					Trace.WriteLine("error: Protocol error",CATEGORY);
					Trace.WriteLine("error: Status: " + (int)((HttpWebResponse)ex.Response).StatusCode,CATEGORY);
						
					if (((HttpWebResponse)ex.Response).StatusDescription!=null)
					{
						Trace.WriteLine("error: Status Description: " + ((HttpWebResponse)ex.Response).StatusDescription,CATEGORY);
					}
                    context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_PROTOCOLERR;
					context.parm["DOWNLOADFINALSTATEERROR"] =
						"Server response: " +(int)((HttpWebResponse)ex.Response).StatusCode + " " +
						  (((HttpWebResponse)ex.Response).StatusDescription!=null ? 
						   ((HttpWebResponse)ex.Response).StatusDescription : "");
				}
				else
				{
					Trace.WriteLine("error: Status: " + ex.Status,CATEGORY);
					Trace.WriteLine("error: Message: " + ex.Message,CATEGORY);
						
					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_CONNERR;
					context.parm["DOWNLOADFINALSTATEERROR"] = ex.Message;
				}
				return false;
			}
			catch ( Exception ex )
			{
                Trace.WriteLine("error: DownloadFilePost2() exception: " + ex.ToString(), CATEGORY);
				context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_OTHERERR;
				context.parm["DOWNLOADFINALSTATEERROR"] = ex.Message;
				return false;
			}
			finally
			{
				if (bw != null)
				{
					bw.Close();
				}

				if (br != null)
				{
					br.Close();
				}

				if (response != null)
				{
					response.Close();
				}
			}
		}

		/// <summary>
		/// Parses a header of the form bytes start-end/total, ignoring case, into three numbers:
		/// bytes 500-1999/2000 gives 500, 1999 and 2000. Returns false with all outputs 0 when the
		/// text does not match. Values outside the int range throw in Convert.ToInt32 and also
		/// return false.
		/// </summary>
		private bool parse_content_range(string s,out long start,out long end,out long total)
		{
			start	= 0;
			end		= 0;
			total	= 0;

			try
			{
				Regex rx = new Regex(@"bytes (\d+)\-(\d+)\/(\d+)",RegexOptions.IgnoreCase);

				Match m = rx.Match(s);

				if (m.Success)
				{
					start	= Convert.ToInt32(m.Groups[1].Value,10);
					end		= Convert.ToInt32(m.Groups[2].Value,10);
					total	= Convert.ToInt32(m.Groups[3].Value,10);

					return true;
				}
				else
				{
					Trace.WriteLine("no regex match",CATEGORY);
				}

				return false;

			}
			catch ( Exception ex )
			{
				Trace.WriteLine("parse_content_range exception: " + ex.ToString(), CATEGORY);
				return false;
			}
		}

		/// <summary>
		/// Masks the key in the license field, so license=KEY&amp;path=x becomes
		/// license=***&amp;path=x. Null or empty input is returned as is.
		/// </summary>
		private static string hide_license(string postdata, string licensekey)
		{
			if (string.IsNullOrEmpty(postdata) || string.IsNullOrEmpty(licensekey))
			{
				return postdata;
			}
			return postdata.Replace("license=" + licensekey, "license=***");
		}

		/// <summary>
		/// Completion callback for BeginGetRequestStream: writes the form data into the request
		/// body and closes the stream. Errors are only logged. The finally block signals the
		/// waiting event whenever one was obtained from the RequestState.
		/// </summary>
		private static void ReadCallback (IAsyncResult asynchronousResult)
		{
			Trace.WriteLine("ReadCallback()", CATEGORY);
			Stream postStream				= null;
			ManualResetEvent allDone		= null;
			try
			{
				// Get the RequestState object from AsyncResult.
				RequestState myRequestState	= (RequestState)asynchronousResult.AsyncState;

				// Get the Stream object.
				WebRequest myWebRequest		= myRequestState.Request;			

				allDone						= myRequestState.allDone;
				postStream					= myWebRequest.EndGetRequestStream(asynchronousResult);

				String postData				= myRequestState.PostData;

				// ASCII gives one byte per character, so postData.Length equals the number of
				// bytes written.
				ASCIIEncoding encoding		= new ASCIIEncoding();

				byte[] byteArray			= encoding.GetBytes(postData);
				
				// Add the post data to the web request
				postStream.Write(byteArray, 0, postData.Length);
			}
			catch ( Exception ex )
			{
				Trace.WriteLine("error: ReadCallback exception:" + ex.Message, CATEGORY);
			}
			finally
			{
				if (postStream != null)
				{
					postStream.Close()	;
				}

				if (allDone != null)
				{
					allDone.Set();
				}
			}
		}

		/// <summary>
		/// Extracts every file entry of unzip_source_file into unzip_target_dir. An existing target
		/// has its top-level files deleted first, while subfolders are left alone. Directory
		/// entries are skipped, and each file goes to a path built from its entry name.
		/// unzip_unzpiped_noerror becomes true only when every entry was written.
		/// </summary>
		private bool UnZip(ref CONTEXT context)
		{
			Trace.WriteLine("UnZip()", CATEGORY);

			context.unzip_unzpiped_noerror = false;

			ZipFile z = null;

			try
			{
				DirectoryInfo di = new DirectoryInfo(context.unzip_target_dir);

				if (!di.Exists)
				{
					di.Create();
				}
				else
				{
					foreach (string file in Directory.GetFiles(context.unzip_target_dir))
						    File.Delete(file); 
				}


				// A trailing separator on the root makes the prefix check exact, so a sibling such
				// as x.unzipped2 does not pass as lying inside x.unzipped.
				string target_root = Path.GetFullPath(context.unzip_target_dir);
				if (!target_root.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					target_root += Path.DirectorySeparatorChar;
				}

				z = new ZipFile(context.unzip_source_file);

				foreach (ZipEntry ze in z)
				{			
					Trace.WriteLine("zfile: " + ze.Name, CATEGORY);

					if (ze.IsDirectory)
					{
						Trace.WriteLine("Zip directories not supported", CATEGORY);
						continue;
					}

					Stream zis = z.GetInputStream(ze);

					string dest_file = 
						context.unzip_target_dir + "\\" + ze.Name;

					// GetFullPath resolves .. segments in entry names; an entry that lands outside
					// the target root stops the extraction with UNZIPERR.
					string dest_full = Path.GetFullPath(dest_file);
					if (!dest_full.StartsWith(target_root, StringComparison.OrdinalIgnoreCase))
					{
						Trace.WriteLine("error: zip entry outside target directory: " + ze.Name, CATEGORY);
						context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_UNZIPERR;
						context.parm["DOWNLOADFINALSTATEERROR"] = "Invalid zip entry: " + ze.Name;
						return false;
					}
					
					// A false from SaveZipEntry ends extraction without setting
					// DOWNLOADFINALSTATE.
					if (!SaveZipEntry(dest_full, zis))
					{
						return false;
					}
				}
				context.unzip_unzpiped_noerror = true;
				return true;
			}
			catch ( System.Exception ex )
			{
				Trace.WriteLine("error: UnZip() exception: " + ex.Message, CATEGORY);
				context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_UNZIPERR;
				context.parm["DOWNLOADFINALSTATEERROR"] = ex.Message;
				return false;
			}
			finally
			{
				if ( z!=null)
				{
					z.Close();
				}
			}
		}
  
		//------------------------------------------------------------------------
		// unpack file, copy to temp dir on disk
		//------------------------------------------------------------------------
		bool SaveZipEntry(string strFile,Stream istream)
		{
			// Copies the entry stream into strFile in 8 KB chunks, creating or truncating the
			// file. Errors are logged and return false. Closing the writer closes the file, and
			// the entry stream itself is not closed here.
			Trace.WriteLine("unpack: " + strFile, CATEGORY);

			BinaryWriter bw = null;
            
			try
			{
				FileStream dstFile	= new FileStream(strFile, FileMode.Create);
				bw					= new BinaryWriter (dstFile);

				BinaryReader br		= new BinaryReader (istream);
			
				byte[] fileData = new byte[8192];
						
				int read = br.Read (fileData, 0, 8192);

				while (read > 0)
				{
					bw.Write (fileData, 0, read);
					read = br.Read(fileData, 0, 8192);
				}
				return true;
			}
			catch ( System.Exception ex )
			{
				Trace.WriteLine("error: SaveZipEntry exception: " + ex.Message, CATEGORY);
				return false;
			}
			finally
			{
				if ( bw != null)
				{
					bw.Close();
				}
			}
		}
	}
}
