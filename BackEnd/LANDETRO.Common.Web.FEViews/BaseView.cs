namespace LANDETRO.Common.Web.FEViews
{
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
    using System.Collections.Specialized;

	using LANDETRO.Common.Web.FECore;
	using LANDETRO.Common.Web.FEViews;
	

	/// <summary>
	/// A page with neither attribute counts as a context page; a page marked with
	/// MasterPageAttribute is laid out as a master page, and may also be a context page if it
	/// carries both.
	/// </summary>
	public class BaseView : Page
	{
		public BaseView()
		{
		}

		public virtual string PageTitle
		{
			get
			{
				return "default";
			}
		}

		public virtual string ContextMetaData
		{
			get
			{
				return "";
			}
		}

		internal static readonly string MASTER_CONTROLS_KEY = "MASTER_CONTROLS";
		internal static readonly string MASTER_PAGE_FORM_KEY = "MASTER_PAGE_FORM";
		
		internal static readonly string CALLING_PAGE_KEY         = "CALLING_PAGE_KEY";
		internal static readonly string CALLING_PAGE_POST_BACK_KEY      = "CALLING_POST_BACK";

		public static readonly string DEFAULT_MASTER_PAGE_KEY = "MasterPages.DefaultMasterPage";
		public static readonly string PERSONAL_MASTER_PAGE_KEY = "MasterPages.PersonalMasterPage.";
		public static readonly string MASTER_PAGE_ALIAS_KEY = "MasterPages.Alias.";
		
		public static readonly string CONTEXT_CONTAINER_CONTROL_ID = "masterContextContainer";
		public static readonly string CONTEXT_ROOT_CONTROL_ID = "contextRoot";

		// This is for master page only 
		private HtmlForm _MasterHtmlForm = null;

		// This is the FEHost inteface
		private FEHost _host = null;		
		public FEHost Host
		{
			get
			{
				if(_host == null && Context.Items["FEHost"] != null)
					_host = (FEHost)Context.Items["FEHost"];
					
				return _host;
			}
		}
		
		// Upon OnInit we'll send a child control tree parsed from the context page
		// to here.
		private HtmlForm _ContextHtmlForm = null;

		protected HtmlForm ContextHtmlForm
		{
			get
			{
				return _ContextHtmlForm;
			}
		}

		/// <summary>
		/// Runs while the context page is being parsed: executes the master page so its form is in
		/// Context.Items, then moves every control of the context form into the master's container
		/// control.
		/// </summary>
		private HtmlForm AddParsedContextForm(HtmlForm parsedForm)
		{
			_ContextHtmlForm = parsedForm;
			
			NameValueCollection postBackData = DeterminePostBackMode();
			
			IsContextPageInPostBack = (postBackData != null);
			

			// Get Request execution object to forward call from Context 
			// page to Master page.
			FEHost FEHostInterlayer = new FEHost(Request.ApplicationPath, AppContextPath + MasterPage, "");			
			// Parse the current path
			if(!FEHostInterlayer.ParseRequest())
				throw new Exception("Failed to parse request");
	
			// This generates a control tree from the Master page ASPX file
			// Context page will have reference to a form which will be 
			// run at the OnInit event of Master Page
			Server.Execute(FEHostInterlayer.GetNewPath());
			
			// Set by AddParsedMasterForm during the Server.Execute call above; null here means the
			// executed page was not a master page.
			_MasterHtmlForm = (HtmlForm)Context.Items[MASTER_PAGE_FORM_KEY];			
			
			if(_MasterHtmlForm == null)
				throw new Exception("Failed to locate parsed master page form in the HttpRequest");

			// Look for the desired CONTROL in the Master page
			Control ctrl = WebUtils.FindControl(_MasterHtmlForm, CONTEXT_CONTAINER_CONTROL_ID);
			
			if (ctrl == null)
				throw new Exception("Master Page must contain the control with id = " + CONTEXT_CONTAINER_CONTROL_ID);

			// The container is renamed so its original id cannot be found again, and so its child
			// controls get ids that do not clash.
			ctrl.ID = System.Guid.NewGuid().ToString();

			// Transplant the control tree from the context page into 
			// The desired location in the parsed master page tree structure
			Control cnt = null;
			// The count is taken once because each pass removes index 0; with three children the
			// loop runs three times, always taking the current first one.
			int count = parsedForm.Controls.Count;

			for(int i=0;i<count; i++)
			{	
				cnt = parsedForm.Controls[0];
                if (cnt == null)
                {
                    continue;
                }
				parsedForm.Controls.Remove(cnt);
				ctrl.Controls.Add(cnt);				
				cnt.Page = ctrl.Page;
			}

			return _MasterHtmlForm;
		}
		
		protected override void AddParsedSubObject(object obj)
		{
			object newObj = obj;

			// Take over Html forms at parse time
			if(newObj is HtmlForm)
			{
				// Check if this is the Master Page
				bool IsMaster = this.IsMasterPage;

				// Mark the first calling context page
				// Just becasue there can be adancement pages
				// within the context page tree.
				if(IsContextPage)
				{
					// Only a page that is not also a master records itself, so the outermost
					// context page stays in CALLING_PAGE_KEY.
					if(!IsMaster)
						CalledContextPage = this;

					// Parse the context page html
					newObj = AddParsedContextForm(newObj as HtmlForm);
				}
				
				if(IsMaster)
					// Parse the master page html
					newObj = AddParsedMasterForm(newObj as HtmlForm);
			}
			
			// Pass up to base class
			base.AddParsedSubObject(newObj);
		}

		private object AddParsedMasterForm(HtmlForm parsedForm)
		{
			// Store generated HtmlForm in the context so that
			// Context page can access it upon his Init event.
			Context.Items[MASTER_PAGE_FORM_KEY] = parsedForm;
			
			// The master's form is swapped for an empty div with this id; OnContextPageLoad later
			// looks for that div to put the form back in its place.
			HtmlGenericControl ctrl = new HtmlGenericControl("div");		
			ctrl.ID=CONTEXT_ROOT_CONTROL_ID;

			return ctrl;
		}

		// Master pages hold places [MasterContextContainer controls]
		// upon which context pages can adapt their generated child 
		// control tree.
		protected override void TrackViewState()
		{
			// Are you a context page!
			bool IsMaster = this.IsMasterPage;
			bool IsContext = this.IsContextPage;

            // This runs before view state tracking starts, so the control trees are rebuilt before
            // any view state is loaded into them.
            if (IsMaster || IsContext)
            {
                if (IsContext)
                {
                    if (!IsMaster)
                        IsContextPageInPostBack = Page.IsPostBack;

                    OnContextPageLoad();
                }

                if (IsMaster)
                    OnMasterPageLoad();
            } 
			
			// Send it upstairs
			base.TrackViewState();
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if(!this.IsMasterPage)
				base.Render (writer);
		}

		protected virtual bool UseContextHtmlMetaData
		{
			get
			{
				return false;
			}
		}

		protected BaseView CalledContextPage
		{
			get
			{		
				return (BaseView)Context.Items[CALLING_PAGE_KEY];
			}
			set
			{
				Context.Items[CALLING_PAGE_KEY] = value;
			}
		}

		protected bool IsContextPageInPostBack
		{
			get
			{
				// Throws if the key was never set in this request, since the null cannot be
				// unboxed to bool.
				return (bool)Context.Items[CALLING_PAGE_POST_BACK_KEY];						
			}
			set
			{
				Context.Items[CALLING_PAGE_POST_BACK_KEY] = value;
			}
		}
		
		private void OnMasterPageLoad()
		{
			// Save the host control tree
			Context.Items[MASTER_CONTROLS_KEY] = Controls;
		}
		
		// Control should happen when context gets loaded
		private void OnContextPageLoad()
		{			
			// Save the current page validator collection
			ValidatorCollection valSrc = new ValidatorCollection();			
			// The validators are saved and then added back because rebuilding the control tree
			// would otherwise lose the page's validator list.
			CopyValidators(this.Page.Validators, valSrc);
			
			// Retrieving the control tree of the master page
			ControlCollection cnts = (ControlCollection)Context.Items[MASTER_CONTROLS_KEY];

			if (cnts == null)
				throw new Exception("Failed to locate Master Page in the context");

			// Remove the HtmlForm, otherwise when we write down the enriched control tree
			// of the Masterpage we'll end up with two forms.
			Control cnt = this.Controls[0];
			// Only the first child is kept; any other top-level controls of this page are dropped
			// here.
			this.Controls.Clear();
			
			// Only the ContextPage Metadata is added if there's anything to add i.e UseContextHtmlMetaData is set
			if(UseContextHtmlMetaData)
			{
				this.Controls.Add(cnt);
				// When the context page's own first control is kept, the master's first control is
				// removed in its place.
				cnts.RemoveAt(0);
			}
			
			// Loop through child of the master page and look for the first
			// frame control tagged with the contextRoot id so that we can substitute 
			// a portion of the master page tree 
			Control cntr = null;
			// Each pass removes the head of the master collection, so the loop ends when every
			// master control has moved into this page.
			while(cnts.Count > 0)
			{
				
				cntr = cnts[0];

				if(!IsMasterPage && cntr is HtmlGenericControl && cntr.ID == CONTEXT_ROOT_CONTROL_ID)
				{
					cnts.Remove(cntr);
					// if this is a master page then no need to add the Htmlfrom of the master page
					this.Controls.Add(_MasterHtmlForm);
				}
				else
				{
					cnts.Remove(cntr);
					this.Controls.Add(cntr);
				}
			}

			// Copy back page validators from the master page form
			CopyValidators(valSrc , this.Page.Validators);
		}

		protected void CopyValidators(ValidatorCollection p_src_Validators , ValidatorCollection p_dst_Validators)
		{
			// Coping back validators does not work enough because all 
			// validators has a UniqueID that must be unique !!
			System.Collections.IEnumerator myEnumerator = p_src_Validators.GetEnumerator();                

			while(myEnumerator.MoveNext())
				p_dst_Validators.Add(((IValidator)myEnumerator.Current));
		}

		protected ContextPageAttribute ContextAttribute
		{
			get
			{				
				ContextPageAttribute attr =  null;

				ContextPageAttribute[] attrs = 
					(ContextPageAttribute[])this.GetType().GetCustomAttributes(typeof(ContextPageAttribute), true);
				
				if(attrs != null && attrs.Length > 0)
					attr = attrs[0];

				return attr;				
			}
		}
		
		protected MasterPageAttribute MasterAttribute
		{
			get
			{				
				MasterPageAttribute attr =  null;

				MasterPageAttribute[] attrs = 
					(MasterPageAttribute[])this.GetType().GetCustomAttributes(typeof(MasterPageAttribute), true);
				
				if(attrs != null && attrs.Length > 0)
					attr = attrs[0];

				return attr;				
			}
		}

		protected bool IsMasterPage
		{
			get
			{
				return (MasterAttribute != null);
			}
		}
		
		protected bool IsContextPage
		{
			get
			{
				// With no attribute at all, a page is treated as a context page by default.
				if(ContextAttribute == null
							&& MasterAttribute == null)
					return true;
				else
					return (ContextAttribute != null);
			}
		}

		public static string DefaultMasterPage
		{
			get
			{				
				string masterPage = System.Configuration.ConfigurationSettings.AppSettings[DEFAULT_MASTER_PAGE_KEY];

				if (masterPage == null || masterPage == "")
				{
					throw new System.Configuration.ConfigurationException("Failed to locate default master page in the application settings. Key : " + DEFAULT_MASTER_PAGE_KEY);
				}
				
				return masterPage;
			}
		}

		protected string AppContextPath
		{
			get
			{
				return WebUtils.AppContextPath;
			}
		}

	
		protected virtual string MasterPage
		{
			get
			{
				// Lookup order: a per-page key such as "MasterPages.PersonalMasterPage.home.aspx",
				// then the alias key from ContextPageAttribute, then the default; an empty value
				// counts as missing.
				string MasterPage = System.Configuration.ConfigurationSettings.AppSettings[PERSONAL_MASTER_PAGE_KEY + WebUtils.CurrentPageName];

				if(MasterPage == null || MasterPage == "")
				{
					if(ContextAttribute != null)
					MasterPage = System.Configuration.ConfigurationSettings.AppSettings[MASTER_PAGE_ALIAS_KEY + ContextAttribute.MasterPageAlias];

					if(MasterPage == null || MasterPage == "")
						MasterPage = DefaultMasterPage;
				}

				return MasterPage;
			}
		}
	}
}
