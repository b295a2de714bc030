using System;
using Microsoft.Win32;

namespace MSecUIMode
{
	public class RegistryValues
	{
		private string _csPath;
		private string _msPath;
		private string _virtualDir;
		private string _rssVirtualDir;
		private string _webAddress;
		private string _rssWebAddress;
		private int _webSiteNum;
		private RegistryValues _old = null;

		private string iisVersion;

		//the empty constructor
		public RegistryValues()
		{
			// Construction fails outright if any one of the seven values cannot be read or
			// WebSiteNum is not a number.
			if(!GetRegistryEntries())
			{
				throw new Exception("Could not load registry entries");
			}
			return;
		}

		//loads absolutely necessaey values into the object
		private bool GetRegistryEntries()
		{
			try
			{
				//get csPath to launch Administrator tool
				_csPath = GetRegistryEntry(false,"","Path");
				//get msPath to launch quick digest tool
				_msPath = GetRegistryEntry(true,"","Path");
				//Get Virtual directory of the webapplication - location of the web pages under IIS.
				_virtualDir = GetRegistryEntry(true,"","VirtualDir");
				//Get Virtual directory of the RSS webapplication - location of the RSS web pages under IIS.
				_rssVirtualDir = GetRegistryEntry(true,"","RssVirtualDir");
				//Get website URL
				_webAddress = GetRegistryEntry(true,"","WebAddress");
				//Get RSS website URL
				_rssWebAddress = GetRegistryEntry(true,"","RssWebAddress");
				//Get Website number of the web application under IIS.
				_webSiteNum = Convert.ToInt32(GetRegistryEntry(true,"","WebSiteNum"));
				return true;
			}
			catch
			{
				return false;
			}
		}

		//Writes changes to the registry
		internal bool WriteRegistryEntries( out Exception exc)
		{
			// Only the five web-site settings are written back; both install folder paths stay
			// read-only.
			exc = null;
			try
			{
				WriteRegistryEntry(true,"","VirtualDir",_virtualDir);
				WriteRegistryEntry(true,"","RssVirtualDir",_rssVirtualDir);
				// WebSiteNum is stored as an int, and SetValue writes a DWORD for it; the loader
				// reads it back through ToString and Convert.ToInt32.
				WriteRegistryEntry(true,"","WebSiteNum",_webSiteNum);
				WriteRegistryEntry(true,"","WebAddress",_webAddress);
				WriteRegistryEntry(true,"","RssWebAddress",_rssWebAddress);
				return true;
			}
			catch(Exception exc2)
			{
				exc = exc2;	
				return false;
			}
		}

		private string GetRegistryEntry(bool mSecRelativeKey,string rKey,string rValue)
		{
			RegistryKey loader = Registry.LocalMachine;
			//MSecurity relative paths are stored here : Our installation folders 
			//and the IISPhoneHome folders
			string path;
			if(mSecRelativeKey)
				path = System.Configuration.ConfigurationSettings.AppSettings["MailSecurityRegistryKey"];
			else
				path = System.Configuration.ConfigurationSettings.AppSettings["SelraNixRegistryKey"];
			// A non-empty rKey is appended with a trailing backslash, so it must not start with
			// one.
			if(rKey!="")
				path=path+rKey+"\\";
			// Throws when the key or value is missing (null from OpenSubKey or GetValue); the
			// caller's catch turns that into a false load result, which the constructor rethrows
			// as an Exception.
			using(RegistryKey loader2 = loader.OpenSubKey(path))
				return (loader2.GetValue(rValue).ToString());
		}

		private void WriteRegistryEntry(bool mSecRelativeKey,string rKey,string rValueName,object rValue)
		{
			RegistryKey writer = Registry.LocalMachine;
			//MSecurity relative paths are stored here : Our installation folders 
			//and the IISPhoneHome folders
			string path;
			if(mSecRelativeKey)
				path = System.Configuration.ConfigurationSettings.AppSettings["MailSecurityRegistryKey"];
			else
				path = System.Configuration.ConfigurationSettings.AppSettings["SelraNixRegistryKey"];
			if(rKey!="")
				path=path+rKey+"\\";
			// Opened writable, so this needs rights to modify HKEY_LOCAL_MACHINE.
			RegistryKey writer2 = writer.OpenSubKey(path,true);
			// A failure of SetValue, like a missing key (null writer2), goes to
			// WriteRegistryEntries, which then returns false.
			try
			{
				writer2.SetValue(rValueName,rValue);
			}
			finally
			{
				if(writer2 != null)
					writer2.Close();
			}
		}

		public string SelraNixFolder { get { return _csPath; } }
		public string MailSecurityFolder { get { return _msPath; } }
		public string VirtualDirectory { get { return _virtualDir; } set { _virtualDir = value; } }
		public string RssVirtualDirectory { get { return _rssVirtualDir; } set { _rssVirtualDir = value; } }
		public string IISAddress { get { return _webAddress; } set { _webAddress = value; } }
		public string IISRSSAddress { get { return _rssWebAddress; } set { _rssWebAddress = value; } }
		public int WebSiteNumber { get { return _webSiteNum; } set { _webSiteNum = value; } }
		/// <summary>
		/// Holds the previous values for the caller; this class never sets it itself.
		/// </summary>
		public RegistryValues Old { get { return _old; } set { _old = value; } }

		public string IISVersion
		{
			get
			{
				try
				{
					// The version is read once and cached. A failed read returns "" without
					// caching, so the next call tries again.
					if(iisVersion==null)
					{
						RegistryKey reg = Registry.LocalMachine;
						RegistryKey reg2 = reg.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\W3SVC\Parameters");
						iisVersion = reg2.GetValue("MajorVersion").ToString();
					}
					return iisVersion;
				}
				catch
				{
					return "";
				}
			}
		}
	}
}
