/*
 * Base web control that works out the URLs of its script and skin folders, emits script includes
 * and stylesheet links once per request, and builds error and version markup. The URL properties
 * build on each other: RadControlsDir (from view state, an application setting or a default) is
 * resolved against the application path, then extended with the control title, a Scripts folder
 * and a version folder. A per-request Hashtable in HttpContext.Items records every key already
 * emitted, so script files, HTML blocks and CSS links shared by several controls are written once
 * per request. When the control sits inside an ASP.NET AJAX UpdatePanel, the page's
 * PreRenderComplete handler hands scripts, localization and init code to the ScriptManager through
 * reflection so they travel with partial updates. Derived classes supply file lists and scripts
 * through the virtual properties, whose base versions return empty values.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Configuration;
using System.Drawing.Design;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Telerik.RadWindowUtils
{
    [Telerik.WebControls.Ide.IntelliSense.RadWindow.RadControlAutoIntelliSense
    ("http://schemas.vendor.example/Intellisense/RadWindow")]
   public abstract class RadControl : WebControl
    {
        #region Constants

        // Fields
        private const string DefaultRadControlsDir = "~/RadControls/";
        /// <summary>
        /// HTML message returned by CheckWorkingConditions when the scripts folder cannot be found
        /// on disk; FormatControlMessage wraps it in red styling with a version prefix.
        /// </summary>
        private const string MessageRadControlsNotPresent =
            @"You have not copied the RadControls folder to the root folder of your web-application or you have applied an update incorrectly. To resolve the problem, review <a href='http://www.vendor.example/support/knowledge-base/kb-article.aspx?b454K=BhB&amp;b454T=YKj'>this link</a>.";
        /// <summary>
        /// Page.Items key under which GetScriptManager caches the ScriptManager once found, so
        /// later lookups skip the scan of all page items.
        /// </summary>
        private const string AjaxScriptManagerKey = "Telerik.WebControls.AJAX.ScriptManager";

        #endregion

        /// <summary>
        /// Fallback for SiteDomain; a string stored in Context.Items under the site-domain key
        /// takes precedence for the current request.
        /// </summary>
        private string _siteDomain = "www.vendor.example";
        /// <summary>
        /// Cache for ApplicationPath; empty means not yet resolved, so it is looked up again on
        /// each read until an HttpContext is available.
        /// </summary>
        private string _applicationPath = string.Empty;
        /// <summary>
        /// One version object shared by all instances; ScriptsUrl, FormatControlMessage and
        /// RenderVersionStamp format it with $m, $n and $b placeholders.
        /// </summary>
        private static ControlVersion _version = new ControlVersion();

        #region Public Events

        // Events

        public delegate void RadControlsDirChangedHandler(RadControl control);
		/// <summary>
		/// Backing delegate for RadControlsDirChanged; the RadControlsDir setter invokes it
		/// directly after storing the new value.
		/// </summary>
		private RadControlsDirChangedHandler _radControlsDirChanged;
		

        // Event Accessors
        protected event RadControlsDirChangedHandler RadControlsDirChanged
        {
            // Synchronized locks the instance, so concurrent add and remove calls cannot lose a
            // subscriber while the delegate chain is rebuilt.
            [MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				_radControlsDirChanged = (RadControlsDirChangedHandler)Delegate.Combine(_radControlsDirChanged, value);
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				_radControlsDirChanged = (RadControlsDirChangedHandler)Delegate.Remove(_radControlsDirChanged, value);
			}
        }

        #endregion

        #region Public Properties

        internal bool IsDesignMode
        {
            get
            {
                return this.DesignMode;
            }
        }

        [
        DefaultValue("~/RadControls/"),
        Category("Behavior"),
        NotifyParentProperty(true),
        Description("Relative path to RadControls folder.")
        ]
        public string RadControlsDir
        {
            // Lookup order: a value set on this instance (kept in view state), then the
            // RadControlsDir application setting, then ~/RadControls/. Only the setter adds a
            // trailing slash, so a configured value is returned as written.
            get
            {
                string _value = (string)ViewState["RadControlsDir"];
                if (_value == null)
                {
                    if (ConfigurationSettings.AppSettings["Telerik.WebControls.RadControlsDir"] != null)
                    {
                        _value = ConfigurationSettings.AppSettings["Telerik.WebControls.RadControlsDir"];
                    }
                    else
                    {
                        _value = DefaultRadControlsDir;
                    }
                }
                return _value;
            }
            set
            {
                // Normalized before storage so concatenations such as ScriptsUrl never join two
                // folder names without a separator; e.g. ~/Controls becomes ~/Controls/.
                ViewState["RadControlsDir"] = EndWithSlash(value);
                // Subscribers are notified on every assignment, even when the value is unchanged.
                if (_radControlsDirChanged != null)
                {
                    _radControlsDirChanged(this);
                }
            }
        }

        /// <summary>
        /// Gets component's current version
        /// </summary>
        [
        Category("Misc"),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
        Browsable(true),
        Description("Gets component's current version")
        ]
        public static ControlVersion Version
        {
            get
            {
                return _version;
            }
        }

        [
        Browsable(false),
        Description("This property provides the Application Path data. Could be used in user scenarios requiring  such type of data, like URI building or resources (navigation links and images). Appends the \"/\" character at the end of the path automatically.")
        ]
        internal string ApplicationPath
        {
            get
            {
                // Appending an empty string turns a null field into an empty one, so null and
                // empty both trigger resolution.
                if (_applicationPath + "" == String.Empty)
                {
                    if (HttpContext.Current != null)
                    {
                        // With the application at /app this caches /app/; a site at the root gives
                        // /, which EndWithSlash leaves unchanged.
                        _applicationPath = EndWithSlash(HttpContext.Current.Request.ApplicationPath);
                    }
                    else
                    {
                        _applicationPath = String.Empty;
                    }
                }

                return _applicationPath;
            }
        }

        internal bool IsLocalhost
        {
            get
            {
                // Compares the host name case-insensitively and the IPv4 loopback address exactly;
                // with no HttpContext both variables are empty and the result is false.
                return (this.GetServerVariable("SERVER_NAME").ToLower() == "localhost" || this.GetServerVariable("LOCAL_ADDR") == "127.0.0.1");
            }
        }

        internal string SiteDomain
        {
            get
            {
                // A per-request value in Context.Items wins over the instance value set through
                // the setter.
                if (this.Context.Items["TelerikSiteDomain"] != null)
                {
                    return (string)this.Context.Items["TelerikSiteDomain"];
                }
                return _siteDomain;
            }
            set
            {
                _siteDomain = value;
            }
        }

        internal string RadControlsUrl
        {
            get
            {
                // Resolves ~/ against the application, or to a physical folder at design time, and
                // guarantees a trailing separator.
                return EndWithSlash(ResolveAbsoluteUrl(RadControlsDir));
            }
        }

        internal string ControlUrl
        {
            get
            {
                // Appends the control title folder; e.g. /app/RadControls/ with title T gives
                // /app/RadControls/T/.
                return RadControlsUrl + EndWithSlash(ControlHelper.ControlTitle);
            }
        }

        internal virtual string ScriptsUrl
        {
            get
            {
                // Adds a Scripts folder and a folder named after the version with underscores
                // between its parts, so each release reads scripts from its own directory;
                // RenderScriptFile and CheckIfScriptsFolderExists rely on this layout.
                return (ControlUrl + EndWithSlash("Scripts") + EndWithSlash(Version.ToString("$m_$n_$b")));
            }
        }
        #endregion

        #region Methods
        internal string GetServerVariable(string name)
        {
            // Without a current request an empty string is returned instead of reading server
            // variables.
            if (HttpContext.Current != null)
            {
                return HttpContext.Current.Request.ServerVariables[name];
            }
            else
            {
                return string.Empty;
            }

        }

        /// <summary>
        /// Resolves the physical path of a virtual directory. 
        /// </summary>
        /// <param name="path">A virtual directory path to be resolved 
        /// to its corresponding physical directory.</param>
        /// <returns>String that represents a physical directory path.</returns>
        internal string ResolvePhysicalLocation(string path)
        {
            // Without a site there is no designer service to ask, so the virtual path is returned
            // unchanged.
            System.ComponentModel.ISite site = this.GetSite();

            if (site == null)
            {
                return path;
            }

            // The designer's IWebApplication service maps virtual paths to project items and knows
            // the project's root folder.
            IWebApplication ser = (IWebApplication)site.GetService(typeof(IWebApplication));

            // When the path matches a project item, its physical path is returned with a trailing
            // directory separator; otherwise only ~/ is swapped for the root item's physical path.
            IProjectItem item = ser.GetProjectItemFromUrl(path);
            if (item != null)
            {
                if (!item.PhysicalPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    return item.PhysicalPath + System.IO.Path.DirectorySeparatorChar;
                }

                return item.PhysicalPath;
            }

            return path.Replace("~/", ser.RootProjectItem.PhysicalPath);
        }

        /// <summary>
        /// Gets the design-time ISite.
        /// </summary>
        internal System.ComponentModel.ISite GetSite()
        {
            if (this.Site != null)
            {
                return this.Site;
            }

            // A control placed inside a container may have no site of its own, so the nearest
            // ancestor's site is used; null if none has one.
            for (Control parent = this.Parent; parent != null; parent = parent.Parent)
            {
                if (parent.Site != null)
                {
                    return parent.Site;
                }
            }

            return null;
        }

        internal virtual string ResolveAbsoluteUrl(string url)
        {
            // At design time a physical location is returned only if that folder or file exists on
            // disk, so the designer can load files directly; otherwise the client URL is used.
            if (this.DesignMode)
            {
                string physicalLocation = this.ResolvePhysicalLocation(url);
                if (Directory.Exists(physicalLocation) || File.Exists(physicalLocation))
                {
                    return physicalLocation;
                }
                else
                {
                    return this.ResolveClientUrl(url);
                }
            }

            // At run time every ~/ is replaced by ApplicationPath, e.g. ~/RadControls/ under /app/
            // becomes /app/RadControls/; paths without ~/ pass through unchanged.
            return url.Replace("~/", this.ApplicationPath);
        }

        internal static string EndWithSlash(string path)
        {
            // Uses the platform directory separator only if the path already contains it,
            // otherwise a forward slash; on Windows C:\Site gains a backslash while /app gains a
            // slash. A null path throws.
            string sep = (path.IndexOf(Path.DirectorySeparatorChar) >= 0) ? 
                Path.DirectorySeparatorChar.ToString() : Path.AltDirectorySeparatorChar.ToString();
            if (!path.EndsWith(sep))
            {
                path += sep;
            }
            return path;
        }

        protected string FormatControlMessage(string message, string color, bool showVersion)
        {
            string version = String.Empty;
            if (showVersion)
            {
                // Optional bold prefix naming the window control and its formatted version; left
                // empty when showVersion is false.
                version = String.Format("r.a.d.<b>{0}</b> v{1:$m.$n.$b}: ", "window", RadControl.Version);
            }
            // The inline style with a white background keeps the message readable on any page; the
            // message is inserted as HTML and not encoded.
            return String.Format(@"<span style=""display: inline; font:normal 8pt MS Sans Serif;background-color:white;color:{0}"">{1}{2}</span>", color, version, message);
        }

		internal void RenderVersionStamp(System.Web.UI.HtmlTextWriter output)
		{
			// Writes the formatted version into the output as an HTML comment.
			output.Write("<!-- {0:$m.$n.$b} -->", RadControl.Version);
		}
		
        private string FormatControlMessage(string message, string color)
        {
            return FormatControlMessage(message, color, true);
        }

        private string FormatControlMessage(string message)
        {
            // Red text with the version prefix is the form used for working-condition errors.
            return FormatControlMessage(message, "red", true);
        }

        protected bool CheckIfScriptsFolderExists()
        {
            // Maps the version-specific scripts URL to a disk folder; requires a current
            // HttpContext.
            return Directory.Exists(HttpContext.Current.Server.MapPath(this.ScriptsUrl));
        }

        internal static bool IsInMsAjaxRequest()
        {
            // The partial-rendering marker Delta=true may appear in either header; the first match
            // ends the search. Requires a current HttpContext.
            string[] headers = { "Pragma", "x-microsoftajax" };
            bool result = false;
            foreach (string header in headers)
            {
                if ((!String.IsNullOrEmpty(HttpContext.Current.Request.Headers[header])) && (HttpContext.Current.Request.Headers[header].IndexOf("Delta=true") >= 0))
                {
                    result = true;
                    break;
                }
            }
                        
            return result;
        }

        internal bool InAjaxUpdatePanel
        {
            get
            {
                return RadControl.IsInAjaxUpdatePanel(this);
            }
        }

        /// <summary>
        /// Indicates whether the target control instance is inside an UpdatePanel or not.
        /// </summary>
        /// <param name="target">Target control instance.</param>
        /// <returns><b>true</b> if the target is inside an UpdatePanel.</returns>
        internal static bool IsInAjaxUpdatePanel(Control target)
        {
            // Without a request no page is being processed, so the control cannot be inside a
            // partial update.
            if (HttpContext.Current == null)
            {
                return false;
            }

            if (HttpContext.Current.Request == null)
            {
                return false;
            }

            // True whenever a ScriptManager is on the page and any ancestor is an UpdatePanel,
            // whether or not that panel is refreshed in this request.
            Control updatingUpdatePanel = GetUpdatingUpdatePanel(target);

            return updatingUpdatePanel != null;
        }

        /// <summary>
        /// Filled lazily by UpdatingUpdatePanel; a null result is not cached and is searched for
        /// again on each access.
        /// </summary>
        private System.Web.UI.Control _updatingUpdatePanel;
        
        private System.Web.UI.Control UpdatingUpdatePanel
        {
            get
            {
                if (_updatingUpdatePanel == null)
                {
                    _updatingUpdatePanel = GetUpdatingUpdatePanel(this);
                }
                return _updatingUpdatePanel;
            }
        }

        private static System.Web.UI.Control GetUpdatingUpdatePanel(Control target)
        {
            // Without a ScriptManager the ancestor walk is skipped and null is returned.
            if (GetScriptManager(target.Page) == null)
            {
                return null;
            }
            // The UpdatePanel type is taken from the assembly of the ScriptManager instance, so
            // this class needs no compile-time reference to the AJAX assembly.
            System.Reflection.Assembly ajaxAssembly = GetScriptManager(target.Page).GetType().Assembly;
            // Walks up from the direct parent and returns the nearest enclosing panel.
            for (System.Web.UI.Control parent = target.Parent; parent != null; parent = parent.Parent)
            {
                if (IsUpdatePanel(ajaxAssembly, parent))
                {
                    return parent;
                }
            }

            return null;
        }

        internal static bool IsUpdatePanel(Assembly assembly, Control target)
        {
            // Looked up by full name on each call; IsInstanceOfType also matches classes derived
            // from UpdatePanel.
            System.Type updatePanelType = assembly.GetType("System.Web.UI.UpdatePanel");
            return updatePanelType.IsInstanceOfType(target);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Deferring to PreRenderComplete lets every control finish PreRender before
            // stylesheets and scripts are registered.
            Page.PreRenderComplete += new EventHandler(this.Page_PreRenderComplete);
        }

        private void Page_PreRenderComplete(object sender, EventArgs e)
        {
            // Stylesheet links are added to the page head on every request, inside a panel or not.
            RenderRuntimeSkin();
            // Script, localization and init registration through the ScriptManager happens only
            // inside an UpdatePanel; elsewhere this handler registers nothing more.
            if (this.InAjaxUpdatePanel)
            {
                this.RenderScriptFiles();
                this.RegisterLocalization();
                // The init script is registered only on asynchronous postbacks, where it must
                // arrive in the partial response, and never in design mode.
                if (!IsDesignMode && IsInMsAjaxRequest())
                {
                    this.RegisterClientObject();
                }
            }
        }


        /// <summary>
        /// Renders the javascript files.
        /// </summary>
        private void RenderScriptFiles()
        {
            foreach (string javaScriptFile in JavaScriptFiles)
            {
                // The key combines this assembly's name and the file name, the same key
                // RenderScriptFile and RenderScriptFiles(HtmlTextWriter) use, so a file emitted by
                // either path is not registered again.
                string fixedAssemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                string scriptKey = String.Format("{0}.{1}", fixedAssemblyName, javaScriptFile);

                // IsUsingWebResourceScripts returns false, so the include branch below is the one
                // taken.
                if (this.IsUsingWebResourceScripts())
                {
                    this.GetScriptUrlAsWebResource(javaScriptFile);
                    if (!IsClientScriptBlockRegistered(scriptKey))
                    {
                        RegisterClientScriptBlock(scriptKey);
                        //use ScriptManager in Ajax request to emit web resource inside the request
                        RegisterClientScriptResource(GetWebResourceType(), this.GetScriptResourceName(javaScriptFile));
                    }
                }
                else
                {
                    // e.g. a ScriptsUrl of /app/RadControls/T/Scripts/ plus the version folder,
                    // followed by a.js.
                    string url = this.ScriptsUrl + javaScriptFile;

                    if (!IsClientScriptBlockRegistered(scriptKey))
                    {
                        // Recorded in the per-request table before the include is handed to the
                        // ScriptManager.
                        RegisterClientScriptBlock(scriptKey);
                        RegisterClientScriptInclude(GetWebResourceType(), scriptKey, url);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a client script resource with <see cref="ScriptManager"/>.
        /// </summary>
        /// <remarks>The client script resource is registered only if <b>Type</b> has <see cref="AssemblyResourceAttribute"/> metadata-attribute applied.</remarks>
        /// <param name="type">Loads embedded resource from a given assembly, where <paramref name="type"/> exists.</param>
        /// <param name="scriptResourceName">Name of the script.resource that is embedded in the assembly (e.g. Telerik.WebControls.RadControls.RadTreeView.Scripts.TreeViewScripts2006_1_0.js).</param>
        private void RegisterClientScriptResource(Type type, string scriptResourceName)
        {
            // Registration happens only when an enclosing UpdatePanel was found; the panel, not
            // this control, is passed so the script is tied to that panel's partial update.
            object scriptManager = this.GetScriptManager();
            if ((this.UpdatingUpdatePanel != null))
            {
                System.Type scriptManagerType = scriptManager.GetType();
                // The static overload taking Control, Type and string is found by reflection and
                // invoked with a null target because it is static.
                System.Reflection.MethodInfo method = scriptManagerType.GetMethod("RegisterClientScriptResource", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new System.Type[]
															 {typeof(Control), typeof(Type), typeof(string)}, null);
                method.Invoke(null, new object[] { this.UpdatingUpdatePanel, type, scriptResourceName });
            }
        }

        /// <summary>
        /// Registers a startup script with <see cref="ScriptManager"/>.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> of the Control-derived class with which the script is associated.</param>
        /// <param name="clientID">The client ID of the control that will consume the script.</param>
        /// <param name="scriptBlock">Startup script block.</param>
        /// <param name="renderTags">Indicates whether script tags should be rendered or not.</param>
        private void RegisterStartupScript(System.Type type, string clientID, string scriptBlock, bool renderTags)
        {
            object scriptManager = this.GetScriptManager();
            if ((this.UpdatingUpdatePanel != null))
            {
                System.Type scriptManagerType = scriptManager.GetType();
                // Same reflection pattern with the five-argument static overload; renderTags true
                // lets the ScriptManager add the script tags.
                System.Reflection.MethodInfo method = scriptManagerType.GetMethod("RegisterStartupScript", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new System.Type[]
															 {
																 typeof(System.Web.UI.Control),
																 typeof(System.Type),
																 typeof(string),
																 typeof(string),
																 typeof(bool)
															 }, null);
                method.Invoke(null, new object[] { this.UpdatingUpdatePanel, type, clientID, scriptBlock, renderTags });
            }
        }

        /// <summary>
        /// Registers a client script include file with <see cref="ScriptManager"/>.
        /// </summary>
        /// <param name="type">The <see cref="Type"/> of the Control-derived class with which the script is associated.</param>
        /// <param name="scriptKey">The key for the client script. It is a unique identifier for the particular script block.</param>
        /// <param name="scriptFileUrl">The address for the script file.</param>
        private void RegisterClientScriptInclude(System.Type type, string scriptKey, string scriptFileUrl)
        {
            object scriptManager = this.GetScriptManager();
            if ((this.UpdatingUpdatePanel != null))
            {
                System.Type scriptManagerType = scriptManager.GetType();
                // Same reflection pattern with the four-argument static overload that emits a
                // script include by URL.
                System.Reflection.MethodInfo method = scriptManagerType.GetMethod("RegisterClientScriptInclude", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, new System.Type[]
															 {
																 typeof(System.Web.UI.Control),
																 typeof(System.Type),
																 typeof(string),
																 typeof(string)
															 }, null);
                method.Invoke(null,
                              new object[] { this.UpdatingUpdatePanel, type, scriptKey, scriptFileUrl});
            }
        }

        private object GetScriptManager()
        {
            return RadControl.GetScriptManager(this.Page);
        }

        /// <summary>
        /// Searches for the current <see cref="ScriptManager"/> instance and returns it as an <see cref="System.Object"/>.
        /// </summary>
        /// <returns>Scriptmanager object instance if found, or <b>null</b> otherwise.</returns>
        private static object GetScriptManager(Page page)
        {
            // A value cached earlier under AjaxScriptManagerKey is returned first.
            if (page.Items[AjaxScriptManagerKey]!=null)
            {
                return page.Items[AjaxScriptManagerKey];
            }
            // Otherwise scans all page items for a key whose text contains the ScriptManager type
            // name, caches the matching value and returns it; null when none is found.
            foreach (DictionaryEntry entry in page.Items)
            {
                if (entry.Key.ToString().IndexOf("System.Web.UI.ScriptManager") >= 0)
                {
                    page.Items[AjaxScriptManagerKey] = entry.Value;
                    return page.Items[AjaxScriptManagerKey];
                }
            }
            return null;
        }

        /// <summary>
        /// Registers the localization
        /// </summary>
        private void RegisterLocalization()
        {
            // An empty script means the derived class supplies no localization, so nothing is
            // registered.
            string script = this.LocalizationScript;
            if (script != String.Empty)
            {
                // LocalizationLanguage is passed as the script key, so controls of the same type
                // share one localization block per language.
                this.RegisterStartupScript(this.GetType(), LocalizationLanguage, script, true); 
            }
        }

        /// <summary>
        /// Registers the client object for the control.
        /// </summary>
        private void RegisterClientObject()
        {
            string script = this.InitScript;
            if (script != String.Empty)
            {
                // Keyed by ClientID so each control instance gets its own init block.
                this.RegisterStartupScript(this.GetType(), ClientID, script, true);
            }
        }

        /// <summary>
        /// The base versions of these virtual members return empty values, so a control that
        /// overrides none of them registers no scripts or stylesheets.
        /// </summary>
        protected virtual string InitScript
        {
            get
            {
                return String.Empty;
            }
        }

        protected virtual string LocalizationLanguage
        {
            get
            {
                return String.Empty;
            }
        }

        protected virtual string LocalizationScript
        {
            get
            {
                return String.Empty;
            }
        }

        protected virtual string[] JavaScriptFiles
        {
            get
            {
                return new string[0];
            }
        }

        protected virtual string[] ControlCssFiles
        {
            get
            {
                return new string[0];
            }
        }

        private void RegisterCssFile(string path)
        {
            // The path itself is the registry key, so each stylesheet is added once per request
            // across all controls.
            if (!IsClientScriptBlockRegistered(path))
            {
                RegisterClientScriptBlock(path);
                // A matching link already in the head, added by other means, also counts, so no
                // second tag is added.
                if (!this.IsCssPathRegistered(path))
                {
                    HtmlLink link = new HtmlLink();
                    link.Attributes["type"] = "text/css";
                    link.Attributes["rel"] = "stylesheet";
                    link.Attributes["href"] = path;
                    this.Page.Header.Controls.Add(link);
                }
            }
        }

        private bool IsCssPathRegistered(string path)
        {
            foreach (Control control in this.Page.Header.Controls)
            {
                if (control is HtmlLink)
                {
                    HtmlLink link = (HtmlLink) control;
                    // Both the client-relative and the application-resolved form of each existing
                    // href are compared with the path, ignoring case.
                    if (this.ResolveClientUrl(link.Href).ToLower() == path.ToLower())
                    {
                        return true;
                    }
                    if (this.ResolveUrl(link.Href).ToLower() == path.ToLower())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void RenderRuntimeSkin()
        {
            // Links can only be added when the page has a server-side head; otherwise the
            // stylesheets are skipped without error.
            if (this.Page.Header == null)
            {
                return;
            }

            foreach (string path in ControlCssFiles)
            {
                RegisterCssFile(path);
            }
        }

		internal string GetPostBackEventReference(Control control, string argument)
        {
            return this.Page.ClientScript.GetPostBackEventReference(control, argument);
        }

        internal static string GetPostBackEventReference(Page page, Control control, string argument)
        {
            return page.ClientScript.GetPostBackEventReference(control, argument);
        }

        #region Working Condition Flags

        /// <summary>
        /// Bit flags tested with a bitwise and; All is ScriptsFolder combined with LicenseKey.
        /// </summary>
        protected enum WorkingConditionFlags
        {
            None = 0,

            ScriptsFolder = 1,

            LicenseKey = 2,

            All = 3
        }

        protected bool CheckWorkingConditions(WorkingConditionFlags workingConditionFlags, out string errorMessage)
        {
            errorMessage = string.Empty;

            // In design mode every check passes and errorMessage stays empty.
            if (this.DesignMode)
            {
                return true;
            }

            // Only the ScriptsFolder bit leads to a check in this method.
            if ((workingConditionFlags & WorkingConditionFlags.ScriptsFolder) == WorkingConditionFlags.ScriptsFolder )
            {
                if (!this.CheckIfScriptsFolderExists())
                {
                    // errorMessage becomes HTML ready to render; on success it stays empty.
                    errorMessage = FormatControlMessage(MessageRadControlsNotPresent);
                    return false;
                }
            }

            return true;
        }
        #endregion

        protected bool IsUsingWebResourceScripts()
        {
            // Constant false: script and skin URLs point to files under ScriptsUrl rather than to
            // embedded resources.
            return false;
        }

        protected bool CheckWorkingConditions(out string errorMessage)
        {
            // Because IsUsingWebResourceScripts returns false, the call goes to the flag overload
            // with All.
            if ( this.IsUsingWebResourceScripts() )
            {
                errorMessage = string.Empty;
                return true;
            }
            else
            {
                return CheckWorkingConditions(WorkingConditionFlags.All, out errorMessage);
            }
        }

        #region Script registration

        private static Hashtable GetRegisterHashtable()
        {
            Hashtable hashtable = null;
            // One table per request, stored in HttpContext.Items and shared by every control;
            // without a context a new table is returned on each call, so nothing is remembered.
            if (HttpContext.Current != null && HttpContext.Current.Items.Contains("RadControlsScripts"))
            {
                hashtable = (Hashtable)HttpContext.Current.Items["RadControlsScripts"];
            }
            else
            {
                hashtable = new Hashtable();
                if ( HttpContext.Current != null )
                {
                    HttpContext.Current.Items["RadControlsScripts"] = hashtable;
                }
            }
            return hashtable;
        }

        internal static bool IsClientScriptBlockRegistered(string scriptKey)
        {
            Hashtable hashtable = GetRegisterHashtable();
            return hashtable.Contains(scriptKey);
        }

        internal static void RegisterClientScriptBlock(string scriptKey)
        {
            Hashtable hashtable = GetRegisterHashtable();
            // Hashtable.Add throws on a key already present, so callers check
            // IsClientScriptBlockRegistered first.
            hashtable.Add(scriptKey, true);
        }

        /// <summary>
        /// Writes the block only on the first call with a given key in the request.
        /// </summary>
        internal static void RenderOnce(HtmlTextWriter output, string htmlKey, string htmlBlock)
        {
            if (!IsClientScriptBlockRegistered(htmlKey))
            {
                RegisterClientScriptBlock(htmlKey);
                output.Write(htmlBlock);
            }
        }

        internal static void RenderScriptOnce(HtmlTextWriter output, string scriptKey, string scriptBlock)
        {
            if (!IsClientScriptBlockRegistered(scriptKey))
            {
                RegisterClientScriptBlock(scriptKey);
                RenderScript(output, scriptBlock);
            }
        }
        
        internal static void RenderScript(HtmlTextWriter output, string scriptBlock) 
        {
            output.WriteBeginTag("script");
            output.WriteAttribute("type", "text/javascript");
            output.Write(HtmlTextWriter.TagRightChar);
            // The block is written as is, without encoding.
            output.Write(scriptBlock);
            output.WriteEndTag("script");
        }

        #endregion

        #region Web Resources

        internal string GetScriptResourceName( string javaScriptFile )
        {
            return GetScriptResourceNameStatic(javaScriptFile);
        }

        internal static string GetScriptResourceNameStatic(string javaScriptFile)
        {
            // Builds a dot-separated embedded resource name from a fixed namespace prefix, the
            // control title, Scripts and the file name.
            return string.Format(@"Telerik.WebControls.RadControls.{0}.Scripts.{1}", ControlHelper.ControlTitle, javaScriptFile);
        }

        internal string GetScriptUrlAsWebResource(string javaScriptFile)
        {
            string webResourceName = GetScriptResourceName(javaScriptFile);
            return GetProperWebResourceUrl(webResourceName);
        }

        internal string GetProperWebResourceUrl(string webResourceName)
        {
            string resource = this.Page.ClientScript.GetWebResourceUrl(GetWebResourceType(), webResourceName);
            // Escapes the ampersand before the t query parameter so the URL is valid inside an
            // HTML attribute; every occurrence of &t is changed.
            return resource.Replace("&t", "&amp;t");
        }

        internal Type GetWebResourceType()
        {
            Type myType = this.GetType();
            // Climbs the hierarchy to RadControl itself, so web resources are resolved against the
            // assembly holding this base class, not a derived control's assembly.
            while (myType != typeof(RadControl))
            {
                myType = myType.BaseType;
            }
            return myType;
        }

        internal string GetSkinCssUrlAsWebResources(string skinName, string cssFileName) 
        {
            // Resource name for a skin file: prefix, control title, Skins, skin name and file
            // name, joined by dots.
            string webResourceName = string.Format(@"Telerik.WebControls.RadControls.{0}.Skins.{1}.{2}", ControlHelper.ControlTitle, skinName, cssFileName);
            return GetProperWebResourceUrl(webResourceName);
        }

        internal string GetSkinFileUrlAsWebResource(string skinName, string fileName)
        {
            string webResourceName = string.Format(@"Telerik.WebControls.RadControls.{0}.Skins.{1}.{2}", ControlHelper.ControlTitle, skinName, fileName);
            return GetProperWebResourceUrl(webResourceName);
        }

        #endregion
        
        #region Include script file(s)
        
        /// <summary>
        /// Included a single script file. This method uses the RegisterStartupScript and the Page.IsStartupScriptRegistered during the <i>Render</i> method of
        /// the control. It uses provided <i>scriptKey</i> to ensure that the file will be included only once.
        /// </summary>
        internal virtual void RenderScriptFile(HtmlTextWriter output, string scriptKey, string name)
        {
            string fixedAssemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            // The incoming key is replaced by assembly name plus file name, the key
            // RenderScriptFiles also uses, so the file is emitted once per request.
            scriptKey = String.Format("{0}.{1}", fixedAssemblyName, name);

            // The key is recorded before rendering; a repeated call returns without output.
            if (!IsClientScriptBlockRegistered(scriptKey))
            {
                RegisterClientScriptBlock(scriptKey);
            }
            else
            {
                return;
            }
            if (IsUsingWebResourceScripts())
            {
                output.WriteBeginTag("script");
                output.WriteAttribute("type", "text/javascript");

                output.WriteAttribute("src", this.GetScriptUrlAsWebResource(name));

                output.Write(HtmlTextWriter.TagRightChar);
                output.WriteEndTag("script");
            }
            else
            {
                // The two-argument overload writes the tag with its source under ScriptsUrl.
                this.RenderScriptFile(output, name);
            }
        
        }

        /// <summary>
        /// Writes one script tag with no duplicate check; callers record keys first.
        /// </summary>
        internal virtual void RenderScriptFile(HtmlTextWriter output, string relativeFilePath)
        {
            output.WriteBeginTag("script");
            output.WriteAttribute("type", "text/javascript");
            if ( this.IsUsingWebResourceScripts() )
            {
                output.WriteAttribute("src", this.GetScriptUrlAsWebResource(relativeFilePath));
            }
            else
            {
                // e.g. ScriptsUrl plus a.js gives a path ending in Scripts/, then the version
                // folder, then a.js.
                output.WriteAttribute("src", String.Format("{0}{1}", this.ScriptsUrl, relativeFilePath));
            }

            output.Write(HtmlTextWriter.TagRightChar);
            output.WriteEndTag("script");
        }
        
        /// <summary>
        /// Includes all script files specified by "JavaScriptFiles" property.
        /// </summary>
        internal virtual void RenderScriptFiles(System.Web.UI.HtmlTextWriter output)
        {
            foreach (string javaScriptFile in JavaScriptFiles)
            {
                string fixedAssemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                string scriptKey = String.Format("{0}.{1}", fixedAssemblyName, javaScriptFile);
                // Each file is keyed separately, so files already emitted by another control are
                // skipped.
                if (!IsClientScriptBlockRegistered(scriptKey))
                {
                    RegisterClientScriptBlock(scriptKey);

                    this.RenderScriptFile(output, javaScriptFile);
                }
            }
        }

        /// <summary>
        /// Includes script specified files based on registering them with recognizing the assembly version.
        /// </summary>
        /// <param name="output"></param>
        /// <param name="scriptsKey"></param>
        /// <param name="relativeFilePaths"></param>
        internal virtual void RenderScriptFiles(HtmlTextWriter output, string scriptsKey, params string[] relativeFilePaths)
        {
            // One key guards the whole group: the files are written together on the first call
            // only, and their individual keys are not recorded.
            if (!IsClientScriptBlockRegistered(scriptsKey))
            {
                RegisterClientScriptBlock(scriptsKey);

                foreach (string filePath in relativeFilePaths)
                {
                    this.RenderScriptFile(output, filePath);
                }
            }
        }

        #endregion
        #endregion
    }
}
