// Stand-in for Microsoft.Web.Administration (the IIS 7+ management API, not available here): only the
// members 018's IIS.cs calls. Sites, applications and location sections are kept in an XML file in
// applicationHost.config form: $IIS_APPLICATIONHOST, else applicationHost.config beside this assembly.
// After CommitChanges a manager is read only, as on IIS.
using System;
using System.Collections;
using System.IO;
using System.Xml;

namespace Microsoft.Web.Administration
{
	public class ServerManager
	{
		internal XmlDocument m_doc = new XmlDocument();
		private string m_file;

		public ServerManager()
		{
			m_file = Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST");
			if(m_file == null || m_file.Length == 0)
				m_file = Path.Combine(Path.GetDirectoryName(typeof(ServerManager).Assembly.Location), "applicationHost.config");
			m_doc.Load(m_file);
		}

		public SiteCollection Sites
		{
			get { return new SiteCollection(m_doc.SelectSingleNode("/configuration/system.applicationHost/sites")); }
		}

		public Configuration GetApplicationHostConfiguration()
		{
			return new Configuration(m_doc);
		}

		public void CommitChanges()
		{
			m_doc.Save(m_file);
			// As on IIS, a committed manager is read only: a further change needs a new ServerManager.
			m_doc.NodeChanging += ReadOnly;
			m_doc.NodeInserting += ReadOnly;
			m_doc.NodeRemoving += ReadOnly;
		}

		private static void ReadOnly(object sender, XmlNodeChangedEventArgs e)
		{
			throw new InvalidOperationException("The configuration is read only, because it has been committed by ServerManager.CommitChanges(); use a new ServerManager to change it.");
		}
	}

	public class SiteCollection : IEnumerable
	{
		private XmlNode m_sites;

		internal SiteCollection(XmlNode sites)
		{
			m_sites = sites;
		}

		public Site this[string name]
		{
			get
			{
				foreach(Site site in this)
					if(site.Name == name)
						return site;
				return null;
			}
		}

		public IEnumerator GetEnumerator()
		{
			ArrayList sites = new ArrayList();
			foreach(XmlElement e in m_sites.SelectNodes("site"))
				sites.Add(new Site(e));
			return sites.GetEnumerator();
		}
	}

	public class Site
	{
		private XmlElement m_site;

		internal Site(XmlElement site)
		{
			m_site = site;
		}

		public long Id
		{
			get { return Convert.ToInt64(m_site.GetAttribute("id")); }
		}

		public string Name
		{
			get { return m_site.GetAttribute("name"); }
		}

		public ApplicationCollection Applications
		{
			get { return new ApplicationCollection(m_site); }
		}

		public BindingCollection Bindings
		{
			get { return new BindingCollection(m_site.SelectNodes("bindings/binding")); }
		}
	}

	public class ApplicationCollection
	{
		private XmlElement m_site;

		internal ApplicationCollection(XmlElement site)
		{
			m_site = site;
		}

		public Application this[string path]
		{
			get
			{
				foreach(XmlElement e in m_site.SelectNodes("application"))
					if(String.Compare(e.GetAttribute("path"), path, true) == 0)
						return new Application(e);
				return null;
			}
		}

		public Application Add(string path, string physicalPath)
		{
			if(this[path] != null)
				throw new ArgumentException("An application with the path '" + path + "' already exists.");
			XmlElement app = m_site.OwnerDocument.CreateElement("application");
			app.SetAttribute("path", path);
			XmlElement vdir = m_site.OwnerDocument.CreateElement("virtualDirectory");
			vdir.SetAttribute("path", "/");
			vdir.SetAttribute("physicalPath", physicalPath);
			app.AppendChild(vdir);
			XmlNode bindings = m_site.SelectSingleNode("bindings");
			if(bindings != null)
				m_site.InsertBefore(app, bindings);
			else
				m_site.AppendChild(app);
			return new Application(app);
		}

		public void Remove(Application application)
		{
			if(application == null)
				throw new ArgumentNullException("element");
			m_site.RemoveChild(application.m_app);
		}
	}

	public class Application
	{
		internal XmlElement m_app;

		internal Application(XmlElement app)
		{
			m_app = app;
		}

		public string ApplicationPoolName
		{
			get { return m_app.GetAttribute("applicationPool"); }
			set { m_app.SetAttribute("applicationPool", value); }
		}
	}

	public class BindingCollection
	{
		private XmlNodeList m_bindings;

		internal BindingCollection(XmlNodeList bindings)
		{
			m_bindings = bindings;
		}

		public int Count
		{
			get { return m_bindings.Count; }
		}

		public Binding this[int index]
		{
			get { return new Binding((XmlElement)m_bindings[index]); }
		}
	}

	public class Binding
	{
		private XmlElement m_binding;

		internal Binding(XmlElement binding)
		{
			m_binding = binding;
		}

		public string Protocol
		{
			get { return m_binding.GetAttribute("protocol"); }
		}

		public string BindingInformation
		{
			get { return m_binding.GetAttribute("bindingInformation"); }
		}
	}

	/// <summary>
	/// Location sections: &lt;location path="Site/vdir"&gt;&lt;system.webServer&gt;&lt;security&gt;&lt;access sslFlags="None"/&gt;...
	/// </summary>
	public class Configuration
	{
		private XmlDocument m_doc;

		internal Configuration(XmlDocument doc)
		{
			m_doc = doc;
		}

		/// <summary>
		/// Any section path is accepted and its elements are created on demand, unlike IIS, which
		/// throws for a section that its configuration schema does not declare.
		/// </summary>
		public ConfigurationSection GetSection(string sectionPath, string locationPath)
		{
			XmlElement node = null;
			foreach(XmlElement e in m_doc.DocumentElement.SelectNodes("location"))
				if(e.GetAttribute("path") == locationPath)
					node = e;
			if(node == null)
			{
				node = m_doc.CreateElement("location");
				node.SetAttribute("path", locationPath);
				m_doc.DocumentElement.AppendChild(node);
			}
			foreach(string name in sectionPath.Split('/'))
			{
				XmlElement child = (XmlElement)node.SelectSingleNode(name);
				if(child == null)
					child = (XmlElement)node.AppendChild(m_doc.CreateElement(name));
				node = child;
			}
			return new ConfigurationSection(node);
		}

		public void RemoveLocationPath(string locationPath)
		{
			foreach(XmlElement e in m_doc.DocumentElement.SelectNodes("location"))
				if(e.GetAttribute("path") == locationPath)
					m_doc.DocumentElement.RemoveChild(e);
		}
	}

	public class ConfigurationSection
	{
		private XmlElement m_section;

		internal ConfigurationSection(XmlElement section)
		{
			m_section = section;
		}

		public void SetAttributeValue(string attributeName, object value)
		{
			// Any attribute name is written without a schema check, unlike IIS, which rejects an
			// attribute that the section does not define.
			m_section.SetAttribute(attributeName, value is bool ? value.ToString().ToLower() : Convert.ToString(value));
		}
	}
}
