/*
 * Code-behind for an evaluation status page. Page_Load reads the days left, extension, expiry date
 * and isNfr values from the query string, sets the button images, data-binds, fills the labels and
 * then reads monitor counters over remoting. The buy button calls a remoting helper whose URL
 * comes from app settings. Counter failures are only traced, but a missing or malformed query
 * value throws from Parse and stops the page.
 */
using System;

namespace LANDETRO.Common.Web.FEViews
{
	public class warning : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label lbl_Thanks;
		protected System.Web.UI.WebControls.Label lbl_Desc;
		protected System.Web.UI.WebControls.Label lbl_DaysLeft;
		protected System.Web.UI.WebControls.Label lbl_ExpiryLabel;
		protected System.Web.UI.WebControls.Label lbl_ExpiryDate;
		protected LANDETRO.Common.Web.FEViews.ActionForm Form1;
		protected System.Web.UI.WebControls.Label lbl_Eval;
		protected System.Web.UI.WebControls.ImageButton ibtn_Image;
		protected LANDETRO.Common.Web.Localization.StringsProvider StringsProvider1;
		protected System.Web.UI.WebControls.Image extendEvalbtn;
		protected System.Web.UI.WebControls.Label lbl_Processed;
		protected System.Web.UI.WebControls.Label lbl_Quarantined;
		protected System.Web.UI.WebControls.Label lbl_NoOfQuarantined;
		protected System.Web.UI.WebControls.Label lbl_NoOfProcessed;
	

		private void Page_Load(object sender, System.EventArgs e)
		{
			// Get Date from QueryString
			double daysleft =double.Parse(Request.QueryString["daysleft"]);
			// bool.Parse accepts only "true" or "false" in any letter case, so any other value, or
			// a missing one, throws.
			bool isextended = bool.Parse(Request.QueryString["isextended"]);
			string DtExp = Request.QueryString["dtExp"];
			// ResolveUrl maps "~" to the application root, so the images resolve correctly from
			// any folder depth.
			ibtn_Image.ImageUrl = this.Page.ResolveUrl("~/Img/buynow.gif");
			extendEvalbtn.ImageUrl = this.Page.ResolveUrl("~/Img/extendeval.gif");
			bool isNfr = bool.Parse(Request.QueryString["isNfr"]);
			// Binding runs before setLabelText and getUICounters, so their label assignments come
			// after any binding.
			this.Page.DataBind();
			setLabelText(daysleft, isextended, DtExp, isNfr);
			getUICounters();
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// InitializeComponent runs first so that the Load handler is attached before Load
			// fires.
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
			this.ibtn_Image.Click += new System.Web.UI.ImageClickEventHandler(this.ibtn_Image_Click);
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		/// <summary>
		/// Branches on daysleft: above 5 shows the count and date plainly; exactly 0 hides the
		/// count and shows the expired text in bold; anything else, including fractions and
		/// negatives, shows both in bold. For 3 the label reads "3" plus the localized day text.
		/// </summary>
		private void setLabelText(Double daysleft, bool isExtended, string expDate, bool isNfr)
		{
			lbl_Eval.Text = StringsProvider1.GetString("lbl_Eval");
			if (daysleft > 5)
			{
				lbl_DaysLeft.Text = daysleft.ToString() + StringsProvider1.GetString("/warning_aspx.day");
				// HtmlEncode stops the query-string date from being written out as markup.
				lbl_ExpiryDate.Text = "(" + Server.HtmlEncode(expDate) + ")";
			}
			else if (daysleft == 0)
			{
				lbl_DaysLeft.Visible = false;
				lbl_ExpiryDate.Font.Bold = true;
				lbl_ExpiryDate.Text = StringsProvider1.GetString("evalExpired");
			}
			else if (daysleft <=5)
			{
				lbl_ExpiryDate.Font.Bold = true;
				lbl_DaysLeft.Font.Bold = true;
				lbl_DaysLeft.Text = daysleft.ToString() + StringsProvider1.GetString("/warning_aspx.day");
				lbl_ExpiryDate.Text = "(" + Server.HtmlEncode(expDate) + ")";
			}
			// isNfr takes precedence: it replaces the evaluation text and hides both buttons. An
			// extended page hides the text and the extend image, and hides the buy button through
			// the hideButton CSS class instead of Visible.
			if(isNfr)
			{
				lbl_Eval.Visible = true;
				lbl_Eval.Text = StringsProvider1.GetString("isNfrTrue");
				extendEvalbtn.Visible = false;
				ibtn_Image.Visible = false;
			}
			else if(isExtended && !isNfr)
			{
				lbl_Eval.Visible = false;
				extendEvalbtn.Visible = false;
				ibtn_Image.CssClass = "hideButton";

			}

		}

		private void ibtn_Image_Click(object sender, System.Web.UI.ImageClickEventArgs e)
		{
			string url = System.Configuration.ConfigurationSettings.AppSettings["RemotingUtil"];
            // Gets a remoting proxy at the URL in the RemotingUtil setting and calls callHome on
            // it with 5.
            SelraNix.ML.Configuration.RemotingHelper RMHelper = (SelraNix.ML.Configuration.RemotingHelper) Activator.GetObject(typeof(SelraNix.ML.Configuration.RemotingHelper), url); 
            RMHelper.callHome(5);
        }

		private void getUICounters()
		{
			
			string monitorUrl = "tcp://localhost:8013/SelraNix/RemoteMonitor";
			string monitorUID = "LANDETROMon";
			try
			{
				System.Diagnostics.Trace.WriteLine( "Connecting to " + monitorUrl, "QFE_Monitor" );
				SelraNix.ML.RemoteMonitor.RemotingMonitor monitor = (SelraNix.ML.RemoteMonitor.RemotingMonitor) Activator.GetObject( typeof( SelraNix.ML.RemoteMonitor.RemotingMonitor ), monitorUrl );

				System.Diagnostics.Trace.WriteLine( "Retrieving number of quarantined items.", "QFE_Monitor" );
				System.Diagnostics.Trace.WriteLine( "Retrieving number of processed items.", "QFE_Monitor" );
			
				int historyCount = 0;
				int queueCount = 0;
				int tempCount = 0;

				// The three counts come back through ref parameters, starting from 0.
				monitor.getMonitorData( monitorUID, ref historyCount, ref queueCount, ref tempCount);
				
				// The quarantined figure is tempCount plus historyCount, so 2 and 7 show as 9;
				// queueCount is shown as the processed figure.
				tempCount += historyCount;
					
				lbl_NoOfProcessed.Text = queueCount.ToString(); 
				lbl_NoOfQuarantined.Text = tempCount.ToString();
			}
			catch (Exception e)
			{
				// Any failure in connecting or calling is traced under FEviews and leaves the
				// count labels unchanged, so the page still renders.
				System.Diagnostics.Trace.WriteLine( "Counter Error: " + e.Message, "FEviews" );
			}
		}

	}
}
