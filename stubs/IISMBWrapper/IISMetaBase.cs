// Stand-in for the IIS 6 metabase wrapper (IISMBWrapper): the SMTP service's pickup folder is
// read from the program's appSetting SmtpPickupFolder instead of the IIS metabase.
using System;
using System.Configuration;
using System.IO;

namespace IISMBWrapper
{
    public class IISMetaBase
    {
        /// <summary>The pickup folder of SMTP virtual server <paramref name="instance"/>.</summary>
        public static string GetSmtpSvcPickupFolder(int instance)
        {
            string folder = ConfigurationSettings.AppSettings["SmtpPickupFolder"];
            if (folder == null || !Directory.Exists(folder))
            {
                throw new DirectoryNotFoundException("SMTP service " + instance + " has no pickup folder: " + folder);
            }
            return folder;
        }
    }
}
