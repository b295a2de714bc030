/*
 * Serves as the master page that wraps each content page and, for evaluation installs, writes a
 * script block that the client uses to show a reminder window. PageTitle and ContextMetaData are
 * read from the hosted content page. On load the page data-binds and then calls
 * checkDisplayWindow. That method reads the evaluation state from a remote object whose URL comes
 * from the "RemotingUtil" app setting. If reminders are enabled, it puts the page name and licence
 * values into JavaScript variables. Any exception in that step is only traced, so the page still
 * renders.
 */
using System ;
using System.ComponentModel ;
using System.Web ;
using System.Web.UI ;
using System.Web.UI.WebControls ;
using System.Web.UI.HtmlControls ;
using System.Globalization ;
using LANDETRO.Common.Web.FECore;
using System.Diagnostics;
using System.Configuration;
using SelraNix.ML.Configuration;
using SelraNix.ML.RemoteMonitor;
using System.Runtime.Remoting;

namespace LANDETRO.Common.Web.FEViews
{
	/// <summary>
	/// Administration Pages
	/// </summary>
	[MasterPage]
	public class Master : BaseView
	{
		/// <summary>
		/// Trace category used when a failure in the evaluation check is logged.
		/// </summary>
		private const string _Category = "FEViews" ;
		#region Html Visible Properties

		protected override void OnInit(EventArgs e)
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

		#region Protected Page Controller Properties
		/// <summary>
		/// Wrapper page title property
		/// </summary>
		public override string PageTitle 
		{
			get
			{
				// The title comes from the content page being wrapped, not from the master itself.
				return CalledContextPage.PageTitle ;
			}
		}

		/// <summary>
		/// Wrapper page contextmetadata property
		/// </summary>
		public override string ContextMetaData 
		{
			get
			{
				return CalledContextPage.ContextMetaData ;
			}
		}
		#endregion

		#region Content Aggregation Procedures
		/// <summary>
		/// On page load procedure
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Page_Load(object sender, System.EventArgs e)
		{
			// Binding runs before the evaluation check, so data-binding expressions in the markup
			// are resolved first.
			this.DataBind() ;

			checkDisplayWindow();			
		}

		#endregion


		/// <summary>
		/// These protected fields are matched to server controls in the markup by their IDs.
		/// </summary>
		protected System.Web.UI.WebControls.PlaceHolder masterContextContainer;
		protected Telerik.WebControls.RadWindowManager RadWindowManager1;
		protected Telerik.WebControls.RadWindow evalWindow;
		protected ActionForm Form1;
		protected System.Web.UI.WebControls.Literal Literal1;
		protected System.Web.UI.WebControls.Label showwindowlabel;
		

		#region Evaluation Window

		private void checkDisplayWindow()
		{
			// Example: "/Admin/Users.aspx" is lower-cased, cut after the last '/' to "users.aspx",
			// then cut before the first '.' to "users".
			string strRequestedPage = CalledContextPage.Request.FilePath.ToLower(CultureInfo.InvariantCulture);
			strRequestedPage = strRequestedPage.Substring(strRequestedPage.LastIndexOf("/") +1);
			int pos = strRequestedPage.IndexOf('.');
			strRequestedPage = strRequestedPage.Substring(0,pos);
			try
			{
				int daysLeft=0;
				string evalAddress="";
				string buyAddress="";
				bool isExtended=false;	
				bool ShowNag=false;
				bool isNfr = false;
				DateTime dtExp = new DateTime(0001,1,1,1,1,1);


				// A false result means the install is not an evaluation, so nothing is written and
				// the window is not set up.
				if (checkisEval(out daysLeft,out evalAddress, out buyAddress,out isExtended,out ShowNag, out dtExp,out isNfr))
				{
						
					if (ShowNag)//if true show eval
					{
						// Each string value goes through EncodeScriptString so it stays inside its
						// quoted literal. daysLeft is written as a bare number. The booleans
						// render as "True" or "False" inside quotes, and the date uses the current
						// culture's short format.
						string strTemp = "<script> lastpagename='" + EncodeScriptString(strRequestedPage) 
							+ "'; daysleft= "  + daysLeft
							+ "; buyaddress= '" + EncodeScriptString(buyAddress)
							+ "'; evaladdress= '" + EncodeScriptString(evalAddress)
							+ "'; isextended= '" + isExtended
							+ "'; dtExp='" + dtExp.ToShortDateString()
							+ "'; isNfr='" + isNfr
							+ "';</script>";
						// The Literal writes its text into the page without encoding, which is why
						// the values are escaped above.
						Literal1.Text = strTemp;
						RadWindowManager1.Skin = "Blue";
						System.Diagnostics.Trace.WriteLine("Registry values have been returned successfully");
					}
				} 
				
			}
			catch(Exception ex)
			{
                System.Diagnostics.Trace.WriteLine(ex.Message, _Category);
			}
		
		}

		/// <summary>
		/// Every out parameter is given a default first, so a non-evaluation result still returns
		/// defined values.
		/// </summary>
		private bool checkisEval(out int daysLeft, out string evalAddress, out string buyAddress,
			out bool isExtended,  out bool showNag, out DateTime dtExp, out bool isNfr)
		{
			isNfr = false;
			daysLeft=0;
			evalAddress="";
			buyAddress="";
			showNag=false;
			// dtExp and daysLeft keep these defaults (now and 0) when the install is not an
			// evaluation or its evaluation has expired.
			dtExp=DateTime.Now;

			string strRemotingURL = System.Configuration.ConfigurationSettings.AppSettings["RemotingUtil"];  
			System.Diagnostics.Trace.WriteLine("Web Config supplied remote address is :: " + strRemotingURL,_Category);
			RemotingHelper remudt;
			Type remtype = typeof(RemotingHelper);
			remudt = (RemotingHelper)Activator.GetObject(remtype, strRemotingURL) ;
			bool bIsEval = (bool) remudt.isEval();
			isExtended = false;
			if(bIsEval)
			{
				if  (!remudt.isEvalExpired())
				{
					daysLeft = (int)remudt.GetDaysLeft();
					dtExp = (DateTime)remudt.GetExpiryDate();
				}
				isNfr = (bool)remudt.GetIsNfr();
				// HTML-encoding and then restoring "&amp;" to "&" keeps query strings usable while
				// other markup characters stay encoded.
				evalAddress = Server.HtmlEncode((string) remudt.GetEvalExtendWebAddressPath());
				buyAddress = Server.HtmlEncode((string) remudt.GetBuyWebAddress());
				buyAddress = buyAddress.Replace("&amp;", "&");
				evalAddress = evalAddress.Replace("&amp;", "&"); 
				showNag = (bool) remudt.GetStatusNotifications();
				string strType= (string)remudt.GetLicenseKey();
				strType = strType.ToLower(CultureInfo.InvariantCulture);
				// The comparison uses a lower-cased key, so "Evaluation" also counts as not
				// extended; any other key value marks the evaluation as extended.
				if(strType.Equals("evaluation"))
					isExtended = false;
				else
					isExtended = true;
			}
			return bIsEval;		
		}

		private static string EncodeScriptString(string value)
		{
			if (value == null)
				return "";
			System.Text.StringBuilder sb = new System.Text.StringBuilder(value.Length);
			foreach (char c in value)
			{
				if (c < 0x20 || c == '\'' || c == '"' || c == '\\' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
					sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
		#endregion
	}
}
