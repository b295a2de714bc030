using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using LANDETRO.Common.Web.FECore;
using System.Diagnostics;

namespace LANDETRO.Common.Web.FEViews
{
	/// <summary>
	/// Redirect page, used for redirect constructs in the navigation structure
	/// </summary>
	public class redirect : System.Web.UI.Page
	{
		private const string _cat = "Redirect";

		/// <summary>
		/// Sets up page load for redirect
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Page_Load(object sender, System.EventArgs e)
		{
			System.Diagnostics.Trace.WriteLine("Loading FEHost", _cat);
			if(Context.Items["FEHost"] != null)
			{
				_host = (FEHost)Context.Items["FEHost"];
				string strURL = _host.GetParameter("URL");
				System.Diagnostics.Trace.WriteLine("Redirect to: " + strURL, _cat);
				Response.Redirect(strURL);
			}
		}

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
			this.Load += new System.EventHandler(this.Page_Load);
		}
		#endregion

		/// <summary>
		/// Inherited feuature host
		/// </summary>
		protected LANDETRO.Common.Web.FECore.FEHost _host = null;
	}
}
