/*
 * Server control that renders the client-side window manager. It holds the dialog templates, a
 * window collection, keyboard shortcuts and options kept in ViewState. Render writes a positioned
 * wrapper div, then a placeholder label filled with hidden template inputs, an embedded HTML
 * resource and an init script. InitScript puts the localization script from LocalizationBuilder in
 * front of an embedded script template and fills its numbered slots from the properties, so
 * argument order must follow the template. BuildTemplates uses a template that has been set, or
 * else the matching node in the skin's CoreTemplates.xml. Child windows receive the manager's
 * RadControlsDir before the base class renders.
 */
using System;
using Telerik.WebControls.Design;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.IO;
using System.Resources;
using System.Reflection;
using System.Security;
using Telerik.RadWindowUtils;

namespace Telerik.WebControls
{
	/// <summary>
	/// RadWindowManager component
	/// </summary>
	/// 
	[Designer(typeof (Telerik.WebControls.Design.WindowManagerDesigner)),
	ToolboxBitmap(typeof(Telerik.WebControls.RadWindowManager), "Resources.RadWindow.bmp"),
	ToolboxData("<{0}:RadWindowManager runat=\"server\"></{0}:RadWindowManager>"),
	ParseChildren(true),
	PersistChildren(false)]
	public class RadWindowManager : RadWindowBase, INamingContainer
	{
		/// <summary>
		/// Dialog templates are rendered to HTML in BuildTemplates; when one is null, the
		/// same-named node of the skin's CoreTemplates.xml is used instead.
		/// </summary>
		private ITemplate _AlertTemplate;
		[NotifyParentProperty(true),
		Description("The alert template of RadWindow."), Browsable(false),
		PersistenceMode(PersistenceMode.InnerProperty)]
		public ITemplate AlertTemplate {get {return _AlertTemplate;} set {_AlertTemplate = value;}}

		private ITemplate _ConfirmTemplate;
		[NotifyParentProperty(true),
		Description("The footer template of RadWindow."), Browsable(false),
		PersistenceMode(PersistenceMode.InnerProperty)]
		public ITemplate ConfirmTemplate {get {return _ConfirmTemplate;} set {_ConfirmTemplate = value;}}

		private ITemplate _MinimizeTemplate;
		[NotifyParentProperty(true),
		Description("The minimize template of RadWindow."), Browsable(false),
		PersistenceMode(PersistenceMode.InnerProperty)]
		public ITemplate MinimizeTemplate {get {return _MinimizeTemplate;} set {_MinimizeTemplate = value;}}

		private ITemplate _PromptTemplate;
		[NotifyParentProperty(true),
		Description("The prompt template of RadWindow."), Browsable(false),
		PersistenceMode(PersistenceMode.InnerProperty)]
		public ITemplate PromptTemplate {get {return _PromptTemplate;} set {_PromptTemplate = value;}}

		/// <summary>
		/// Only used when at least one window in Windows has Splash set; otherwise the splash slot
		/// is skipped entirely.
		/// </summary>
		private ITemplate _SplashTemplate;
		[NotifyParentProperty(true),
		Description("The minimize template of RadWindow."), Browsable(false),
		PersistenceMode(PersistenceMode.InnerProperty)]
		public ITemplate SplashTemplate {get {return _SplashTemplate;} set {_SplashTemplate = value;}}

		[
		Bindable(true), Category("Behavior"), 
		Description("Gets or sets a value indicating whether window  objects' state (size, location, behavior) will be persisted in a client cookie to restore state over page postbacks."), 
		Browsable(true), DefaultValue(false)]
		public bool PreserveClientState
		{
			get
			{
				return (bool)GetValueFromViewState("PreserveClientState", false);
			}
			set
			{
				// Stored in ViewState so the value survives postbacks; it reaches the client as
				// "true" or "false" through InitScript.
				ViewState["PreserveClientState"] = value;
			}
		}

		/// <summary>
		/// When false, BuildTemplates stops falling back to CoreTemplates.xml for alert, confirm
		/// and prompt, while the minimize and splash fallbacks still apply.
		/// </summary>
		[
		Bindable(true), Category("Behavior"), 
		Description("Gets or sets a value indicating whether r.a.d.window versions of the standard the browser popups (alert, prompt and confirm) will be sent to the client (optimizes rendering size if they will not be used)."),
		Browsable(true), DefaultValue(true)]
		public bool EnableStandardPopups
		{
			get
			{
				return (bool)GetValueFromViewState("EnableStandardPopups", true);
			}
			set
			{
				ViewState["EnableStandardPopups"] = value;
			}
		}

