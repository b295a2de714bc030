using System;
using System.Xml;
using System.Text;
using System.Web;

namespace Telerik.RadWindowUtils
{
  /// <summary>
  /// Loads the language files and sets up the main java script.
  /// </summary>
	internal class LocalizationBuilder
	{
    /// <summary>
    /// The language.
    /// </summary>
		private string _language = null;
    /// <summary>
    /// The generated script.
    /// </summary>
		private StringBuilder _jsBuilder = new StringBuilder();
    /// <summary>
    /// The Localization object id.
    /// </summary>
		private string _localizationObjectId = null;
		public string LocalizationObjectId
		{
			get { return _localizationObjectId; }
		}
    /// <summary>
    /// The base path of the localization files.
    /// </summary>
		private string _path = ".";

		/// <summary>
		/// Underscores become hyphens, so "en_US" and "en-US" load the same folder. A null language
		/// throws here. All script is built in the constructor, so the builder is complete once
		/// created.
		/// </summary>
		public LocalizationBuilder(string language, string path)
		{
			_language = language.Replace("_", "-");
			_path = path;
			_localizationObjectId = CreateLocalizationName();
			CreateLocalizationObject();
		}

		public LocalizationBuilder(string language) : this(language, ".")
		{}

		public override string ToString()
		{
			return _jsBuilder.ToString();
		}

		public string ToScriptString()
		{
			return string.Format("<script type=\"text/javascript\">{0}</script>", _jsBuilder.ToString());
		}

		/// <summary>
		/// Sets up the Localization xml object
		/// </summary>
		private void CreateLocalizationObject()
		{
			string objJS = "{ };";

			// Saves any existing window.loc and restores it after the strings are written, so a
			// page-level loc object survives. Meanwhile loc points at this language's object.
			_jsBuilder.Append("window.RadWLoc = null;\n");
			_jsBuilder.Append("if (window.loc) { RadWLoc = window.loc; }\n");

			//init the main object
			_jsBuilder.AppendFormat("window.loc = {0} = {1}", _localizationObjectId, objJS);

			ProcessLocalizationFiles(new string[]{"Main.xml"});

			_jsBuilder.Append("if (RadWLoc) { window.loc = RadWLoc; }");
		}

		/// <summary>
		/// Loads the xml localization list.
		/// </summary>
		/// <param name="fileNames">Names of the files.</param>
		private void ProcessLocalizationFiles(string[] fileNames)
		{
			if(fileNames == null)
				return;

			for(int i = 0; i < fileNames.Length; i++)
				ProcessLocalizationXml(LoadLocalizationFile(fileNames[i]));
		}

		/// <summary>
		/// Loads the xml localization.
		/// </summary>
		/// <param name="fileName">The file name.</param>
		/// <returns>The XmlDocument containing the localization.</returns>
		private XmlDocument LoadLocalizationFile(string fileName)
		{
			// Concatenating with "" turns null into an empty name, so both null and "" yield no
			// document.
			if(("" + fileName).Length == 0)
				return null;

			if(!fileName.ToLower().EndsWith(".xml"))
				fileName += ".xml";

			string builtPath = string.Format("{0}/Localization/{1}/{2}", _path, _language, fileName);

			// Requires a live HttpContext; outside a request this throws, and that is not caught
			// below.
			builtPath = HttpContext.Current.Server.MapPath(builtPath);

			XmlDocument xmlLocalization = new XmlDocument();
			xmlLocalization.XmlResolver = null;

			// A missing or malformed file returns null, so that language just gets no strings
			// instead of failing the page.
			try
			{
				xmlLocalization.Load(builtPath);
				return xmlLocalization;
			}
			catch(Exception){ return null;}
		}

		/// <summary>
		/// Processes the xml from the document and append the JS script
		/// </summary>
		/// <param name="xmlLocalization">Parsed localization xml document</param>
		private void ProcessLocalizationXml(XmlDocument xmlLocalization)
		{
			if(null == xmlLocalization)
				return;

			XmlNode node;
			XmlNodeList nodes = xmlLocalization.DocumentElement.ChildNodes;
			string id;
			for(int i=0; i<nodes.Count; i++)
			{
				node = nodes[i];
				id = String.Empty;
				// Nodes without an id attribute (comments and text too), or with an empty one,
				// are skipped. Id and text are escaped for the JavaScript string.
				XmlAttribute idAttribute = node.Attributes == null ? null : node.Attributes["id"];
				if (null != idAttribute)
				{
					id = idAttribute.Value;
				}
				if (String.Empty != id)
					_jsBuilder.AppendFormat("loc[\"{0}\"] = \"{1}\";\n", HttpUtility.JavaScriptStringEncode(id), HttpUtility.JavaScriptStringEncode(node.InnerText));
			}
		}

		/// <summary>
		/// Gets the names of the localization namespace and object.
		/// </summary>
		private string CreateLocalizationName()
		{
			// Hyphens become underscores to form a valid JavaScript name, e.g. "en-US" gives
			// "localization_en_US".
			return	string.Format("localization_{0}", _language.Replace("-","_"));
		}
	}
}
