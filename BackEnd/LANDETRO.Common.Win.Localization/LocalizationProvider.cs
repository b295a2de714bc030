using System;
using System.Configuration;
using System.Globalization;
using System.IO;

namespace LANDETRO.Common.Win.Localization
{
    /// <summary>Names of localized templates.</summary>
    public class LocalizationProvider
    {
        /// <summary>
        /// The template base name for the current UI language: "&lt;name&gt;_&lt;language&gt;" when
        /// the notification templates folder holds templates in that language, else the name.
        /// </summary>
        public static string GetLocalizedTemplateName(string name)
        {
            string localized = name + "_" + CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            string suite = ConfigurationSettings.AppSettings["SuitePath"];
            if (suite != null && Directory.Exists(Path.Combine(suite, "Templates", "notifications"))
                && Directory.GetFiles(Path.Combine(suite, "Templates", "notifications"), localized + "*").Length > 0)
            {
                return localized;
            }
            return name;
        }
    }
}
