<%@ Page Language="C#" Inherits="LANDETRO.Common.Web.FEViews.BaseView" %>
<%@ Register TagPrefix="fe" Namespace="LANDETRO.Common.Web.FEViews" Assembly="BackEnd" %>
<%@ Import Namespace="System.Data" %>
<script runat="server">
	// Example context page for ItemListView, the console's item grid: twelve items, five a page. The grid
	// keeps no view state, so the page binds it once a request: in Page_Load, or in the page or sort handler.
	// Its scripts for checkboxes know the grid ids "control" and "control2" only.
	public override string PageTitle { get { return "Item list"; } }

	static readonly string[] Subjects = { "Invoice 4711", "Meeting notes", "Win a prize", "Quarterly report", "Cheap watches",
		"Lunch on Friday", "Your parcel", "Password reset", "Team outing", "Server maintenance", "Budget 2027", "Account locked" };
	static readonly string[] MenuItems = { "Release", "Delete" };
	const int PageSize = 5;
	int NumPages { get { return (Subjects.Length + PageSize - 1) / PageSize; } }
	int CurrentPage { get { return ViewState["page"] == null ? 1 : (int)ViewState["page"]; } set { ViewState["page"] = value; } }
	bool Descending { get { return ViewState["desc"] != null && (bool)ViewState["desc"]; } set { ViewState["desc"] = value; } }

	void Page_Load(object sender, EventArgs e)
	{
		control.setViewMode(true, true, true, true);
		control.setLeftClickEvent(true);
		control.setClearSelections(false);
		control.setPageString("Page");
		if (control.getPageCommand() == "" && control.getSortCommand() == "")
		{
			Bind();
			if (IsPostBack) Show("Selected keys: " + string.Join(", ", (string[])control.getSelectedItemKeys().ToArray(typeof(string))));
		}
	}

	void Bind()
	{
		DataTable items = new DataTable();
		items.Columns.Add("Key");
		items.Columns.Add("Subject");
		items.Columns.Add("Sender");
		for (int i = 0; i < Subjects.Length; i++) items.Rows.Add("q" + (101 + i), Subjects[i], "sender" + (101 + i) + "@example.com");
		DataView sorted = new DataView(items, "", Descending ? "Subject DESC" : "Subject ASC", DataViewRowState.CurrentRows);
		DataTable page = items.Clone();
		for (int i = (CurrentPage - 1) * PageSize; i < sorted.Count && i < CurrentPage * PageSize; i++) page.ImportRow(sorted[i].Row);
		control.pageNumber = CurrentPage;
		control.numPages = NumPages;
		control.DataSource = page;
		control.DataKeyField = "Key";
		control.DataBind();
	}

	void Show(string text)
	{
		lblResult.Text += Server.HtmlEncode(text) + "<br>";
	}

	void control_ChangePage(object sender, EventArgs e)
	{
		string command = control.getPageCommand();
		if (command == "nextPage") CurrentPage = Math.Min(CurrentPage + 1, NumPages);
		else if (command == "prevPage") CurrentPage = Math.Max(CurrentPage - 1, 1);
		else if (command == "firstPage") CurrentPage = 1;
		else if (command == "lastPage") CurrentPage = NumPages;
		else if (command.StartsWith("jumpTo-")) CurrentPage = int.Parse(command.Substring(7));
		Bind();
		Show("ChangePage: " + command + ", now page " + CurrentPage + " of " + NumPages);
	}

	void control_SortPage(object sender, EventArgs e)
	{
		Descending = !Descending;
		Bind();
		Show("SortPage: header control " + control.getSortCommand() + ", subjects now " + (Descending ? "descending" : "ascending"));
	}

	void control_ItemPage(object sender, EventArgs e)
	{
		string command = control.getItemCommand();
		foreach (DataGridItem item in control.Items)
		{
			if (item.ClientID.EndsWith("ctl" + command)) Show("ItemPage: row ctl" + command + ", item " + control.DataKeys[item.ItemIndex] + ", " + item.Cells[1].Text);
		}
	}

	void control_ContextClick(object sender, EventArgs e)
	{
		string command = control.getContextCommand();
		int row = int.Parse(Request.Form["control:rowChoice"]);
		Show("ContextClick: " + command + " = " + MenuItems[int.Parse(command.Substring(command.IndexOf("_i") + 2))]
			+ ", on row " + row + ", item " + control.DataKeys[row - 1]);
	}
</script>
<html>
<body>
<form id="Form1" runat="server">
<script type="text/javascript" src="RadControls/Menu/Scripts/RadMenu.js"></script>
<p>Tick rows to select them, click a row to open it, right-click a row for its menu; the links under the list change the page, the Subject header sorts.</p>
<fe:ItemListView id="control" runat="server" EnableViewState="false" AutoGenerateColumns="false" AllowSorting="true"
	CssClass="optiontable" ItemStyle-CssClass="optiontable_cell_item" HeaderStyle-CssClass="optiontable_cell_header"
	OnChangePage="control_ChangePage" OnSortPage="control_SortPage" OnItemPage="control_ItemPage" OnContextClick="control_ContextClick">
	<Columns>
		<asp:BoundColumn DataField="Subject" HeaderText="Subject" SortExpression="Subject" />
		<asp:BoundColumn DataField="Sender" HeaderText="From" />
	</Columns>
</fe:ItemListView>
<span id="cm0" style="display:none; background:#fff; border:1px solid #888; cursor:pointer"><table>
	<tr><td><table><tr><td>Release</td></tr></table></td></tr>
	<tr><td><table><tr><td>Delete</td></tr></table></td></tr>
</table></span>
<script type="text/javascript">var cm0 = new RadMenu('cm0', true, false, false); cm0.ContextHtmlElementID = 'control'; cm0.ShadowColor = 'Black';</script>
<p><asp:Button id="btnSelected" runat="server" Text="Show selected keys" /></p>
<p><asp:Label id="lblResult" runat="server" EnableViewState="false" /></p>
</form>
</body>
</html>
