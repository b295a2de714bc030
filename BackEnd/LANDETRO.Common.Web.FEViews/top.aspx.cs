using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using LANDETRO.Common.Web.FECore;

namespace LANDETRO.Common.Web.FEViews
{
	/// <summary>
	/// Summary description for top.
	/// </summary>
	public class top : System.Web.UI.Page
	{
		protected ActionForm Form1;
		protected System.Web.UI.WebControls.Label txtTitle;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
	
		/// <summary>
		/// Binds on every request, postbacks included, so any data-binding expressions on the page,
		/// such as the title, are evaluated again each time.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			this.Page.DataBind();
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
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.StringsProvider1)).EndInit();
			this.Load += new System.EventHandler(this.Page_Load);

	}
	#endregion
	}
}