		[
		Bindable(true), Category("Appearance"), 
		Description("Gets or sets a value indicating whether on IE a transparent IFrame will be set behind each client window, so as to avoid dropdowns and list elements on the page to 'show through' the window's titlebar."), 
		Browsable(true), DefaultValue(true)]
		public bool Overlay
		{
			get
			{
				return (bool)GetValueFromViewState("Overlay", true);
			}
			set
			{
				ViewState["Overlay"] = value;
			}
		}
	
		private WindowCollection _Windows;
		/// <summary>
		/// Property is used to access the Window collection.
		/// </summary>
		[Category("Data"), DefaultValue(null), 
		Description("Property is used to access the Window collection."),
		PersistenceMode(PersistenceMode.InnerProperty)]
		public virtual WindowCollection Windows
		{
			get
			{
				// Created on first access with this manager as its owner.
				if (_Windows == null)
				{
					_Windows = new WindowCollection(this);
				}
				return _Windows;
			}
		}

		/// <summary>
		/// Created with the field, so it is never null; InitScript passes its ToString output into
		/// the client script.
		/// </summary>
		private WindowShortcutCollection _Shortcuts = new WindowShortcutCollection();
		/// <summary>
		/// Property is used to allow associating keyboard shortcuts with RadWindowManager client commands.
		/// </summary>
		[Category("Behavior"), DefaultValue(null), Browsable(false), 
		Description("Property is used to allow associating keyboard shortcuts with RadWindowManager client commands."), 
		Bindable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public WindowShortcutCollection Shortcuts
		{
			get
			{
				return _Shortcuts;
			}
		}

		/// <summary>
		/// Registers three default shortcuts on every new instance: CTRL+TAB for FocusNextWindow,
		/// CTRL+F2 for MinimizeAll and ESC for EscapeActiveWindow.
		/// </summary>
		public RadWindowManager():base()
		{
			this.Shortcuts.Add(new WindowShortcut("FocusNextWindow","CTRL+TAB"));
			this.Shortcuts.Add(new WindowShortcut("MinimizeAll","CTRL+F2"));
			this.Shortcuts.Add(new WindowShortcut("EscapeActiveWindow","ESC"));
		}

		[
		Bindable(true), Category("Appearance"), 
		Description("Specifies whether default browser windows should be used, instead of the RadWindow object on the client"),
		Browsable(true), DefaultValue(false)]
		public bool UseClassicWindows
		{
			get
			{
				return (bool)GetValueFromViewState("UseClassicWindows", false);
			}
			set
			{
				ViewState["UseClassicWindows"] = value;
			}
		}
		
		/// <summary>
		/// InitScript sends this with "-" turned into "_", so "en-US" becomes "en_US", which
		/// matches the "localization_en_US" object name that LocalizationBuilder builds from the
		/// same value.
		/// </summary>
		[
		Bindable(true), Category("Appearance"), 
		Description("Specifies the localization (language) to be used for a RadWindow"), 
		Browsable(true), DefaultValue("en-US")]
		public string Language
		{
			get
			{
				return (string)GetValueFromViewState("Language", "en-US");
			}
			set
			{
				ViewState["Language"] = value;
			}
		}

		[
		Bindable(true), Category("Appearance"),
		Description("Specifies the r.a.d.window skin used."), 
		Browsable(true), DefaultValue("Default")]
		public override string Skin
		{
			get
			{
				return (string)GetValueFromViewState("Skin", "Default");
			}
			set
			{
				ViewState["Skin"] = value;
			}				
		}

		[
		Bindable(false), Category("Behavior"), DefaultValue(false), 
		Description("If true, the window manager will allow only a single active non-minimized window. All other windows are automatically minimized.")]
		public bool SingleNonMinimizedWindow
		{
			get
			{
				return (bool)GetValueFromViewState("SingleNonMinimizedWindow", false);
			}
			set
			{
				ViewState["SingleNonMinimizedWindow"] = value;
			}
		}

		/// <summary>
		/// The writer sits over the given StringBuilder, so anything rendered through it builds up
		/// in that buffer.
		/// </summary>
		private HtmlTextWriter CreateRenderContext(StringBuilder tempStream)
		{
			StringWriter tempWriter = new StringWriter(tempStream);
			HtmlTextWriter renderContext = new HtmlTextWriter(tempWriter);
			return renderContext;
		}

		/// <summary>
		/// Joins the skins path and skin name, each passed through RadControl.EndWithSlash, then
		/// resolves the result; callers append file names such as CoreTemplates.xml and Window.css
		/// straight onto it.
		/// </summary>
		protected internal string GetBaseSkin()
		{
			return ResolveAbsoluteUrl(RadControl.EndWithSlash(SkinsPath) + RadControl.EndWithSlash(Skin));
		}

		/// <summary>
		/// Percent-encodes, or decodes, the listed characters as "%" plus the lowercase hex of
		/// their ASCII code, so template HTML can sit inside a hidden input's value attribute
		/// without its quotes or angle brackets breaking the markup.
		/// </summary>
		private string FormatContent(string content, bool Encode)
		{
			char[] specialChars = new char[] {'%','<','>','!','"','#','$','&','\'','(',')',',',':',';','=','?','[','\\',']','^','`','{','|','}','~','+'};
			byte[] chars = System.Text.Encoding.ASCII.GetBytes(specialChars);
			if (Encode)
			{
				// '%' is replaced first, so percent signs added by later replacements are not
				// encoded again; "a<b" becomes "a%3cb" and a raw "%" becomes "%25".
				for (int i = 0; i < chars.Length; i++)
					content = content.Replace(specialChars[i].ToString(), "%" + chars[i].ToString("x"));
			}
			else
			{
				// Runs in reverse so "%25" is decoded last; "%253c" therefore comes back as "%3c"
				// instead of "<".
				for (int i = chars.Length-1; i >=0; i--)
					content = content.Replace("%" + chars[i].ToString("x"), specialChars[i].ToString());

			}
			return content;
		}


		private string BuildTemplates()
		{
			bool bSplashWindow = false;
			// Stops at the first splash window; one is enough to include the splash template.
			foreach (RadWindow window in Windows)
				if (window.Splash)
				{
					bSplashWindow = true;
					break;
				}

			// The two arrays are parallel by index; when no window uses splash, both the template
			// and the name in slot 0 are null, so that slot produces no content.
			ITemplate[] windowTempaltes = new ITemplate[]{bSplashWindow ? SplashTemplate : null,MinimizeTemplate, AlertTemplate, ConfirmTemplate, PromptTemplate};
			string[] windowTempaltesNames = new string[]{bSplashWindow  ? "SplashTemplate" : null, "MinimizeTemplate", "AlertTemplate", "ConfirmTemplate", "PromptTemplate"};
			StringBuilder sb = new StringBuilder();

			XmlDocument xmlContent = null;
			for (int i=0; i<windowTempaltes.Length; i++)
			{
				string content = "";
				if (windowTempaltes[i] != null)
				{
					// A header RepeaterItem serves as a throwaway container, so the template can
					// be instantiated and rendered to a string without joining the page's control
					// tree.
					RepeaterItem outerContainer = new RepeaterItem(0, System.Web.UI.WebControls.ListItemType.Header);
					windowTempaltes[i].InstantiateIn(outerContainer);
					StringBuilder tempStream = new StringBuilder(string.Empty);
					outerContainer.RenderControl(CreateRenderContext(tempStream));
					if (tempStream.Length > 0)
					{
						content = tempStream.ToString();
					}
				}
				else if (EnableStandardPopups || windowTempaltesNames[i] == "MinimizeTemplate" || windowTempaltesNames[i] == "SplashTemplate" )
				{
					if (windowTempaltesNames[i] != null)
					{
						// CoreTemplates.xml is loaded at most once per call and shared by every
						// slot that needs a fallback.
						if (xmlContent == null)
						{
							try
							{
								string templatesPath = System.Web.HttpContext.Current.Request.MapPath(GetBaseSkin() + "CoreTemplates.xml");
								xmlContent = new XmlDocument();
								// With no resolver, external entities or DTDs referenced by the
								// file are not fetched.
								xmlContent.XmlResolver = null;
								xmlContent.Load(templatesPath);
							}
							catch (Exception)
							{
								// Any load failure, for example a missing file or malformed XML,
								// is replaced by an exception that names the expected path.
								throw new Exception("Cannot find file " + GetBaseSkin() + "CoreTemplates.xml." +
									"Please make sure it is there, or provide HTML code for the window templates using the " +
									"MinimizeTemplate, AlertTemplate, ConfirmTemplate, PromptTemplate properties of RadWindowManager");
							}

						}
						// Node names are compared without regard to case; if several nodes match,
						// the last one wins.
						foreach (XmlNode node in xmlContent.DocumentElement.ChildNodes)
							if (node.Name.ToLower() == windowTempaltesNames[i].ToLower())
							{
								content = node.InnerText;
							}
					}
				}

				// Slots with empty content emit nothing, so the client sees only the templates
				// that exist, each with an id such as "RadWindowManagerAlertTemplate".
				if (content != "")
				{
					sb.AppendFormat("<input type=\"hidden\" id=\"RadWindowManager{0}\" value=\"{1}\" />", 
						windowTempaltesNames[i],
						FormatContent(content, true));
				}
			}
			return sb.ToString();
		}

		protected override string InitScript
		{
			get
			{
				// Each read builds a new localization script from the language files under the
				// Window folder of RadControlsDir.
				string languageJS = new LocalizationBuilder(Language, Utility.FixPath(Utility.VerifyTrailingSlash(RadControlsDir))+"Window").ToString();
				StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(GetResourcePath(WINDOW_MANAGER_INITIALIZE_RESOURCE_NAME)));
				// The template is filled by slot number, 0 through 33, so changing an argument's
				// position moves a value into the wrong script slot. Booleans are lowercased into
				// JavaScript literals and enums are cast to int. Any literal braces in the
				// resource must be doubled, or string.Format throws.
				string formattedJavaScript = languageJS + string.Format(sr.ReadToEnd(),
					ClientID,
					ApplicationPath,
					GetBaseSkin(),
					Language.Replace("-", "_"),
					UseClassicWindows.ToString().ToLower(),
					ClientCallBackFunction,
					SingleNonMinimizedWindow.ToString().ToLower(),
					PreserveClientState.ToString().ToLower(),
					Shortcuts.ToString(),
					OnClientShow,
					OnClientClose,
					OnClientPageLoad,
					GetIconUrl(),
					GetMinimizeIconUrl(),
					Width.ToString(),
					Height.ToString(),
					Left.ToString(),
					Top.ToString(),
					Title,
					MinimizeZoneId,
					(int)InitialBehavior,
					(int)Behavior,
					(int)MinimizeMode,
					Modal.ToString().ToLower(),
					VisibleStatusbar.ToString().ToLower(),
					VisibleTitlebar.ToString().ToLower(),
					VisibleOnPageLoad.ToString().ToLower(),
					OffsetElementId,
					OpenerElementId,
					DestroyOnClose.ToString().ToLower(),
					Overlay.ToString().ToLower(),
					EnableStandardPopups.ToString().ToLower(),
					ReloadOnShow.ToString().ToLower(),
					ShowContentDuringLoad.ToString().ToLower());
				sr.Close();
				return formattedJavaScript;
			}
		}

