namespace LANDETRO.Common.Web.Localization
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Globalization;
	using System.IO;
	using System.Threading;
	using System.Web;
	using System.Web.UI;
	using System.Xml;

	/// <summary>
	/// Strings of the web console (missing from the first commit; written from its calls). The
	/// string tables are the site's Strings/&lt;ui culture&gt;.xml files (en-US when the culture has
	/// none): &lt;strings&gt;&lt;string key="..."&gt;text&lt;/string&gt;. A key is looked up as given, then
	/// qualified by the current page as "/&lt;page&gt;_aspx.&lt;key&gt;"; an unknown key gives "".
	/// </summary>
	public class StringsProvider : Control, ISupportInitialize
	{
		private Hashtable _strings = new Hashtable();

		public StringsProvider()
		{
		}

		public void BeginInit()
		{
			_strings.Clear();
		}

		public void EndInit()
		{
			HttpContext context = HttpContext.Current;
			string file = context.Server.MapPath("~/Strings/" + Thread.CurrentThread.CurrentUICulture.Name + ".xml");
			if (!File.Exists(file))
				file = context.Server.MapPath("~/Strings/en-US.xml");
			XmlDocument doc = new XmlDocument();
			doc.Load(file);
			foreach (XmlElement s in doc.DocumentElement.SelectNodes("string"))
				_strings[s.GetAttribute("key")] = s.InnerText;
		}

		public string GetString(string key)
		{
			if (_strings.Count == 0)
				EndInit();
			string value = (string)_strings[key];
			if (value == null)
			{
				string page = Path.GetFileNameWithoutExtension(HttpContext.Current.Request.FilePath).ToLower(CultureInfo.InvariantCulture);
				value = (string)_strings["/" + page + "_aspx." + key];
			}
			return value == null ? "" : value;
		}
	}
}
