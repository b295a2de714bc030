// Stand-in for Telerik r.a.d.window's RadWindow (commercial, not to be had): one window of a
// RadWindowManager; renders a call that registers it with the manager's client object.
using System;
using System.Web;
using System.Web.UI;

namespace Telerik.WebControls
{
	public class RadWindow : RadWindowBase
	{
		public bool Splash { get { return (bool)GetValueFromViewState("Splash", false); } set { ViewState["Splash"] = value; } }
		public string NavigateUrl { get { return (string)GetValueFromViewState("NavigateUrl", ""); } set { ViewState["NavigateUrl"] = value; } }

		protected override void Render(HtmlTextWriter writer)
		{
			string manager = Parent == null ? "" : Parent.ClientID;
			writer.Write("<script type=\"text/javascript\">RadWindowNamespace.AddWindow(\"{0}\", {{ id: \"{1}\", url: \"{2}\", title: \"{3}\", width: \"{4}\", height: \"{5}\", modal: {6}, visibleOnPageLoad: {7} }});</script>",
				HttpUtility.JavaScriptStringEncode(manager), HttpUtility.JavaScriptStringEncode(ID),
				HttpUtility.JavaScriptStringEncode(NavigateUrl == "" ? "" : ResolveUrl(NavigateUrl)), HttpUtility.JavaScriptStringEncode(Title),
				Width.ToString(), Height.ToString(), Modal.ToString().ToLower(), VisibleOnPageLoad.ToString().ToLower());
		}
	}
}
