/*
 * Hosts the site's ItemListView grid in ASP.NET inside the test process and drives it with GET and
 * form POST requests, reading back what the page's handlers wrote into the msg label.
 * ItemListViewSite is an xUnit class fixture built once for ItemListViewTests. It writes a
 * temporary site and creates an application host that runs GridHost. GridHost.Request feeds one
 * FormRequest to HttpRuntime and waits for it to end. PostBack rebuilds the form from a rendered
 * page, so each test chains requests: a GET, then post-backs of the page it got.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace BackEnd.Tests
{
  // A list page (grid.aspx) with 12 rows, 5 a page, served in-process by ASP.NET with the site's
  // selection-column templates (WwwConf/*.ascx). The grid keeps no view state; the page binds it once a
  // request: in Page_Load, or in the handler of a page change.
  public class ItemListViewSite : IDisposable
  {
    /// <summary>
    /// pg lives in the page's ViewState, and msg keeps no view state, so each reply shows only this
    /// request's messages. Page_Load binds only when no page or sort command is pending, because
    /// those handlers bind themselves. Bind fills rows from (pg-1)*5 up to 11: page 2 gives k5 to
    /// k9, and page 3 gives k10 and k11.
    /// </summary>
    const string PageText = @"<%@ Page Language=""C#"" %>
<%@ Register TagPrefix=""lv"" Namespace=""LANDETRO.Common.Web.FEViews"" Assembly=""BackEnd"" %>
<script runat=""server"">
int pg { get { return ViewState[""pg""] == null ? 1 : (int)ViewState[""pg""]; } set { ViewState[""pg""] = value; } }
void Page_Init(object s, EventArgs e) {
  control.ChangePage += delegate { string c = control.getPageCommand(); pg = c == ""nextPage"" ? pg + 1 : c == ""prevPage"" ? pg - 1 : pg; msg.Text += "" page:"" + c; Bind(); };
  control.SortPage += delegate { msg.Text += "" sort:"" + control.getSortCommand(); Bind(); };
  control.ItemPage += delegate { msg.Text += "" item:"" + control.getItemCommand(); };
  control.ContextClick += delegate { msg.Text += "" context:"" + control.getContextCommand(); };
}
void Page_Load(object s, EventArgs e) {
  control.setViewMode(true, true, true, true); control.setLeftClickEvent(true); control.setClearSelections(false);
  if (control.getPageCommand() != """" || control.getSortCommand() != """") return;
  Bind();
  if (IsPostBack) msg.Text += "" selected:"" + string.Join("","", control.getSelectedItems().ToArray()) + "" keys:"" + string.Join("","", control.getSelectedItemKeys().ToArray());
}
void Bind() {
  var t = new System.Data.DataTable(); t.Columns.Add(""Key""); t.Columns.Add(""Subject"");
  for (int i = (pg - 1) * 5; i < 12 && i < pg * 5; i++) t.Rows.Add(""k"" + i, ""subject "" + i);
  control.pageNumber = pg; control.numPages = 3; control.DataSource = t; control.DataKeyField = ""Key""; control.DataBind();
}
</script>
<html><body><form id=""Form1"" runat=""server""><asp:Label id=""msg"" runat=""server"" EnableViewState=""false""/>
<lv:ItemListView id=""control"" runat=""server"" EnableViewState=""false"" AutoGenerateColumns=""false"" AllowSorting=""true"">
<Columns><asp:BoundColumn DataField=""Subject"" HeaderText=""Subject"" SortExpression=""Subject""/></Columns>
</lv:ItemListView></form></body></html>";

    public readonly GridHost Host;
    readonly string site = Path.Combine(Path.GetTempPath(), "itemlistview-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so WwwConf is found
    /// relative to the source tree, not the output folder.
    /// </summary>
    static string SourceFile([CallerFilePath] string path = "") { return path; }

    public ItemListViewSite()
    {
      Directory.CreateDirectory(Path.Combine(site, "bin"));
      // The host's application domain loads GridHost and ItemListView from the site's bin folder,
      // so both assemblies are copied there.
      foreach (string dll in new string[] { typeof(GridHost).Assembly.Location, typeof(LANDETRO.Common.Web.FEViews.ItemListView).Assembly.Location })
        File.Copy(dll, Path.Combine(site, "bin", Path.GetFileName(dll)));
      string wwwConf = Path.Combine(Path.GetDirectoryName(SourceFile()), "../../WwwConf");
      foreach (string ascx in Directory.GetFiles(wwwConf, "reqCol*.ascx"))
        File.Copy(ascx, Path.Combine(site, Path.GetFileName(ascx)));
      File.WriteAllText(Path.Combine(site, "grid.aspx"), PageText);
      // AutoID gives controls names such as control$ctl21$ctl01, which the tests post as targets.
      // customErrors Off puts error detail in the reply.
      File.WriteAllText(Path.Combine(site, "web.config"), "<configuration><system.web><pages clientIDMode=\"AutoID\"/><customErrors mode=\"Off\"/></system.web></configuration>");
      // Starts an application domain rooted at the site and returns a proxy to a GridHost created
      // in it.
      Host = (GridHost)ApplicationHost.CreateApplicationHost(typeof(GridHost), "/", site);
    }

    public void Dispose() { Directory.Delete(site, true); }
  }

  public class GridHost : MarshalByRefObject
  {
    public string Request(string page, string body)
    {
      StringWriter output = new StringWriter();
      FormRequest request = new FormRequest(page, body, output);
      HttpRuntime.ProcessRequest(request);
      // ProcessRequest can return before the request ends, so the output is read only after
      // EndOfRequest sets Done or 60 seconds pass.
      request.Done.WaitOne(60000);
      return output.ToString();
    }

    /// <summary>
    /// A null lease keeps the remoting proxy usable for the fixture's whole life instead of letting
    /// it expire when idle.
    /// </summary>
    public override object InitializeLifetimeService() { return null; }
  }

  class FormRequest : SimpleWorkerRequest
  {
    readonly byte[] body;
    public readonly ManualResetEvent Done = new ManualResetEvent(false);

    public FormRequest(string page, string body, TextWriter output) : base(page, "", output)
    {
      this.body = body == null ? null : Encoding.UTF8.GetBytes(body);
    }

    public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }
    public override byte[] GetPreloadedEntityBody() { return body; }
    public override bool IsEntireEntityBodyIsPreloaded() { return true; }
    /// <summary>
    /// Done is set after the base call, so Request reads the output only once the response is
    /// complete.
    /// </summary>
    public override void EndOfRequest() { base.EndOfRequest(); Done.Set(); }

    public override string GetKnownRequestHeader(int index)
    {
      // With a body, these two headers let ASP.NET parse it as form fields.
      if (body != null && index == HeaderContentType) return "application/x-www-form-urlencoded";
      if (body != null && index == HeaderContentLength) return body.Length.ToString();
      return base.GetKnownRequestHeader(index);
    }
  }

  public class ItemListViewTests : IClassFixture<ItemListViewSite>
  {
    readonly GridHost host;

    public ItemListViewTests(ItemListViewSite site) { host = site.Host; }

    // Posts the page back as the browser would: its hidden fields, the given event and the given rows selected.
    string PostBack(string page, string target, string argument, params int[] selectedRows)
    {
      StringBuilder body = new StringBuilder();
      // Copies every hidden field whose name starts with two underscores, such as the view state,
      // URL-encoded. The event target and argument are skipped here and appended last with the
      // given values. The pattern depends on the rendered attribute order: type, name, id, value.
      foreach (Match m in Regex.Matches(page, "<input type=\"hidden\" name=\"(__[A-Z]+)\" id=\"\\w+\" value=\"([^\"]*)\""))
        if (m.Groups[1].Value != "__EVENTTARGET" && m.Groups[1].Value != "__EVENTARGUMENT")
          body.Append(m.Groups[1].Value).Append('=').Append(HttpUtility.UrlEncode(m.Groups[2].Value)).Append('&');
      // Each row's hiddenRowValue field is posted as 1 when its index in page order, counted from
      // 0, is in selectedRows, and as 0 otherwise.
      MatchCollection rows = Regex.Matches(page, "name=\"([^\"]+hiddenRowValue)\"");
      for (int i = 0; i < rows.Count; i++)
        body.Append(HttpUtility.UrlEncode(rows[i].Groups[1].Value)).Append('=').Append(Array.IndexOf(selectedRows, i) >= 0 ? "1" : "0").Append('&');
      body.Append("__EVENTTARGET=").Append(HttpUtility.UrlEncode(target)).Append("&__EVENTARGUMENT=").Append(HttpUtility.UrlEncode(argument));
      return host.Request("grid.aspx", body.ToString());
    }

    static string Message(string page)
    {
      return Regex.Match(page, "<span id=\"msg\">([^<]*)</span>").Groups[1].Value.Trim();
    }

    [Fact]
    public void SelectingTwoRowsGivesTheirKeys()
    {
      string page = host.Request("grid.aspx", null);
      Assert.Contains("subject 4", page);
      // Rows 0 and 2 on page 1 give the flags 1,0,1,0,0 and the keys k0 and k2.
      Assert.Equal("selected:1,0,1,0,0 keys:k0,k2", Message(PostBack(page, "", "", 0, 2)));
    }

    [Fact]
    public void NextAndPreviousPageShowTheirRows()
    {
      // Posting np to control$Pages$ raises ChangePage with nextPage, and the handler moves to
      // page 2 and binds rows 5 to 9.
      string second = PostBack(host.Request("grid.aspx", null), "control$Pages$", "np");
      Assert.Contains("page:nextPage", Message(second));
      Assert.Contains("subject 5", second);
      Assert.DoesNotContain("subject 4", second);
      // Row index 1 on page 2 is row 6, so the key is k6. The page number comes back from the
      // page's view state.
      Assert.Equal("selected:0,1,0,0,0 keys:k6", Message(PostBack(second, "", "", 1)));
      string back = PostBack(second, "control$Pages$", "pp");
      // A pending page command makes Page_Load return early, so the message has no selected part.
      Assert.Equal("page:prevPage", Message(back));
      Assert.Contains("subject 0", back);
    }

    [Fact]
    public void ContextMenuChoiceRaisesContextClick()
    {
      string page = host.Request("grid.aspx", null);
      Assert.Contains("__doPostBack('control$cm4','cm4_i", page);
      // Page_Load adds the empty selection first and ContextClick then adds its command, because
      // post-back events are raised after Load.
      Assert.Equal("selected:0,0,0,0,0 keys: context:cm4_i1", Message(PostBack(page, "control$cm4", "cm4_i1")));
    }

    [Fact]
    public void PostBacksOfGridControl2RaiseNothingHere()
    {
      string page = host.Request("grid.aspx", null);
      // Targets naming control2 reach none of control's handlers, so only Page_Load's selection
      // text appears.
      Assert.Equal("selected:0,0,0,0,0 keys:", Message(PostBack(page, "control2$Pages$", "np")));
      Assert.Equal("selected:0,0,0,0,0 keys:", Message(PostBack(page, "control2$ctl01$ctl02", "")));
      Assert.Equal("selected:0,0,0,0,0 keys:", Message(PostBack(page, "rowIDcontrol2_ctl03", "")));
    }

    [Fact]
    public void PostBackFromRowTwentyIsNoSort()
    {
      string page = host.Request("grid.aspx", null);
      // This target under control must not raise SortPage.
      Assert.DoesNotContain("sort:", Message(PostBack(page, "control$ctl21$ctl01", "")));
    }
  }
}
