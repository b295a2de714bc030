/*
 * Reads whether debug tracing is on for a set of services, from their XML config files and
 * registry keys, shows each as a list view row with allow and deny check boxes, and writes changes
 * back. GetTracingOptions builds a TracingOptions list. Each TracingItem in it reads its current
 * state from every TracingValue source when it is constructed. BindTo adds one row per item and
 * stores the TracingOptions in the list view's Tag, which the check box handlers read back to find
 * an item by row index. Clicks only change in-memory Enabled flags; Save then writes each flag to
 * all of that item's sources.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using System.Configuration;
using System.Drawing;
using System.Xml;
using System.IO;
using Microsoft.Win32;


namespace MSecUIMode
{
	/// <summary>
	/// Owns the ordered list of TracingItem objects; the list order is also the row order used by
	/// BindTo and by the check box handlers, which index TracingItems by row.
	/// </summary>
	public class TracingOptions : IComparable
	{
		#region "Variables"
		/// <summary>
		/// Holds TracingItem objects only; the casts in BindTo, Save, CompareTo and the handlers
		/// rely on this.
		/// </summary>
		private ArrayList _tracingItems = new ArrayList();
		#endregion

		#region "Constructors"
		public TracingOptions()
		{
		}
		#endregion 

		#region "Miscellaneous Functions"
		/// <summary>
		/// Adds an item only when its config file exists, except the scan engine item, which is
		/// always added. Folders from RegValues and the app setting keys are joined to relative
		/// paths by plain concatenation, so they must end with a backslash. Each new TracingItem
		/// reads its state at once, so this method reads files and the registry.
		/// </summary>
		public static TracingOptions GetTracingOptions(RegistryValues RegValues)
		{
			TracingOptions Tracing = new TracingOptions();
			TracingItem _tracingItem;

			//Add Auto-Updater settings
			if (File.Exists(RegValues.SelraNixFolder + "SelraNix.Autoupdater.service.exe.config"))
			{
				Tracing.TracingItems.Add(new TracingItem(new TracingValue[] { new TracingValue(RegValues.SelraNixFolder + "SelraNix.Autoupdater.service.exe.config", TracingTypes.XmlTraceListener) }, "LANDETRO SelraNix AutoUpdater", "Debug logging from the LANDETRO SelraNix AutoUpdater service"));
			}

			if (File.Exists(RegValues.SelraNixFolder + "MiddleLayer\\SelraNix.ML.SVC.Attendant.exe.config"))
			{
				Tracing.TracingItems.Add(new TracingItem(new TracingValue[] { new TracingValue(RegValues.SelraNixFolder + "MiddleLayer\\SelraNix.ML.SVC.Attendant.exe.config", TracingTypes.XmlTraceListener) }, "LANDETRO SelraNix Attendant", "Debug logging from the LANDETRO SelraNix Attendant Service"));
			}

			// Add Scanning Engine Service for MailSecurity
			Tracing.TracingItems.Add(new TracingItem(new TracingValue[] {
				new TracingValue(System.Configuration.ConfigurationSettings.AppSettings["MailSecurityRegistryKey"] + "Config\\", TracingTypes.RegistryKey),
				new TracingValue(System.Configuration.ConfigurationSettings.AppSettings["SelraNixRegistryKey"] + "Config\\", TracingTypes.RegistryKey)
			},"LANDETRO MailSecurity Scan Engine"));

			if (File.Exists(RegValues.MailSecurityFolder + "MiddleLayer\\SelraNix.ML.SVC.Attendant.exe.config"))
			{
				Tracing.TracingItems.Add(new TracingItem(new TracingValue[] { new TracingValue(RegValues.MailSecurityFolder + "MiddleLayer\\SelraNix.ML.SVC.Attendant.exe.config", TracingTypes.XmlTraceListener) }, "LANDETRO MailSecurity Attendant", "Debug logging from the LANDETRO MailSecurity Attendant service and any plugins running under it"));
			}

			if (File.Exists(RegValues.SelraNixFolder + "WwwConf\\web.config"))
			{
				// This item has two sources, read in order: the XML file first, then the registry
				// key, so a Debug value of 0 or 1 under the key decides the item's starting state.
				_tracingItem = new TracingItem(new TracingValue[] {
						new TracingValue(RegValues.SelraNixFolder + "WwwConf\\web.config", TracingTypes.XmlTraceListener),
						new TracingValue(System.Configuration.ConfigurationSettings.AppSettings["SelraNixRegistryKey"] + "WwwConf\\Config", TracingTypes.RegistryKey)
					}, 
					"LANDETRO MailSecurity Configuration", 
					"Debug logging from the ASP.NET configuration user interface"
				);

				Tracing.TracingItems.Add(_tracingItem);
			}

			// Add SwitchBoard settings
			if (File.Exists(RegValues.MailSecurityFolder + "SwitchBoard.exe.config"))
			{
				Tracing.TracingItems.Add(new TracingItem(new TracingValue[] { new TracingValue(RegValues.MailSecurityFolder + "SwitchBoard.exe.config", TracingTypes.XmlTraceListener) }, "LANDETRO MailSecurity SwitchBoard", "Debug logging related to the LANDETRO MailSecurity SwitchBoard application"));
			}

			return Tracing;
		}

		/// <summary>
		/// Adds one row per item in list order; the handlers need row index to equal item index, so
		/// lv should hold no rows on entry. The allow box covers column 1 and the deny box column
		/// 2.
		/// </summary>
		public void BindTo(ListViewEx lv)
		{
			foreach (TracingItem tItem in this._tracingItems)
			{
				ListViewItem lItem = new ListViewItem();
				lItem.Text = tItem.DisplayName;
				lItem.Tag = tItem.Description;
				//Hide the behind the scenes debug enabled altitude value..
				lItem.SubItems.Add(tItem.Enabled.ToString());
				// set the item images..
				if (tItem.Enabled)
				{
					lItem.ImageIndex = 0; //Enabled
				}
				else
				{
					lItem.ImageIndex = 1; //Disabled
				}
				ListViewItem lvItem = lv.Items.Add(lItem);
				// lvItem.Index is the row just added; it becomes the Tag of both check boxes so
				// the handlers can find the row and the item again.
				tItem.AddCheckBoxes(ref lv, lvItem.Index, tItem.Enabled);
			}
			//Still keeping refence to it's parent..
			lv.Tag = this;
		}

		/// <summary>
		/// Writes every item's current Enabled flag to all of its sources; nothing is written while
		/// the user only clicks check boxes.
		/// </summary>
		public void Save()
		{
			foreach (TracingItem tItem in this._tracingItems)
			{
				tItem.SetTracingSettings();
			}
		}
		#endregion

		#region "Properties"
		public ArrayList TracingItems
		{
			get { return this._tracingItems; }
			set { this._tracingItems = value; }
		}
		#endregion

		/// <summary>
		/// Returns 0 when every item in obj has an item here with the same display name and Enabled
		/// flag, and -1 otherwise, including when obj is not a TracingOptions; it never returns 1,
		/// and items present only here do not change the result. Example: this holds A=true and
		/// B=false, obj holds A=true, so the result is 0.
		/// </summary>
		public int CompareTo(object obj)
		{
			bool bFound = false;
			TracingItem tItem;

			if (obj.GetType() != typeof(TracingOptions))
			{
				return -1;
			}
			TracingOptions tOptions = (TracingOptions)obj;
			foreach (TracingItem tO in tOptions.TracingItems)
			{
				foreach (TracingItem t in this._tracingItems)
				{
					if (t.DisplayName == tO.DisplayName && t.Enabled == tO.Enabled){
						bFound = true;
						break;
					}
				}
				if(bFound == false)
					return -1;
				// Reset so the next item of obj must find its own match.
				bFound = false;
			}
			return 0;
		}
	}

	/// <summary>
	/// One tracing setting shown as one row; its single Enabled flag is read from, and written to,
	/// every source in _tracingValue.
	/// </summary>
	public class TracingItem
	{
		#region "Variables"
		/// <summary>
		/// Taken from the first active add element's initializeData attribute, or the text Registry
		/// Key once a registry source has been read.
		/// </summary>
		private string _debuglocation;
		private bool _enabled;
		private TracingValue[] _tracingValue;
		private string _displayName;
		private string _description;
		#endregion

		#region "Constructors"
		/// <summary>
		/// These two constructors leave _tracingValue unset and read nothing from files or the
		/// registry.
		/// </summary>
		public TracingItem()
		{
		}

		public TracingItem(bool enabled)
		{
			this._enabled = enabled;
			this._description = "";
		}

		/// <summary>
		/// The description falls back to the display name.
		/// </summary>
		public TracingItem(TracingValue[] tracingValue, string displayname)
		{
			this._tracingValue = tracingValue;
			this._displayName = displayname;
			this._description = displayname;

			// Reads the current state at construction, so the item reflects the machine as soon as
			// it exists.
			this.GetTracingSettings();
		}

		public TracingItem(TracingValue[] tracingValue, string displayname, string description)
		{
			this._tracingValue = tracingValue;
			this._displayName = displayname;
			this._description = description;

			this.GetTracingSettings();
		}
		#endregion

		#region "Get and Set Tracing"
		/// <summary>
		/// Each source may overwrite _enabled, so the last source giving a definite answer wins: an
		/// XML source always sets it, a registry source only for Debug values 0 or 1.
		/// </summary>
		private void GetTracingSettings()
		{
			foreach (TracingValue val in this._tracingValue)
			{
				switch (val.Type)
				{
					case TracingTypes.XmlTraceListener:
						this.GetXmlTracingSettings(@"//configuration/system.diagnostics/trace/listeners/add", val.Source);
						break;
					case TracingTypes.RegistryKey:
						this.GetRegTracingSettings(val.Source);
						break;
				}
			}
		}

		/// <summary>
		/// Pushes the one Enabled flag to every source, so sources that disagreed before end up
		/// matching.
		/// </summary>
		internal void SetTracingSettings()
		{
			foreach (TracingValue val in this._tracingValue)
			{
				switch (val.Type)
				{
					case TracingTypes.XmlTraceListener:
						this.SetXmlTracingSettings(Enabled, val.Source);
						break;
					case TracingTypes.RegistryKey:
						this.SetRegTracingSettings(Enabled, val.Source);
						break;
				}
			}
		}

		/// <summary>
		/// Only active add elements match; commented-out ones are comment nodes, so a file whose
		/// listeners were all commented out reads as disabled. Example: one add element with
		/// initializeData="trace.log" gives enabled and DebugLocation trace.log.
		/// </summary>
		private void GetXmlTracingSettings(string xpath, string source)
		{
			XmlDocument xDocument = new XmlDocument();
			XmlTextReader xTextReader = new XmlTextReader(source);
			// A null resolver stops the reader from fetching external resources, such as a DTD,
			// while loading.
			xTextReader.XmlResolver = null;
			using (xTextReader)
				xDocument.Load(xTextReader);

			XmlNodeList xNodeList = xDocument.SelectNodes(xpath);

			if (xNodeList.Count == 0)
			{
				this._enabled = false;
			}
			else
			{
				this._enabled = true;
				this._debuglocation = xNodeList[0].Attributes["initializeData"].Value;
			}
		}

		/// <summary>
		/// Toggles by turning elements into comments and back rather than deleting them, so
		/// listener settings survive a disable. Disabling wraps each add element's outer XML in a
		/// comment; enabling parses each comment starting with &lt;add and puts the element back.
		/// Example: &lt;add name="x"/&gt; with enabled false becomes &lt;!--&lt;add
		/// name="x"/&gt;--&gt; at the end of listeners. _enabled changes only when a node is
		/// converted.
		/// </summary>
		private void SetXmlTracingSettings(bool enabled, string source)
		{
			XmlDocument xDocument = new XmlDocument();
			XmlTextReader xTextReader = new XmlTextReader(source);
			xTextReader.XmlResolver = null;
			using (xTextReader)
				xDocument.Load(xTextReader);

			// Only the first listeners element is edited.
			XmlNodeList xNodeList = xDocument.SelectNodes(@"//configuration/system.diagnostics/trace/listeners");

			// ToArray copies the children first because the loop removes and appends nodes; nodes
			// appended during the loop are not visited again.
			foreach (XmlNode xNode in xNodeList[0].ChildNodes.Cast<XmlNode>().ToArray())
			{
				switch (xNode.NodeType)
				{
					case XmlNodeType.Element:
						if (xNode.OuterXml.Trim().StartsWith("<add") && enabled == false)
						{
							XmlNode newComment = xDocument.CreateNode(XmlNodeType.Comment, "add", "");
							newComment.Value = xNode.OuterXml;
							// Removed and re-added at the end, so the order of listeners can
							// change after a toggle.
							xNodeList[0].RemoveChild(xNode);
							xNodeList[0].AppendChild(newComment);
							this._enabled = false;
						}
						break;

					case XmlNodeType.Comment:
						//This is all very dirty but it works..
						if (xNode.Value.Trim().StartsWith("<add"))
						{
							if (enabled)
							{
								// The comment text is parsed in its own document, then imported,
								// because a node can only be appended to the document that owns
								// it.
								XmlDocument nDoc = new XmlDocument();
								nDoc.XmlResolver = null;
								nDoc.LoadXml(xNode.Value.Trim());
								XmlNode addNode = nDoc.ChildNodes[0];
								xNodeList[0].RemoveChild(xNode);
								xNodeList[0].AppendChild(xDocument.ImportNode(addNode, true));
								this._enabled = true;
							}
						}
						break;
				}
			}
			// The reader was closed once loaded, so the file is not held open while it is
			// overwritten.
			xDocument.Save(source);
		}

		/// <summary>
		/// Maps Debug 0 to disabled and 1 to enabled; any other value leaves _enabled as earlier
		/// sources, or the default false, left it. A missing key or value reads as 0, so it counts
		/// as disabled.
		/// </summary>
		private void GetRegTracingSettings(string registrykey)
		{
			_debuglocation = "Registry Key";

			switch (GetDwordRegistryEntry(registrykey, "Debug"))
			{
				case 0:
					this._enabled = false;
					break;

				case 1:
					this._enabled = true;
					break;

				default:
					break;
			}
		}

		/// <summary>
		/// Writes 1 for enabled and 0 for disabled as the Debug value.
		/// </summary>
		private void SetRegTracingSettings(bool enabled, string source)
		{
			int debugval = 0;
			if (enabled)
			{
				debugval = 1;
			}

			SetDwordRegistryEntry(source, "Debug", debugval);
		}

		/// <summary>
		/// Reads under HKEY_LOCAL_MACHINE; Convert.ToInt32 turns a missing value, null, into 0, and
		/// throws on a value it cannot convert.
		/// </summary>
		private int GetDwordRegistryEntry(string key, string rValue)
		{
			RegistryKey rk = Registry.LocalMachine;
			// A missing key reads like a missing value, as 0.
			using (RegistryKey sk1 = rk.OpenSubKey(key))
				return sk1 == null ? 0 : Convert.ToInt32(sk1.GetValue(rValue));
		}

		/// <summary>
		/// Opens or creates the key under HKEY_LOCAL_MACHINE; an int passed to SetValue is stored
		/// as a DWORD.
		/// </summary>
		private void SetDwordRegistryEntry(string key, string rValue, int val)
		{
			RegistryKey rk = Registry.LocalMachine;
			// Made when missing, as reading took a missing key for 0.
			using (RegistryKey sk1 = rk.CreateSubKey(key))
				sk1.SetValue(rValue, val);
		}
		#endregion
		
		#region "CheckBoxs"
		/// <summary>
		/// Places an allow box in column 1 and a deny box in column 2 of the row, with exactly one
		/// checked at the start. Both carry the row index in Tag, and their click handlers use it
		/// to find the row and the item.
		/// </summary>
		internal void AddCheckBoxes(ref ListViewEx lv, int index, bool enabled)
		{
			CheckBox chkBoxA = new CheckBox();
			chkBoxA.TabStop = false;
			chkBoxA.CheckAlign = ContentAlignment.MiddleCenter;
			chkBoxA.Tag = index;

			CheckBox chkBoxD = new CheckBox();
			chkBoxD.TabStop = false;
			chkBoxD.CheckAlign = ContentAlignment.MiddleCenter;
			chkBoxD.Tag = index;

			if (enabled)
			{
				chkBoxA.Checked = true;
				chkBoxD.Checked = false;
			}
			else
			{
				chkBoxA.Checked = false;
				chkBoxD.Checked = true;
			}
			chkBoxA.Click += new EventHandler(this.allowChk_Click);
			chkBoxD.Click += new EventHandler(this.denyChk_Click);
			lv.AddEmbeddedControl(chkBoxA, 1, index);
			lv.AddEmbeddedControl(chkBoxD, 2, index);
		}
		#endregion 

		#region "Events"
		/// <summary>
		/// Keeps the clicked row's deny box the opposite of its allow box, updates the row icon and
		/// the item's Enabled flag, then copies the same state to every selected row. It climbs
		/// four parents from the list view to reach the UiMode form and enable its Apply button, so
		/// it depends on that control nesting.
		/// </summary>
		private void allowChk_Click(object sender, System.EventArgs e)
		{
			ListViewEx lv = ((ListViewEx)((CheckBox)sender).Parent);
			UiMode f = (UiMode)lv.Parent.Parent.Parent.Parent;
			f.BTN_Apply.Enabled = true;
			TracingOptions tOptions = (TracingOptions)lv.Tag;
		
			// Tag holds the row index set in AddCheckBoxes; it also indexes TracingItems because
			// rows were added in item order.
			ListViewItem lvItem = lv.Items[Convert.ToInt32(((CheckBox)sender).Tag)];
			CheckBox allowBox = (CheckBox)lv.GetEmbeddedControl(1, Convert.ToInt32(((CheckBox)sender).Tag));
			CheckBox denyBox = (CheckBox)lv.GetEmbeddedControl(2, Convert.ToInt32(((CheckBox)sender).Tag));

			denyBox.Checked = !allowBox.Checked;

			if (denyBox.Checked){
				lvItem.ImageIndex = 1;//Disabled
			}else{
				lvItem.ImageIndex = 0;//Enabled
			}

			TracingItem tItem = (TracingItem)tOptions.TracingItems[lvItem.Index];
			tItem.Enabled = allowBox.Checked;

			//Now find other selected items and change the permissions to suit said item..
			foreach(ListViewItem Selecteditem in lv.SelectedItems){
				// Selected rows, which may include the clicked one, take the clicked row's state.
				CheckBox _allowBox = (CheckBox)lv.GetEmbeddedControl(1, Selecteditem.Index);
				CheckBox _denyBox = (CheckBox)lv.GetEmbeddedControl(2, Selecteditem.Index);
				_allowBox.Checked = allowBox.Checked;
				_denyBox.Checked = !_allowBox.Checked;
				tItem = (TracingItem)tOptions.TracingItems[Selecteditem.Index];
				tItem.Enabled = allowBox.Checked;
				
				if (_denyBox.Checked){
					Selecteditem.ImageIndex = 1;//Disabled
				}else{
					Selecteditem.ImageIndex = 0;//Enabled
				}
			}
		}
		
		/// <summary>
		/// Mirror of allowChk_Click driven by the deny box: the allow box becomes its opposite and
		/// the same state spreads to all selected rows.
		/// </summary>
		private void denyChk_Click(object sender, System.EventArgs e)
		{
			ListViewEx lv = ((ListViewEx)((CheckBox)sender).Parent);
			UiMode f = (UiMode)lv.Parent.Parent.Parent.Parent;
			f.BTN_Apply.Enabled = true;
			TracingOptions tOptions = (TracingOptions)lv.Tag;
		
			ListViewItem lvItem = lv.Items[Convert.ToInt32(((CheckBox)sender).Tag)];
			CheckBox allowBox = (CheckBox)lv.GetEmbeddedControl(1, Convert.ToInt32(((CheckBox)sender).Tag));
			CheckBox denyBox = (CheckBox)lv.GetEmbeddedControl(2, Convert.ToInt32(((CheckBox)sender).Tag));

			allowBox.Checked = !denyBox.Checked;

			TracingItem tItem = (TracingItem)tOptions.TracingItems[lvItem.Index];
			tItem.Enabled = allowBox.Checked;

			if (denyBox.Checked){
				lvItem.ImageIndex = 1;//Disabled
			}else{
				lvItem.ImageIndex = 0;//Enabled
			}

			//Now find other selected items and change the permissions to suit said item..
			foreach(ListViewItem Selecteditem in lv.SelectedItems){
				CheckBox _allowBox = (CheckBox)lv.GetEmbeddedControl(1, Selecteditem.Index);
				CheckBox _denyBox = (CheckBox)lv.GetEmbeddedControl(2, Selecteditem.Index);
				_denyBox.Checked = denyBox.Checked;
				_allowBox.Checked = !_denyBox.Checked;
				tItem = (TracingItem)tOptions.TracingItems[Selecteditem.Index];
				// allowBox is the clicked row's allow box, already set opposite to denyBox, so
				// every selected item gets the clicked row's flag.
				tItem.Enabled = allowBox.Checked;

				if (_denyBox.Checked){
					Selecteditem.ImageIndex = 1;//Disabled
				}else{
					Selecteditem.ImageIndex = 0;//Enabled
				}
			}
		}
		#endregion

		#region "Properties"
		/// <summary>
		/// Stays null when no source supplied a location, for example an XML file with no active
		/// listener.
		/// </summary>
		public string DebugLocation
		{
			get { return _debuglocation; }
		}

		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; }
		}

		public string DisplayName
		{
			get { return _displayName; }
			set { _displayName = value; }
		}

		public string Description
		{
			get { return _description; }
			set { _description = value; }
		}
		#endregion
	}

	/// <summary>
	/// Pairs a file path or registry key path with the TracingTypes value that tells TracingItem
	/// how to read and write it.
	/// </summary>
	public class TracingValue
	{
		private TracingTypes _traceType;
		private string _source;

		public TracingValue(string source, TracingTypes type)
		{
			this._source = source;
			this._traceType = type;
		}

		public string Source
		{
			get { return _source; }
			set { _source = value; }
		}

		public TracingTypes Type
		{
			get { return _traceType; }
			set { _traceType = value; }
		}
	}
}