		protected override string[] JavaScriptFiles
		{
			get 
			{ 
				return new string[] {"RadWindowClient.js"}; 
			}
		}

		internal override string CssFileName 
		{
			get 
			{ 
				return "Window.css";
			}
		}

		/// <summary>
		/// Points at the Window.css file inside the current skin folder.
		/// </summary>
		protected override string[] ControlCssFiles
		{
			get 
			{ 
				return new string[] {GetBaseSkin() + "Window.css"}; 
			}
		}
		
		protected override void Render(System.Web.UI.HtmlTextWriter writer)
		{
			string warning = string.Empty;
			// A warning is written even when the control can still work; when it can't, nothing
			// else is rendered.
			bool isWorking = CheckWorkingConditions(out warning);

			if( warning != string.Empty)
			{
				writer.Write(warning);
			}
			
			if(!isWorking)
			{return;
			}

			
			// The wrapper is absolutely positioned, and the control's own size is set to zero
			// below, so the manager takes no space in the page flow.
			writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Id,this.ClientID + "_wrapper");
			writer.AddAttribute(HtmlTextWriterAttribute.Style, "position:absolute");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);

			RenderVersionStamp(writer);
			RenderScriptFiles(writer);
						
			Label placeholder = new Label();
			// Put in at index 0, ahead of any existing children, so the templates and script come
			// before the other child controls.
			Controls.AddAt(0, placeholder);
			
			placeholder.Text = BuildTemplates();

			RenderRuntimeSkin(writer);

			string resourceName = GetResourcePath(WINDOW_MANAGER_RESOURCE_NAME);
			StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName));
			// The embedded HTML resource follows the hidden template inputs and comes before the
			// init script.
			placeholder.Text += sr.ReadToEnd();
			sr.Close();
			// CDATA markers inside script comments keep XHTML parsers from reading the script as
			// markup, while browsers ignore them.
			placeholder.Text += "<script type='text/javascript'>/*<![CDATA[*/\r\n" + InitScript + "\r\n/*]]>*/</script>";

			//Update the children so all will have the same RadControlsDir:
			foreach (RadWindow window in Windows)
				window.RadControlsDir = RadControlsDir;

			Style["width"] = "0px";
			Style["height"] = "0px";
			
			base.Render(writer);
			// Closes the wrapper div opened before the version stamp, after the base class has
			// rendered inside it.
			writer.RenderEndTag();
		}
	}
}
