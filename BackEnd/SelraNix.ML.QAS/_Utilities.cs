/*
 * Reads and writes settings through two small classes: an INI-file wrapper over the Windows
 * private-profile API, and a reader for values under an HKEY_LOCAL_MACHINE key. The INI wrapper
 * keeps a file name and a current section, and every get or set uses that section, so set Section
 * before touching keys in another one. The registry reader opens its base key once and opens
 * relative subkeys per call.
 */
using System.IO;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.Win32;

namespace SelraNix.ML.QAS
{

	#region INI File Class

	/// <summary>
	/// Reads and writes to an old windows .ini-file
	/// </summary>
	internal class IniFile
	{
     [DllImport("Kernel32.dll")]
     private static extern bool WritePrivateProfileString(string section,
          string key, string val, string filename);

     [DllImport("Kernel32.dll")]
     private static extern int GetPrivateProfileInt(string section,
          string key, int dflt, string filename);

     private static int GetPrivateProfileString(string section,
          string key, string dflt, StringBuilder buf, int nBufLen, string filename) => Kernel32.PrivateProfile.GetPrivateProfileString(section, key, dflt, buf, nBufLen, filename);

     private string iniFileName;
     private Hashtable settings = new Hashtable();
     /// <summary>
     /// Reads and writes go to this section until Section is changed.
     /// </summary>
     private string currentSection = "Settings";

     public string Section
     {
        get
        {
           return currentSection;
        }
        set
        {
           currentSection = value;
        }
     }

     public IniFile(string fn)
     {
        iniFileName = fn;
     }

     public int GetIntVal(string key, int dflt)
     {
        // The API returns dflt when the key or section is missing.
        return GetPrivateProfileInt(currentSection, key, dflt, iniFileName);
     }

     public string GetStrVal(string key, string dflt)
     {
        // Values longer than the 256-character buffer come back cut short by the API.
        StringBuilder s = new StringBuilder(256);
        GetPrivateProfileString(currentSection, key, dflt, s, s.Capacity, iniFileName);
        return s.ToString();
     }

     public void SetVal(string key, string val)
     {
        WritePrivateProfileString(currentSection, key, val, iniFileName);
     }

     public void SetVal(string key, int val)
     {
       WritePrivateProfileString(currentSection, key, val.ToString(), iniFileName);
     }

	}
	#endregion

	#region Registry File Class
	/// <summary>
	/// Registry Class used to read values from a key under HKEY_LOCAL_MACHINE
	/// </summary>
	internal class LANDETRORegistry
	{

		#region LANDETRORegistry Class Functions
			private RegistryKey				regKey;
		
			public LANDETRORegistry(string regpath) { 

				// OpenSubKey opens the key read-only and gives null if the path does not exist.
				regKey = Registry.LocalMachine.OpenSubKey(regpath);

			}

			public int GetIntVal(string relPath, string key) {

				RegistryKey relPathKey = null;
				
				// An empty relPath reads straight from the base key.
				if (relPath != "") {

					relPathKey = regKey.OpenSubKey(relPath);

				} else {

					relPathKey = regKey;

				}

				object val = relPathKey.GetValue(key);
				// Only the subkey opened here is closed; the base key stays open for later calls.
				if (relPathKey != regKey) relPathKey.Close();
				// The stored value must be a DWORD; a missing value gives null, and this cast then
				// throws.
				return (int)val;

			}

			public string GetStringVal(string relPath, string key) {

				RegistryKey relPathKey = null;

				if (relPath != "") {

					relPathKey = regKey.OpenSubKey(relPath);

				} else {

					relPathKey = regKey;

				}

				object val = relPathKey.GetValue(key);
				if (relPathKey != regKey) relPathKey.Close();
				// A missing value yields null rather than throwing.
				return val == null ? null : val.ToString();

			}
		#endregion

	}
	#endregion

}
