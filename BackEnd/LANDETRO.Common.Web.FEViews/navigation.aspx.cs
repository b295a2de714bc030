/*
 * Builds the navigation tree for the FEHost found in Context.Items. The host's tree XML is
 * transformed with the XSLT named by the "XSLTreePath" setting and loaded into the RadTreeView. A
 * startup script then reselects the saved node. Node and context-menu texts that start with '$'
 * are replaced by localized strings. The AddFilter menu item opens newfilter.aspx beside the
 * clicked node's page. The RemoveFilter item removes the node from the host, rebuilds the tree in
 * the same request and selects the parent node.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using LANDETRO.Common.Web.FECore;
using System.Xml.Xsl;
using System.Xml.XPath;
using Telerik.WebControls;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace LANDETRO.Common.Web.FEViews
{
	public class navigation : System.Web.UI.Page
	{
		#region Private Members
		private const string _cat = "Navigation";
		protected Telerik.WebControls.RadTreeView TreeView;

		protected LANDETRO.Common.Web.FECore.FEHost _host = null;		
		protected ActionForm Form1;
		
		/// <summary>
		/// The {0} placeholder is filled through String.Format with the URL to open.
		/// </summary>
		private string OpenNewFilterScript = 
			@"
					<SCRIPT language=""javascript"">
						OpenURL('{0}')
					</SCRIPT>";

		private string SelectNodeScript = 
			@"
					<SCRIPT language=""javascript"">
						SelectNode('{0}')
					</SCRIPT>";
		/// <summary>
		/// RemoveFilter sets this flag so that its direct call to Page_Load rebuilds the tree
		/// during a postback.
		/// </summary>
		private bool bForceReload = false;
		#endregion

		#region Static Page Load
		/// <summary>
		/// Check to ensure already executed to return
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Page_Load(object sender, System.EventArgs e)
		{
			// The tree is built only on the first request; postbacks skip building it unless a
			// handler has forced a reload.
			if (!Page.IsPostBack || bForceReload)
			{
				//Load the host from context.items
				System.Diagnostics.Trace.WriteLine("Loading FEHost", _cat);
				// Without an FEHost in the request items the tree is left unpopulated.
				if(Context.Items["FEHost"] != null)
				{
					_host = (FEHost)Context.Items["FEHost"];
				
					//Transform the navigation host XML, into a displayable navigation 
					//tree XML, using XSLT
					System.Diagnostics.Trace.WriteLine("Loading transformation from: " + System.Configuration.ConfigurationSettings.AppSettings["XSLTreePath"], _cat);
					XslTransform transformer = new XslTransform();
					string strXSLPath = System.Configuration.ConfigurationSettings.AppSettings["XSLTreePath"];
					// A path containing '~' or '/' is treated as virtual and mapped to a physical
					// path; a path such as "C:\x\tree.xsl" is used as it is.
					if(strXSLPath.IndexOfAny(new char[]{'~', '/'}) != -1)
						strXSLPath = Request.MapPath(strXSLPath);
					transformer.Load(strXSLPath);
					System.Diagnostics.Trace.WriteLine("Transforming", _cat);

					//Perform necessary transformation
					StringWriter sw = new StringWriter();
					transformer.Transform(_host.GetTree(), null, sw, null);

					System.Diagnostics.Trace.WriteLine("Populating tree", _cat);
					TreeView.LoadXmlString( sw.ToString() );
				
					//Select the selected node
					string strScript = @"
					<SCRIPT language=""javascript"">
						window.setTimeout('SelectSavedNode()', 0);
					</SCRIPT>";
					// setTimeout with a delay of 0 makes SelectSavedNode run after the current
					// script block finishes.
					Page.RegisterStartupScript("treenavigate", strScript);
					System.Diagnostics.Trace.WriteLine("Completed", _cat);
				}
			}		
		}
		#endregion

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.simpleStrings = new LANDETRO.Common.Web.Localization.StringsProvider();
			((System.ComponentModel.ISupportInitialize)(this.simpleStrings)).BeginInit();
			this.TreeView.NodeBound += new Telerik.WebControls.RadTreeView.RadTreeViewEventHandler(this.TreeView_NodeBound);
			this.TreeView.NodeContextClick += new Telerik.WebControls.RadTreeView.RadTreeViewEventHandler(this.TreeView_NodeContextClick);
			this.TreeView.Load += new System.EventHandler(this.TreeView_Load);
			this.Load += new System.EventHandler(this.Page_Load);
			((System.ComponentModel.ISupportInitialize)(this.simpleStrings)).EndInit();

		}
		protected LANDETRO.Common.Web.Localization.StringsProvider simpleStrings;
		
		private void TreeView_NodeContextClick(object o, Telerik.WebControls.RadTreeNodeEventArgs e)
		{
			switch(e.ContextMenuItemID)
			{
				case "AddFilter":
				{
					string strURL = e.NodeClicked.Href;
					// Example: Href "/app/reports/list.aspx?id=3" is cut to
					// "/app/reports/list.aspx", giving the base "/app/reports" and the target
					// "/app/reports/newfilter.aspx".
					strURL = strURL.Substring(0, strURL.LastIndexOf(".aspx") + 5);
					string strBasePathToNewFilter = strURL.Substring(0, strURL.LastIndexOf('/'));
										
					this.Page.RegisterStartupScript("NewFilterNavigation", String.Format(OpenNewFilterScript, strBasePathToNewFilter + "/newfilter.aspx"));

					break;
				}
				case "RemoveFilter":
				{
					string strURL = e.NodeClicked.Href;
					string strBasePath = strURL.Substring(0, strURL.LastIndexOf(".aspx") + 5);
					strBasePath = strBasePath.Substring(0, strBasePath.LastIndexOf('/'));
					// Using the same Href, strBasePath is "/app/reports" and strRequest is
					// "list.aspx?id=3", because the base and its trailing '/' are removed.
					string strRequest = strURL.Remove(0, strBasePath.Length + 1);

					//Remove the user node
					_host = (FEHost)this.Context.Items["FEHost"];
					_host.RemoveUserNode(e.NodeClicked.Text, strRequest);
					// Forcing the reload and calling Page_Load directly rebuilds the tree in this
					// response, so the removed node no longer appears.
					bForceReload = true;
					Page_Load(null, null);
					
					//Select Covering Node
					this.Page.RegisterStartupScript("SelectNodeNavigation", String.Format(SelectNodeScript, e.NodeClicked.Parent.Href));

					break;
				}
			}
		}
		
		private void TreeView_NodeBound(object o, Telerik.WebControls.RadTreeNodeEventArgs e)
		{
			string nodeText = e.NodeBound.Text;
			// A leading '$' marks a resource key: "$Home" looks up "Home". A null or empty lookup
			// leaves the original text in place.
			if(nodeText[0] == '$')
			{
				string stringToGet = nodeText.Substring(1);
				string stringValue = simpleStrings.GetString(stringToGet);
				if(stringValue != null && stringValue != "")
					e.NodeBound.Text = stringValue;
			}
		}

		private void TreeView_Load(object sender, System.EventArgs e)
		{
			// Context-menu item texts follow the same '$' key convention as node texts.
			foreach(RadTreeViewContextMenu.ContextMenu menu in TreeView.ContextMenus)
			{
				foreach(RadTreeViewContextMenu.ContextMenuItem item in menu.Items)
				{
					string menuText = item.Text;
					if(menuText[0] == '$')
					{
						string stringToGet = menuText.Substring(1);
						string stringValue = simpleStrings.GetString(stringToGet);
						if(stringValue != null && stringValue != "")
							item.Text = stringValue;
					}
				}
			}
		}
		#endregion
	}
}
