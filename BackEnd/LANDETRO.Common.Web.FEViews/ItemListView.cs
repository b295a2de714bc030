/*
 * Renders a DataGrid as a selectable list with client-side row highlighting, selection flags,
 * optional per-row context menus and a page navigator, and turns the posted-back event target into
 * string commands raised as events. On a postback, Init reads __EVENTTARGET and __EVENTARGUMENT
 * into pageCommand, sortCommand, itemCommand and contextCommand and collects each row's hidden
 * selection flag; Load then raises ChangePage, SortPage, ItemPage and ContextClick for the
 * commands that are non-empty. Items are counted by ItemDataBound during DataBind, or by
 * ItemCreated on a postback without binding, and that count, numTableItems, sizes the style arrays
 * built by initRowStylesArray before generateScript and generatePaging register scripts and the
 * navigator. Mode flags live in ViewState when it is enabled and in private fields otherwise, and
 * are always read back through getViewState, so with view state on each flag cast to bool must be
 * set before columns or scripts are built.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
namespace LANDETRO.Common.Web.FEViews
{
	public class ItemListView : DataGrid
	{
		/// <summary>
		/// Number of right-hand cells per row that the generated onLoad leaves without the RowClick
		/// handler; generateScript overwrites it from getViewState before building script, using 0
		/// when nothing is stored.
		/// </summary>
		private int trailingColumns;
    /// <summary>
    /// One entry per posted row, 1 when its hidden flag was "1" and 0 otherwise, filled in Init by
    /// prepareSelectedItems; it stays null on a first request.
    /// </summary>
    private ArrayList selectedItems;
    /// <summary>
    /// Set by DataBind before the base binding runs, so ItemCreated and Load can tell a rebinding
    /// request from one rebuilt from view state and count rows and build scripts only once.
    /// </summary>
    public bool dataBound;
    /// <summary>
    /// Current page, 1-based; generatePaging disables the previous and first links when it is 1 and
    /// the last and next links when it equals numPages.
    /// </summary>
    public int pageNumber;
    public int numPages;
    public event EventHandler ChangePage;
    public event EventHandler SortPage;
    public event EventHandler ItemPage;  
    public event EventHandler ContextClick;
    private bool multipleSelection;
    private bool checkBoxes;
    private bool paging;
    private bool contextMenu;
    private bool disabledSelections;
    /// <summary>
    /// Counts every item the grid raises ItemDataBound or ItemCreated for, including items with
    /// ItemIndex -1 such as the header, not only data rows; it sizes the style arrays and gates the
    /// generated scripts.
    /// </summary>
    public int numTableItems;
    /// <summary>
    /// Per-row CSS classes; index i styles table row i+1 in the client scripts, because row 0 of
    /// the rendered table is the header.
    /// </summary>
    public string[] itemStyleArray;
    public string[] itemOverStyleArray;
    public string[] itemSelectedStyleArray;
    /// <summary>
    /// Parallel queues for setRowStyle calls made before any row is counted; the same index in all
    /// four lists describes one call, and initRowStylesArray resolves them by row id.
    /// </summary>
    public ArrayList tempRowIdList;
    public ArrayList tempItemList;
    public ArrayList tempItemOverList;
    public ArrayList tempItemSelectedList;
    /// <summary>
    /// Collects the text of exceptions caught in ItemCreated.
    /// </summary>
    private string TextCollector = "";
    /// <summary>
    /// The four command strings are cleared at the start of every Init, filled from the posted
    /// event target, exposed through the getters, and any non-empty one raises its event in Load.
    /// </summary>
    private string pageCommand = "";
    private string sortCommand = "";
    private string itemCommand = "";
    private string contextCommand = "";
    /// <summary>
    /// Raw __EVENTTARGET of the current postback, or "not postback" on a first request.
    /// </summary>
    public string loadString = "";
    /// <summary>
    /// Script blocks appended per row that create the context menu objects; reset in DataBind when
    /// view state is on.
    /// </summary>
    public string menString = "";
    /// <summary>
    /// Comma-led list of menu variable names, for example ",cm1,cm2"; generateScript drops the
    /// leading comma with Substring(1) before putting it after cm0.
    /// </summary>
    public string arrayString = "";
    private string pageString = "";
    private bool clearSelections=true;
    private string styleFile= "";
    private string xmlMenuFile = "";
    private string radMenuFolderPath = "";
    private string imgPath = "";
    /// <summary>
    /// Client script that declares and fills the three ID-prefixed style arrays; rebuilt by
    /// initRowStylesArray and setRowStyle.
    /// </summary>
    public string javascriptArrayString = "";
    private bool leftClickEvent = true;

    protected PlaceHolder PlaceHolder1;
    protected ArrayList rdm;

    /// <summary>
    /// Wires the control's own lifecycle handlers and creates the queues that setRowStyle may fill
    /// before binding.
    /// </summary>
    public ItemListView()
    {

          ItemDataBound +=new DataGridItemEventHandler(this.ItemListView_ItemDataBound);
          DataBinding +=new EventHandler(this.ItemListView_DataBinding);
          ItemCreated +=new DataGridItemEventHandler(this.ItemListView_ItemCreated);
          Load +=new EventHandler(this.ItemListView_Load);
          PreRender +=new EventHandler(this.ItemListView_PreRender);
          Init += new EventHandler(ItemListView_Init);
          // Built-in sorting is off; sort requests are recognised from the event target in Init
          // instead.
          this.AllowSorting = false;
          tempRowIdList = new ArrayList();
          tempItemList = new ArrayList();
          tempItemOverList = new ArrayList();
          tempItemSelectedList = new ArrayList();
    }


    /// <summary>
    /// Raises ContextClick only when a handler is attached; Load calls it when Init found a context
    /// menu postback, and the three methods below follow the same pattern for paging, sorting and
    /// item clicks.
    /// </summary>
    protected virtual void OnContextClick(EventArgs e)
    {
        if (ContextClick != null)
        {
         ContextClick(this, e);
        }
    }

    protected virtual void OnChangePage(EventArgs e)
    {
        if (ChangePage != null)
        {
         ChangePage(this, e);
        }
    }

    protected virtual void OnSortPage(EventArgs e)
    {
        if (SortPage != null)
        {
         SortPage(this, e);
        }
    }

    protected virtual void OnItemPage(EventArgs e)
    {
        if (ItemPage != null)
        {
         ItemPage(this, e);
        }
    }

      /// <summary>
      /// Left empty so the base class does not raise the grid's SortCommand event; sorting is
      /// reported through SortPage instead.
      /// </summary>
      protected override void OnSortCommand(System.Web.UI.WebControls.DataGridSortCommandEventArgs e)
      {
      }

      /// <summary>
      /// Inserts a template column at position 0 whose header and item templates are loaded from
      /// user control files chosen by the multipleSelection and checkBoxes flags. The sort
      /// expression is set to the marker no^_sort so CreateColumnSet can see that the column is
      /// already present and not insert it twice.
      /// </summary>
      public void createStandardColumn()
      {
          TemplateColumn newColumn = new TemplateColumn();
	        
          if ((bool)getViewState("multipleSelection") == true)
          {
              newColumn.HeaderTemplate = Page.LoadTemplate("reqColHead12.ascx");
          }
	        else
          {
              newColumn.HeaderTemplate = Page.LoadTemplate("reqColHead2.ascx");
          }
          newColumn.HeaderStyle.CssClass = "optiontable_cell_header";
          if ((bool)getViewState("checkBoxes") == true)
          {
           newColumn.ItemTemplate = Page.LoadTemplate("reqColItem2.ascx");
           newColumn.ItemStyle.CssClass  = "optiontable_cell_item";
          }
          else
          {
           newColumn.ItemTemplate = Page.LoadTemplate("reqColItem1.ascx");
           newColumn.ItemStyle.CssClass = "optiontable_cell_item";
          }
          Columns.AddAt(0,newColumn);
          Columns[0].SortExpression = "no^_sort";
      }

      /// <summary>
      /// Argument order is paging, checkBoxes, multipleSelection, contextMenu. Where the values go
      /// depends on EnableViewState at the time of the call; getViewState makes the same check when
      /// reading, so EnableViewState has to keep the same value between setting and reading.
      /// </summary>
      public void setViewMode(bool pg, bool cb, bool ms, bool cm)
    {
        if (EnableViewState == true)
        {
            ViewState["contextMenu"] = cm;
            ViewState["multipleSelection"] = ms;
            ViewState["paging"] = pg;
            ViewState["checkBoxes"] = cb;
        }
        else
        {
            contextMenu = cm;
            multipleSelection = ms;
            paging = pg;
            checkBoxes = cb;
        }
    }

    /// <summary>
    /// Stored under trailingColumns; generateScript writes the value into the onLoad script, where
    /// it limits which cells receive RowClick.
    /// </summary>
    public void setTrailingColumns(int trailingColumns)
    {
        if (EnableViewState == true)
        {
            ViewState["trailingColumns"] = trailingColumns;
        }
        else
        {
            this.trailingColumns = trailingColumns;
        }
    }

    /// <summary>
    /// Stores cs under the key disabledSelections, or in the field of that name when view state is
    /// off.
    /// </summary>
    public void setEnableSelections(bool cs)
    {
        if (EnableViewState == true)
        {
            ViewState["disabledSelections"] = cs;
        }
        else
        {
            disabledSelections = cs;
        }
    }

    /// <summary>
    /// Read by getSubmitCode: when true, a click on a row cell submits the form immediately.
    /// </summary>
    public void setLeftClickEvent(bool lce)
    {
        if (EnableViewState == true)
        {
            ViewState["leftClickEvent"] = lce;
        }
        else
        {
            leftClickEvent = lce;
        }
    }

    /// <summary>
    /// Chooses between the two onLoad variants in generateScript: false keeps the posted selection
    /// flags, true resets every row to unselected on each load.
    /// </summary>
    public void setClearSelections(bool cs)
    {
        if (EnableViewState == true)
        {
            ViewState["clearSelections"] = cs;
        }
        else
        {
            clearSelections = cs;
        }
    }

    /// <summary>
    /// Stores the four context menu strings under keys of the same names, readable through
    /// getViewState.
    /// </summary>
    public void setContextMenuData(string styleFile, string xmlMenuFile, string radMenuFolderPath, string imgPath)
    {
        if (EnableViewState == true)
        {
            ViewState["styleFile"] = styleFile;
            ViewState["xmlMenuFile"] = xmlMenuFile;
            ViewState["radMenuFolderPath"] = radMenuFolderPath;
            ViewState["imgPath"] = imgPath;
        }
        else
        {
            this.styleFile = styleFile;
            this.xmlMenuFile = xmlMenuFile;
            this.radMenuFolderPath = radMenuFolderPath;
            this.imgPath = imgPath;
        }
    }

    /// <summary>
    /// With view state on, returns the stored entry, which is null for a key that was never set, so
    /// a (bool) cast of the result throws. With view state off, the key selects the matching field,
    /// for example "paging" returns the boxed paging field, and an unknown key returns an empty
    /// string, which a bool cast also rejects.
    /// </summary>
    public object getViewState(string key)
    {
        if (EnableViewState == true)
        {
            return ViewState[key];
        }
        else
        {
            if (key.Equals("contextMenu")) return contextMenu;
            if (key.Equals("multipleSelection")) return multipleSelection;
            if (key.Equals("paging")) return paging;
            if (key.Equals("checkBoxes")) return checkBoxes;
            if (key.Equals("clearSelections")) return clearSelections;
            if (key.Equals("styleFile")) return styleFile;
            if (key.Equals("xmlMenuFile")) return xmlMenuFile;
            if (key.Equals("radMenuFolderPath")) return radMenuFolderPath;
            if (key.Equals("imgPath")) return imgPath;
            if (key.Equals("disabledSelections")) return disabledSelections;
            if (key.Equals("trailingColumns")) return trailingColumns;
            if (key.Equals("leftClickEvent")) return leftClickEvent;
            return "";
        }
    }

    /// <summary>
    /// The trimmed text is placed in front of the navigator links; a null argument throws on Trim.
    /// </summary>
    public void setPageString(string pg)
    {
        pageString = pg.Trim();
    }

    /// <summary>
    /// Appended into RowClick. Without it, RowClick only writes __EVENTTARGET and the row target is
    /// sent with whatever posts the form next.
    /// </summary>
    private string getSubmitCode()
    {
        if ((bool)getViewState("leftClickEvent") == true)
        {
            return "theform.submit();";
        }
        return "";
    }

    private void generateScript()
    {
        // The stored value may be null when view state is on and nothing was set, so 0 is used
        // then.
        if (getViewState("trailingColumns") != null)
        {
            trailingColumns = (int)getViewState("trailingColumns");
        }
        else
        {
            trailingColumns = 0;
        }

        // Hidden inputs the scripts share: rowChoice receives the position of the row under the
        // mouse, and selectAllValue keeps the select-all state across postbacks. Registering the
        // same type and key again is ignored by the client script manager.
        if ((this.Page.ClientScript.IsClientScriptBlockRegistered(this.ID + "_hiddenFields") == false)) 
        {
            string hiddenFields = "<INPUT id=" + this.ID + "_conChoice type=hidden value=-1 name=" + this.ID + ":conChoice>" + "<INPUT id=" + this.ID + "_rowChoice type=hidden value=-1 name=" + this.ID + ":rowChoice>" + "<input type=\"hidden\" value=\"0\" id=\"" + this.ID + "_selectAllValue\" runat=\"server\" name=\"" + this.ID + "_selectAllValue\">";
            this.Page.ClientScript.RegisterStartupScript(this.GetType(), this.ID + "_hiddenFields", hiddenFields);
        }

        // Menus are emitted only with more than three counted items. tlrkContextMenus starts with
        // cm0 followed by the per-row variables, so clickMenuItem's index rowIndex-1 matches the
        // ItemIndex: table row 3 uses entry 2, which is cm2.
        if (numTableItems > 3 && (bool)getViewState("contextMenu") == true)
        {
            String contextMenuString = menString + "<script language=javascript> tlrkContextMenus =  new Array(cm0," + arrayString.Substring(1) + "); </SCRIPT>";
            if (!this.Page.ClientScript.IsClientScriptBlockRegistered("cmScript"))
            {
                this.Page.ClientScript.RegisterStartupScript(this.GetType(), "cmScript", contextMenuString);
            }
        }

        // The style arrays must be built by initRowStylesArray before this runs, which is why
        // DataBind and Load call it first.
        string styleArrayString="";
        styleArrayString = "<script language=\"javascript\">\r";
        styleArrayString+=javascriptArrayString;
        styleArrayString+="</script>";

        if (!this.Page.ClientScript.IsClientScriptBlockRegistered(this.ID + "_styleScript"))
        {
            this.Page.ClientScript.RegisterStartupScript(this.GetType(), this.ID + "_styleScript", styleArrayString);
        }
      
      // The generated handlers assume each data row holds at least three inputs: inputs[0] the
      // selection flag "1" or "0", inputs[1] the row's position, and inputs[2] the row's checkbox.
      String JavaScriptString = "";

      // In this branch RowOn, RowOff and selectAll choose their style arrays by the part of the
      // element id before the first underscore: the prefix "control" selects the control_ arrays
      // and any other prefix selects the control2_ arrays. pageload clears the __EVENTTARGET of
      // the form named Form1 when the page loads.
      if ((bool)getViewState("checkBoxes") == true)
      {
          // conShow is declared 0 here, and every handler does its work only while it is 0;
          // otherwise a click just flips the checkbox back. RowOn copies the row's position from
          // inputs[1] into rowChoice and applies the hover class.
          JavaScriptString = "<script language=\"javascript\">\r" +
              "this.onload = pageload;\r" +
              "function pageload()\r" +
              "{\r" +
              "try\r" +
              "{\r" +
              "\tdocument.forms[\"Form1\"].__EVENTTARGET.value=\"\";\r" +
              "}\r" +
              "catch (exception)\r" +
              "{\r" +
              "\t//no form object to clear.\r" +
              "}\t\t\t\t\r" +
              "}\r" +
              "var conShow = 0;\r" +
              "var rowId;\r" +
              "function SRowOn(i)\r" +
              "{\r" +
              "var btn = document.getElementById(\"" + ID + "_rowChoice\");\r" +
              "btn.value = i;\r" +
              "}\r" +
              "function clickMenuItem()\r" +
              "{\r" +
              "var index = this.id.indexOf(\"_\");\r" +
              "var wholePart = this.id;\r" +
              "var endPart = wholePart.substring(index,wholePart.length);\r" +
              "var ccmm = tlrkContextMenus[rowId-1];\r" +
              "ccmm.Click(this, event);\r" +
              "}\r" +
              "function RowOn()\r" +
              "{\r" +
              "var controlName = this.id.substring(0,this.id.indexOf(\"_\"));\r" +
              "if (controlName == \"control\")\r" +
              "  itemOverStyleArray = control_itemOverStyleArray;\r" +
              "else\r" +
              "  itemOverStyleArray = control2_itemOverStyleArray;\r" +
              "if (conShow == 0) \r" +
              "{\r" +
              "var btn = document.getElementById(\"" + ID + "_rowChoice\");\r" +
              "var inputs = this.getElementsByTagName(\"input\");\r" +
              "btn.value = inputs[1].value;\r" +
              "this.style.cursor = \"hand\";\r" +

              "var tdis = this.getElementsByTagName(\"td\");\r" +
              "for (var j = 0; j < tdis.length; j++)\r" +
              "{\r" +
              "tdis[j].className = itemOverStyleArray[this.rowIndex-1];\r" +
              "}\r";

          // While a row is hovered, every table inside the cm0 element after the first gets
          // clickMenuItem as its onclick handler, and rowId records the hovered row, so a menu
          // click goes to that row's menu object.
          if ((bool)getViewState("contextMenu") == true)
          {
              JavaScriptString += "var menuspan = document.getElementById(\"cm0\");\r" +
                  "var menuspanConts = menuspan.getElementsByTagName(\"table\");\r" +
                  "for (var k = 1; k < menuspanConts.length; k++)\r" +
                  "{\r" +
                  "rowId = this.rowIndex;\r" +
                  "menuspanConts[k].onclick = clickMenuItem;\r" +
                  "}\r";
          }

          // Closes RowOn. RowOff restores the selected or the plain class depending on inputs[0].
          // getSelectAllBoxesName returns the id of the first checkbox in the table, which is
          // taken as the select-all box, or an empty string when there is none.
          JavaScriptString += "}\r" +
              "}\r" +
              "function RowOff()\r" +
              "{\r" +
              "var controlName = this.id.substring(0,this.id.indexOf(\"_\"));\r" +
              "if (controlName == \"control\")\r" +
              "{\r" +
              "  itemStyleArray = control_itemStyleArray;\r" +
              "  itemSelectedStyleArray = control_itemSelectedStyleArray;\r" +
              "}\r" +
              "else\r" +
              "{\r" +
              "  itemStyleArray = control2_itemStyleArray;\r" +
              "  itemSelectedStyleArray = control2_itemSelectedStyleArray;\r" +
              "}\r" +
              "var tdis = this.getElementsByTagName(\"td\");\r" +
              "var inputs = this.getElementsByTagName(\"input\");\r" +
              "for (var j = 0; j < tdis.length; j++)\r" +
              "{\r" +
              "if (inputs[0].value == \"1\"){tdis[j].className = itemSelectedStyleArray[this.rowIndex-1];}else{tdis[j].className = itemStyleArray[this.rowIndex-1];}\r" +
              "}\r" +
              "}\r" +
              "function getSelectAllBoxesName(controlID)\r" +
              "{\r" +
              "var table = document.getElementById(controlID);\r" +
              "var inputs = table.getElementsByTagName(\"input\");\r" +
              "for (x=0;x<inputs.length;x++)\r" +
              "{\t\r" +
              "\tif (inputs[x].type==\"checkbox\") return inputs[x].id;\r" +
              "}\r" +
              "return \"\";\r" +
              "}\r";

        // With multiple selection, rowSelected toggles only the row named by rowChoice and leaves
        // the other rows alone.
        if ((bool)getViewState("multipleSelection") == true)
        {
          // The row comes from rowChoice: hovering the third data row sets it to 3, so rows[3] is
          // toggled and styled from index 2 of the arrays. When cb is not the row's own checkbox,
          // its own toggle from the click is reversed.
          JavaScriptString +=  "function rowSelected(cb)\r" +
                  "{\r" +
                  "var controlName = cb.id.substring(0,cb.id.indexOf(\"_\"));\r" +
                  "var table = document.getElementById(controlName);\r" +
                  "var rows = table.getElementsByTagName(\"tr\");\r" +
                  "var btn2 = document.getElementById(controlName+\"_rowChoice\");\r" +
                  "var inputs = rows[btn2.value].getElementsByTagName(\"input\");\r" +
                  "var tdis = rows[btn2.value].getElementsByTagName(\"td\");\r" +
                  "if (conShow == 0) \r" +
                  "{\r" +
                  "if (inputs[0].value == \"1\") \r" +
                  "{ \r" +
                  "inputs[0].value = \"0\"\r" +
                  "inputs[2].checked = false;\r" +
                  "if (cb != inputs[2]) {cb.checked = !cb.checked;}\r" +
                  "for (var j = 0; j < tdis.length; j++)\r" +
                  "{try {tdis[j].className = itemStyleArray[btn2.value-1];} catch (E) {}}\r" +
                  "}\r" +
                  "else\r" +
                  "{ \r" +
                  "inputs[0].value = \"1\"\r" +
                  "inputs[2].checked = true;\r" +
                  "if (cb != inputs[2]) {cb.checked = !cb.checked;}\r" +
                  "for (var j = 0; j < tdis.length; j++)\r" +
                  "{try {tdis[j].className = itemSelectedStyleArray[btn2.value-1];} catch(E){}}\r" +
                  "}\r" +
                  "}\r" +
                  "else\r" +
                  "{\r" +
                  "if (cb.checked == false) \r" +
                  "{ \r" +
                  "cb.checked = true;\r" +
                  "}\r" +
                  "else\r" +
                  "{ \r" +
                  "cb.checked = false;\r" +
                  "} \r" +
                  "}\r" +
                  "}\r";
        }
        else
        {
          // With single selection, every row except the one in rowChoice is first set to flag "0",
          // unchecked and restyled, and then the chosen row's flag is toggled, so at most one row
          // stays selected.
          JavaScriptString +=  "function rowSelected(cb)\r" +
                  "{\r" +
                  "var table = document.getElementById(\"" + ID + "\");\r" +
                  "var rows = table.getElementsByTagName(\"tr\");\r" +
                  "var btn2 = document.getElementById(\"" + ID + "_rowChoice\");\r" +
                  "if (conShow == 0) \r" +
                  "{\r" +
                  "for (var k = 1; k < rows.length; k++)\r" +
                  "{ \r" +
                  "if ( k != btn2.value) {var inputs = rows[k].getElementsByTagName(\"input\");\r" +
                  "inputs[0].value = \"0\"\r" +
                  "inputs[2].checked = false\r" +
                  "var tdis = rows[k].getElementsByTagName(\"td\");\r" +
                  "for (var j = 0; j < tdis.length; j++)\r" +
                  "{tdis[j].className = itemStyleArray[k-1];}\r" +
                  "}}\r" +
                  "inputs = rows[btn2.value].getElementsByTagName(\"input\");\r" +
                  "tdis = rows[btn2.value].getElementsByTagName(\"td\");\r" +
                  "if (inputs[0].value == \"1\") \r" +
                  "{ \r" +
                  "inputs[0].value = \"0\"\r" +
                  "for (var j = 0; j < tdis.length; j++)\r" +
                  "{tdis[j].className = itemStyleArray[btn2.value-1];}\r" +
                  "}\r" +
                  "else\r" +
                  "{ \r" +
                  "inputs[0].value = \"1\"\r" +
                  "for (var j = 0; j < tdis.length; j++)\r" +
                  "{tdis[j].className = itemSelectedStyleArray[btn2.value-1];}\r" +
                  "}\r" +
                  "}\r" +
                  "else\r" +
                  "{\r" +
                  "if (cb.checked == false) \r" +
                  "{ \r" +
                  "cb.checked = true;\r" +
                  "}\r" +
                  "else\r" +
                  "{ \r" +
                  "cb.checked = false;\r" +
                  "} \r" +
                  "}\r" +
                  "}\r";
        }
            // RowClick sets Form1's __EVENTTARGET to "rowID" plus the id of the clicked cell's
            // row, which ItemDataBound set to the item's ClientID; Init turns a target such as
            // rowIDgrid_ctl05 for a grid named grid into itemCommand "05".
            JavaScriptString = JavaScriptString +
                  "function RowClick()\r" +
                  "{\r" +
                  "if (conShow == 0) \r" +
                  "{\r" +
                  "var theform;\r" +
                  "if (window.navigator.appName.toLowerCase().indexOf(\"netscape\") > -1) \r" +
                  "{\r" +
                  "\t\ttheform = document.forms[\"Form1\"];\r" +
                  "}\r" +
                  "else \r" +
                  "{\r" +
                  "\t\ttheform = document.Form1;\r" +
                  "}\r" +
                  "theform.__EVENTTARGET.value = \"rowID\" + this.parentElement.getAttribute('id');\r" +
                  getSubmitCode() +
                  "}\r" +
                  "}\r" +
              "";

      // The two onLoad variants both attach RowOn and RowOff to every row after the header and
      // number the rows in inputs[1]. Cell 0 and the last trailingColumns cells get no RowClick:
      // with 6 cells and trailingColumns 2, only cells 1 to 3 are clickable.
      if ((bool)getViewState("clearSelections") == false) {
        // This variant keeps the posted state: rows whose flag is "1" get the selected class and a
        // checked box, and the select-all state is read back from selectAllValue.
        JavaScriptString = JavaScriptString +
              "function onLoad(controlName,itemStyleArray,itemSelectedStyleArray)\r" +
              "{\r" +
              "if (document.getElementById(controlName) != null)\r" +
              "{\r" +
              "var table = document.getElementById(controlName);\r" +
              "var rows = table.getElementsByTagName(\"tr\");\r" +
              "for (var i = 1; i < rows.length; i++) {\r" +
              "rows[i].onmouseover = RowOn;\r" +
              "rows[i].onmouseout  = RowOff;\r" +
              "var inputs = rows[i].getElementsByTagName(\"input\");\r" +
              "inputs[1].value = i;\r" +
              "var tdis = rows[i].getElementsByTagName(\"td\");\r" +
              "if (inputs[0].value == \"1\") \r" +
              "{ \r" +
              "inputs[1].value = i;\r" +
              "inputs[2].checked = true;\r" +
              "for (var j = 0; j < tdis.length; j++)\r" +
              "{tdis[j].className = itemSelectedStyleArray[i-1];if ((j > 0)&&(j<tdis.length-" + trailingColumns + ")) {tdis[j].onclick = RowClick;}}\r" +
              "}\r" +
              "else\r" +
              "{ \r" +
              "inputs[1].value = i;\r" +
              "inputs[2].checked = false;\r" +
              "for (var j = 0; j < tdis.length; j++)\r" +
              "{tdis[j].className = itemStyleArray[i-1];if ((j > 0)&&(j<tdis.length-" + trailingColumns + ")) {tdis[j].onclick = RowClick;}}\r" +
              "}\r" +
              "}\r" +
              "var t_btnVal = document.getElementById(controlName+\"_selectAllValue\");\r" +
              "var btnVal = t_btnVal.value;";
      }
      else {
        // This variant resets each row's flag to 0, clears its checkbox and treats select-all as
        // off.
        JavaScriptString = JavaScriptString +
              "function onLoad(controlName,itemStyleArray,itemSelectedStyleArray)\r" +
              "{\r" +
              "if (document.getElementById(controlName) != null)\r" +
              "{\r" +
              "var table = document.getElementById(controlName);\r" +
              "var rows = table.getElementsByTagName(\"tr\");\r" +
              "for (var i = 1; i < rows.length; i++) {\r" +
              "rows[i].onmouseover = RowOn;\r" +
              "rows[i].onmouseout  = RowOff;\r" +
              "var inputs = rows[i].getElementsByTagName(\"input\");\r" +
              "inputs[1].value = i;\r" +
              "inputs[0].value = 0;\r" +
              "inputs[2].checked = false;\r" +
              "var tdis = rows[i].getElementsByTagName(\"td\");\r" +
              "for (var j = 0; j < tdis.length; j++)\r" +
              "{tdis[j].className = itemStyleArray[i-1];if ((j > 0)&&(j<tdis.length-" + trailingColumns + ")) {tdis[j].onclick = RowClick;}}\r" +
              "}\r" +
              "var btnVal = \"0\";\r";
      }
        // With multiple selection, the select-all box is checked or cleared to match btnVal.
        if ((bool)getViewState("multipleSelection") == true)
        {
            JavaScriptString = JavaScriptString +
            "var btn = document.getElementById(getSelectAllBoxesName(\"" + ID + "\"));\r" +
            "if (btnVal == \"0\") \r" +
            "{btn.checked = false;} \r" +
            "else\r" +
            "{btn.checked = true;\r" +
            "}\r";
      }
        // Closes onLoad. selectAll is attached as the select-all box's onclick, so this is that
        // checkbox; it records its state in selectAllValue and then sets every data row's flag,
        // checkbox and class to match.
        JavaScriptString = JavaScriptString +
            "}}\r" +
            "function selectAll(itemStyleArray,itemSelectedStyleArray)\r" +
            "{\r" +
            "var controlName = this.id.substring(0,this.id.indexOf(\"_\"));\r" +
            "if (controlName == \"control\")\r" +
            "{\r" +
            "  itemStyleArray = control_itemStyleArray;\r" +
            "  itemSelectedStyleArray = control_itemSelectedStyleArray;\r" +
            "}\r" +
            "else\r" +
            "{\r" +
            "  itemStyleArray = control2_itemStyleArray;\r" +
            "  itemSelectedStyleArray = control2_itemSelectedStyleArray;\r" +
            "}\r" +
            "if (conShow == 0) \r" +
            "{\r" +
            "var btnVal = document.getElementById(controlName+\"_selectAllValue\");\r" +
            "if (this.checked == true) {btnVal.value = \"1\";} else {btnVal.value = \"0\";} \r" +

            "var table = document.getElementById(controlName);\r" +
            "var rows = table.getElementsByTagName(\"tr\");\r" +
            "for (var i = 1; i < rows.length; i++)\r" +
            "{\r" +
            "if (this.checked == true)\r" +
            "{\r" +
            "var tdis = rows[i].getElementsByTagName(\"td\");\r" +
            "for (var j = 0; j < tdis.length; j++)\r" +
            "{\r" +
            "tdis[j].className = itemSelectedStyleArray[i-1];\r" +
            "}\r" +
            "var inputs = rows[i].getElementsByTagName(\"input\");\r" +
            "inputs[0].value = 1;\r" +
            "inputs[2].checked = true;\r" +
            "}\r" +
            "else\r" +
            "{\r" +
            "var tdis = rows[i].getElementsByTagName(\"td\");\r" +
            "for (var j = 0; j < tdis.length; j++)\r" +
            "{\r" +
            "tdis[j].className = itemStyleArray[i-1];\r" +
            "}\r" +
            "var inputs = rows[i].getElementsByTagName(\"input\");\r" +
            "inputs[0].value = 0;\r" +
            "inputs[2].checked = false;\r" +
            "}\r" +
            "}\r" +
            "}\r" +
            "else\r" +
            "{\r" +
            "if (this.checked == true) {this.checked = false;} else {this.checked = true;}\r" +
            "}\r" +
            "}\r" +
            "</script>\r";
        }
        else
        {
            // Without checkboxes, the handlers use the unprefixed names itemStyleArray,
            // itemOverStyleArray and itemSelectedStyleArray directly instead of choosing them by
            // control name, and no rowSelected or pageload is emitted.
            JavaScriptString = "<script language=\"javascript\">\r" +
            "var conShow = 0;\r" +

            "function SRowOn(i)\r" +
            "{\r" +
            "var btn = document.getElementById(\"" + ID + "_rowChoice\");\r" +
            "btn.value = i;\r" +
            "}\r" +
            "function clickMenuItem()\r" +
            "{\r" +
            "var index = this.id.indexOf(\"_\");\r" +
            "var wholePart = this.id;\r" +
            "var endPart = wholePart.substring(index,wholePart.length);\r" +
            "var ccmm = tlrkContextMenus[rowId-1];\r" +
            "ccmm.Click(this, event);\r" +
            "}\r" +
            "function RowOn()\r" +
            "{\r" +
            "if (conShow == 0) \r" +
            "{\r" +
            "var btn = document.getElementById(\"" + ID + "_rowChoice\");\r" +
            "var inputs = this.getElementsByTagName(\"input\");\r" +
            "btn.value = inputs[1].value;\r" +
            "this.style.cursor = \"hand\";\r" +

            "var tdis = this.getElementsByTagName(\"td\");\r" +
            "for (var j = 0; j < tdis.length; j++)\r" +
            "{\r" +
            "tdis[j].className = itemOverStyleArray[this.rowIndex-1];\r" +
            "}\r";

            // Same menu wiring as in the checkbox branch: the hovered row's rowIndex picks the
            // menu that clickMenuItem will use.
            if ((bool)getViewState("contextMenu") == true)
            {
                JavaScriptString += "var menuspan = document.getElementById(\"cm0\");\r" +
                    "var menuspanConts = menuspan.getElementsByTagName(\"table\");\r" +
                    "for (var k = 1; k < menuspanConts.length; k++)\r" +
                    "{\r" +
                    "rowId = this.rowIndex;\r" +
                    "menuspanConts[k].onclick = clickMenuItem;\r" +
                    "}\r";
            }

            JavaScriptString += "}\r" +
            "}\r" +
            "function RowOff()\r" +
            "{\r" +
            "var tdis = this.getElementsByTagName(\"td\");\r" +
            "var inputs = this.getElementsByTagName(\"input\");\r" +
            "for (var j = 0; j < tdis.length; j++)\r" +
            "{\r" +
            "if (inputs[0].value == \"1\"){tdis[j].className = itemSelectedStyleArray[this.rowIndex-1];}else{tdis[j].className = itemStyleArray[this.rowIndex-1];}\r" +
            "}\r" +
            "}\r" +
            "";

              // Same RowClick as above: it writes the row target into Form1 and, when
              // leftClickEvent is true, submits the form.
              JavaScriptString = JavaScriptString + "function RowClick()\r" +
              "{\r" +
              "if (conShow == 0) \r" +
              "{\r" +
              "var theform;\r" +
              "if (window.navigator.appName.toLowerCase().indexOf(\"netscape\") > -1) \r" +
              "{\r" +
              "\t\ttheform = document.forms[\"Form1\"];\r" +
              "}\r" +
              "else \r" +
              "{\r" +
              "\t\ttheform = document.Form1;\r" +
              "}\r" +
              "theform.__EVENTTARGET.value = \"rowID\" + this.parentElement.getAttribute('id');\r" +
              getSubmitCode() +
              "}\r" +
              "}\r" +
              "";


              // This onLoad is bound to this grid's ID and does not change the flags; it only
              // applies classes by inputs[0] and attaches the handlers, with the same cell range
              // for RowClick.
              JavaScriptString = JavaScriptString +
              "function onLoad()\r" +
              "{\r" +
              "if (document.getElementById(\"" + ID + "\") != null)\r" +
              "{\r" +
              "var table = document.getElementById(\"" + ID + "\");\r" +
              "var rows = table.getElementsByTagName(\"tr\");\r" +
              "for (var i = 1; i < rows.length; i++) {\r" +
              "rows[i].onmouseover = RowOn;\r" +
              "rows[i].onmouseout  = RowOff;\r" +
              "var inputs = rows[i].getElementsByTagName(\"input\");\r" +
              "inputs[1].value = i;\r" +
              "var tdis = rows[i].getElementsByTagName(\"td\");\r" +
              "if (inputs[0].value == \"1\") \r" +
              "{ \r" +
              "for (var j = 0; j < tdis.length; j++)\r" +
              "{tdis[j].className = itemSelectedStyleArray[i-1];if ((j > 0)&&(j<tdis.length-" + trailingColumns + ")) {tdis[j].onclick = RowClick;}}\r" +
              "}\r" +
              "else\r" +
              "{ \r" +
              "for (var j = 0; j < tdis.length; j++)\r" +
              "{tdis[j].className = itemStyleArray[i-1];if ((j > 0)&&(j<tdis.length-" + trailingColumns + ")) {tdis[j].onclick = RowClick;}}\r" +
              "}\r" +
              "}\r" +
              "";

              // Here the select-all box is looked up by the fixed id chkAll and synced from
              // selectAllValue.
              if ((bool)getViewState("multipleSelection") == true)
              {
                  JavaScriptString = JavaScriptString +
                  "var btn = document.getElementById(\"chkAll\");\r" +
                  "var btnVal = document.getElementById(\"" + ID + "_selectAllValue\");\r" +
                  "if (btnVal.value == \"0\")\r" +
                  "{\r" +
                  "btn.checked = false;\r" +
                  "}\r" +
                  "else\r" +
                  "{\r" +
                  "btn.checked = true;\r" +
                  "}\r";
              }
              // selectAll takes the checkbox id and writes each row's flag straight into the
              // hidden field named from the row number: row 1 addresses
              // ID__ctl2__ctl0_hiddenRowValue.
              JavaScriptString = JavaScriptString +
              "}}\r" +
              "function selectAll(buttonID)\r" +
              "{\r" +
              "var btn = document.getElementById(buttonID);\r" +
              "if (conShow == 0) \r" +
              "{\r" +
              "var btnVal = document.getElementById(\"" + ID + "_selectAllValue\");\r" +
              "if (btn.checked == true) {btnVal.value = \"1\";} else {btnVal.value = \"0\";} \r" +


              "var table = document.getElementById(\"" + ID + "\");\r" +
              "var rows = table.getElementsByTagName(\"tr\");\r" +
              "for (var i = 1; i < rows.length; i++)\r" +
              "{\r" +
              "if (btn.checked == true)\r" +
              "{\r" +
              "var tdis = rows[i].getElementsByTagName(\"td\");\r" +
              "for (var j = 0; j < tdis.length; j++)\r" +
              "{\r" +
              "tdis[j].className = itemSelectedStyleArray[i-1];\r" +
              "}\r" +
              "var hinput = document.getElementById(\"" + ID + "__ctl\"+(i+1)+\"__ctl0_hiddenRowValue\");\r" +
              "hinput.value = \"1\";\r" +
              "}\r" +
              "else\r" +
              "{\r" +
              "var tdis = rows[i].getElementsByTagName(\"td\");\r" +
              "for (var j = 0; j < tdis.length; j++)\r" +
              "{\r" +
              "tdis[j].className = itemStyleArray[i-1];\r" +
              "}\r" +
              "var hinput = document.getElementById(\"" + ID + "__ctl\"+(i+1)+\"__ctl0_hiddenRowValue\");\r" +
              "hinput.value = \"0\";\r" +
              "}\r" +
              "}\r" +
              "}\r" +
              "else\r" +
              "{\r" +
              "if (btn.checked == true) {btn.checked = false;} else {btn.checked = true;}\r" +
              "}\r" +
              "}\r" +
              "</script>\r";
        }

        // The handlers are registered only when more than one item was counted; otherwise a script
        // under the same key deletes every row of the rendered table on the client.
        if ((Page.ClientScript.IsClientScriptBlockRegistered(ID + "startup") == false) && numTableItems > 1)
        {
          this.Page.ClientScript.RegisterStartupScript(this.GetType(), this.ID + "startup", JavaScriptString);
        }
        else {
          // Removes rows from the last one down until the table is empty.
          JavaScriptString = "<script language=\"javascript\">\r" +
              "if (document.getElementById(\"" + ID + "\") != null)\r" +
              "{\r" +
              "var table = document.getElementById(\"" + ID + "\");\r" +
              "var lastRow = table.rows.length;while (lastRow != 0){table.deleteRow(lastRow - 1);lastRow = table.rows.length;}}\r" +
              "</script>\r";

          this.Page.ClientScript.RegisterStartupScript(this.GetType(), this.ID + "startup", JavaScriptString);
        }

        // Starts the client behaviour: onLoad receives this grid's ID and its ID-prefixed style
        // arrays, then the select-all box, when present, gets selectAll as its click handler.
        if (numTableItems > 1)
        {
          string onLoadJS = "";
          onLoadJS = "<script language=\"javascript\">\r" +
                  "onLoad(\"" + ID + "\"," + ID + "_itemStyleArray," + ID + "_itemSelectedStyleArray);" +
                  "var selectAllItemsBox;" +
                  "if (document.getElementById(getSelectAllBoxesName(\"" + ID + "\")) != null)\r" +
                  "{" +
                  "selectAllItemsBox=document.getElementById(getSelectAllBoxesName(\"" + ID + "\")); selectAllItemsBox.onclick= selectAll;}";
          onLoadJS += "</script>";
          if ((Page.ClientScript.IsClientScriptBlockRegistered(ID + "_onLoadScript") == false))
          {
            this.Page.ClientScript.RegisterStartupScript(this.GetType(), this.ID + "_onLoadScript", onLoadJS);
          }
        }

    }

    /// <summary>
    /// Runs for each item during DataBind. It counts the item and copies its ClientID into the
    /// row's id attribute, which RowClick reads back through parentElement.
    /// </summary>
    private void ItemListView_ItemDataBound(object sender, DataGridItemEventArgs e)
    {
        if (rdm == null)
        {
            rdm = new ArrayList();
        }

        if (PlaceHolder1 == null)
        {
            PlaceHolder1 = new PlaceHolder();
            Controls.Add(PlaceHolder1);
        }

        numTableItems ++;
        e.Item.Attributes.Add("ID", e.Item.ClientID);

            // The item with index 0 gets no menu script; it is served by cm0, the first entry of
            // tlrkContextMenus.
            if (e.Item.ItemIndex == 0)
            {
                if ((bool)getViewState("contextMenu") == true)
                {
                }
            }
            else
            {
                if (e.Item.ItemIndex != -1 && (bool)getViewState("contextMenu") == true)
                {
                    e.Item.Attributes.Add("ID", e.Item.ClientID);

                    // Creates the menu variable cm plus the item index and ties it to the element
                    // ID__ctl plus index+3, so ItemIndex 2 gives cm2 on ID__ctl5. Each entry of
                    // the cm0 menu posts back with target ID$cm2 and an argument such as cm2_i0,
                    // which Init stores in contextCommand.
                    menString += "<SCRIPT language=javascript>\r" +
                    "var menuspan = document.getElementById(\"cm0\");\r" +
                    "var menuspanConts = menuspan.getElementsByTagName(\"table\");\r" +
                    "for (var k = 1; k < menuspanConts.length; k++)\r" +
                    "{\r" +
                    "menuspanConts[k].setAttribute(\"rmPbAction\",\"__doPostBack('" + ID + "$cm" + e.Item.ItemIndex + "','cm" + e.Item.ItemIndex + "_i\"+(k-1)+\"');\");\r" +
                    "}\r" +
                    "" +
                    "var cm" + e.Item.ItemIndex + " = new RadMenu('cm0',true,false,false);" +
                    "cm" + e.Item.ItemIndex + ".ContextHtmlElementID = '" + this.ID + "__ctl" + (e.Item.ItemIndex+3) + "';" +
                    "cm" + e.Item.ItemIndex + ".ShadowColor = 'Black';\r" +
                    "</SCRIPT>";
                    arrayString += ",cm" + e.Item.ItemIndex;
                }
            }
     
    }

    /// <summary>
    /// Searches from the end, so when the same row was queued more than once the latest setRowStyle
    /// call wins; returns the index into the parallel queues, or -1 when the row is absent.
    /// </summary>
    private int isInTempIdList(int rowID)
    {
        int i = 0;

        for (i = tempRowIdList.Count - 1; i > -1; i--)
        {

            if (rowID == (int)tempRowIdList[i])
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Rebuilds the three style arrays with one slot per counted item and writes them into
    /// javascriptArrayString as ID-prefixed client arrays.
    /// </summary>
    private void initRowStylesArray()
    {
      int i;
      int checker = 0;

      itemStyleArray = new string[numTableItems];
      itemOverStyleArray = new string[numTableItems];
      itemSelectedStyleArray = new string[numTableItems];

      // -2 never equals a row index, which starts at 0, so isInTempIdList never returns this
      // entry.
      tempRowIdList.Add(-2);

      javascriptArrayString = "var " + ID + "_itemStyleArray = new Array(" + numTableItems.ToString()  + ");";
      javascriptArrayString += "var " + ID + "_itemOverStyleArray = new Array(" + numTableItems.ToString() + ");";
      javascriptArrayString += "var " + ID + "_itemSelectedStyleArray = new Array(" + numTableItems.ToString() + ");";
 
      for (i=0;i<numTableItems;i++)
      {
          checker = isInTempIdList(i);
          if (checker != -1)
          {
            // A queued non-empty class wins; an empty queued string falls back to the same default
            // rule as an unqueued row.
            if (tempItemList[checker].ToString().Length > 0)
            {
              itemStyleArray[i] = tempItemList[checker].ToString();
            }
            else if ((System.Math.IEEERemainder((double)i, (double)2)==0) && (AlternatingItemStyle.CssClass.Length > 0))
            {
              itemStyleArray[i] = AlternatingItemStyle.CssClass;
            }
            else
            {
              itemStyleArray[i] = ItemStyle.CssClass;
            }

            if (tempItemOverList[checker].ToString().Length > 0)
            {
              itemOverStyleArray[i] = tempItemOverList[checker].ToString();
            }
            else
            {
              itemOverStyleArray[i] = "optiontable_cell_item_hover";
            }

            if (tempItemSelectedList[checker].ToString().Length > 0)
            {
              itemSelectedStyleArray[i] = tempItemSelectedList[checker].ToString();
            }
            else
            {
              itemSelectedStyleArray[i] = "optiontable_cell_item_selected";
            }
          }
          else
          {
          // Even indexes use AlternatingItemStyle when it has a class: with "alt" and "row",
          // indexes 0, 1 and 2 get "alt", "row" and "alt". Without an alternating class every row
          // gets ItemStyle's class.
          if ((System.Math.IEEERemainder((double)i, (double)2)==0) && (AlternatingItemStyle.CssClass.Length > 0))
          {
              itemStyleArray[i] = AlternatingItemStyle.CssClass;
          }
          else
          {
              itemStyleArray[i] = ItemStyle.CssClass;
          }

          // Hover and selected classes default to fixed class names when no override was queued.
          itemOverStyleArray[i] = "optiontable_cell_item_hover";

          itemSelectedStyleArray[i] = "optiontable_cell_item_selected";
          }

          javascriptArrayString  += ID + "_itemStyleArray[" + i.ToString() + "] = \"" + itemStyleArray[i]  + "\";";
          javascriptArrayString += ID + "_itemOverStyleArray[" + i.ToString() + "] = \"" + itemOverStyleArray[i] + "\";";
          javascriptArrayString += ID + "_itemSelectedStyleArray[" + i.ToString() + "] = \"" + itemSelectedStyleArray[i] + "\";";
      }

    }

    /// <summary>
    /// Negative row ids are ignored. Once rows are counted, the arrays are edited in place, so
    /// rowID must be below numTableItems; before that, the call is queued for initRowStylesArray,
    /// and an empty string keeps the default for that kind of style.
    /// </summary>
    public void setRowStyle(int rowID, string itemStyle, string itemOverStyle, string itemSelectedStyle)
    {
      if (rowID > -1)
      {
        if (numTableItems > 0)
        {
          if (itemStyle.Length > 0)
          {
            itemStyleArray[rowID] = itemStyle;
          }
          if (itemOverStyle.Length > 0)
          {
            itemOverStyleArray[rowID] = itemOverStyle;
          }
          if (itemSelectedStyle.Length > 0)
          {
            itemSelectedStyleArray[rowID] = itemSelectedStyle;
          }

          // The rebuilt string reaches the page only if generateScript runs afterwards, because
          // that is where it is registered.
          javascriptArrayString = "var " + ID + "_itemStyleArray = new Array(" + numTableItems.ToString() + ");";
          javascriptArrayString += "var " + ID + "_itemOverStyleArray = new Array(" + numTableItems.ToString() + ");";
          javascriptArrayString += "var " + ID + "_itemSelectedStyleArray = new Array(" + numTableItems.ToString() + ");";

          for (int i = 0; i < numTableItems; i++)
          {
            javascriptArrayString += ID + "_itemStyleArray[" + i.ToString() + "] = \"" + itemStyleArray[i] + "\";";
            javascriptArrayString += ID + "_itemOverStyleArray[" + i.ToString() + "] = \"" + itemOverStyleArray[i] + "\";";
            javascriptArrayString += ID + "_itemSelectedStyleArray[" + i.ToString() + "] = \"" + itemSelectedStyleArray[i] + "\";";
          }
          return;
        }
        tempRowIdList.Add(rowID);
        tempItemList.Add(itemStyle);
        tempItemOverList.Add(itemOverStyle);
        tempItemSelectedList.Add(itemSelectedStyle);
      }
    }

    private void ItemListView_DataBinding(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Builds the navigator only when paging is on and no script is registered under the key
    /// paging. Each link posts back with target ID$Pages$ and one of the arguments pp, fp, lp, np
    /// or jp plus a page number, which Init maps to pageCommand.
    /// </summary>
    private void generatePaging()
    {
      if (((bool)getViewState("paging") == true) && (this.Page.ClientScript.IsClientScriptBlockRegistered("paging")==false))
      {
        
        int initNum = 2;
        string prevPageString = "href=\"javascript:__doPostBack('" + ID + "$Pages$','pp')\"";
        string firstPageString = "href=\"javascript:__doPostBack('" + ID + "$Pages$','fp')\"";
        string lastPageString = "href=\"javascript:__doPostBack('" + ID + "$Pages$','lp')\"";
        string nextPageString = "href=\"javascript:__doPostBack('" + ID + "$Pages$','np')\"";
        // A disabled attribute takes the place of the link's href.
        if (pageNumber == 1)
        {
         prevPageString = "disabled";
         firstPageString = "disabled";
        }
        if (pageNumber == numPages)
        {
          lastPageString = "disabled";
          nextPageString = "disabled";
        }
        string jumpPageString = "";
        string pageLinkString = "<table class= \"optiontable\"><tr><td class=\"optiontable_cell_pagenavigator\">" + pageString + "&nbsp;<A id=" + ID + "_prevPageLink " + prevPageString + ">&lt;</A>&nbsp;<A id=" + ID + "_firstPage " + firstPageString + ">1</A>&nbsp;";

          if (numPages > 1)
          {
            // Shows up to two pages on each side of the current one. For page 6 of 10 the loop
            // runs from 4 to 8, giving "< 1 ... 4 5 6 7 8 ... 10 >", with 6 disabled.
            initNum = pageNumber - 2;
            if (initNum > 2)
            {
                pageLinkString += "&nbsp;...&nbsp;";
            }

            while ((initNum < numPages) && (initNum < (pageNumber+3)))
            {
              // Starting values below 2 are skipped because page 1 is already shown: for page 1 of
              // 3 the loop runs from -1 to 2 and only 2 is written, giving "< 1 2 3 >".
              if (initNum > 1)
              {
                if (initNum == pageNumber)
                {
                jumpPageString = "disabled";
                }
                else
                {
                jumpPageString = "href=\"javascript:__doPostBack('" + ID + "$Pages$','jp" + initNum.ToString() + "')\"";
                }
                pageLinkString += "<A " + jumpPageString + ">" + initNum.ToString() + "</A>&nbsp;";
              }
            initNum ++;
            }
            // After the loop, initNum is one past the last page written, so a gap before the last
            // page shows an ellipsis.
            if (initNum < numPages)
            {
                pageLinkString += "&nbsp;...&nbsp;";
            }

          pageLinkString += "<A id=" + ID + "_LastPage " + lastPageString + ">" + numPages.ToString() + "</A>&nbsp;" +
                "<A id=" + ID + "_nextPageLink " + nextPageString + ">&gt;</A> ";
          }

        pageLinkString += "</td></tr></table>";
        Label navigatorLabel = new Label();
        navigatorLabel.Text = "<br>" + pageLinkString;
        Controls.Add(navigatorLabel);

        // Registers an empty placeholder startup script under the key paging.
        this.Page.ClientScript.RegisterStartupScript(this.GetType(), "paging", "<b></b>");
      }
    }

      
      
      /// <summary>
      /// When view state is on, the child controls, the row count and the menu scripts are reset,
      /// because they are built again for each bound item. The style arrays and scripts must be
      /// built after base.DataBind, since they size themselves from numTableItems.
      /// </summary>
      public override void DataBind()
      {
        if (EnableViewState == true)
        {
          Controls.Clear();
         numTableItems = 0;
         menString = "";
         arrayString = "";
         
        }

        // Set before the base binding so that ItemCreated, which fires during it, does not count
        // the items that ItemDataBound is about to count.
        dataBound = true;
        base.DataBind();
        initRowStylesArray();

          generateScript();
          generatePaging();
      }

    /// <summary>
    /// On a postback where DataBind is not called, the grid rebuilds its items from view state
    /// before Load; this handler then does the counting and menu scripting that ItemDataBound does
    /// during binding.
    /// </summary>
    private void ItemListView_ItemCreated(object sender, DataGridItemEventArgs e)
    {
        if (rdm == null)
        {
            rdm = new ArrayList();
        }

        if (PlaceHolder1 == null)
        {
            PlaceHolder1 = new PlaceHolder();
            Controls.Add(PlaceHolder1);
        }

      // An exception here, such as the bool cast of an unset contextMenu entry, is caught and its
      // text appended to TextCollector, so the item is still counted and creation continues.
      try
      {
        if (Page.IsPostBack && !dataBound)
        {
          numTableItems ++;
          e.Item.Attributes.Add("ID", e.Item.ClientID);

            if (e.Item.ItemIndex.ToString() == "0")
            {
                if ((bool)getViewState("contextMenu") == true)
                {
                }
            }
            else if (e.Item.ItemIndex.ToString() != "-1" && (bool)getViewState("contextMenu") == true)
            {
                e.Item.Attributes.Add("ID", e.Item.ClientID);

                menString += "<SCRIPT language=javascript>\r" +
                "var menuspan = document.getElementById(\"cm0\");\r" +
                "var menuspanConts = menuspan.getElementsByTagName(\"table\");\r" +
                "for (var k = 1; k < menuspanConts.length; k++)\r" +
                "{\r" +
                "menuspanConts[k].setAttribute(\"rmPbAction\",\"__doPostBack('" + ID + "$cm" + e.Item.ItemIndex + "','cm" + e.Item.ItemIndex + "_i\"+(k-1)+\"');\");\r" +
                "}\r" +
                "" +
                "var cm" + e.Item.ItemIndex + " = new RadMenu('cm0',true,false,false);" +
                "cm" + e.Item.ItemIndex + ".ContextHtmlElementID = '" + this.ID + "__ctl" + (e.Item.ItemIndex+3) + "';" +
                "cm" + e.Item.ItemIndex + ".ShadowColor = 'Black';\r" +
                "</SCRIPT>";
                arrayString += ",cm" + e.Item.ItemIndex;
            }
        }
      }
      catch (Exception ex)
      {
          TextCollector = TextCollector + "<br><br>" + ex.ToString();
      }
    }


    /// <summary>
    /// Raises the events in a fixed order: page, sort, item, context. Handlers read the command
    /// through the getters and may call DataBind, which sets dataBound and so skips the rebuild
    /// below.
    /// </summary>
    public void ItemListView_Load(Object sender, EventArgs e)
    {
        if (pageCommand.Length > 0)
        {
            OnChangePage(EventArgs.Empty);
        }

        if (sortCommand.Length > 0)
        {
           OnSortPage(EventArgs.Empty);
        }

        if (itemCommand.Length > 0)
        {
            OnItemPage(EventArgs.Empty);
        }

        if (contextCommand.Length > 0)
        {
            OnContextClick(EventArgs.Empty);
        }

        // Without a rebind, the styles, scripts and navigator are built from the count that
        // ItemCreated gathered while view state was loaded.
        if (Page.IsPostBack  && !dataBound)
        {
          initRowStylesArray();
          generateScript();
          generatePaging();
        }

    }

    private void ItemListView_PreRender(Object sender, EventArgs e)
    {
    }

    public string getPageCommand()
    {
        return pageCommand;
    }

    public string getSortCommand()
    {
    return sortCommand;
    }

    public string getItemCommand()
    {
    return itemCommand;
    }

    public string getContextCommand()
    {
    return contextCommand;
    }

    /// <summary>
    /// Runs before view state is loaded, so commands and selections are read from the posted form
    /// directly.
    /// </summary>
    private void ItemListView_Init(object sender, EventArgs e)
    {
        pageCommand = "";
        sortCommand = "";
        itemCommand = "";
        contextCommand = "";

        if (Page.IsPostBack == true)
        {
            // Selections are read on every postback, before the event target is inspected.
            selectedItems = prepareSelectedItems();
            string[] loadStringArray = Page.Request.Form.GetValues("__EVENTTARGET");
            string[] loadArgArray = Page.Request.Form.GetValues("__EVENTARGUMENT");
            // Nothing is parsed unless both __EVENTTARGET and __EVENTARGUMENT were posted.
            if ((loadStringArray != null) && (loadArgArray != null))
            {
                loadString = loadStringArray[0];

                //Page actions.
                if ((loadString.IndexOf("Pages") != -1) && (loadString.IndexOf(ID + "$") != -1))
                {
                    string pageActionString = loadArgArray[0];
                    if (pageActionString.Equals("pp"))
                    {
                        pageCommand = "prevPage";
                    }
                    else if (pageActionString.Equals("fp"))
                    {
                        pageCommand = "firstPage";
                    }
                    else if (pageActionString.Equals("lp"))
                    {
                        pageCommand = "lastPage";
                    }
                    else if (pageActionString.Equals("np"))
                    {
                        pageCommand = "nextPage";
                    }
                    else if (pageActionString.IndexOf("jp") != -1)
                    {
                        pageCommand = "jumpTo-" + pageActionString.Substring(pageActionString.IndexOf("jp") + 2);
                    }
                }

                //Sorting Command
                if ((loadString.IndexOf("ctl2:") != -1) && (loadString.IndexOf(ID + ":") != -1) && (loadString.IndexOf("rowID") == -1))
                {
                    // The older naming, header "_ctl2:" (not "ctl20".."ctl29" of rows). The newer
                    // one, "ID$ctl02$ctl05", is the check below and gives "5".
                    sortCommand = loadString.Substring(loadString.LastIndexOf("ctl") + 3);
                }

                //Sorting Command
                if ((loadString.IndexOf("ctl02") != -1) && (loadString.IndexOf(ID + "$") != -1) && (loadString.IndexOf("rowID") == -1))
                {
                    sortCommand = loadString.Substring(loadString.LastIndexOf("ctl0") + 4);
                }

                //Item Selection Command
                if ((loadString.IndexOf(ID + "_") != -1) && (loadString.IndexOf("rowID") != -1))
                {
                    // A row click: the text after the last "ctl" in the target, such as "05" from
                    // rowIDgrid_ctl05.
                    itemCommand = loadString.Substring(loadString.LastIndexOf("ctl") + 3);
                }

                //Context menu selection
                if ((loadString.IndexOf(ID) != -1) && (loadString.IndexOf(ID + "$cm") != -1))
                {
                    // Any target naming ID$cm stores the whole argument, such as "cm2_i0".
                    contextCommand = loadArgArray[0];
                }

            }
        }
        else
        {
            loadString = "not postback";
        }
    }

    /// <summary>
    /// With view state on, the column set survives postbacks, so the standard column is inserted
    /// only when the first column lacks the no^_sort marker; this needs at least one column, since
    /// Columns[0] is read first. Without view state it is inserted on every call.
    /// </summary>
    protected override ArrayList CreateColumnSet(PagedDataSource dataSource, bool useDataSource) {
        if (EnableViewState == true)
        {
          if (Columns[0].SortExpression.Equals("no^_sort") == false)
          {
              createStandardColumn();
          }
        }
        else
        {
          createStandardColumn();
        }

        return base.CreateColumnSet(dataSource, useDataSource);
    }

    /// <summary>
    /// Pairs selectedItems with DataKeys by position: flags [0, 1, 1] with keys [7, 8, 9] give [8,
    /// 9]. Any exception, such as selectedItems being null on a first request or an index beyond
    /// DataKeys, is swallowed and the keys gathered so far are returned.
    /// </summary>
    public ArrayList getSelectedItemKeys()
    {
        ArrayList selectedKeys = new ArrayList();
        try
        {
        if (DataKeyField != null)
        {
            for (int i = 0; i < selectedItems.Count; i++)
            {
                if ((selectedItems[i]).ToString().Equals("1"))
                {
                    selectedKeys.Add(DataKeys[i]);
                }
            }
        }
        }
        catch {}

      return selectedKeys;
    }

    /// <summary>
    /// Returns the flags gathered in Init, or null when no postback has been processed.
    /// </summary>
    public ArrayList getSelectedItems()
    {
       return selectedItems;
    }

    /// <summary>
    /// Mode 0 gives the plain number; mode 1 pads numbers below 10 with a leading zero, so 7
    /// becomes "07" and 12 stays "12"; any other mode gives an empty string.
    /// </summary>
    private string getCounterString(int x, int mode)
    {
        if (mode == 0) return x.ToString();
        if ((mode == 1) && (x<10)) return "0" + x.ToString();
        if ((mode == 1) &&  (x>9)) return x.ToString();
        return "";
    }

    /// <summary>
    /// Mode 0 gives "0"; every other mode gives "00".
    /// </summary>
    private string getZeroString(int mode)
    {
        if (mode==0) return "0";
        return "00";
    }

    private ArrayList prepareSelectedItems()
    {
        ArrayList tempStorage = new ArrayList();
        int i = 0;
        int checker = 0;
        //0 is no  1 is yes
        int mod = 0;
        string separator = "";
        string counterPrefix = "";

       
        // The name shape decides the separator: when a field named with ":" and "_ctl" was posted,
        // row fields are matched with ":", otherwise with "$".
        if (Page.Request.Form.GetValues(ID + ":_ctl3:_ctl0:hiddenRowValue") != null) {
            mod = 0;  
            separator = ":";
            counterPrefix = "_ctl";
        }
        else {
            mod = 1;
            separator = "$";
            counterPrefix = "ctl";
        }

        // Each row's hidden field is taken in posted (row) order by its name, "ID$ctlNN$ctl00$hiddenRowValue"
        // or "ID:_ctlN:_ctl0:hiddenRowValue"; the generated row counters differ between hosts and after a re-bind.
        ArrayList rowFields = new ArrayList();
        foreach (string key in Page.Request.Form.AllKeys)
        {
            if (key != null && key.StartsWith(ID + separator) && key.EndsWith(separator + "hiddenRowValue"))
            {
                rowFields.Add(key);
            }
        }
        // Reads the fields in the collected order, adding 1 for a first value of "1" and 0 for
        // anything else, and stops once i passes the last field: posting
        // grid$ctl03$ctl00$hiddenRowValue=1 and grid$ctl04$ctl00$hiddenRowValue=0 gives [1, 0].
        while (checker == 0)
        {
        if (i < rowFields.Count)
        {
        string[] s = Page.Request.Form.GetValues((string)rowFields[i]);
          if (s[0].Equals("1"))
          {
            tempStorage.Add(1);
          }
          else
          {
            tempStorage.Add(0);
          }
        }
        else
        {
        checker = 1;
        }
        i++;
        }
        return tempStorage;
    }
	}
}
