using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;
using LANDETRO.Common.ModuleContext;

namespace SelraNix.ML.QSS.SrcIDPlugins
{
	/// <summary>
	/// Loads the source-id plug-ins an XML file lists, each through its static factory method, and
	/// maps every source id a plug-in handles to it. The file lists
	/// &lt;plugin type="Namespace.Class, Assembly"/&gt; elements; a relative file name is looked
	/// up beside the program.
	/// </summary>
	public class QssSrcIDPluginsManager
	{
		private IMcx m_mcx;
		private string m_pluginsFile;
		private string m_factoryMethod;
		private object m_context;
		private Hashtable m_factoryParams;

		private ArrayList m_plugins = new ArrayList();
		private Hashtable m_pluginsBySrcId = new Hashtable();

		public QssSrcIDPluginsManager(IMcx mcx, string pluginsFile, string factoryMethod, object context, Hashtable factoryParams)
		{
			m_mcx = mcx;
			m_pluginsFile = pluginsFile;
			m_factoryMethod = factoryMethod;
			m_context = context;
			m_factoryParams = factoryParams;
		}

		public QSSRESULT loadPlugins()
		{
			string path = m_pluginsFile;
			if (!Path.IsPathRooted(path))
			{
				path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, m_pluginsFile);
				if (!File.Exists(path))
					path = Path.Combine(Path.GetDirectoryName(typeof(QssSrcIDPluginsManager).Assembly.Location), m_pluginsFile);
			}

			QSSRESULT ret = QSSRESULT.SUCCESS;
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(path);
				foreach (XmlElement el in doc.GetElementsByTagName("plugin"))
				{
					Type type = Type.GetType(el.GetAttribute("type"), true);
					MethodInfo factory = type.GetMethod(m_factoryMethod, BindingFlags.Public | BindingFlags.Static);
					ISrcIDExtBase plugin = (ISrcIDExtBase)factory.Invoke(null, new object[] { m_factoryParams });
					if (plugin.init() != QSSRESULT.SUCCESS)
					{
						m_mcx.logDebugError("QssSrcIDPluginsManager::loadPlugins, init failed " + type.FullName);
						ret = QSSRESULT.UNEXPECTED;
						continue;
					}
					m_plugins.Add(plugin);
					foreach (int srcId in plugin.SourceIDHandled)
					{
						m_pluginsBySrcId[srcId] = plugin;
					}
					m_mcx.logDebugInfo("QssSrcIDPluginsManager::loadPlugins, loaded " + type.FullName);
				}
			}
			catch (Exception ex)
			{
				m_mcx.logDebugError("QssSrcIDPluginsManager::loadPlugins " + path + " EXCEPTION " + ex);
				ret = QSSRESULT.UNEXPECTED;
			}
			return ret;
		}

		public ArrayList getPlugins()
		{
			return m_plugins;
		}

		/// <summary>
		/// The plug-in that handles the source id, or null.
		/// </summary>
		public object getPlugin(int srcId)
		{
			return m_pluginsBySrcId[srcId];
		}

		public QSSRESULT uninitPlugins()
		{
			foreach (ISrcIDExtBase plugin in m_plugins)
			{
				plugin.uninit();
			}
			m_plugins.Clear();
			m_pluginsBySrcId.Clear();
			return QSSRESULT.SUCCESS;
		}
	}
}
