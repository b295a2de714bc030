namespace LANDETRO.Common.Web.FECore
{
	using System;
	using System.Collections.Specialized;
	using System.Reflection;
	using System.Web;
	using System.Xml;

	/// <summary>
	/// Front controller of the web console (missing from the first commit; written from the calls
	/// of LANDETRO.Common.Web.FEViews). The console's navigation tree is an XML file in the site,
	/// named by the appSetting FEHost.TreePath:
	///   &lt;Tree&gt;&lt;Node Name Subfolder Page [View] [Image] [ContextMenuName]&gt; parameters as child
	///   elements, child Nodes, and &lt;NodeProvider Type Method&gt;&lt;Argument&gt;..&lt;/NodeProvider&gt;
	///   entries whose method fills an XmlDocument with more Nodes (QSSSearchFolders.generateNodes;
	///   those with no ContextMenuName get the entry's),
	///   and &lt;RemovedNode Name Page/&gt; entries left by RemoveUserNode.
	/// A node's address is Subfolder/Page; a node with a View is served by that page.
	/// </summary>
	public class FEHost
	{
		public static readonly string TREE_PATH_KEY = "FEHost.TreePath";
		private static readonly object _fileLock = new object();

		private string _applicationPath;
		private string _path;
		private string _query;
		private string _newPath;
		private XmlElement _node = null;

		public FEHost(string applicationPath, string path, string query)
		{
			_applicationPath = applicationPath.EndsWith("/") ? applicationPath : applicationPath + "/";
			_path = path;
			_query = query == null ? "" : query.TrimStart('?');
		}

		/// <summary>
		/// Finds the tree node the path (and query) addresses; false when the path lies outside
		/// the application.
		/// </summary>
		public bool ParseRequest()
		{
			if (!_path.StartsWith(_applicationPath, StringComparison.OrdinalIgnoreCase))
				return false;
			string relPath = _path.Substring(_applicationPath.Length);
			NameValueCollection query = HttpUtility.ParseQueryString(_query);
			_newPath = _path + (_query == "" ? "" : "?" + _query);
			foreach (XmlElement node in LoadTreeFile().SelectNodes("//Node"))
			{
				string page = node.GetAttribute("Page");
				int q = page.IndexOf('?');
				string nodePath = node.GetAttribute("Subfolder") + "/" + (q < 0 ? page : page.Substring(0, q));
				if (!String.Equals(nodePath.TrimStart('/'), relPath, StringComparison.OrdinalIgnoreCase))
					continue;
				NameValueCollection nodeQuery = HttpUtility.ParseQueryString(q < 0 ? "" : page.Substring(q + 1));
				bool matches = true;
				foreach (string key in nodeQuery.AllKeys)
					if (query[key] != nodeQuery[key])
						matches = false;
				if (!matches)
					continue;
				_node = node;
				if (node.GetAttribute("View") != "")
					_newPath = _applicationPath + node.GetAttribute("View") + (_query == "" ? "" : "?" + _query);
				break;
			}
			return true;
		}

		public string GetNewPath()
		{
			return _newPath;
		}

		/// <summary>
		/// A parameter of the node the request addresses: its child element of that name.
		/// </summary>
		public string GetParameter(string name)
		{
			if (_node == null)
				return null;
			XmlElement parameter = _node[name];
			return parameter == null ? null : parameter.InnerText;
		}

		/// <summary>
		/// The tree file with every node provider's nodes in place of its entry, less removed nodes.
		/// </summary>
		public XmlDocument GetTree()
		{
			XmlDocument tree = LoadTreeFile();
			foreach (XmlElement provider in tree.SelectNodes("//NodeProvider"))
			{
				XmlNodeList arguments = provider.SelectNodes("Argument");
				object[] args = new object[arguments.Count + 1];
				args[0] = new XmlDocument();
				for (int i = 0; i < arguments.Count; i++)
					args[i + 1] = arguments[i].InnerText;
				try
				{
					Type type = Type.GetType(provider.GetAttribute("Type"), true);
					type.GetMethod(provider.GetAttribute("Method")).Invoke(Activator.CreateInstance(type), args);
				}
				catch (Exception e)
				{
					System.Diagnostics.Trace.WriteLine("Node provider " + provider.GetAttribute("Type") + " failed: " + e.Message, "FEHost");
				}
				XmlDocument provided = (XmlDocument)args[0];
				if (provided.DocumentElement != null)
					foreach (XmlNode node in provided.DocumentElement.ChildNodes)
					{
						XmlNode imported = provider.ParentNode.InsertBefore(tree.ImportNode(node, true), provider);
						if (imported is XmlElement && ((XmlElement)imported).GetAttribute("ContextMenuName") == "")
							((XmlElement)imported).SetAttribute("ContextMenuName", provider.GetAttribute("ContextMenuName"));
					}
				provider.ParentNode.RemoveChild(provider);
			}
			foreach (XmlElement removed in tree.SelectNodes("//RemovedNode"))
			{
				foreach (XmlElement node in tree.SelectNodes("//Node"))
					if (node.GetAttribute("Name") == removed.GetAttribute("Name") && node.GetAttribute("Page") == removed.GetAttribute("Page"))
						node.ParentNode.RemoveChild(node);
				removed.ParentNode.RemoveChild(removed);
			}
			return tree;
		}

		/// <summary>
		/// Removes a user node (named by its text and its page with query, e.g.
		/// "quarantine.aspx?folderID=x") from the tree for good, by noting it in the tree file.
		/// </summary>
		public void RemoveUserNode(string nodeText, string pageAndQuery)
		{
			lock (_fileLock)
			{
				XmlDocument tree = LoadTreeFile();
				XmlElement removed = tree.CreateElement("RemovedNode");
				removed.SetAttribute("Name", nodeText);
				removed.SetAttribute("Page", pageAndQuery);
				tree.DocumentElement.AppendChild(removed);
				tree.Save(TreeFilePath);
			}
		}

		private static string TreeFilePath
		{
			get
			{
				return HttpContext.Current.Server.MapPath(System.Configuration.ConfigurationManager.AppSettings[TREE_PATH_KEY]);
			}
		}

		private static XmlDocument LoadTreeFile()
		{
			XmlDocument tree = new XmlDocument();
			lock (_fileLock)
				tree.Load(TreeFilePath);
			return tree;
		}
	}

	/// <summary>
	/// Puts an FEHost for the request into Context.Items["FEHost"] and hands a tree address with
	/// a View to that page.
	/// </summary>
	public class FEHostModule : IHttpModule
	{
		public void Init(HttpApplication application)
		{
			application.BeginRequest += new EventHandler(OnBeginRequest);
		}

		public void Dispose()
		{
		}

		private void OnBeginRequest(object sender, EventArgs e)
		{
			HttpContext context = ((HttpApplication)sender).Context;
			if (!context.Request.Path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
				return;
			FEHost host = new FEHost(context.Request.ApplicationPath, context.Request.Path, context.Request.QueryString.ToString());
			if (!host.ParseRequest())
				return;
			context.Items["FEHost"] = host;
			if (!host.GetNewPath().StartsWith(context.Request.Path + "?") && host.GetNewPath() != context.Request.Path)
				context.RewritePath(host.GetNewPath());
		}
	}
}
