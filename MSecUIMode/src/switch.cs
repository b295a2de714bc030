/*
 * Switches an installation between IIS hosting and local Cassini hosting of its web UI. It does
 * this by swapping web.config files, rewriting a URL shortcut, toggling plug-ins in asettings.xml,
 * restarting Windows services, storing the UI mode through a ConfigurationService, and rewriting
 * ASP.NET authorization rules. Every method returns true on success; on failure it returns false
 * and puts the caught exception in exc instead of throwing. Paths are built by appending relative
 * names directly to the folder arguments, so those folders must end with a backslash.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Web.Security;
using System.Web.Management;
using System.ServiceProcess;
using System.Security.Principal;
using System.Collections;
using System.Diagnostics;

using SelraNix.ML.CS;

namespace MSecUIMode
{
	public enum TracingTypes
	{
		RegistryKey,
		XmlTraceListener
	}

	/// <summary>
	/// Switch class.
	/// </summary>
	public class Switch
	{
		#region Methodes

		/// <summary>
		/// convertToUiMode 1 parks the active web.config as web.config.iis and promotes
		/// web.config.cassini, and 0 does the reverse. Any other value changes nothing but still
		/// returns true.
		/// </summary>
		internal static bool SwitchConfigfiles(string selranixfolder, int convertToUiMode, out Exception exc)
		{
			exc = null;

			try
			{
				// The stale backup is deleted first because File.Move throws when the destination
				// already exists.
				if (convertToUiMode == 1)
				{
					//IIS -> CassiniAPI
					if (File.Exists(selranixfolder + "WwwConf\\web.config.iis"))
						File.Delete(selranixfolder + "WwwConf\\web.config.iis");
					// Without the Cassini config the switch stops before web.config is renamed, so
					// web.config stays in place.
					if (!File.Exists(selranixfolder + "WwwConf\\web.config.cassini"))
						throw new FileNotFoundException("The local mode config file is missing.", selranixfolder + "WwwConf\\web.config.cassini");
					File.Move(selranixfolder + "WwwConf\\web.config",
						selranixfolder + "WwwConf\\web.config.iis");
					File.Move(selranixfolder + "WwwConf\\web.config.cassini",
						selranixfolder + "WwwConf\\web.config");
				}
				else if (convertToUiMode == 0)
				{
					//CassiniAPI -> IIS
					if (File.Exists(selranixfolder + "WwwConf\\web.config.cassini"))
						File.Delete(selranixfolder + "WwwConf\\web.config.cassini");
					// Mirrors the Cassini check: without the IIS copy, web.config is left
					// untouched.
					if (!File.Exists(selranixfolder + "WwwConf\\web.config.iis"))
						throw new FileNotFoundException("The IIS mode config file is missing.", selranixfolder + "WwwConf\\web.config.iis");
					File.Move(selranixfolder + "WwwConf\\web.config",
						selranixfolder + "WwwConf\\web.config.cassini");
					File.Move(selranixfolder + "WwwConf\\web.config.iis",
						selranixfolder + "WwwConf\\web.config");
				}

				return true;
			}
			catch (Exception e)
			{
				exc = e;

				return false;
			}
		}

		/// <summary>
		/// Overwrites LANDETROMailSecurity.url in mailsecurityfolder with an Internet Shortcut
		/// whose URL line is newshortcut.
		/// </summary>
		internal static bool EditShortcut(string selranixfolder, string mailsecurityfolder, string newshortcut, out Exception exc)
		{
			exc = null;

			try
			{
				StreamWriter sw = new StreamWriter(mailsecurityfolder + "LANDETROMailSecurity.url");
				sw.WriteLine("[InternetShortcut]");
				sw.WriteLine("URL=" + newshortcut);
				sw.Close();
				return true;
			}
			catch (Exception e)
			{
				exc = e;

				return false;
			}
		}

		/// <summary>
		/// Sets Enabled on every PlugIn element at any depth to "true" or "false", since
		/// bool.ToString gives "True"/"False" before lowering.
		/// </summary>
		internal static bool ModifyASettings(string selranixfolder, bool pEnabled, out Exception exc)
		{
			exc = null;

			try
			{
				XmlDocument objDoc = new XmlDocument();
				XmlTextReader objReader = new XmlTextReader(selranixfolder + "Data\\asettings.xml");
				// A null resolver stops the reader from fetching external DTDs or entities while
				// loading.
				objReader.XmlResolver = null;
				using (objReader)
					objDoc.Load(objReader);

				// With no PlugIn elements the file is still saved, unchanged in content.
				XmlNodeList plugInNodes = objDoc.SelectNodes("//PlugIn");

				foreach (XmlElement plugInNode in plugInNodes)
				{
					plugInNode.SetAttribute("Enabled", pEnabled.ToString().ToLower());
				}

				// The reader was closed once loaded, before Save, since the save writes to the
				// same file.
				objDoc.Save(selranixfolder + "Data\\asettings.xml");

				return true;
			}
			catch (Exception e)
			{
				exc = e;

				return false;
			}
		}

		/// <summary>
		/// TimeSpan(0, 0, 300) is 300 seconds; if the service misses a status in time,
		/// WaitForStatus throws and the method returns false. Stop also throws if the service is
		/// not running.
		/// </summary>
		internal static bool ServiceRestart(out Exception exc)
		{
			exc = null;

			try
			{
				ServiceController sc = new ServiceController();
				sc.ServiceName = "csecmlhost";
				sc.Stop();
				sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 300));
				sc.Start();
				sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 300));

				return true;
			}
			catch (Exception e)
			{
				exc = e;

				return false;
			}
		}

		/// <summary>
		/// Stop also stops the services that depend on this one, so the loop below starts each
		/// dependent again after the main service is running.
		/// </summary>
		internal static bool RestartService(string servicename, out Exception exc)
		{
			exc = null;

			try
			{
				ServiceController sc = new ServiceController();
				sc.ServiceName = servicename;
				sc.Stop();
				sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 300));
				sc.Start();
				sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 300));

				foreach (ServiceController dsc in sc.DependentServices)
				{
					dsc.Start();
					dsc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 300));
				}

				return true;
			}
			catch (Exception e)
			{
				exc = e;

				return false;
			}
		}

		/// <summary>
		/// The general rule is read, given the new UIMODE value and written back. If Read, SetValue
		/// or Write throws, Close is not reached.
		/// </summary>
		internal static bool SetUIMode(int uimode, ConfigurationService m_cs, out Exception exc)
		{
			exc = null;

			try
			{
				IRule ruleGeneral = m_cs.Read("Rule://general/<General>");
				ruleGeneral.SetValue("UIMODE", uimode);
				m_cs.Write(ruleGeneral, false);
				ruleGeneral.Close();

				return true;
			}
			catch (Exception e)
			{
				exc = e;

				return false;
			}
		}

		/// <summary>
		/// users maps "configUsers", "quarUsers" and "rssUsers" to ArrayLists of UserObject. A
		/// missing key makes the foreach throw, so nothing is saved and false is returned.
		/// </summary>
		internal static bool WriteUsers(Hashtable users, string xpath, string quarxpath, string selranixfolder, out Exception exc)
		{
			exc = null;

			try
			{
				XmlDocument objDoc = new XmlDocument();
				XmlTextReader objReader = new XmlTextReader(selranixfolder + "WwwConf\\web.config");
				objReader.XmlResolver = null;
				using (objReader)
					objDoc.Load(objReader);

				XmlNodeList authorizeNodes = objDoc.SelectNodes(xpath);
				// Pass 1 fills the nodes matched by xpath from configUsers and ends with deny
				// users="*". Pass 2 fills the nodes re-selected by quarxpath from quarUsers and
				// ends with deny users="?".
				for (int i = 1; i < 3; i++)
				{
					string users_type = "";
					if (i == 1)
					{
						users_type = "configUsers";
					}
					if (i == 2)
					{
						users_type = "quarUsers";
					}

					foreach (XmlNode authorizeNode in authorizeNodes)
					{
						// RemoveAll drops the node's attributes as well as its existing rules.
						authorizeNode.RemoveAll();
						foreach (UserObject uo in (ArrayList)users[users_type])
						{
							XmlNode ruleNode;
							if (uo.Access)
							{
								ruleNode = objDoc.CreateNode(XmlNodeType.Element, "allow", "");
							}
							else
							{
								ruleNode = objDoc.CreateNode(XmlNodeType.Element, "deny", "");
							}
							// uo.Type names the attribute and uo.Name is its value. For example,
							// Type "roles" with Name "Admins" and Access true gives <allow
							// roles="Admins"/>.
							XmlAttribute auAttr = objDoc.CreateAttribute(uo.Type);
							auAttr.Value = uo.Name;
							ruleNode.Attributes.Append(auAttr);

							authorizeNode.AppendChild(ruleNode);
						}

						XmlNode catchAllNode = objDoc.CreateNode(XmlNodeType.Element, "deny", "");
						XmlAttribute catchAllAttr = objDoc.CreateAttribute("users");
						if (i == 1)
						{
							catchAllAttr.Value = "*";
						}
						if (i == 2)
						{
							catchAllAttr.Value = "?";
						}

						catchAllNode.Attributes.Append(catchAllAttr);
						authorizeNode.AppendChild(catchAllNode);
					}

					authorizeNodes = objDoc.SelectNodes(quarxpath);
				}

				// The main config is saved before the RSS config is written, so an RSS failure
				// leaves this save in place.
				objDoc.Save(selranixfolder + "WwwConf\\web.config");

				// A failed RSS write fails the whole call; exc carries its failure.
				if (!WriteRSSUsers(users, xpath, selranixfolder, out exc))
					return false;

				return true;
			}
			catch (Exception e)
			{
				exc = e;

				return false;
			}
		}

		/// <summary>
		/// Applies the same rebuild to the RSS site's web.config, reusing the main xpath and
		/// rssUsers. The list ends with deny users="?", which blocks anonymous users.
		/// </summary>
		internal static bool WriteRSSUsers(Hashtable users, string xpath, string selranixfolder, out Exception exc)
		{
			exc = null;

			try
			{
				XmlDocument objDoc = new XmlDocument();
				XmlTextReader objReader = new XmlTextReader(selranixfolder + "MailSecurity\\WwwRss\\web.config");
				objReader.XmlResolver = null;
				using (objReader)
					objDoc.Load(objReader);

				XmlNodeList authorizeNodes = objDoc.SelectNodes(xpath);

				string users_type = "";
				users_type = "rssUsers";

				foreach (XmlNode authorizeNode in authorizeNodes)
				{
					authorizeNode.RemoveAll();
					foreach (UserObject uo in (ArrayList)users[users_type])
					{
						XmlNode ruleNode;
						if (uo.Access)
						{
							ruleNode = objDoc.CreateNode(XmlNodeType.Element, "allow", "");
						}
						else
						{
							ruleNode = objDoc.CreateNode(XmlNodeType.Element, "deny", "");
						}
						XmlAttribute auAttr = objDoc.CreateAttribute(uo.Type);
						auAttr.Value = uo.Name;
						ruleNode.Attributes.Append(auAttr);

						authorizeNode.AppendChild(ruleNode);
					}

					XmlNode catchAllNode = objDoc.CreateNode(XmlNodeType.Element, "deny", "");
					XmlAttribute catchAllAttr = objDoc.CreateAttribute("users");

					catchAllAttr.Value = "?";

					catchAllNode.Attributes.Append(catchAllAttr);
					authorizeNode.AppendChild(catchAllNode);
				}

				objDoc.Save(selranixfolder + "MailSecurity\\WwwRss\\web.config");

				return true;
			}
			catch (Exception e)
			{
				exc = e;

				return false;
			}
		}
		#endregion
	}
}
