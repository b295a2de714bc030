// Stand-in for Telerik r.a.d.treeview (commercial, not to be had): RadTreeView, RadTreeNode,
// RadTreeNodeEventArgs and RadTreeViewContextMenu with the members navigation.aspx.cs uses.
// The tree is loaded from <Tree><Node Text Href Image ContextMenuName Target>...</Tree>, rendered
// as nested lists of links; a node's context menu (from ContextMenuContentFile) posts back.
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;

namespace Telerik.WebControls
{
	public class RadTreeNode
	{
		public string Text = "";
		public string Href = "";
		public string Image = "";
		public string Target = "";
		public string ContextMenuName = "";
		public RadTreeNode Parent;
		public ArrayList Nodes = new ArrayList();
	}

	public class RadTreeNodeEventArgs : EventArgs
	{
		public string ContextMenuItemID;
		public RadTreeNode NodeClicked;
		public RadTreeNode NodeBound;
	}

	public class RadTreeViewContextMenu
	{
		public class ContextMenu
		{
			public string Name = "";
			public ArrayList Items = new ArrayList();
		}

		public class ContextMenuItem
		{
			public string ID = "";
			public string Text = "";
		}
	}

	public class RadTreeView : WebControl, IPostBackEventHandler
	{
		public delegate void RadTreeViewEventHandler(object o, RadTreeNodeEventArgs e);
		public event RadTreeViewEventHandler NodeBound;
		public event RadTreeViewEventHandler NodeContextClick;

		private ArrayList _nodes = new ArrayList();
		private ArrayList _contextMenus;

		public ArrayList Nodes { get { return _nodes; } }

		public string ContextMenuContentFile { get { return (string)ViewState["ContextMenuContentFile"]; } set { ViewState["ContextMenuContentFile"] = value; } }
		public string ImagesBaseDir { get { object o = ViewState["ImagesBaseDir"]; return o == null ? "~/Img/" : (string)o; } set { ViewState["ImagesBaseDir"] = value; } }

		/// <summary>
		/// The menus of ContextMenuContentFile: &lt;ContextMenus&gt;&lt;Menu Name&gt;&lt;Item ID Text/&gt;.
		/// </summary>
		public ArrayList ContextMenus
		{
			get
			{
				if (_contextMenus == null)
				{
					_contextMenus = new ArrayList();
					if (ContextMenuContentFile != null && ContextMenuContentFile != "")
					{
						XmlDocument doc = new XmlDocument();
						doc.Load(Context.Server.MapPath(ContextMenuContentFile));
						foreach (XmlElement m in doc.DocumentElement.SelectNodes("Menu"))
						{
							RadTreeViewContextMenu.ContextMenu menu = new RadTreeViewContextMenu.ContextMenu();
							menu.Name = m.GetAttribute("Name");
							foreach (XmlElement i in m.SelectNodes("Item"))
							{
								RadTreeViewContextMenu.ContextMenuItem item = new RadTreeViewContextMenu.ContextMenuItem();
								item.ID = i.GetAttribute("ID");
								item.Text = i.GetAttribute("Text");
								menu.Items.Add(item);
							}
							_contextMenus.Add(menu);
						}
					}
				}
				return _contextMenus;
			}
		}

		public void LoadXmlString(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			_nodes.Clear();
			LoadNodes(doc.DocumentElement, null, _nodes, true);
		}

		private void LoadNodes(XmlElement parentElement, RadTreeNode parent, ArrayList list, bool raiseBound)
		{
			foreach (XmlNode child in parentElement.ChildNodes)
			{
				XmlElement el = child as XmlElement;
				if (el == null || el.Name != "Node")
					continue;
				RadTreeNode node = new RadTreeNode();
				node.Text = el.GetAttribute("Text");
				node.Href = el.GetAttribute("Href");
				node.Image = el.GetAttribute("Image");
				node.Target = el.GetAttribute("Target");
				node.ContextMenuName = el.GetAttribute("ContextMenuName");
				node.Parent = parent;
				list.Add(node);
				if (raiseBound && NodeBound != null)
				{
					RadTreeNodeEventArgs e = new RadTreeNodeEventArgs();
					e.NodeBound = node;
					NodeBound(this, e);
				}
				LoadNodes(el, node, node.Nodes, raiseBound);
			}
		}

		private void SaveNodes(XmlElement parentElement, ArrayList list)
		{
			foreach (RadTreeNode node in list)
			{
				XmlElement el = parentElement.OwnerDocument.CreateElement("Node");
				el.SetAttribute("Text", node.Text);
				el.SetAttribute("Href", node.Href);
				el.SetAttribute("Image", node.Image);
				el.SetAttribute("Target", node.Target);
				el.SetAttribute("ContextMenuName", node.ContextMenuName);
				parentElement.AppendChild(el);
				SaveNodes(el, node.Nodes);
			}
		}

