using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;

namespace SelraNix.ML.CS
{
	/// <summary>
	/// The configuration service: rules such as "Rule://general/&lt;General&gt;", kept in an XML file
	/// (appSetting "RulesPath", else ConfigurationRules.xml beside this assembly):
	/// &lt;rules usn="n"&gt;&lt;rule path="..."&gt;&lt;value name="UIMODE" type="System.Int32"&gt;0&lt;/value&gt;&lt;user&gt;id&lt;/user&gt;&lt;/rule&gt;&lt;/rules&gt;
	/// The back-end service publishes one instance over remoting at "ConfigurationServices".
	/// </summary>
	public partial class ConfigurationService : MarshalByRefObject
	{
		private static object s_lock = new object();
		private string m_file;

		public ConfigurationService() : this(ConfigurationSettings.AppSettings["RulesPath"])
		{
		}

		public ConfigurationService(string file)
		{
			if(file == null || file.Length == 0)
				file = Path.Combine(Path.GetDirectoryName(typeof(ConfigurationService).Assembly.Location), "ConfigurationRules.xml");
			m_file = file;
		}

		public static ConfigurationService CreateInstance()
		{
			return new ConfigurationService();
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public object GetDBValue(Constants.ContSecDBValues value)
		{
			lock(s_lock)
			{
				XmlDocument doc = Load();
				switch(value)
				{
					case Constants.ContSecDBValues.CONTSECDBVALUES_USN:
						return GetUsn(doc);
				}
				throw new ArgumentException("Unknown database value " + value);
			}
		}

		public IRule Read(string path)
		{
			lock(s_lock)
			{
				XmlElement node = FindRule(Load(), path);
				if(node == null)
					throw new ArgumentException("Rule not found: " + path);

				Rule rule = new Rule(node.GetAttribute("path"));
				foreach(XmlNode child in node.ChildNodes)
				{
					if(child.Name == "user")
						rule.m_users.Add(child.InnerText);
					else if(child.Name == "value")
					{
						string type = ((XmlElement)child).GetAttribute("type");
						rule.m_names.Add(((XmlElement)child).GetAttribute("name"));
						rule.m_values.Add(type.Length == 0 ? child.InnerText : Convert.ChangeType(child.InnerText, Type.GetType(type, true), CultureInfo.InvariantCulture));
					}
				}
				return rule;
			}
		}

		public void Write(IRule rule, bool notify)
		{
			Rule r = (Rule)rule;
			lock(s_lock)
			{
				XmlDocument doc = Load();
				XmlElement node = FindRule(doc, r.Path);
				if(node == null)
				{
					node = doc.CreateElement("rule");
					node.SetAttribute("path", r.Path);
					doc.DocumentElement.AppendChild(node);
				}
				node.RemoveAll();
				node.SetAttribute("path", r.Path);
				for(int i = 0; i < r.m_names.Count; i++)
				{
					XmlElement v = doc.CreateElement("value");
					v.SetAttribute("name", (string)r.m_names[i]);
					object o = r.m_values[i];
					if(o != null && !(o is string))
						v.SetAttribute("type", o.GetType().FullName);
					v.InnerText = Convert.ToString(o, CultureInfo.InvariantCulture);
					node.AppendChild(v);
				}
				foreach(string user in r.m_users)
					node.AppendChild(doc.CreateElement("user")).InnerText = user;

				int usn = GetUsn(doc) + 1;
				doc.DocumentElement.SetAttribute("usn", usn.ToString());
				doc.Save(m_file);
				Trace.WriteLine("Write: " + r.Path + " usn " + usn, "ConfigurationService");
			}
		}

		private int GetUsn(XmlDocument doc)
		{
			string usn = doc.DocumentElement.GetAttribute("usn");
			return usn.Length == 0 ? 0 : Convert.ToInt32(usn);
		}

		private XmlDocument Load()
		{
			XmlDocument doc = new XmlDocument();
			if(File.Exists(m_file))
				doc.Load(m_file);
			else
				doc.AppendChild(doc.CreateElement("rules"));
			return doc;
		}

		private static XmlElement FindRule(XmlDocument doc, string path)
		{
			foreach(XmlNode node in doc.DocumentElement.ChildNodes)
				if(node is XmlElement && String.Compare(((XmlElement)node).GetAttribute("path"), path, true) == 0)
					return (XmlElement)node;
			return null;
		}
	}
}
