/*
 * A single-instance Windows Forms tool that switches the configuration user interface between IIS
 * mode (0) and local mode (1), chooses the IIS website and virtual directory names, and edits
 * tracing options. Load reads the registry values twice, once as a working copy and once as a
 * baseline, then reads the current mode from a remote configuration service, checks the web.config
 * copies on disk, fills the site list and reads the authorized users. Text and selection handlers
 * keep the derived URLs in step and turn on Apply. Apply validates the names, the target mode's
 * files and the site number, checks for clashing virtual directories, then passes both value sets,
 * the users table and both tracing option sets to the Result dialog and resets the baselines.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using SelraNix.ML.CS;
using System.Diagnostics;
using System.Security.Principal;
using System.DirectoryServices;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Web;
using System.Runtime.InteropServices;

namespace MSecUIMode
{
	/// <summary>
	/// Main window for choosing the configuration user interface mode and tracing options.
	/// </summary>
	public class UiMode : System.Windows.Forms.Form
	{
		
		/// <summary>
		/// Category passed to Trace.WriteLine by Apply's site-number fallbacks, so those traces can
		/// be filtered together.
		/// </summary>
		private const string TRACECATEGORY = "SwitchBoard";
		private System.Windows.Forms.Label LBL_NewModeDescription;
		private System.Windows.Forms.RadioButton RB_Local;
		private System.Windows.Forms.RadioButton RB_IIS;
		private System.Windows.Forms.TextBox TXB_IisAddress;
		private System.Windows.Forms.Label LBL_IisAddressDescription;
		private System.Windows.Forms.Button BTN_Permissions;
		private System.Windows.Forms.Button BTN_Cancel;
		private System.Windows.Forms.Button BTN_OK;
		/// <summary>
		/// Working copy that Apply writes the chosen names, URLs and site number into; its
		/// SelraNixFolder is also the base path for the file checks and ReadUsers.
		/// </summary>
		private RegistryValues RegValues;
		/// <summary>
		/// Baseline handed to Result and VirtualDirExists alongside RegValues; after each Apply it
		/// is replaced by a fresh read of the registry.
		/// </summary>
		private RegistryValues OldRegValues;
		/// <summary>
		/// Main uses these four calls to find and bring forward the window of a copy that is
		/// already running.
		/// </summary>
		[DllImport("user32.dll")]
		public static extern IntPtr FindWindow(string className, string windowName);
		[DllImport("user32.dll")]
		public static extern bool SetForegroundWindow(IntPtr hwnd);
		[DllImport("user32.dll")]
		public static extern bool IsIconic(IntPtr hwnd);
		[DllImport("user32.dll")]
		public static extern bool OpenIcon(IntPtr hwnd);

		/// <summary>
		/// Remoting proxy created in Load; UIMode and isUIFieldPresent read the general rule
		/// through it.
		/// </summary>
		internal ConfigurationService m_cs;
		/// <summary>
		/// Its Enabled state works as the pending-changes flag: handlers turn it on, a completed
		/// Apply turns it off, and BTN_OK_Click reads it to decide whether to apply and whether to
		/// exit.
		/// </summary>
		internal System.Windows.Forms.Button BTN_Apply;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label LBL_WebsiteNameTitle;
		private System.Windows.Forms.Label LBL_VirtualDirTitle;
		private System.Windows.Forms.GroupBox GB_UIAccess;
		private System.Windows.Forms.GroupBox GB_IISConfig;
		private System.Windows.Forms.ComboBox CMB_Sites;
		private System.Windows.Forms.TextBox TXB_VirtualDirAlias;
		private System.Windows.Forms.TextBox TXB_IisQuarAddress;
		private System.Windows.Forms.Label LBL_IisQuarAddressDescription;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.TabPage tabPage2;
		/// <summary>
		/// Bound to LV_Tracing in Load, so list edits change this object; oldTracingOptions is a
		/// separate read kept for comparison.
		/// </summary>
		private TracingOptions tracingOptions;
		private TracingOptions oldTracingOptions;
		/// <summary>
		/// Seeded from the registry in Load and rebuilt by TXB_RssVirtualDir_TextChanged, which
		/// replaces everything from its last '/' with the RSS directory name.
		/// </summary>
		string RssIIsAddress;
		private System.Windows.Forms.Label LBL_TracingDescription;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.ImageList TracingImages;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox TXB_RssVirtualDir;
		private System.Windows.Forms.Label LBL_RssVirtualDirTitle;
        private Button BTN_RssPermissions;
		private ListViewEx LV_Tracing;
        private System.ComponentModel.IContainer components;

		/// <summary>
		/// Filled by ReadUsers under the keys "configUsers", "quarUsers" and "rssUsers", each an
		/// ArrayList of UserObject; passed by ref to both security dialogs and then to Result.
		/// </summary>
		Hashtable users = new Hashtable(2);
		public UiMode()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// Must follow InitializeComponent, because it adds LV_Tracing to groupBox1 and uses
			// TracingImages, both created there.
			CustomInitializeComponent(); 
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Owned components are released only on an explicit Dispose; the finalizer path leaves
			// them alone and goes straight to the base class.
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UiMode));
            this.LBL_NewModeDescription = new System.Windows.Forms.Label();
            this.RB_Local = new System.Windows.Forms.RadioButton();
            this.RB_IIS = new System.Windows.Forms.RadioButton();
            this.TXB_IisAddress = new System.Windows.Forms.TextBox();
            this.LBL_IisAddressDescription = new System.Windows.Forms.Label();
            this.BTN_Permissions = new System.Windows.Forms.Button();
            this.BTN_Cancel = new System.Windows.Forms.Button();
            this.BTN_OK = new System.Windows.Forms.Button();
            this.BTN_Apply = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.GB_UIAccess = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.GB_IISConfig = new System.Windows.Forms.GroupBox();
            this.BTN_RssPermissions = new System.Windows.Forms.Button();
            this.TXB_RssVirtualDir = new System.Windows.Forms.TextBox();
            this.LBL_RssVirtualDirTitle = new System.Windows.Forms.Label();
            this.TXB_IisQuarAddress = new System.Windows.Forms.TextBox();
            this.LBL_IisQuarAddressDescription = new System.Windows.Forms.Label();
            this.CMB_Sites = new System.Windows.Forms.ComboBox();
            this.TXB_VirtualDirAlias = new System.Windows.Forms.TextBox();
            this.LBL_WebsiteNameTitle = new System.Windows.Forms.Label();
            this.LBL_VirtualDirTitle = new System.Windows.Forms.Label();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.LBL_TracingDescription = new System.Windows.Forms.Label();
            this.TracingImages = new System.Windows.Forms.ImageList(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.GB_UIAccess.SuspendLayout();
            this.GB_IISConfig.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // LBL_NewModeDescription
            // 
            this.LBL_NewModeDescription.Location = new System.Drawing.Point(12, 24);
            this.LBL_NewModeDescription.Name = "LBL_NewModeDescription";
            this.LBL_NewModeDescription.Size = new System.Drawing.Size(386, 30);
            this.LBL_NewModeDescription.TabIndex = 35;
            this.LBL_NewModeDescription.Text = "Select the user interface mode you want to use to configure and manage LANDETRO MailSe" +
                "curity";
            // 
            // RB_Local
            // 
            this.RB_Local.Location = new System.Drawing.Point(12, 60);
            this.RB_Local.Name = "RB_Local";
            this.RB_Local.Size = new System.Drawing.Size(386, 16);
            this.RB_Local.TabIndex = 2;
            this.RB_Local.TabStop = true;
            this.RB_Local.Text = "Local mode";
            this.RB_Local.CheckedChanged += new System.EventHandler(this.RB_Local_CheckedChanged);
            // 
            // RB_IIS
            // 
            this.RB_IIS.Location = new System.Drawing.Point(12, 118);
            this.RB_IIS.Name = "RB_IIS";
            this.RB_IIS.Size = new System.Drawing.Size(368, 16);
            this.RB_IIS.TabIndex = 3;
            this.RB_IIS.Text = "IIS mode";
            this.RB_IIS.CheckedChanged += new System.EventHandler(this.RB_IIS_CheckedChanged);
            // 
            // TXB_IisAddress
            // 
            this.TXB_IisAddress.Location = new System.Drawing.Point(16, 114);
            this.TXB_IisAddress.Name = "TXB_IisAddress";
            this.TXB_IisAddress.ReadOnly = true;
            this.TXB_IisAddress.Size = new System.Drawing.Size(380, 20);
            this.TXB_IisAddress.TabIndex = 10;
            this.TXB_IisAddress.Text = "http://";
            this.TXB_IisAddress.TextChanged += new System.EventHandler(this.TXB_IisAddress_TextChanged);
            // 
            // LBL_IisAddressDescription
            // 
            this.LBL_IisAddressDescription.AutoSize = true;
            this.LBL_IisAddressDescription.Location = new System.Drawing.Point(12, 98);
            this.LBL_IisAddressDescription.Name = "LBL_IisAddressDescription";
            this.LBL_IisAddressDescription.Size = new System.Drawing.Size(141, 13);
            this.LBL_IisAddressDescription.TabIndex = 22;
            this.LBL_IisAddressDescription.Text = "IIS mode configuration URL:";
            // 
            // BTN_Permissions
            // 
            this.BTN_Permissions.Location = new System.Drawing.Point(296, 46);
            this.BTN_Permissions.Name = "BTN_Permissions";
            this.BTN_Permissions.Size = new System.Drawing.Size(100, 23);
            this.BTN_Permissions.TabIndex = 6;
            this.BTN_Permissions.Text = "&Security...";
            this.BTN_Permissions.Click += new System.EventHandler(this.BTN_Permissions_Click);
            // 
            // BTN_Cancel
            // 
            this.BTN_Cancel.Location = new System.Drawing.Point(220, 462);
            this.BTN_Cancel.Name = "BTN_Cancel";
            this.BTN_Cancel.Size = new System.Drawing.Size(100, 23);
            this.BTN_Cancel.TabIndex = 9;
            this.BTN_Cancel.Text = "&Cancel";
            this.BTN_Cancel.Click += new System.EventHandler(this.BTN_Cancel_Click);
            // 
            // BTN_OK
            // 
            this.BTN_OK.Location = new System.Drawing.Point(114, 462);
            this.BTN_OK.Name = "BTN_OK";
            this.BTN_OK.Size = new System.Drawing.Size(100, 23);
            this.BTN_OK.TabIndex = 8;
            this.BTN_OK.Text = "&OK";
            this.BTN_OK.Click += new System.EventHandler(this.BTN_OK_Click);
            // 
            // BTN_Apply
            // 
            this.BTN_Apply.Enabled = false;
            this.BTN_Apply.Location = new System.Drawing.Point(326, 462);
            this.BTN_Apply.Name = "BTN_Apply";
            this.BTN_Apply.Size = new System.Drawing.Size(100, 23);
            this.BTN_Apply.TabIndex = 10;
            this.BTN_Apply.Text = "&Apply";
            this.BTN_Apply.Click += new System.EventHandler(this.BTN_Apply_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(452, 44);
            this.pictureBox1.TabIndex = 41;
            this.pictureBox1.TabStop = false;
            // 
            // GB_UIAccess
            // 
            this.GB_UIAccess.Controls.Add(this.label2);
            this.GB_UIAccess.Controls.Add(this.label1);
            this.GB_UIAccess.Controls.Add(this.LBL_NewModeDescription);
            this.GB_UIAccess.Controls.Add(this.RB_IIS);
            this.GB_UIAccess.Controls.Add(this.RB_Local);
            this.GB_UIAccess.Location = new System.Drawing.Point(4, 8);
            this.GB_UIAccess.Name = "GB_UIAccess";
            this.GB_UIAccess.Size = new System.Drawing.Size(404, 176);
            this.GB_UIAccess.TabIndex = 42;
            this.GB_UIAccess.TabStop = false;
            this.GB_UIAccess.Text = " Configuration user interface mode";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(40, 140);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(356, 32);
            this.label2.TabIndex = 41;
            this.label2.Text = "Configure and manage LANDETRO MailSecurity remotely.";
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(40, 82);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(358, 28);
            this.label1.TabIndex = 40;
            this.label1.Text = "Configure and manage LANDETRO MailSecurity from this machine only.";
            // 
            // GB_IISConfig
            // 
            this.GB_IISConfig.Controls.Add(this.BTN_RssPermissions);
            this.GB_IISConfig.Controls.Add(this.TXB_RssVirtualDir);
            this.GB_IISConfig.Controls.Add(this.LBL_RssVirtualDirTitle);
            this.GB_IISConfig.Controls.Add(this.TXB_IisQuarAddress);
            this.GB_IISConfig.Controls.Add(this.LBL_IisQuarAddressDescription);
            this.GB_IISConfig.Controls.Add(this.CMB_Sites);
            this.GB_IISConfig.Controls.Add(this.TXB_VirtualDirAlias);
            this.GB_IISConfig.Controls.Add(this.LBL_WebsiteNameTitle);
            this.GB_IISConfig.Controls.Add(this.LBL_VirtualDirTitle);
            this.GB_IISConfig.Controls.Add(this.TXB_IisAddress);
            this.GB_IISConfig.Controls.Add(this.LBL_IisAddressDescription);
            this.GB_IISConfig.Controls.Add(this.BTN_Permissions);
            this.GB_IISConfig.Location = new System.Drawing.Point(4, 192);
            this.GB_IISConfig.Name = "GB_IISConfig";
            this.GB_IISConfig.Size = new System.Drawing.Size(404, 188);
            this.GB_IISConfig.TabIndex = 43;
            this.GB_IISConfig.TabStop = false;
            this.GB_IISConfig.Text = " IIS user interface mode options";
            this.GB_IISConfig.Enter += new System.EventHandler(this.GB_IISConfig_Enter);
            // 
            // BTN_RssPermissions
            // 
            this.BTN_RssPermissions.Location = new System.Drawing.Point(296, 72);
            this.BTN_RssPermissions.Name = "BTN_RssPermissions";
            this.BTN_RssPermissions.Size = new System.Drawing.Size(100, 23);
            this.BTN_RssPermissions.TabIndex = 8;
            this.BTN_RssPermissions.Text = "&RSS Security...";
            this.BTN_RssPermissions.Click += new System.EventHandler(this.BTN_RssPermissions_Click);
            // 
            // TXB_RssVirtualDir
            // 
            this.TXB_RssVirtualDir.Location = new System.Drawing.Point(130, 72);
            this.TXB_RssVirtualDir.MaxLength = 90;
            this.TXB_RssVirtualDir.Name = "TXB_RssVirtualDir";
            this.TXB_RssVirtualDir.Size = new System.Drawing.Size(160, 20);
            this.TXB_RssVirtualDir.TabIndex = 7;
            this.TXB_RssVirtualDir.Text = "MailSecurity";
            this.TXB_RssVirtualDir.TextChanged += new System.EventHandler(this.TXB_RssVirtualDir_TextChanged);
            // 
            // LBL_RssVirtualDirTitle
            // 
            this.LBL_RssVirtualDirTitle.AutoSize = true;
            this.LBL_RssVirtualDirTitle.Location = new System.Drawing.Point(12, 74);
            this.LBL_RssVirtualDirTitle.Name = "LBL_RssVirtualDirTitle";
            this.LBL_RssVirtualDirTitle.Size = new System.Drawing.Size(110, 13);
            this.LBL_RssVirtualDirTitle.TabIndex = 29;
            this.LBL_RssVirtualDirTitle.Text = "RSS Virtual directory :";
            // 
            // TXB_IisQuarAddress
            // 
            this.TXB_IisQuarAddress.Location = new System.Drawing.Point(16, 158);
            this.TXB_IisQuarAddress.Name = "TXB_IisQuarAddress";
            this.TXB_IisQuarAddress.ReadOnly = true;
            this.TXB_IisQuarAddress.Size = new System.Drawing.Size(381, 20);
            this.TXB_IisQuarAddress.TabIndex = 26;
            this.TXB_IisQuarAddress.Text = "http://";
            // 
            // LBL_IisQuarAddressDescription
            // 
            this.LBL_IisQuarAddressDescription.AutoSize = true;
            this.LBL_IisQuarAddressDescription.Location = new System.Drawing.Point(12, 142);
            this.LBL_IisQuarAddressDescription.Name = "LBL_IisQuarAddressDescription";
            this.LBL_IisQuarAddressDescription.Size = new System.Drawing.Size(130, 13);
            this.LBL_IisQuarAddressDescription.TabIndex = 27;
            this.LBL_IisQuarAddressDescription.Text = "IIS mode quarantine URL:";
            // 
            // CMB_Sites
            // 
            this.CMB_Sites.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.CMB_Sites.Location = new System.Drawing.Point(130, 22);
            this.CMB_Sites.MaxDropDownItems = 50;
            this.CMB_Sites.Name = "CMB_Sites";
            this.CMB_Sites.Size = new System.Drawing.Size(268, 21);
            this.CMB_Sites.TabIndex = 4;
            this.CMB_Sites.SelectedIndexChanged += new System.EventHandler(this.CMB_Sites_SelectedIndexChanged);
            // 
            // TXB_VirtualDirAlias
            // 
            this.TXB_VirtualDirAlias.Location = new System.Drawing.Point(130, 48);
            this.TXB_VirtualDirAlias.MaxLength = 90;
            this.TXB_VirtualDirAlias.Name = "TXB_VirtualDirAlias";
            this.TXB_VirtualDirAlias.Size = new System.Drawing.Size(160, 20);
            this.TXB_VirtualDirAlias.TabIndex = 5;
            this.TXB_VirtualDirAlias.Text = "MailSecurity";
            this.TXB_VirtualDirAlias.TextChanged += new System.EventHandler(this.TXB_VirtualDirAlias_TextChanged);
            // 
            // LBL_WebsiteNameTitle
            // 
            this.LBL_WebsiteNameTitle.AutoSize = true;
            this.LBL_WebsiteNameTitle.Location = new System.Drawing.Point(12, 24);
            this.LBL_WebsiteNameTitle.Name = "LBL_WebsiteNameTitle";
            this.LBL_WebsiteNameTitle.Size = new System.Drawing.Size(81, 13);
            this.LBL_WebsiteNameTitle.TabIndex = 25;
            this.LBL_WebsiteNameTitle.Text = "Website name :";
            // 
            // LBL_VirtualDirTitle
            // 
            this.LBL_VirtualDirTitle.AutoSize = true;
            this.LBL_VirtualDirTitle.Location = new System.Drawing.Point(12, 50);
            this.LBL_VirtualDirTitle.Name = "LBL_VirtualDirTitle";
            this.LBL_VirtualDirTitle.Size = new System.Drawing.Size(85, 13);
            this.LBL_VirtualDirTitle.TabIndex = 23;
            this.LBL_VirtualDirTitle.Text = "Virtual directory :";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Location = new System.Drawing.Point(4, 44);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(422, 412);
            this.tabControl1.TabIndex = 44;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.GB_UIAccess);
            this.tabPage1.Controls.Add(this.GB_IISConfig);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Size = new System.Drawing.Size(414, 386);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "User Interface Mode";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.groupBox1);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Size = new System.Drawing.Size(414, 386);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Tracing";
            this.tabPage2.Click += new System.EventHandler(this.tabPage2_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.label5);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.LBL_TracingDescription);
            this.groupBox1.Location = new System.Drawing.Point(4, 8);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(404, 306);
            this.groupBox1.TabIndex = 39;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Tracing options";
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(8, 24);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(384, 68);
            this.label5.TabIndex = 38;
            this.label5.Text = resources.GetString("label5.Text");
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(8, 280);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(63, 13);
            this.label4.TabIndex = 37;
            this.label4.Text = "Description:";
            this.label4.Visible = false;
            // 
            // LBL_TracingDescription
            // 
            this.LBL_TracingDescription.Location = new System.Drawing.Point(76, 280);
            this.LBL_TracingDescription.Name = "LBL_TracingDescription";
            this.LBL_TracingDescription.Size = new System.Drawing.Size(316, 56);
            this.LBL_TracingDescription.TabIndex = 36;
            this.LBL_TracingDescription.Visible = false;
            // 
            // TracingImages
            // 
            this.TracingImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("TracingImages.ImageStream")));
            this.TracingImages.TransparentColor = System.Drawing.Color.Transparent;
            this.TracingImages.Images.SetKeyName(0, "");
            this.TracingImages.Images.SetKeyName(1, "");
            // 
            // UiMode
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(430, 489);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.BTN_Apply);
            this.Controls.Add(this.BTN_Cancel);
            this.Controls.Add(this.BTN_OK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "UiMode";
            this.Text = "LANDETRO MailSecurity SwitchBoard";
            this.Load += new System.EventHandler(this.UiMode_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.GB_UIAccess.ResumeLayout(false);
            this.GB_IISConfig.ResumeLayout(false);
            this.GB_IISConfig.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }
		/// <summary>
		/// The tracing list is built here rather than in the designer method and is placed inside
		/// groupBox1.
		/// </summary>
		private void CustomInitializeComponent()
		{
			LV_Tracing = new ListViewEx();
			groupBox1.Controls.Add(LV_Tracing);

			LV_Tracing.Anchor = AnchorStyles.None;
			LV_Tracing.FullRowSelect = true;
			LV_Tracing.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			LV_Tracing.Location = new Point(12, 99);
			LV_Tracing.Name = "LV_Tracing";
			LV_Tracing.Size = new Size(380, 180);
			LV_Tracing.SmallImageList = TracingImages;
			LV_Tracing.TabIndex = 34;
			LV_Tracing.TabStop = false;
			LV_Tracing.View = View.Details;
			LV_Tracing.SelectedIndexChanged += new System.EventHandler(LV_Tracing_SelectedIndexChanged);
		}
		#endregion

		#region Program methods

		/// <summary>
		/// Windows Forms needs the single-threaded apartment on the thread that runs the message
		/// loop.
		/// </summary>
		[STAThread]
		static void Main() 
		{	
			bool createdNew;
			// The "Global\" prefix makes the mutex visible across all sessions on the machine, so
			// a second copy in another session also gets createdNew as false.
			Mutex singleton = new Mutex(false, "Global\\LANDETRO MailSecurity SwitchBoard", out createdNew);

			// The mutex is created unowned, so detection rests only on the named object existing;
			// KeepAlive below holds this handle open until Run returns.
			if (createdNew)
			{
				Application.Run(new UiMode());
			}
			else
			{
				// Finds the window by its caption, so this string must match the form's Text. A
				// copy running in another session is not found here.
				IntPtr hWnd = FindWindow (null, "LANDETRO MailSecurity SwitchBoard");

				if (hWnd != IntPtr.Zero)
				{
					// A minimized window must be restored first, or it stays minimized when
					// brought forward.
					if(IsIconic(hWnd))
						OpenIcon(hWnd);
					SetForegroundWindow(hWnd);
				}
				else
				{
					// Reached when the mutex exists but no window with this caption is visible to
					// this session.
					MessageBox.Show("This process is already running on this machine, probably in another session. Only one instance of this tool per physical machine can be running at any given moment.", 
						"LANDETRO MailSecurity SwitchBoard", 
						MessageBoxButtons.OK, 
						MessageBoxIcon.Error);	
				}
			}
			// keep the Mutex alive so it is not garbage collected while the application runs
			System.GC.KeepAlive(singleton);
			
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Hashtable.Add throws on an existing key, so this runs once per load. Config and RSS
		/// users use the same XPath and differ only by the final flag.
		/// </summary>
		private void ReadUsers(int uimode)
		{
			System.Collections.ArrayList configUsers = UsersAndGroups.ReadCurrentUsers("//configuration/system.web/authorization", RegValues.SelraNixFolder, uimode, false);  
			// Quarantine users come from the authorization section inside a location element,
			// which is separate from the top-level section read for configuration.
			System.Collections.ArrayList quarUsers = UsersAndGroups.ReadCurrentUsers("//configuration/location/system.web/authorization", RegValues.SelraNixFolder, uimode, false); 
			System.Collections.ArrayList rssUsers = UsersAndGroups.ReadCurrentUsers("//configuration/system.web/authorization", RegValues.SelraNixFolder, uimode, true);  

			users.Add("configUsers", configUsers);
			users.Add("quarUsers", quarUsers);
			users.Add("rssUsers", rssUsers);
		}

		/// <summary>
		/// Area 0 is configuration and 1 is quarantine. [0] counts users granted access and [1]
		/// those denied; any other area returns {0, 0}. ReadUsers must have run first, since a
		/// missing key gives a null list.
		/// </summary>
		private int[] GetAccessCount(int area)
		{
			int[] retVals = new int[2];
			retVals[0] = 0;
			retVals[1] = 0;

			ArrayList arList = new ArrayList();
			switch(area)
			{
				case 0:
					arList = (ArrayList)users["configUsers"];
					break;
				case 1:
					arList = (ArrayList)users["quarUsers"];
					break;
			}

			// Example: three users with Access true and one with false give {3, 1}.
			foreach(UserObject user in arList )
			{
				if (user.Access)
					retVals[0]++;
				else
					retVals[1]++;
			}
			return retVals;
		}
		
		/// <summary>
		/// Mode 0 is IIS mode and 1 is local mode, the same coding passed to Result. Any other
		/// value leaves the controls unchanged.
		/// </summary>
		private void SetUI(int uimode)
		{
			// Only the enabled state of the IIS URL and permission controls changes here;
			// CMB_Sites, TXB_RssVirtualDir and BTN_RssPermissions keep their state in both modes.
			if (uimode == 0)
			{
				// Setting Checked raises the radio CheckedChanged handlers, which may turn Apply
				// on, so callers turn it off after SetUI.
				RB_IIS.Checked = true;
				BTN_Permissions.Enabled = true;
				LBL_IisAddressDescription.Enabled = true;
				LBL_IisQuarAddressDescription.Enabled = true;
				LBL_VirtualDirTitle.Enabled = true;
				TXB_IisAddress.Enabled = true;
				TXB_IisQuarAddress.Enabled = true;
				TXB_VirtualDirAlias.Enabled = true;
			}
			else if (uimode == 1)
			{
				RB_Local.Checked = true;
				BTN_Permissions.Enabled = false;
				LBL_IisAddressDescription.Enabled = false;
				LBL_IisQuarAddressDescription.Enabled = false;
				LBL_VirtualDirTitle.Enabled = false;
				TXB_IisAddress.Enabled = false;
				TXB_IisQuarAddress.Enabled = false;
				TXB_VirtualDirAlias.Enabled = false;
			}

		}

		#endregion

		#region File checks

		private bool isWebConfigPresent()
		{
			// SelraNixFolder is joined without a separator, so it must end with a
			// backslash.
			string path = RegValues.SelraNixFolder + "WwwConf\\web.config";
			if(File.Exists(path))
				return true;

			return false;
		}

		private bool isWebConfigIIsPresent()
		{
			string path = RegValues.SelraNixFolder + "WwwConf\\web.config.iis";
			if(File.Exists(path))
				return true;

			return false;
		}

		private bool isWebConfigLocalPresent()
		{
			string path = RegValues.SelraNixFolder + "WwwConf\\web.config.cassini";
			if(File.Exists(path))
				return true;

			return false;
		}

		private bool isUIFieldPresent()
		{
			try
			{
				// Any exception from the remote read, the conversion or Close gives false; the
				// parsed value itself is discarded.
				IRule rule = m_cs.Read("Rule://general/<General>");
				int uiMode = Convert.ToInt32(rule.GetValue("UIMODE"));
				rule.Close();
				return true;
			}
			catch
			{
				return false;
			}
		}

		#endregion



		private void UiMode_Load(object sender, System.EventArgs e)
		{
			
			try
			{
				// RegValues takes the edits, while OldRegValues stays as the baseline passed to
				// Result and VirtualDirExists.
				RegValues = new RegistryValues();
				OldRegValues = new RegistryValues();
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message, "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// Exit does not stop this method from continuing, so the return keeps the rest of
				// Load from running against null values.
				Application.Exit();
				return;
			}

			// Initialize things
			LV_Tracing.Columns.Add("Tracing", 225, HorizontalAlignment.Left);
			// The three column widths add up to 225 + 55 + 55 = 335 pixels, which fits inside the
			// 380-pixel list.
			LV_Tracing.Columns.Add("Enabled", 55, HorizontalAlignment.Left);
			LV_Tracing.Columns.Add("Disabled", 55, HorizontalAlignment.Left);
			LV_Tracing.View = View.Details;
			// Read twice so edits through the bound list leave the baseline unchanged.
			tracingOptions = TracingOptions.GetTracingOptions(RegValues); 
			tracingOptions.BindTo(LV_Tracing);
			oldTracingOptions = TracingOptions.GetTracingOptions(RegValues); 

			// This only builds a remoting proxy. The service is first contacted in
			// isUIFieldPresent below, where a failure shows up as false.
			m_cs = (ConfigurationService)Activator.GetObject(typeof(ConfigurationService), "tcp://localhost:8013/ConfigurationServices");

			// isUIFieldPresent and UIMode each read the rule, so the service is contacted twice
			// here.
			int uimode = 0;

			if(isUIFieldPresent())
				uimode = UIMode;
			else
			{
				// something wrong: normally this field should be created by default
				MessageBox.Show("Could not load configuration settings. Application will now exit", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);
				Application.Exit();
				return;
			}

			// In IIS mode the local copy web.config.cassini must exist beside web.config; in local
			// mode the web.config.iis copy must.
			if(uimode == 0)
			{
				if(!isWebConfigPresent() || !isWebConfigLocalPresent())
				{
					// something wrong: normally this file should exist
					MessageBox.Show("Could not load configuration settings. Application will now exit", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);
					Application.Exit();
					return;
				}
			}
			else if(uimode == 1)
			{
				if(!isWebConfigPresent() || !isWebConfigIIsPresent())
				{
					// something wrong: normally this file should exist
					MessageBox.Show("Could not load configuration settings. Application will now exit", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);
					Application.Exit();
					return;
				}
			}

			// These must be set before the alias and RSS boxes below, because their TextChanged
			// handlers rewrite the URLs by their last '/' and the "/quarantine" suffix.
			TXB_IisAddress.Text = RegValues.IISAddress;
			RssIIsAddress = RegValues.IISRSSAddress;
			TXB_IisQuarAddress.Text = RegValues.IISAddress + "/quarantine";

			// Tag is set before the sites are read, so it holds the numbers read so far when the
			// listing fails.
			CMB_Sites.Tag = new ArrayList();
			try
			{
				// Each entry is {site number, name, address}. The combo shows "name (address)" and
				// Tag holds the numbers in the same order, so an item index also indexes Tag.
				// SelectedIndex = 0 throws when no site is returned, which ends in the warning
				// below.
				ArrayList webSites = IIS.EnumWebSites();
				ArrayList webSiteNumbers = (ArrayList)CMB_Sites.Tag;
				foreach(string[] item in webSites)
				{
					// The number is added first; if int.Parse throws, neither list gains the
					// entry, so Tag and Items keep the same length.
					webSiteNumbers.Add(int.Parse(item[0]));
					CMB_Sites.Items.Add(item[1] + " (" + item[2] + ")");
				}
				CMB_Sites.Tag = webSiteNumbers;
				// Raises CMB_Sites_SelectedIndexChanged, which rebuilds both URL boxes from this
				// site's address and the alias box text, still the designer default at this point.
				CMB_Sites.SelectedIndex = 0;
			}
			catch(Exception ex)
			{
				MessageBox.Show (ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			// Raises TXB_VirtualDirAlias_TextChanged, which trims both URL boxes at their last '/'
			// and appends the stored alias.
			TXB_VirtualDirAlias.Text = RegValues.VirtualDirectory;
			// Raises TXB_RssVirtualDir_TextChanged, which needs RssIIsAddress from above to
			// contain a '/'.
			TXB_RssVirtualDir.Text = RegValues.RssVirtualDirectory;
			for (int i = 0; i < ((ArrayList)CMB_Sites.Tag).Count; i++)
			{
				if (Convert.ToInt32(((ArrayList)CMB_Sites.Tag)[i]) == RegValues.WebSiteNumber && CMB_Sites.Items[i].ToString().IndexOf(RegValues.IISAddress.Substring(0, RegValues.IISAddress.LastIndexOf("/"))) > -1)
				{
					CMB_Sites.SelectedIndex = i;
				}
			}

			// Needs RegValues for SelraNixFolder, and must run before either security dialog or
			// Apply reads the users table.
			ReadUsers(uimode);

			SetUI(uimode);
			// Filling the boxes, the site list and the radio buttons above raises change handlers
			// that enable Apply, so it is turned off again once loading ends.
			BTN_Apply.Enabled = false;

		}

		/// <summary>
		/// Unchecking a radio button also raises CheckedChanged, so one of the two handlers runs on
		/// every toggle.
		/// </summary>
		private void RB_Local_CheckedChanged(object sender, System.EventArgs e)
		{
			// Each IIS control takes the inverse of the local button, matching SetUI, so the state
			// is correct whether the user or SetUI made the change.
			LBL_VirtualDirTitle.Enabled = !RB_Local.Checked;
			TXB_VirtualDirAlias.Enabled = !RB_Local.Checked;
			TXB_IisAddress.Enabled = !RB_Local.Checked;
			TXB_IisQuarAddress.Enabled = !RB_Local.Checked;
			LBL_IisAddressDescription.Enabled = !RB_Local.Checked;
			LBL_IisQuarAddressDescription.Enabled = !RB_Local.Checked;
			BTN_Permissions.Enabled = !RB_Local.Checked;
			// Apply turns on here only when the stored mode is IIS; RB_IIS_CheckedChanged covers a
			// stored local mode, so a toggle in either direction marks a pending change.
			if(UIMode == 0)
				BTN_Apply.Enabled = true;

		}

		/// <summary>
		/// Ends the whole application; nothing in this handler writes the edited values.
		/// </summary>
		private void BTN_Cancel_Click(object sender, System.EventArgs e)
		{
			Application.Exit();
		}

		/// <summary>
		/// Steps run in order: name checks, the target mode's file and field checks, site number,
		/// clash checks, then Result. Each failed check returns before Result opens, which leaves
		/// Apply enabled. The name comparison is ordinal and case-sensitive, so "Config" and
		/// "config" pass it.
		/// </summary>
		private void BTN_Apply_Click(object sender, System.EventArgs e)
		{

			// check if virtual directories are named the same
			if (TXB_VirtualDirAlias.Text == TXB_RssVirtualDir.Text)
			{
				MessageBox.Show("Virtual directories cannot be named the same. Please change the virtual directory names and try again.", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);	
				return;
			}

			// first check if alias is valid, otherwise return
			if (HttpUtility.UrlEncode(TXB_VirtualDirAlias.Text) == TXB_VirtualDirAlias.Text && TXB_VirtualDirAlias.Text.Length > 0 && TXB_VirtualDirAlias.Text.Length < 91)
			{
				// Reached only when UrlEncode leaves the text unchanged and its length is 1 to 90,
				// matching the box's MaxLength of 90. For example, "Mail Dir" encodes to
				// "Mail+Dir" and is rejected.
				RegValues.VirtualDirectory = TXB_VirtualDirAlias.Text;
			}
			else
			{
				MessageBox.Show("Invalid virtual directory. Please change virtual directory name and try again.", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);	
				return;
			}

			// first check if alias is valid, otherwise return
			if (HttpUtility.UrlEncode(TXB_RssVirtualDir.Text) == TXB_RssVirtualDir.Text && TXB_RssVirtualDir.Text.Length > 0 && TXB_RssVirtualDir.Text.Length < 91)
			{
				RegValues.RssVirtualDirectory = TXB_RssVirtualDir.Text;
			}
			else
			{
				MessageBox.Show("Invalid virtual directory. Please change virtual directory name and try again.", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);	
				return;
			}

			// Switching needs the stored web.config of the target mode: web.config.cassini from
			// IIS to local, web.config.iis from local to IIS.
			if (UIMode == 0)
			{
				if (RB_Local.Checked)
				{
					// check for new mode before applying
					// something wrong: normally this field should be created by default
					if(!isUIFieldPresent() || !isWebConfigPresent() || !isWebConfigLocalPresent())
					{
						MessageBox.Show("Could not load configuration settings. Application will now exit", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);
						Application.Exit();
						return;
					}	
				}
				else if (RB_IIS.Checked)
				{
					// something wrong: normally this field should be created by default
					if(!isUIFieldPresent() || !isWebConfigPresent())
					{
						// Staying in IIS mode checks only the UI field and web.config, with no
						// stored copy needed.
						MessageBox.Show("Could not load configuration settings. Application will now exit", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);
						Application.Exit();
						return;
					}	
				}
			}
			else if (UIMode == 1)
			{
				if (RB_Local.Checked)
				{
					// check for new mode before applying
					if(!isUIFieldPresent() || !isWebConfigPresent())
					{
						MessageBox.Show("Could not load configuration settings. Application will now exit", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);
						Application.Exit();
						return;
					}
				}
				else if (RB_IIS.Checked)
				{
					if(!isUIFieldPresent() || !isWebConfigPresent() || !isWebConfigIIsPresent())
					{
						MessageBox.Show("Could not load configuration settings. Application will now exit", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);
						Application.Exit();
						return;
					}
				}
			}

			// try to read from the default
			if(!isUIFieldPresent() || !isWebConfigPresent())
			{
				MessageBox.Show("Could not load configuration settings. Application will now exit", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);
				Application.Exit();
				return;					
			}

			// try to retrieve the site settings based on the selection which happens when you apply the settings
			RegValues.IISAddress = TXB_IisAddress.Text;
			RegValues.IISRSSAddress = CMB_Sites.Text.Substring(CMB_Sites.Text.LastIndexOf("(") + 1, CMB_Sites.Text.LastIndexOf(")") - CMB_Sites.Text.LastIndexOf("(") - 1) + "/" + TXB_RssVirtualDir.Text;
			try
			{
				// Fallback order: selected index, then the entry matching the combo text, then the
				// first site, and finally site number 1. Each failure is traced.
				RegValues.WebSiteNumber = Convert.ToInt32(((ArrayList)CMB_Sites.Tag)[CMB_Sites.SelectedIndex]);
			}
			catch (Exception ex)
			{
				Trace.WriteLine ("error: " + ex.Message + " Selected Index=" + CMB_Sites.SelectedIndex + " Tag Count=" + ((ArrayList)CMB_Sites.Tag).Count.ToString(), TRACECATEGORY);
				try
				{
					// FindString returns -1 when no item starts with the combo text, and the
					// ArrayList indexer throws on -1, moving on to the next fallback.
					RegValues.WebSiteNumber = Convert.ToInt32(((ArrayList)CMB_Sites.Tag)[CMB_Sites.FindString(CMB_Sites.Text)]);
				}
				catch (Exception ex2)
				{
					Trace.WriteLine ("error: " + ex2.Message, TRACECATEGORY);
					try
					{
						RegValues.WebSiteNumber = Convert.ToInt32(((ArrayList)CMB_Sites.Tag)[0]);
					}
					catch (Exception ex3)
					{
						Trace.WriteLine ("error: " + ex3.Message, TRACECATEGORY);
						RegValues.WebSiteNumber = 1;
					}
				}
			}
			// Both names are checked before Result opens, so nothing is applied when either
			// clashes.
			if (IIS.VirtualDirExists(RegValues.WebSiteNumber, RegValues.VirtualDirectory, OldRegValues.VirtualDirectory, OldRegValues.WebSiteNumber))
			{
				MessageBox.Show("The virtual directory selected already exists", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return ;
			}

			if (IIS.VirtualDirExists(RegValues.WebSiteNumber, RegValues.RssVirtualDirectory, OldRegValues.RssVirtualDirectory, OldRegValues.WebSiteNumber))
			{
				MessageBox.Show("The virtual directory selected already exists", "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return ;
			}


			// try to show the Result form and carry on	
			if (RB_Local.Checked)
			{
				// Mode 1 means local and 0 means IIS.
				using (Result result = new Result(1, RegValues, OldRegValues, users, tracingOptions, oldTracingOptions))
				{
					// The steps after the dialog run however it was closed.
					result.ShowDialog(this);
				}//using
			}
			else
			{
				using (Result result = new Result(0, RegValues, OldRegValues, users, tracingOptions, oldTracingOptions))
				{
					result.ShowDialog(this);
				}//using
			}

			// update UI with settings, something might have changed while applying settings
			SetUI(UIMode);
			
			// reset old registry values
			OldRegValues = new RegistryValues();
			// New baselines so the next Apply compares against what was just saved.
			oldTracingOptions = TracingOptions.GetTracingOptions(RegValues); 
			// Turned off last, after SetUI may have raised the radio handlers that turn it on;
			// BTN_OK_Click relies on it being off after a completed Apply.
			BTN_Apply.Enabled = false;

		}

		private void BTN_Permissions_Click(object sender, System.EventArgs e)
		{
			// users is passed by ref, so the form may replace the table. Exceptions from the
			// dialog are ignored.
			using(UsersAndGroups securityForm = new UsersAndGroups(RegValues, ref users))
			{
				try
				{
					DialogResult result = securityForm.ShowDialog(this);
					// Only an OK result marks a pending change, but the dialog holds users by ref,
					// so the table may have changed whatever the result.
					if(result == DialogResult.OK)
					{
						BTN_Apply.Enabled = true;
					}
				}
				catch{}
			}

		}

		private void BTN_OK_Click(object sender, System.EventArgs e)
		{
			// Apply_Click does not use its sender or event arguments, so passing nulls is
			// harmless; with Apply already off, OK exits at once.
			if(BTN_Apply.Enabled)
				BTN_Apply_Click(null, null);
			// Apply turns itself off once the changes are applied; still on, a check stopped it
			// and the form stays open with the edits.
			if(!BTN_Apply.Enabled)
				Application.Exit();
		}

		/// <summary>
		/// Only Apply is touched here; RB_Local_CheckedChanged sets the controls for both
		/// directions, because it is raised on every toggle.
		/// </summary>
		private void RB_IIS_CheckedChanged(object sender, System.EventArgs e)
		{
			if(UIMode == 1)
				BTN_Apply.Enabled = true;
		}


		#region Properties

		/// <summary>
		/// Any failure reading the rule yields 0, the IIS mode value, so a failed read looks like
		/// IIS mode; isUIFieldPresent is the check that tells them apart. Each access reads through
		/// the remote service.
		/// </summary>
		internal int UIMode
		{
			get
			{
				int uimode = 0;
				try
				{
					IRule rule = m_cs.Read("Rule://general/<General>");
					uimode = Convert.ToInt32(rule.GetValue("UIMODE"));
					rule.Close();
				}
				catch
				{
					return uimode;
				}
				return uimode;
			}
		}


		#endregion


		private void TXB_IisAddress_TextChanged(object sender, System.EventArgs e)
		{
			// Raised by every change to the IIS URL box, including those made by the alias and
			// site handlers, so picking a site or editing the alias also turns Apply on.
			if(!BTN_Apply.Enabled)
				BTN_Apply.Enabled = true;
		}

		private void TXB_VirtualDirAlias_TextChanged(object sender, System.EventArgs e)
		{
			// Writing Text back raises this handler again without the slash, and that second call
			// takes the else branch to rebuild the URLs.
			if(TXB_VirtualDirAlias.Text.IndexOf("/") > -1)
				TXB_VirtualDirAlias.Text = TXB_VirtualDirAlias.Text.Replace("/", "");
			else
			{
				TXB_IisAddress.Text = TXB_IisAddress.Text.Remove(TXB_IisAddress.Text.LastIndexOf("/"),
					TXB_IisAddress.Text.Length - TXB_IisAddress.Text.LastIndexOf("/"));
				TXB_IisAddress.Text += "/" + TXB_VirtualDirAlias.Text;
				TXB_IisQuarAddress.Text = TXB_IisQuarAddress.Text.Remove(TXB_IisQuarAddress.Text.LastIndexOf("/"), 11);
				TXB_IisQuarAddress.Text = TXB_IisQuarAddress.Text.Remove(TXB_IisQuarAddress.Text.LastIndexOf("/"),
					TXB_IisQuarAddress.Text.Length - TXB_IisQuarAddress.Text.LastIndexOf("/"));
				TXB_IisQuarAddress.Text += "/" + TXB_VirtualDirAlias.Text + "/quarantine";
			}
		}

		private void CMB_Sites_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			TXB_IisAddress.Text = CMB_Sites.Text.Substring(CMB_Sites.Text.LastIndexOf("(") + 1, CMB_Sites.Text.LastIndexOf(")") - CMB_Sites.Text.LastIndexOf("(") - 1) + "/" + TXB_VirtualDirAlias.Text;
			TXB_IisQuarAddress.Text = CMB_Sites.Text.Substring(CMB_Sites.Text.LastIndexOf("(") + 1, CMB_Sites.Text.LastIndexOf(")") - CMB_Sites.Text.LastIndexOf("(") - 1) + "/" + TXB_VirtualDirAlias.Text + "/quarantine";
		}

		private void tabPage2_Click(object sender, System.EventArgs e)
		{
		
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			// Saves only when CompareTo reports a difference from the baseline read at load or
			// after the last Apply.
			if (tracingOptions.CompareTo(oldTracingOptions) != 0)
				tracingOptions.Save();
		}

		private void LV_Tracing_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// Each item's Tag holds the description shown in LBL_TracingDescription.
			if (LV_Tracing.SelectedItems.Count > 0)
				LBL_TracingDescription.Text = LV_Tracing.SelectedItems[0].Tag.ToString();
			else
				LBL_TracingDescription.Text = "";
		}

		private void GB_IISConfig_Enter(object sender, System.EventArgs e)
		{
		
		}

		private void TXB_RssVirtualDir_TextChanged(object sender, System.EventArgs e)
		{
			if(TXB_RssVirtualDir.Text.IndexOf("/") > -1)
				TXB_RssVirtualDir.Text = TXB_RssVirtualDir.Text.Replace("/", "");
			else
			{
				RssIIsAddress = RssIIsAddress.Remove(RssIIsAddress.LastIndexOf("/"),
					RssIIsAddress.Length - RssIIsAddress.LastIndexOf("/"));
				RssIIsAddress = RssIIsAddress + "/" + TXB_RssVirtualDir.Text;
				BTN_Apply.Enabled = true;
			}
		}

		private void BTN_RssPermissions_Click(object sender, System.EventArgs e)
		{
			using(UsersAndGroupsRss securityForm = new UsersAndGroupsRss(RegValues, ref users))
			{
				try
				{
					DialogResult result = securityForm.ShowDialog(this);
					if(result == DialogResult.OK)
					{
						BTN_Apply.Enabled = true;
					}
				}
				catch(Exception ex)
				{
	                // Unlike BTN_Permissions_Click, exceptions from this dialog are shown to the
	                // user, and Apply stays as it was.
	                MessageBox.Show(ex.Message, "LANDETRO MailSecurity SwitchBoard", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}
	}
}