		protected override object SaveViewState()
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("Tree"));
			SaveNodes(doc.DocumentElement, _nodes);
			return new Pair(base.SaveViewState(), doc.OuterXml);
		}

		protected override void LoadViewState(object savedState)
		{
			Pair p = (Pair)savedState;
			base.LoadViewState(p.First);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml((string)p.Second);
			_nodes.Clear();
			LoadNodes(doc.DocumentElement, null, _nodes, false);
		}

		/// <summary>
		/// The argument is "menuItemID:path", path being the node's indices from the root, e.g. "0.2".
		/// </summary>
		public void RaisePostBackEvent(string eventArgument)
		{
			int colon = eventArgument.IndexOf(':');
			RadTreeNode node = null;
			ArrayList list = _nodes;
			foreach (string index in eventArgument.Substring(colon + 1).Split('.'))
			{
				node = (RadTreeNode)list[int.Parse(index)];
				list = node.Nodes;
			}
			if (NodeContextClick != null)
			{
				RadTreeNodeEventArgs e = new RadTreeNodeEventArgs();
				e.ContextMenuItemID = eventArgument.Substring(0, colon);
				e.NodeClicked = node;
				NodeContextClick(this, e);
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			Page.ClientScript.GetPostBackEventReference(this, "");
			Page.ClientScript.RegisterClientScriptBlock(typeof(RadTreeView), "RadTreeView",
				"function RadTreeSelect(a){var all=document.getElementsByTagName('a');for(var i=0;i<all.length;i++)if(all[i].className=='RadTreeNodeSelected')all[i].className='RadTreeNode';a.className='RadTreeNodeSelected';}\n" +
				"function RadTreeShowMenu(ev,a,menu,path){RadTreeSelect(a);var m=document.getElementById(menu);if(!m)return true;m.setAttribute('data-path',path);m.style.left=ev.clientX+'px';m.style.top=ev.clientY+'px';m.style.display='block';document.onclick=function(){m.style.display='none';document.onclick=null;};return false;}\n" +
				"function RadTreeMenuClick(tree,menu,item){var m=document.getElementById(menu);m.style.display='none';__doPostBack(tree,item+':'+m.getAttribute('data-path'));}\n", true);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "RadTreeView");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			RenderNodes(writer, _nodes, "");
			foreach (RadTreeViewContextMenu.ContextMenu menu in ContextMenus)
			{
				writer.Write("<div class=\"RadTreeMenu\" id=\"{0}_{1}\" style=\"display:none;position:absolute\">", ClientID, menu.Name);
				foreach (RadTreeViewContextMenu.ContextMenuItem item in menu.Items)
					writer.Write("<a href=\"#\" onclick=\"RadTreeMenuClick('{0}','{1}_{2}','{3}');return false;\">{4}</a>", UniqueID, ClientID, menu.Name, item.ID, HttpUtility.HtmlEncode(item.Text));
				writer.Write("</div>");
			}
			writer.RenderEndTag();
		}

		private void RenderNodes(HtmlTextWriter writer, ArrayList list, string parentPath)
		{
			if (list.Count == 0)
				return;
			writer.Write("<ul>");
			for (int i = 0; i < list.Count; i++)
			{
				RadTreeNode node = (RadTreeNode)list[i];
				string path = parentPath + (parentPath == "" ? "" : ".") + i;
				writer.Write("<li><a class=\"RadTreeNode\" href=\"{0}\" target=\"{1}\" onclick=\"RadTreeSelect(this)\"", HttpUtility.HtmlAttributeEncode(node.Href), HttpUtility.HtmlAttributeEncode(node.Target));
				if (node.ContextMenuName != "")
				{
					writer.Write(" oncontextmenu=\"return RadTreeShowMenu(event,this,'{0}_{1}','{2}')\"", ClientID, node.ContextMenuName, path);
					foreach (RadTreeViewContextMenu.ContextMenu menu in ContextMenus)
						if (menu.Name == node.ContextMenuName)
							foreach (RadTreeViewContextMenu.ContextMenuItem item in menu.Items)
								Page.ClientScript.RegisterForEventValidation(UniqueID, item.ID + ":" + path);
				}
				writer.Write(">");
				if (node.Image != "")
					writer.Write("<img src=\"{0}\" alt=\"\" /> ", ResolveUrl(ImagesBaseDir + node.Image));
				// Text is written as the tree XML holds it: one entity layer is left for the browser.
				writer.Write(node.Text);
				writer.Write("</a>");
				RenderNodes(writer, node.Nodes, path);
				writer.Write("</li>");
			}
			writer.Write("</ul>");
		}
	}
}
