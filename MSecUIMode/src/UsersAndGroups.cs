/*
 * Edits lists of users and roles that are allowed or denied, grouped by area. Each area index
 * pairs a key in the shared users table with a display name. The list view holds one row per
 * entry, tagged with that index, and OK rebuilds every key's list from the rows. ReadCurrentUsers
 * separately loads such entries from a site's web.config.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace MSecUIMode
{
	/// <summary>
	/// Access to the configuration and the quarantine pages: the allow and deny entries that
	/// Switch.WriteUsers writes into WwwConf\web.config on Apply. A user or group is typed as
	/// DOMAIN\name (no directory picker here). The lists are edited on copies and put back into the
	/// users table only on OK.
	/// </summary>
	public class UsersAndGroups : Form
	{
		/// <summary>
		/// _keys and _areas are parallel arrays; an index into them is also the area combo's item
		/// index and the Tag of each row.
		/// </summary>
		private string[] _keys;
		private string[] _areas;
		private Hashtable _users;
		private ListView LV_Users;
		private ComboBox CMB_Area;
		private TextBox TXB_Name;
		private ComboBox CMB_Type;
		private ComboBox CMB_Access;
		private Button BTN_Add;
		private Button BTN_Remove;
		private Button BTN_OK;
		private Button BTN_Cancel;

		public UsersAndGroups(RegistryValues rv, ref Hashtable users)
			: this(users, new string[] { "configUsers", "quarUsers" }, new string[] { "Configuration", "Quarantine" }, "Security")
		{
		}

		protected UsersAndGroups(Hashtable users, string[] keys, string[] areas, string title)
		{
			_users = users;
			_keys = keys;
			_areas = areas;
			InitializeComponent();
			this.Text = "LANDETRO MailSecurity SwitchBoard - " + title;

			for (int i = 0; i < _keys.Length; i++)
			{
				CMB_Area.Items.Add(_areas[i]);
				// A key with no list yet adds no rows; after OK it gets a list, which is empty if
				// it has no rows.
				if (_users[_keys[i]] != null)
					foreach (UserObject uo in (ArrayList)_users[_keys[i]])
						AddRow(i, uo);
			}
			CMB_Area.SelectedIndex = 0;
			CMB_Type.SelectedIndex = 0;
			CMB_Access.SelectedIndex = 0;
		}

		private void InitializeComponent()
		{
			LV_Users = new ListView();
			CMB_Area = new ComboBox();
			TXB_Name = new TextBox();
			CMB_Type = new ComboBox();
			CMB_Access = new ComboBox();
			BTN_Add = new Button();
			BTN_Remove = new Button();
			BTN_OK = new Button();
			BTN_Cancel = new Button();

			LV_Users.Location = new Point(8, 8);
			LV_Users.Size = new Size(414, 180);
			LV_Users.View = View.Details;
			LV_Users.FullRowSelect = true;
			LV_Users.HideSelection = false;
			LV_Users.Columns.Add("Area", 90, HorizontalAlignment.Left);
			LV_Users.Columns.Add("User or group", 200, HorizontalAlignment.Left);
			LV_Users.Columns.Add("Type", 60, HorizontalAlignment.Left);
			LV_Users.Columns.Add("Access", 60, HorizontalAlignment.Left);

			CMB_Area.DropDownStyle = ComboBoxStyle.DropDownList;
			CMB_Area.Location = new Point(8, 196);
			CMB_Area.Size = new Size(100, 21);

			TXB_Name.Location = new Point(114, 196);
			TXB_Name.Size = new Size(140, 20);
			TXB_Name.Text = "DOMAIN\\name";

			CMB_Type.DropDownStyle = ComboBoxStyle.DropDownList;
			CMB_Type.Items.AddRange(new object[] { "users", "roles" });
			CMB_Type.Location = new Point(260, 196);
			CMB_Type.Size = new Size(60, 21);

			CMB_Access.DropDownStyle = ComboBoxStyle.DropDownList;
			CMB_Access.Items.AddRange(new object[] { "Allow", "Deny" });
			CMB_Access.Location = new Point(326, 196);
			CMB_Access.Size = new Size(60, 21);

			BTN_Add.Location = new Point(392, 195);
			BTN_Add.Size = new Size(30, 23);
			BTN_Add.Text = "&Add";
			BTN_Add.Click += new EventHandler(BTN_Add_Click);

			BTN_Remove.Location = new Point(8, 230);
			BTN_Remove.Size = new Size(75, 23);
			BTN_Remove.Text = "&Remove";
			BTN_Remove.Click += new EventHandler(BTN_Remove_Click);

			BTN_OK.Location = new Point(266, 230);
			BTN_OK.Size = new Size(75, 23);
			BTN_OK.Text = "&OK";
			BTN_OK.Click += new EventHandler(BTN_OK_Click);

			BTN_Cancel.DialogResult = DialogResult.Cancel;
			BTN_Cancel.Location = new Point(347, 230);
			BTN_Cancel.Size = new Size(75, 23);
			BTN_Cancel.Text = "&Cancel";

			this.AcceptButton = BTN_OK;
			this.CancelButton = BTN_Cancel;
			this.ClientSize = new Size(430, 262);
			this.Controls.AddRange(new Control[] { LV_Users, CMB_Area, TXB_Name, CMB_Type, CMB_Access, BTN_Add, BTN_Remove, BTN_OK, BTN_Cancel });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
		}

		private void AddRow(int area, UserObject uo)
		{
			ListViewItem item = new ListViewItem(_areas[area]);
			item.SubItems.Add(uo.Name);
			item.SubItems.Add(uo.Type);
			item.SubItems.Add(uo.Access ? "Allow" : "Deny");
			item.Tag = area;
			LV_Users.Items.Add(item);
		}

		private void BTN_Add_Click(object sender, EventArgs e)
		{
			if (TXB_Name.Text.Trim().Length == 0)
				return;
			UserObject uo = new UserObject();
			uo.Name = TXB_Name.Text.Trim();
			uo.Type = CMB_Type.Text;
			// Index 0 of the access box is Allow, so true means allow.
			uo.Access = CMB_Access.SelectedIndex == 0;
			AddRow(CMB_Area.SelectedIndex, uo);
		}

		private void BTN_Remove_Click(object sender, EventArgs e)
		{
			foreach (ListViewItem item in LV_Users.SelectedItems)
				LV_Users.Items.Remove(item);
		}

		private void BTN_OK_Click(object sender, EventArgs e)
		{
			// The rows go back in list order: ASP.NET takes the first rule that matches.
			for (int i = 0; i < _keys.Length; i++)
			{
				ArrayList list = new ArrayList();
				foreach (ListViewItem item in LV_Users.Items)
				{
					// Rows are filtered by the area index in Tag, not by the text in the first
					// column.
					if ((int)item.Tag != i)
						continue;
					UserObject uo = new UserObject();
					uo.Name = item.SubItems[1].Text;
					uo.Type = item.SubItems[2].Text;
					uo.Access = item.SubItems[3].Text == "Allow";
					list.Add(uo);
				}
				// The new list replaces the key's entry in the table the caller passed, so the
				// caller sees it; Cancel never reaches here and leaves the table as it was.
				_users[_keys[i]] = list;
			}
			this.DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Reads the allow and deny entries at xpath from the RSS site's web.config (rss) or from the
		/// configuration site's IIS web.config, which is web.config.iis while in local mode (uimode 1).
		/// The catch-all deny that Switch.WriteUsers and WriteRSSUsers append last is left out, since
		/// they add it again.
		/// </summary>
		public static ArrayList ReadCurrentUsers(string xpath, string selranixFolder, int uimode, bool rss)
		{
			ArrayList users = new ArrayList();
			// selranixFolder is joined by plain concatenation, so it must end with a directory
			// separator.
			string file = selranixFolder + (rss ? "MailSecurity\\WwwRss\\web.config" : (uimode == 1 ? "WwwConf\\web.config.iis" : "WwwConf\\web.config"));

			XmlDocument doc = new XmlDocument();
			XmlTextReader reader = new XmlTextReader(file);
			// With no resolver, external entities and DTDs that the file names are not fetched.
			reader.XmlResolver = null;
			doc.Load(reader);
			reader.Close();

			XmlNode authorization = doc.SelectSingleNode(xpath);
			if (authorization == null)
				return users;

			XmlNodeList rules = authorization.SelectNodes("allow|deny");
			for (int i = 0; i < rules.Count; i++)
			{
				XmlElement rule = (XmlElement)rules[i];
				// Only the final rule is dropped, and only if it denies * or ?; a catch-all deny
				// anywhere else is read like any other rule.
				if (i == rules.Count - 1 && rule.Name == "deny" && (rule.GetAttribute("users") == "*" || rule.GetAttribute("users") == "?"))
					break;
				// One rule can give two entries: an allow rule with a users attribute A and a
				// roles attribute B yields a users entry A and a roles entry B, both with Access
				// true. A comma-separated value stays one entry.
				foreach (XmlAttribute attr in rule.Attributes)
				{
					if (attr.Name != "users" && attr.Name != "roles")
						continue;
					UserObject uo = new UserObject();
					uo.Name = attr.Value;
					uo.Type = attr.Name;
					uo.Access = rule.Name == "allow";
					users.Add(uo);
				}
			}
			return users;
		}
	}

	/// <summary>
	/// Access to the RSS pages: the "rssUsers" entries that Switch.WriteRSSUsers writes into
	/// MailSecurity\WwwRss\web.config on Apply.
	/// </summary>
	public class UsersAndGroupsRss : UsersAndGroups
	{
		public UsersAndGroupsRss(RegistryValues rv, ref Hashtable users)
			: base(users, new string[] { "rssUsers" }, new string[] { "RSS" }, "RSS Security")
		{
		}
	}
}
