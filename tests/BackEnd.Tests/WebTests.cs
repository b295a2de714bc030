/*
 * Builds a throwaway deployment for the page tests and drives it over HTTP. WebSiteFixture creates
 * a store in a fresh temp directory and adds two filter rows through isql-fb. It then copies the
 * Attendant build and rewrites its data path and port, starts it under mono, and waits for its
 * first output line. Next it copies WwwConf, points the tree and web.config at that port, launches
 * start-web.sh and polls until a page answers. xUnit gives every test in WebTests the same fixture
 * instance, so a change to the store made by one test is seen by the later ones.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BackEnd.Tests
{
  /// <summary>
  /// A copy of WwwConf served by scripts/start-web.sh on free ports, with the back-end service
  /// (Attendant) on its own port over a new store holding two user filters.
  /// </summary>
  public class WebSiteFixture : IDisposable
  {
    /// <summary>
    /// Base address ending in a slash; Get, Send and Post append a relative path to it.
    /// </summary>
    public readonly string Url;
    /// <summary>
    /// Root of every file the fixture creates or copies; Dispose deletes it recursively.
    /// </summary>
    private readonly string _temp;
    private readonly string _site;
    private readonly string _service;
    private readonly Process _script;
    private readonly Process _attendant;

    public WebSiteFixture()
    {
      string root = AppDomain.CurrentDomain.BaseDirectory;
      // Climbs from the test output folder to the folder holding BackEnd.sln, whose Attendant,
      // WwwConf and scripts subfolders are used below.
      while (!File.Exists(Path.Combine(root, "BackEnd.sln")))
        root = Path.GetDirectoryName(root);
      // Each call lets the operating system pick an unused loopback port.
      int servicePort = FreePort(), webPort = FreePort(), fcgiPort = FreePort();
      // The "N" format gives 32 hex digits without hyphens, so each fixture gets its own
      // directory.
      _temp = Path.Combine(Path.GetTempPath(), "webtests-" + Guid.NewGuid().ToString("N"));

      // the store, with two user filters beside the built-in ones
      string output;
      QSSFBCreateTests.Create(_temp, out output);
      // isql-fb runs the SQL statements written to its redirected standard input against the
      // filter database.
      ProcessStartInfo isql = new ProcessStartInfo("isql-fb", "-q -user SA -password pass \"" + Path.Combine(_temp, "QuarStoreFB", "Filters", "qss2filters.fdb") + "\"");
      isql.UseShellExecute = false;
      isql.RedirectStandardInput = true;
      using (Process p = Process.Start(isql))
      {
        p.StandardInput.WriteLine("INSERT INTO quarfilterprops (fltid, fltdisplayname, fltdefstring) VALUES ('f1', 'Big senders', '<xml></xml>');");
        // The raw ampersand is stored as is; the tree test expects it HTML-encoded as &amp;.
        p.StandardInput.WriteLine("INSERT INTO quarfilterprops (fltid, fltdisplayname, fltdefstring) VALUES ('f2', 'Spam & junk', '<xml></xml>');");
        p.StandardInput.WriteLine("COMMIT;");
        // Closing input ends the isql session, and waiting for exit makes sure the committed rows
        // are in place before the service opens the store.
        p.StandardInput.Close();
        p.WaitForExit();
      }

      // the back-end service on its own port, over that store
      _service = Path.Combine(_temp, "Attendant");
      Copy(Path.Combine(root, "Attendant", "bin", "Debug", "net48"), _service);
      string config = Path.Combine(_service, "SelraNix.ML.SVC.Attendant.exe.config");
      // Plain string replacement over the whole config, so every occurrence of the data path and
      // of 8013 changes.
      File.WriteAllText(config, File.ReadAllText(config).Replace("/var/lib/backend", _temp).Replace("8013", servicePort.ToString()));
      ProcessStartInfo service = new ProcessStartInfo("mono", "SelraNix.ML.SVC.Attendant.exe");
      service.WorkingDirectory = _service;
      service.UseShellExecute = false;
      service.RedirectStandardOutput = true;
      _attendant = Process.Start(service);
      // The service's first line of standard output serves as its readiness signal; if it exits
      // without writing, ReadLine returns null and setup goes on.
      _attendant.StandardOutput.ReadLine();

      // the site, its tree and licence service pointed at that service
      _site = Path.Combine(_temp, "WwwConf");
      Copy(Path.Combine(root, "WwwConf"), _site);
      Replace(Path.Combine(_site, "xml", "tree.xml"), "localhost:8013", "localhost:" + servicePort);
      Replace(Path.Combine(_site, "web.config"), "localhost:8013", "localhost:" + servicePort);
      // Adds an XML comment and a Restore string containing quotes and a newline, which
      // WindowStringsReachTheScriptPastCommentsAndQuotes expects to see escaped in the page
      // script.
      Replace(Path.Combine(_site, "RadControls", "Window", "Localization", "en-US", "Main.xml"), "<Localization>",
        "<Localization>\n  <!-- window buttons -->\n  <String id=\"Restore\">Restore the \"normal\"\nsize</String>");
      ProcessStartInfo psi = new ProcessStartInfo("bash", Path.Combine(root, "scripts", "start-web.sh"));
      psi.UseShellExecute = false;
      // The site folder and both ports reach start-web.sh only through these environment
      // variables.
      psi.EnvironmentVariables["WEB_SITE"] = _site;
      psi.EnvironmentVariables["WEB_PORT"] = webPort.ToString();
      psi.EnvironmentVariables["FCGI_PORT"] = fcgiPort.ToString();
      _script = Process.Start(psi);
      Url = "http://127.0.0.1:" + webPort + "/";
      // Up to 120 attempts 500 ms apart, about a minute; if none succeeds the constructor still
      // returns and the tests fail on their own requests.
      for (int i = 0; i < 120; i++)
      {
        try { Get("top.aspx"); return; }
        catch (WebException) { Thread.Sleep(500); }
      }
    }

    public string ServiceLog
    {
      get
      {
        // FileShare.ReadWrite lets the log be read while the running service still holds it open
        // for writing.
        using (FileStream f = new FileStream(Path.Combine(_service, "SelraNix.ML.SVC.Attendant.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (StreamReader r = new StreamReader(f))
          return r.ReadToEnd();
      }
    }

    public string Get(string path)
    {
      using (WebClient client = new WebClient())
        return client.DownloadString(Url + path);
    }

    /// <summary>
    /// A null form sends a GET. Redirects are not followed, so a 302 reaches the caller, who must
    /// dispose the response.
    /// </summary>
    public HttpWebResponse Send(string path, string form)
    {
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url + path);
      request.AllowAutoRedirect = false;
      if (form != null)
      {
        request.Method = "POST";
        request.ContentType = "application/x-www-form-urlencoded";
        byte[] body = Encoding.ASCII.GetBytes(form);
        using (Stream s = request.GetRequestStream())
          s.Write(body, 0, body.Length);
      }
      return (HttpWebResponse)request.GetResponse();
    }

    /// <summary>
    /// Makes an ASP.NET postback by copying the hidden __VIEWSTATE and __EVENTVALIDATION values
    /// from a page fetched earlier; fields must already be URL-encoded. For example value="a/+"
    /// becomes &amp;__VIEWSTATE=a%2F%2B, and a field missing from the page is left out.
    /// </summary>
    public string Post(string path, string page, string fields)
    {
      string form = fields;
      foreach (string name in new string[] { "__VIEWSTATE", "__EVENTVALIDATION" })
      {
        // Matches only when the value attribute directly follows the id attribute.
        Match m = Regex.Match(page, "id=\"" + name + "\" value=\"([^\"]*)\"");
        if (m.Success)
          form += "&" + name + "=" + Uri.EscapeDataString(m.Groups[1].Value);
      }
      using (HttpWebResponse response = Send(path, form))
      using (StreamReader reader = new StreamReader(response.GetResponseStream()))
        return reader.ReadToEnd();
    }

    public void Dispose()
    {
      // The script gets SIGTERM through the kill command, while the service process is killed
      // directly; both get up to ten seconds to exit.
      Process.Start("kill", "-TERM " + _script.Id).WaitForExit();
      _script.WaitForExit(10000);
      _attendant.Kill();
      _attendant.WaitForExit(10000);
      Directory.Delete(_temp, true);
    }

    private static int FreePort()
    {
      TcpListener l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      int port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return port;
    }

    private static void Copy(string from, string to)
    {
      // File.Copy without overwrite expects a target that is still empty, which the fresh temp
      // directory provides.
      Directory.CreateDirectory(to);
      foreach (string f in Directory.GetFiles(from))
        File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
      foreach (string d in Directory.GetDirectories(from))
        Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    private static void Replace(string file, string from, string to)
    {
      File.WriteAllText(file, File.ReadAllText(file).Replace(from, to));
    }
  }

  public class WebTests : IClassFixture<WebSiteFixture>
  {
    private readonly WebSiteFixture _site;

    public WebTests(WebSiteFixture site)
    {
      _site = site;
    }

    [Fact]
    public void TreeShowsSearchFoldersAndRemovesOne()
    {
      string page = _site.Get("navigation.aspx");
      Assert.Contains("> Today</a>", page);
      Assert.Contains("href=\"MailSecurity/quarantine.aspx?folderID=f1\"", page);
      Assert.Contains("> Big senders</a>", page);
      Assert.Contains("> Spam &amp; junk</a>", page);
      // The All items node must not carry the user-folder context menu.
      Assert.DoesNotContain("folderID=allitems\" target=\"content\" onclick=\"RadTreeSelect(this)\" oncontextmenu=\"return RadTreeShowMenu(event,this,'TreeView_UserFolder'", page);

      // Quarantine is node 0; Today, Yesterday, This week, Big senders are its nodes 0..3.
      string after = _site.Post("navigation.aspx", page, "__EVENTTARGET=TreeView&__EVENTARGUMENT=" + Uri.EscapeDataString("RemoveFilter:0.3"));
      // Removing node 0.3 drops Big senders and leaves the tree selecting All items.
      Assert.DoesNotContain("Big senders", after);
      Assert.Contains("> Spam &amp; junk</a>", after);
      Assert.Contains("SelectNode('MailSecurity/quarantine.aspx?folderID=allitems')", after);
      // A fresh GET checks that the removal reached the store and not just the postback response.
      Assert.DoesNotContain("Big senders", _site.Get("navigation.aspx"));
    }

    [Fact]
    public void RedirectNodeSendsBrowserToItsUrl()
    {
      using (HttpWebResponse response = _site.Send("Links/overview.aspx", null))
      {
        // Found is status 302, seen only because Send does not follow redirects.
        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        Assert.Equal("/example.aspx", response.Headers["Location"]);
      }
    }

    [Fact]
    public void ContextPageIsLaidOutInMasterAndKeepsPostedValues()
    {
      string page = _site.Get("example.aspx");
      string after = _site.Post("example.aspx", page, "txtName=hello&btnSend=Send");
      Assert.Contains("<div class=\"masterTitle\">Example</div>", after);
      // \s* allows any whitespace between the context div and the posted text box.
      Assert.Matches("<div class=\"masterContext\">\\s*<input type=\"text\" value=\"hello\" name=\"txtName\"", after);
      Assert.Contains("<span id=\"lblEcho\">Sent: hello</span>", after);
      Assert.Contains("RadWindowNamespace.AddWindow(\"RadWindowManager1\", { id: \"evalWindow\"", after);
    }

    [Fact]
    public void WindowStringsReachTheScriptPastCommentsAndQuotes()
    {
      string page = _site.Get("example.aspx");
      Assert.Contains("loc[\"Close\"] = \"Close\";", page);
      Assert.Contains("loc[\"Restore\"] = \"Restore the \\\"normal\\\"\\nsize\";", page);
    }

    [Fact]
    public void WindowVersionFormatsWithoutFormatString()
    {
      // Formatting through "{0}" must give the same text as ToString.
      Assert.Equal(Telerik.RadWindowUtils.RadControl.Version.ToString(), string.Format("{0}", Telerik.RadWindowUtils.RadControl.Version));
    }

    [Fact]
    public void ReminderSaysEvaluationExpiredAndBuyButtonCallsHome()
    {
      string page = _site.Get("example.aspx");
      // The fixture's licence service reports zero days left and empty buy and evaluation
      // addresses.
      Assert.Contains("daysleft= 0; buyaddress= ''; evaladdress= ''; isextended= 'False';", page);
      Assert.Contains("isNfr='False';</script>", page);
      Assert.Contains("/RadControls/Window/Skins/Blue/Window.css", page);

      string warning = _site.Get("warning.aspx?daysleft=0&isextended=False&dtExp=&isNfr=False");
      Assert.Contains("Your evaluation has expired.", warning);
      Assert.Contains("To keep using the product, buy a licence.", warning);

      // The .x and .y coordinates post a click on the image button, which should make the service
      // log a callHome(5) entry.
      _site.Post("warning.aspx?daysleft=0&isextended=False&dtExp=&isNfr=False", warning, "ibtn_Image.x=3&ibtn_Image.y=3");
      Assert.Contains("callHome(5)", _site.ServiceLog);
    }
  }
}
