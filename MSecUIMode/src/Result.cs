/*
 * Shows a small progress dialog that applies a change of user-interface mode, where 0 is web mode
 * and 1 is local mode, and then restarts the services involved. When the form loads it starts
 * StartSwitch on a worker thread. That method always saves tracing options first, then runs the
 * steps for the chosen target and current mode, then writes the registry and restarts services.
 * Each change to the label or progress bar goes through OnFormThread so it runs on the UI thread.
 * The OK button is enabled only after every step has run or the sequence has failed, so the dialog
 * cannot be dismissed while work is in progress.
 */
namespace MSecUIMode
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.ServiceProcess;
	using Microsoft.Win32;
	using System.Diagnostics;
	using System.DirectoryServices;
	using System.Threading;

	/// <summary>
	///	Result form
	/// </summary>
	public class Result : Form
	{
		/// <summary>
		/// Each Trace.WriteLine in this form uses this category, so all messages from one switch
		/// can be filtered together.
		/// </summary>
		private const string TRACECATEGORY = "SwitchBoard";

		#region Privates
		/// <summary>
		///	Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Starts disabled and is also the form's Accept and Cancel button. With ControlBox off,
		/// Enter, Escape and a click do nothing until StartSwitch enables it at the end.
		/// </summary>
		private System.Windows.Forms.Button BTN_Close;

		/// <summary>
		/// Registrykeys
		/// </summary>
		private RegistryValues RegValues;

        /// <summary>
        /// Container class for trace options
        /// </summary>
        private TracingOptions tracingOptions;

		/// <summary>
		/// Settings in force before the change. StartSwitch reads only WebSiteNumber,
		/// VirtualDirectory and RssVirtualDirectory from it, to find the virtual directories to
		/// delete.
		/// </summary>
		private RegistryValues OldRegValues;

		/// <summary>
		/// Progress bar 
		/// </summary>
		private System.Windows.Forms.ProgressBar SwitchProgress;
		/// <summary>
		/// Mode to switch to.
		/// </summary>
		private int switchingto;
		/// <summary>
		/// List of users
		/// </summary>
		private Hashtable users = new Hashtable(2);
		/// <summary>
		/// Label for progress
		/// </summary>
		private System.Windows.Forms.Label LBL_Progress;
	    /// <summary>
	    /// Only compared with tracingOptions and never saved. A nonzero CompareTo result decides
	    /// both whether options are written and whether the extra services are restarted.
	    /// </summary>
	    private TracingOptions oldTracingOptions;

		#endregion
		
		/// <summary>
		/// Initialize the form
		/// </summary>
		/// <param name="switchto">
		/// mode to switch to
		/// </param>
        /// <param name="_RegValues">New registry values</param>
        /// <param name="_OldRegValues">Old registry values</param>
        /// <param name="_tracingOptions">New tracing options</param>
        /// <param name="_oldTracingOptions">Current container for tracing options</param>
        public Result(int switchto, RegistryValues _RegValues, RegistryValues _OldRegValues, TracingOptions _tracingOptions, TracingOptions _oldTracingOptions)
		{
            // This overload keeps users at its empty default. Steps that delete old directories
            // read OldRegValues.
            this.RegValues = _RegValues;
            // Assigning fields before InitializeComponent is safe because nothing reads them until
            // Load starts the worker thread.
            this.OldRegValues = _OldRegValues;
            this.switchingto = switchto;
            this.tracingOptions = _tracingOptions;
            this.oldTracingOptions = _oldTracingOptions;
            //
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}

        /// <summary>
        /// Initializes the form.
        /// </summary>
        /// <param name="switchto">Mode to switch to</param>
        /// <param name="_RegValues">New registry values</param>
        /// <param name="_OldRegValues">Old registry values</param>
        /// <param name="_users">User list</param>
        /// <param name="_tracingOptions">New tracing options</param>
        /// <param name="_oldTracingOptions">Current container for tracing options</param>
        public Result(int switchto, RegistryValues _RegValues, RegistryValues _OldRegValues, Hashtable _users, TracingOptions _tracingOptions, TracingOptions _oldTracingOptions)
		{
            // The user table passed here is what WriteUsers and WriteRSSUsers later write into the
            // authorization sections of the configuration.
            this.RegValues = _RegValues;
			this.OldRegValues = _OldRegValues;
			this.users = _users;
            this.tracingOptions = _tracingOptions;
            this.oldTracingOptions = _oldTracingOptions;
            this.switchingto = switchto;
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit Dispose; the base call runs in
			// both cases.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Result));
			this.BTN_Close = new System.Windows.Forms.Button();
			this.SwitchProgress = new System.Windows.Forms.ProgressBar();
			this.LBL_Progress = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// BTN_Close
			// 
			this.BTN_Close.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.BTN_Close.Enabled = false;
			this.BTN_Close.Location = new System.Drawing.Point(142, 56);
			this.BTN_Close.Name = "BTN_Close";
			this.BTN_Close.Size = new System.Drawing.Size(75, 23);
			this.BTN_Close.TabIndex = 1;
			this.BTN_Close.Text = "&OK";
			this.BTN_Close.Click += new System.EventHandler(this.BTN_Close_Click);
			// 
			// SwitchProgress
			// 
			this.SwitchProgress.Location = new System.Drawing.Point(5, 28);
			this.SwitchProgress.Maximum = 120;
			this.SwitchProgress.Name = "SwitchProgress";
			this.SwitchProgress.Size = new System.Drawing.Size(348, 23);
			this.SwitchProgress.TabIndex = 2;
			// 
			// LBL_Progress
			// 
			this.LBL_Progress.Location = new System.Drawing.Point(4, 8);
			this.LBL_Progress.Name = "LBL_Progress";
			this.LBL_Progress.Size = new System.Drawing.Size(348, 16);
			this.LBL_Progress.TabIndex = 3;
			// 
			// Result
			// 
			this.AcceptButton = this.BTN_Close;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.BTN_Close;
			this.ClientSize = new System.Drawing.Size(358, 84);
			this.ControlBox = false;
			this.Controls.Add(this.LBL_Progress);
			this.Controls.Add(this.SwitchProgress);
			this.Controls.Add(this.BTN_Close);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Result";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "LANDETRO MailSecurity SwitchBoard - Applying Changes";
			this.Activated += new System.EventHandler(this.Result_Activated);
			this.Load += new System.EventHandler(this.Result_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Start the switch
		/// </summary>
		private void StartSwitch()
		{
			// The dialog must be shown with a UiMode instance as its Owner. This cast runs before
			// the try block, so its failure is not handled by the catch below.
			int switchingfrom = ((UiMode)this.Owner).UIMode;
            // Reused as the out parameter of every helper call. Each failing call overwrites it,
            // so an error message always refers to the step just attempted.
            System.Exception ex;

            // Any exception in the sequence ends it at once. Control jumps to the catch, which
            // marks the dialog as failed, and no later step runs.
            try
            {
                #region Apply common settings
                
                // save tracing options
                int tracingDifference = tracingOptions.CompareTo(oldTracingOptions);
                // Tracing options are written only when they differ from the current ones. Either
                // way the bar advances one step, so both paths stay level.
                if (tracingDifference != 0)
                {
                    OnFormThread(delegate { LBL_Progress.Text = "Writing tracing settings"; });
                    tracingOptions.Save();
                    OnFormThread(SwitchProgress.PerformStep);
                }
                else
                {
                    OnFormThread(SwitchProgress.PerformStep);
                }
                #endregion
                // The target mode selects the case. A value other than 0 or 1 matches no case and
                // goes straight to the registry and service steps.
                switch(switchingto)
                {
                    #region SWITCHING TO WEBMODE
                    case 0:
                        // Moving from local mode to web mode: swap config files, create the web
                        // virtual directories, update ASettings, then continue with the steps
                        // shared by both web-mode paths.
                        if(switchingfrom == 1)
                        {
                            OnFormThread(delegate { LBL_Progress.Text = "Switching config files... "; });
		
                            #region Figuring out destination folders and switching config files
		
                            // Mode 0 selects the web-mode config files. On failure the break
                            // leaves the whole switch statement, skipping every web-mode step, but
                            // registry writing and service restarts below still run.
                            if(Switch.SwitchConfigfiles(RegValues.SelraNixFolder, 0, out ex))
                            {
                                Trace.WriteLine("Switched config files", TRACECATEGORY);
                            }
                            else
                            {
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                                break;
                            }
			
                            OnFormThread(SwitchProgress.PerformStep);
                            #endregion
		
                            #region Virtual dirs
		
                            OnFormThread(delegate { LBL_Progress.Text = "Creating virtual directory..."; });
		
                            // The physical path is built by plain concatenation with no separator
                            // added, so SelraNixFolder must end with a path separator for this to
                            // reach its WwwConf subfolder.
                            if(IIS.CreateVirtualDirectory(RegValues.WebSiteNumber, RegValues.VirtualDirectory, RegValues.SelraNixFolder + "WwwConf", out ex))
                            {
                                Trace.WriteLine("Created virtual directory", TRACECATEGORY);
                            }
                            else
                            {
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                            }

                            // The old RSS directory is deleted before the new one is created. If
                            // the old and new name and site are the same, the reverse order would
                            // remove the directory just made.
                            if(IIS.DeleteVirtualDirectory(OldRegValues.WebSiteNumber, OldRegValues.RssVirtualDirectory, out ex))
                            {
                                Trace.WriteLine("Deleted RSS virtual directory", TRACECATEGORY);
                            }
                            else
                            {
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                            }
			
                            if(IIS.CreateVirtualDirectory(RegValues.WebSiteNumber, RegValues.RssVirtualDirectory, RegValues.MailSecurityFolder + "WwwRss", out ex))
                            {
                                Trace.WriteLine("Created RSS virtual directory", TRACECATEGORY);
                            }
                            else
                            {
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                            }

                            OnFormThread(SwitchProgress.PerformStep);
                            #endregion
		
                            #region Modifying ASettings
		
                            OnFormThread(delegate { LBL_Progress.Text = "Modifying ASettings.xml..."; });
                            // false selects the web-mode form of ASettings.xml; the local-mode
                            // branch passes true.
                            if(Switch.ModifyASettings(RegValues.SelraNixFolder, false, out ex))
                            {
                                Trace.WriteLine("Modified ASettings", TRACECATEGORY);
                            }
                            else
                            {
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                            }

                            OnFormThread(SwitchProgress.PerformStep);
                            #endregion
		
                            #region Modifying shortcut
		
                            // This only sets the label; the shortcut itself is edited after both
                            // from-mode blocks, at the shared step below.
                            OnFormThread(delegate { LBL_Progress.Text = "Modifying start menu shortcut..."; });
                        }
                        #endregion
		
                        #region DIfferent from Cassini
                        // Staying in web mode: both old virtual directories are removed and
                        // recreated from the new values, so a changed site number or directory
                        // name takes effect.
                        if(switchingfrom == 0)
                        {
                            #region Deleting VDirs
		
                            OnFormThread(delegate { LBL_Progress.Text = "Deleting old virtual directory..."; });
                            // Both deletes run before either create, for the same reason as in the
                            // other branch: an unchanged name would otherwise be deleted right
                            // after being created.
                            if(IIS.DeleteVirtualDirectory(OldRegValues.WebSiteNumber, OldRegValues.VirtualDirectory, out ex))
                            {
                                Trace.WriteLine("Deleted virtual directory", TRACECATEGORY);
                            }
                            else
                            {
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                            }
			
                            if(IIS.DeleteVirtualDirectory(OldRegValues.WebSiteNumber, OldRegValues.RssVirtualDirectory, out ex))
                            {
                                Trace.WriteLine("Deleted RSS virtual directory", TRACECATEGORY);
                            }
                            else
                            {
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                            }
			
                            #endregion
                            #region Creating new VDirs
		
                            OnFormThread(delegate { LBL_Progress.Text = "Creating new virtual directory..."; });
                            // One step before creating and two after give this branch three steps,
                            // the same as the config, virtual directory and ASettings steps of the
                            // branch above.
                            OnFormThread(SwitchProgress.PerformStep);
                            if(IIS.CreateVirtualDirectory(RegValues.WebSiteNumber, RegValues.VirtualDirectory, RegValues.SelraNixFolder + "WwwConf", out ex))
                            {
                                Trace.WriteLine("Created virtual directory", TRACECATEGORY);
                            }
                            else
                            {
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                            }
			
                            if(IIS.CreateVirtualDirectory(RegValues.WebSiteNumber, RegValues.RssVirtualDirectory, RegValues.MailSecurityFolder + "WwwRss", out ex))
                            {
                                Trace.WriteLine("Created RSS virtual directory", TRACECATEGORY);
                            }
                            else
                            {
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                            }
			
                            OnFormThread(SwitchProgress.PerformStep);
                            OnFormThread(SwitchProgress.PerformStep);
		
                            #endregion
		
                            #region Modifying shortcut
		
                            OnFormThread(delegate { LBL_Progress.Text = "Modifying start menu shortcut..."; });
                        }
                        #endregion
			
                        // In web mode the shortcut is pointed at the IIS address held in the new
                        // registry values.
                        if(Switch.EditShortcut(RegValues.SelraNixFolder, RegValues.MailSecurityFolder, RegValues.IISAddress, out ex))
                        {
                            Trace.WriteLine("Edited start menu shortcut", TRACECATEGORY);
                        }
                        else
                        {
                            Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                        }

                        OnFormThread(SwitchProgress.PerformStep);
			
                        OnFormThread(delegate { LBL_Progress.Text = "Writing user access rules..."; });
                        // Web mode writes user rules at two XPath locations, the top-level
                        // authorization element and the one under location; local mode writes only
                        // the top-level one.
                        if(Switch.WriteUsers(users, "//configuration/system.web/authorization", "//configuration/location/system.web/authorization", RegValues.SelraNixFolder, out ex))
                        {
                            Trace.WriteLine("User access rules written", TRACECATEGORY);
                        }
                        else
                        {
                            Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                        }

                        OnFormThread(SwitchProgress.PerformStep);
			
                        OnFormThread(delegate { LBL_Progress.Text = "Setting UI mode in database..."; });
                        // Records mode 0 through the owner's m_cs. A failure is only traced and
                        // the sequence goes on.
                        if(Switch.SetUIMode(0, ((UiMode)this.Owner).m_cs, out ex))
                        {
                            Trace.WriteLine("Switched UI mode in database", TRACECATEGORY);
                        }
                        else
                        {
                            Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                        }

                        OnFormThread(SwitchProgress.PerformStep);
			
                        // SSL access flags are updated on both virtual directories after they
                        // exist, and only on the web-mode path.
                        if(IIS.UpdateAccessSSLFlags(RegValues.WebSiteNumber, RegValues.VirtualDirectory, out ex))
                        {
                            Trace.WriteLine("Updated Virtual Directory's AccessSSLFlags", TRACECATEGORY);
                        }
                        else
                        {
                            Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                        }
			
                        if(IIS.UpdateAccessSSLFlags(RegValues.WebSiteNumber, RegValues.RssVirtualDirectory, out ex))
                        {
                            Trace.WriteLine("Updated RSSVirtual Directory's AccessSSLFlags", TRACECATEGORY);
                        }
                        else
                        {
                            Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                        }
                        // Leaves the switch for the shared registry and service steps, whatever
                        // the outcome of the web-mode steps above.
                        break;
                        #endregion
                    #endregion
                    #region SWITCHING TO CASSINI
                    case 1:
                        #region Figuring out destination folders and switching config files
		
                        // Moving from web mode to local mode. Every later local-mode step is
                        // nested inside the success branch of the config-file switch, so a failed
                        // switch skips them all.
                        if(switchingfrom == 0)
                        {
                            #region Different from WebMode
                            OnFormThread(delegate { LBL_Progress.Text = "Switching config files..."; });
                            // Mode 1 selects the local-mode config files; this step advances the
                            // bar only on success.
                            if(Switch.SwitchConfigfiles(RegValues.SelraNixFolder, 1, out ex))
                            {
                                Trace.WriteLine("Switched config files", TRACECATEGORY);
                                OnFormThread(SwitchProgress.PerformStep);

                                #endregion
                                #region Deleting vdirs

                                OnFormThread(delegate { LBL_Progress.Text = "Deleting virtual directory..."; });
                                // Both old web-mode virtual directories are removed. Only the RSS
                                // one is recreated below; the configuration directory has no IIS
                                // entry in local mode.
                                if(IIS.DeleteVirtualDirectory(OldRegValues.WebSiteNumber, OldRegValues.VirtualDirectory, out ex))
                                {
                                    Trace.WriteLine("Deleted virtual directory", TRACECATEGORY);
                                }
                                else
                                {
                                    Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                                }

                                if(IIS.DeleteVirtualDirectory(OldRegValues.WebSiteNumber, OldRegValues.RssVirtualDirectory, out ex))
                                {
                                    Trace.WriteLine("Deleted RSS virtual directory", TRACECATEGORY);
                                }
                                else
                                {
                                    Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                                }
			
                                OnFormThread(SwitchProgress.PerformStep);
                                #endregion
                                #region Recreating vdir

                                if(IIS.CreateVirtualDirectory(RegValues.WebSiteNumber, RegValues.RssVirtualDirectory, RegValues.MailSecurityFolder + "WwwRss", out ex))
                                {
                                    Trace.WriteLine("Created RSS virtual directory", TRACECATEGORY);
                                }
                                else
                                {
                                    Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                                }

                                OnFormThread(SwitchProgress.PerformStep);
                                #endregion
                                #region Modifying ASettings

                                OnFormThread(delegate { LBL_Progress.Text = "Modifying ASettings.xml..."; });

                                if(Switch.ModifyASettings(RegValues.SelraNixFolder, true, out ex))
                                {
                                    Trace.WriteLine("Modified ASettings", TRACECATEGORY);
                                }
                                else
                                {
                                    Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                                }

                                OnFormThread(SwitchProgress.PerformStep);
                                #endregion
                                #region Modifying shortcuts

                                OnFormThread(delegate { LBL_Progress.Text = "Modifying start menu shortcut..."; });
                                // In local mode the shortcut points at the launcher under
                                // SelraNixFolder instead of an address.
                                if(Switch.EditShortcut(RegValues.SelraNixFolder, RegValues.MailSecurityFolder, RegValues.SelraNixFolder + @"WwwLauncher\SelraNix.ML.Cassini.Launcher.exe", out ex))
                                {
                                    Trace.WriteLine("Modified start menu shortcuts", TRACECATEGORY);
                                }
                                else
                                {
                                    Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                                }

                                OnFormThread(SwitchProgress.PerformStep);
                                #endregion
                                #region Modifying web.config

                                // Only the top-level authorization element is written in local
                                // mode; the table may be empty when the five-argument constructor
                                // was used.
                                if(Switch.WriteRSSUsers(users, "//configuration/system.web/authorization", RegValues.SelraNixFolder, out ex))
                                {
                                    Trace.WriteLine("User access rules written", TRACECATEGORY);
                                }
                                else
                                {
                                    Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                                }

                                OnFormThread(SwitchProgress.PerformStep);
		
                                OnFormThread(delegate { LBL_Progress.Text = "Setting UI mode in database..."; });
                                // Records mode 1 through the owner's m_cs; a failure is only
                                // traced.
                                if(Switch.SetUIMode(1, ((UiMode)this.Owner).m_cs, out ex))
                                {
                                    Trace.WriteLine("Switched UI mode in database", TRACECATEGORY);
                                }
                                else
                                {
                                    Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                                }
                                OnFormThread(SwitchProgress.PerformStep);
                                #endregion
                                #region setting aspnet_isapi registration

                                try
                                {
                                    RegistryKey rk = Registry.LocalMachine;
                                    // Reads the framework InstallRoot folder. If this key is
                                    // missing, key is null and GetValue throws; the catch at the
                                    // end of this region logs that and the sequence goes on.
                                    RegistryKey key = rk.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\");
                                    string folder = key.GetValue("InstallRoot").ToString();
                                    key = rk.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\policy\V1.1");
                                    string path = folder;
                                    // The policy key for 1.1 is checked first and then 2.0, and
                                    // the matching versioned folder is appended. For example, when
                                    // only V2.0 exists the path becomes InstallRoot plus
                                    // v2.0.50727\aspnet_regiis.exe.
                                    if(key != null)
                                    {
                                        path += @"v1.1.4322\aspnet_regiis.exe";
                                    }
                                    else
                                    {
                                        key = rk.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\policy\V2.0");
                                        if(key != null)
                                        {
                                            path += @"v2.0.50727\aspnet_regiis.exe";
                                        }
                                    }
                                    // When neither policy key exists, key is null and the tool is
                                    // not run at all.
                                    if(key != null)
                                    {
                                        Process p = new Process();
                                        try
                                        {
                                            p.StartInfo.FileName = path;
                                            p.StartInfo.Arguments = "-ir";
                                            p.StartInfo.CreateNoWindow = true;
                                            p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                            Trace.WriteLine("Starting aspnet_regiis ", TRACECATEGORY);
                                            p.Start();
                                            // Blocks the worker thread until the tool exits. The
                                            // following trace line reports success whatever exit
                                            // code the tool returned.
                                            p.WaitForExit();
                                            Trace.WriteLine("aspnet_regiis terminated successfully", TRACECATEGORY);
                                        }
                                        catch(Exception ern)
                                        {
                                            Trace.WriteLine("error : "+ern.Message, TRACECATEGORY);
                                        }
                                    }
                                                          
                                }
                                catch(Exception e2)
                                {
                                    // A failure anywhere in this registration is only traced, so
                                    // it never reaches the outer catch or marks the switch as
                                    // failed.
                                    Trace.WriteLine("error : " + e2.Message, TRACECATEGORY);
                                }
                                #endregion
                            }
                            else
                            {
                                // The config-file switch failed; only its error is traced and the
                                // shared steps after the switch still run.
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                            }
                        }
                        #endregion
		
                        #region Different from Cassini
                        else
                        {
                            #region Updating RSS access rules and virtual directory

                            if(Switch.WriteRSSUsers(users, "//configuration/system.web/authorization", RegValues.SelraNixFolder, out ex))
                            {
                                Trace.WriteLine("User access rules written", TRACECATEGORY);
                            }
                            else
                            {
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                            }

                            OnFormThread(SwitchProgress.PerformStep);
			
                            // The delete comes before the create for the same reason as in the
                            // web-mode branches.
                            if(IIS.DeleteVirtualDirectory(OldRegValues.WebSiteNumber, OldRegValues.RssVirtualDirectory, out ex))
                            {
                                Trace.WriteLine("Deleted RSS virtual directory", TRACECATEGORY);
                            }
                            else
                            {
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                            }
			
                            OnFormThread(SwitchProgress.PerformStep);

                            if(IIS.CreateVirtualDirectory(RegValues.WebSiteNumber, RegValues.RssVirtualDirectory, RegValues.MailSecurityFolder + "WwwRss", out ex))
                            {
                                Trace.WriteLine("Created RSS virtual directory", TRACECATEGORY);
                            }
                            else
                            {
                                Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                            }

                            // These five calls advance the bar in place of the steps this branch
                            // skips, giving it the same seven steps as the branch from web mode.
                            OnFormThread(SwitchProgress.PerformStep);
                            OnFormThread(SwitchProgress.PerformStep);
                            OnFormThread(SwitchProgress.PerformStep);
                            OnFormThread(SwitchProgress.PerformStep);
                            OnFormThread(SwitchProgress.PerformStep);
                            #endregion
                        }
                        break;
                    #endregion
                    #endregion
                }

                // Apply common settings

                #region Writing registry entries
			
                OnFormThread(delegate { LBL_Progress.Text = "Writing registry entries..."; });
		
                // Runs after any mode path and whatever its outcome, so the new registry values
                // are written even if earlier steps only traced errors.
                if(RegValues.WriteRegistryEntries(out ex))
                {
                    Trace.WriteLine("Registry entries written", TRACECATEGORY);
                }
                else
                {
                    Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                }

                OnFormThread(SwitchProgress.PerformStep);
                #endregion
                #region Restarting services
		
                OnFormThread(delegate { LBL_Progress.Text = "Restarting MailSecurity Attendant service..."; });

                // This service is restarted on every run. The returned status is not checked, and
                // ex is simply overwritten by the next call.
                Switch.RestartService("msecmlhost", out ex);
			
                OnFormThread(SwitchProgress.PerformStep);
                #region Restarting services if logging was changed
			
                // The scan engine and updater services are restarted only when tracing options
                // changed, since the new options are read by them.
                if(tracingDifference != 0)
                {
                    OnFormThread(delegate { LBL_Progress.Text = "Restarting LANDETRO Scan Engine service..."; });
			
                    Switch.RestartService("gfiscanm", out ex);
			
                    OnFormThread(SwitchProgress.PerformStep);
			
                    OnFormThread(delegate { LBL_Progress.Text = "Restarting AutoUpdater service..."; });
			
                    Switch.RestartService("updatersvc", out ex);
			
                    OnFormThread(SwitchProgress.PerformStep);
                }
                else
                {
                    // Tracing is unchanged, so the bar advances without restarting those services.
                    OnFormThread(SwitchProgress.PerformStep);
                    OnFormThread(SwitchProgress.PerformStep);
                    OnFormThread(SwitchProgress.PerformStep);
                }
                #endregion
	
                OnFormThread(delegate { LBL_Progress.Text = "Restarting SelraNix Attendant service..."; });
                // Unlike the restarts above, this one's result is checked and traced.
                if(Switch.ServiceRestart(out ex))
                {
                    Trace.WriteLine("SelraNix Attendant service successfully restarted", TRACECATEGORY);
                }
                else
                {
                    Trace.WriteLine("error:" + ex.Message, TRACECATEGORY);
                }

                // PerformStep uses the default step of 10 against the maximum of 120 and stops at
                // the maximum, so the bar cannot go past full whatever number of steps a path
                // takes.
                OnFormThread(SwitchProgress.PerformStep);
                Trace.WriteLine("Finished", TRACECATEGORY);
                OnFormThread(delegate { LBL_Progress.Text = "New settings applied successfully."; });

                // The notice is shown from the worker thread. Until it is dismissed, the OK button
                // stays disabled, because enabling it is the last statement of this method.
                if(switchingto == 1)
                {
                    MessageBox.Show("Please make sure that http://127.0.0.1 is present in the Internet Explorer list of " +
                        "Trusted Sites before accessing the LANDETRO MailSecurity Configuration in " +
                        "local user interface mode.", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);

                }
            }
            #endregion
            catch(Exception e)
            {
                // After an unexpected exception the label reports failure and the bar is set to 80
                // of 120, so it stays visibly short of full.
                OnFormThread(delegate { LBL_Progress.Text = "Failed to apply new settings."; });
                OnFormThread(delegate { SwitchProgress.Value = 80; });
                Trace.WriteLine("error: " + e.Message, TRACECATEGORY);
            }
            // Runs after both success and failure, so the dialog can always be closed once the
            // sequence has ended.
            OnFormThread(delegate { BTN_Close.Enabled = true; });
		}
                        
		/// <summary>
		/// Runs a change to the dialog's controls on the thread that made them; StartSwitch runs on
		/// a worker thread, which must not touch them itself.
		/// </summary>
		private void OnFormThread(MethodInvoker change)
		{
			// Invoke waits for the UI thread to run the change, so the worker does not continue
			// until the label or bar has been updated. On the UI thread the change runs directly.
			if (InvokeRequired)
				Invoke(change);
			else
				change();
		}

		/// <summary>
		/// Load fires once, before the dialog first appears, so each Result instance runs the
		/// switch only once.
		/// </summary>
		private void Result_Load(object sender, System.EventArgs e)
		{
			Thread startswitch = new Thread(new ThreadStart(StartSwitch));
			// The switch runs off the UI thread so Load can return and the dialog can be shown
			// while the steps run; its changes to the controls go through OnFormThread. The thread
			// is a foreground thread, so the process stays alive until it ends.
			startswitch.Start();
		}

		private void Result_Activated(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Because the button's DialogResult is Cancel, a dialog shown modally returns Cancel even
		/// after a successful switch.
		/// </summary>
		private void BTN_Close_Click(object sender, System.EventArgs e)
		{
			Close();
		}

	}
}
