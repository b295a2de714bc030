/*
 * Runs the Result dialog's mode switch, and the UiMode form, against a product folder copied per
 * test into a temporary root, test-only registry keys, a copy of the IIS store file named by
 * IIS_APPLICATIONHOST and a rules file served through a ConfigurationService. All form work goes
 * through OnFormsThread, one background thread that drains a queue, after EnsureDisplay has made
 * sure an X display exists. Private members such as StartSwitch, m_cs and the form's fields are
 * reached by reflection. Results are read back from the web.config files, the IIS store's sites,
 * the rules through cs and the registry through a new RegistryValues. An in-process remoting
 * channel answers the configuration service URL for the form test, and the tracing tests edit a
 * listener config and a registry key directly.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using MSecUIMode;
using SelraNix.ML.CS;
using Xunit;

namespace BackEnd.Tests
{
  // SwitchBoard (018): the Result dialog's apply run on a product folder made from MSecUIMode/product,
  // the registry keys app.config names, an IIS store file and a rules file of its own. Forms need an X
  // display: without DISPLAY an Xvfb is started, which a shell ends when
  // the test process has gone.
  public class SwitchBoardTests : IDisposable
  {
    /// <summary>
    /// Test-only registry roots; MsKey also serves as the lock object for EnsureDisplay and
    /// ServiceChannel.Serve.
    /// </summary>
    const string MsKey = @"SOFTWARE\BackEndTests\SwitchBoard\MailSecurity\";
    const string SnKey = @"SOFTWARE\BackEndTests\SwitchBoard\SelraNix\";
    /// <summary>
    /// Static so at most one Xvfb is started per test process.
    /// </summary>
    static Process xvfb;
    /// <summary>
    /// Ends with "/" so that paths are built by plain concatenation, as in root + "rules.xml".
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "SwitchBoardTests-" + Guid.NewGuid().ToString("N")) + "/";
    readonly ConfigurationService cs;

    // One display for the whole test process (Windows Forms stays connected to the first one it opens).
    internal static void EnsureDisplay()
    {
      lock (MsKey)
      {
        if (Environment.GetEnvironmentVariable("DISPLAY") == null && xvfb == null)
        {
          // The shell starts Xvfb on display :73 in the background, loops while kill -0 finds this
          // test process, then kills Xvfb by its pid in $!.
          xvfb = Process.Start(new ProcessStartInfo("sh", "-c \"Xvfb :73 -screen 0 800x600x24 & while kill -0 " + Process.GetCurrentProcess().Id + "; do sleep 1; done; kill $!\"") { UseShellExecute = false });
          // Waits up to 50 × 100 ms = 5 s for the display's socket file, then carries on whether
          // or not it appeared.
          for (int i = 0; i < 50 && !File.Exists("/tmp/.X11-unix/X73"); i++) Thread.Sleep(100);
          // DISPLAY is set even when the wait ran out, so later forms use :73 either way.
          Environment.SetEnvironmentVariable("DISPLAY", ":73");
        }
      }
    }

    public SwitchBoardTests()
    {
      EnsureDisplay();
      string repo = AppDomain.CurrentDomain.BaseDirectory;
      while (!File.Exists(Path.Combine(repo, "BackEnd.sln"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
      Copy(Path.Combine(repo, "MSecUIMode/product"), root);
      File.Copy(Path.Combine(repo, "stubs/Microsoft.Web.Administration/applicationHost.config"), root + "applicationHost.config");
      File.Copy(Path.Combine(repo, "Attendant/ConfigurationRules.xml"), root + "rules.xml");
      // The IIS store code reads this variable, so every test works on its own copy of the store
      // file.
      Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST", root + "applicationHost.config");
      // cs reads and writes the root's rules.xml; Apply hands it to the dialog's owner unless a
      // test passes another service.
      cs = new ConfigurationService(root + "rules.xml");

      using (RegistryKey k = Registry.LocalMachine.CreateSubKey(MsKey))
      {
        k.SetValue("Path", root + "MailSecurity/");
        k.SetValue("VirtualDir", "MailSecurity");
        k.SetValue("RssVirtualDir", "MailSecurityRss");
        k.SetValue("WebAddress", "http://localhost:80/MailSecurity");
        k.SetValue("RssWebAddress", "http://localhost:80/MailSecurityRss");
        // Site 1 is the site the directory starts on; the Site(1) checks depend on it.
        k.SetValue("WebSiteNum", 1);
      }
      using (RegistryKey k = Registry.LocalMachine.CreateSubKey(SnKey)) k.SetValue("Path", root);
      Registry.LocalMachine.CreateSubKey(MsKey + "Config").Close();
      Registry.LocalMachine.CreateSubKey(SnKey + "Config").Close();
      Registry.LocalMachine.CreateSubKey(SnKey + @"WwwConf\Config").Close();
      // The switch reads the IIS major version from this key, so it is set to 7 here.
      using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\W3SVC\Parameters")) k.SetValue("MajorVersion", 7);
    }

    public void Dispose()
    {
      // the keys stay: Mono's registry cannot make a key again in the process that deleted it
      Directory.Delete(root, true);
    }

    static void Copy(string from, string to)
    {
      Directory.CreateDirectory(to);
      foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
      foreach (string d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>
    /// Reads the access entries now in the root's web.config files: the configuration and RSS lists
    /// use the same XPath with the RSS flag differing, the quarantine list uses the location
    /// element.
    /// </summary>
    Hashtable Users(int uimode)
    {
      return new Hashtable {
        { "configUsers", UsersAndGroups.ReadCurrentUsers("//configuration/system.web/authorization", root, uimode, false) },
        { "quarUsers", UsersAndGroups.ReadCurrentUsers("//configuration/location/system.web/authorization", root, uimode, false) },
        { "rssUsers", UsersAndGroups.ReadCurrentUsers("//configuration/system.web/authorization", root, uimode, true) } };
    }

    // What UiMode's Apply does once its checks pass: the Result dialog's switch, run on the one thread that
    // makes forms here, with the notice box it shows for local mode closed as a user would. Without users,
    // the dialog's constructor that takes none; service: the configuration service the owner reaches; worker:
    // the switch on a thread of its own, as the dialog's Load runs it, with the dialog's messages handled here.
    void Apply(int switchto, RegistryValues regValues, Hashtable users, ConfigurationService service = null, bool worker = false)
    {
      // Owner, dialog and the switch are all made and run inside this one queued action.
      OnFormsThread(() => {
        using (UiMode owner = new UiMode())
        using (Result result = users == null
          ? new Result(switchto, regValues, new RegistryValues(), TracingOptions.GetTracingOptions(regValues), TracingOptions.GetTracingOptions(regValues))
          : new Result(switchto, regValues, new RegistryValues(), users, TracingOptions.GetTracingOptions(regValues), TracingOptions.GetTracingOptions(regValues)))
        {
          // Puts the configuration service into the owner's private m_cs field, where the switch
          // reaches it.
          typeof(UiMode).GetField("m_cs", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, service ?? cs);
          result.Owner = owner;
          // the box's modal loop goes idle on this thread once it is shown
          EventHandler close = (s, e) => { foreach (Form f in new ArrayList(Application.OpenForms)) if (f != owner && f != result) f.Close(); };
          Application.Idle += close;
          MethodInfo startSwitch = typeof(Result).GetMethod("StartSwitch", BindingFlags.NonPublic | BindingFlags.Instance);
          if (worker)
          {
            // Reading Handle creates the dialog's window on this thread, so calls from the worker
            // that marshal to the dialog come back here.
            IntPtr handle = result.Handle;
            Exception error = null;
            Thread thread = new Thread(() => { try { startSwitch.Invoke(result, null); } catch (TargetInvocationException e) { error = e.InnerException; } });
            thread.Start();
            while (!thread.Join(10)) Application.DoEvents();
            // The worker's exception, unwrapped from the reflection call, is rethrown on the forms
            // thread and so reaches OnFormsThread.
            if (error != null) throw error;
          }
          else
            startSwitch.Invoke(result, null);
          Application.Idle -= close;
        }
      });
    }

    // Mono's Windows Forms crashes when forms are made on more than one thread.
    static readonly System.Collections.Concurrent.BlockingCollection<Action> formsWork = new System.Collections.Concurrent.BlockingCollection<Action>();
    static Thread formsThread;

    /// <summary>
    /// Queues work for the single forms thread, blocks until it has run and rethrows any exception
    /// it threw.
    /// </summary>
    static void OnFormsThread(Action work)
    {
      lock (formsWork)
        if (formsThread == null)
        {
          // The thread runs queued actions until the process ends; being a background thread, it
          // does not keep the process alive.
          formsThread = new Thread(() => { foreach (Action a in formsWork.GetConsumingEnumerable()) a(); }) { IsBackground = true };
          formsThread.Start();
        }
      Exception error = null;
      using (ManualResetEvent done = new ManualResetEvent(false))
      {
        // The catch stores the exception so that done.Set always runs and the caller is never left
        // waiting.
        formsWork.Add(() => { try { work(); } catch (Exception e) { error = e; } done.Set(); });
        done.WaitOne();
      }
      // Wrapping keeps the forms thread's exception, with its own stack, as the inner exception.
      if (error != null) throw new Exception("on the forms thread", error);
    }

    int UiModeValue()
    {
      // Reads UIMODE from the general rule through cs, the same rules file the switch writes.
      IRule rule = cs.Read("Rule://general/<General>");
      return Convert.ToInt32(rule.GetValue("UIMODE"));
    }

    XmlElement Site(int id)
    {
      XmlDocument doc = new XmlDocument();
      doc.Load(root + "applicationHost.config");
      // Returns the site element with that id from a fresh load of the IIS store file, or null
      // when there is none.
      return (XmlElement)doc.SelectSingleNode("//site[@id='" + id + "']");
    }

    [Fact]
    public void ApplyToLocalModeOnAnotherSiteAndBackToIis()
    {
      string iisConfig = File.ReadAllText(root + "WwwConf/web.config");
      string localConfig = File.ReadAllText(root + "WwwConf/web.config.cassini");
      RegistryValues rv = new RegistryValues();
      rv.WebSiteNumber = 2;
      // Switches to mode 1 with site 2 chosen in the values and the users read for mode 0.
      Apply(1, rv, Users(0));

      Assert.Equal(localConfig, File.ReadAllText(root + "WwwConf/web.config"));
      Assert.Equal(iisConfig, File.ReadAllText(root + "WwwConf/web.config.iis"));
      // the configuration directory leaves the site it was on, the RSS directory moves to site 2
      Assert.Null(Site(1).SelectSingleNode("application[@path='/MailSecurity']"));
      Assert.Null(Site(1).SelectSingleNode("application[@path='/MailSecurityRss']"));
      Assert.NotNull(Site(2).SelectSingleNode("application[@path='/MailSecurityRss']"));
      Assert.Equal(1, UiModeValue());
      // A new RegistryValues reads the registry, so this checks the stored site number.
      Assert.Equal(2, new RegistryValues().WebSiteNumber);
      Assert.Contains("Enabled=\"true\"", File.ReadAllText(root + "Data/asettings.xml"));

      // Switches back to mode 0 with the users read for mode 1, starting from the values now in
      // the registry.
      Apply(0, new RegistryValues(), Users(1));

      Assert.Contains("<authentication mode=\"Windows\" />", File.ReadAllText(root + "WwwConf/web.config"));
      Assert.Equal(localConfig, File.ReadAllText(root + "WwwConf/web.config.cassini"));
      Assert.False(File.Exists(root + "WwwConf/web.config.iis"));
      Assert.Equal(root + "WwwConf", Site(2).SelectSingleNode("application[@path='/MailSecurity']/virtualDirectory/@physicalPath").Value);
      Assert.Equal(0, UiModeValue());
      Assert.Contains("Enabled=\"false\"", File.ReadAllText(root + "Data/asettings.xml"));
      Assert.Equal("[InternetShortcut]\nURL=http://localhost:80/MailSecurity\n", File.ReadAllText(root + "MailSecurity/LANDETROMailSecurity.url"));
    }

    [Fact]
    public void AccessEntriesAreWrittenBeforeTheClosingDenyAndReadBack()
    {
      Hashtable users = Users(0);
      ((ArrayList)users["configUsers"]).Add(new UserObject { Name = @"EXAMPLE\jsmith", Type = "users", Access = true });
      ((ArrayList)users["rssUsers"]).Add(new UserObject { Name = @"EXAMPLE\Auditors", Type = "roles", Access = false });
      RegistryValues rv = new RegistryValues();
      rv.VirtualDirectory = "MailSec2";
      // Applies mode 0 with one added configuration entry, one added RSS entry and the directory
      // renamed to MailSec2.
      Apply(0, rv, users);

      XmlDocument doc = new XmlDocument();
      doc.Load(root + "WwwConf/web.config");
      XmlNodeList rules = doc.SelectNodes("/configuration/system.web/authorization/*");
      Assert.Equal(new[] { "allow roles=BUILTIN\\Administrators", "allow users=EXAMPLE\\jsmith", "deny users=*" },
        new[] { Rule(rules[0]), Rule(rules[1]), Rule(rules[2]) });
      // Exactly three rules: the copied entry, the added user and the closing deny.
      Assert.Equal(3, rules.Count);
      doc.Load(root + "MailSecurity/WwwRss/web.config");
      // The RSS directory keeps its own web.config under MailSecurity/WwwRss; its first rule is
      // the added deny.
      Assert.Equal("deny roles=EXAMPLE\\Auditors", Rule(doc.SelectSingleNode("/configuration/system.web/authorization/*")));
      // read back as the next start does: the closing catch-all is not one of the entries
      Assert.Equal(2, UsersAndGroups.ReadCurrentUsers("//configuration/system.web/authorization", root, 0, false).Count);
      // the renamed directory is in the IIS store, the old name is gone
      Assert.NotNull(Site(1).SelectSingleNode("application[@path='/MailSec2']"));
      Assert.Null(Site(1).SelectSingleNode("application[@path='/MailSecurity']"));
      // it takes Windows authentication only
      XmlNode auth = Site(1).OwnerDocument.SelectSingleNode("//location[@path='Default Web Site/MailSec2']/system.webServer/security/authentication");
      Assert.Equal("true", auth?.SelectSingleNode("windowsAuthentication/@enabled")?.Value);
      Assert.Equal("false", auth?.SelectSingleNode("anonymousAuthentication/@enabled")?.Value);
    }

    [Fact]
    public void ApplyWithoutUsersMovesTheDirectory()
    {
      RegistryValues rv = new RegistryValues();
      rv.VirtualDirectory = "MailSec2";
      Apply(0, rv, null);

      Assert.NotNull(Site(1).SelectSingleNode("application[@path='/MailSec2']"));
      Assert.Null(Site(1).SelectSingleNode("application[@path='/MailSecurity']"));
      Assert.Equal("MailSec2", new RegistryValues().VirtualDirectory);
    }

    [Fact]
    public void ApplyOnTheDialogsWorkerThreadLeavesTheControlsToTheirThread()
    {
      RegistryValues rv = new RegistryValues();
      rv.VirtualDirectory = "MailSec2";
      bool check = Control.CheckForIllegalCrossThreadCalls;
      Control.CheckForIllegalCrossThreadCalls = true;
      try
      {
        Apply(0, rv, Users(0), null, true);
      }
      finally
      {
        Control.CheckForIllegalCrossThreadCalls = check;
      }
      Assert.Equal("MailSec2", new RegistryValues().VirtualDirectory);
    }

    [Fact]
    public void UiModeNotStoredTheOtherStepsStillRun()
    {
      // A configuration service on a rules file that does not exist.
      ConfigurationService missing = new ConfigurationService(root + "no-rules.xml");
      RegistryValues rv = new RegistryValues();
      rv.VirtualDirectory = "MailSec2";
      Apply(0, rv, Users(0), missing);
      Assert.Equal("MailSec2", new RegistryValues().VirtualDirectory);
      // Even without a stored UI mode, the renamed directory's SSL flags are written to the IIS
      // store.
      Assert.Equal("None", Site(1).OwnerDocument.SelectSingleNode("//location[@path='Default Web Site/MailSec2']/system.webServer/security/access/@sslFlags")?.Value);

      rv = new RegistryValues();
      rv.WebSiteNumber = 2;
      Apply(1, rv, Users(0), missing);
      Assert.Equal(2, new RegistryValues().WebSiteNumber);
    }

    [Fact]
    public void SwitchWithoutTheLocalConfigKeepsWebConfig()
    {
      string iisConfig = File.ReadAllText(root + "WwwConf/web.config");
      // Without web.config.cassini the switch to mode 1 has no local config to put in place.
      File.Delete(root + "WwwConf/web.config.cassini");
      Apply(1, new RegistryValues(), Users(0));

      Assert.Equal(iisConfig, File.ReadAllText(root + "WwwConf/web.config"));
    }

    [Fact]
    public void FormLoadsWithoutSitesAndOkKeepsItOpenWhenApplyRefuses()
    {
      // the IIS store can't be read, so no sites are listed
      Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST", root + "missing.config");
      // The form reaches its configuration service over remoting; this answers that URL in
      // process.
      ServiceChannel.Serve(cs);
      OnFormsThread(() => {
        using (UiMode form = new UiMode())
        {
          EventHandler close = (s, e) => { foreach (Form f in new ArrayList(Application.OpenForms)) if (f != form) f.Close(); };
          Application.Idle += close;
          try
          {
            form.Show();
            // Three user lists are loaded even though no sites could be read.
            Assert.Equal(3, ((Hashtable)typeof(UiMode).GetField("users", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Count);

            // both directories named the same: Apply refuses, OK keeps the edits
            ((TextBox)typeof(UiMode).GetField("TXB_RssVirtualDir", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text = "MailSecurity";
            // Calls the OK button's handler directly, with a null sender, as a click would.
            typeof(UiMode).GetMethod("BTN_OK_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
            Assert.True(form.Visible);
          }
          finally
          {
            Application.Idle -= close;
          }
        }
      });
    }

    // Serves the configuration service that UiMode reaches at tcp://localhost:8013/ConfigurationServices in
    // this process, so the test opens no port.
    class ServiceChannel : IChannelSender, IMessageSink
    {
      static ServiceChannel channel;
      ConfigurationService service;

      /// <summary>
      /// Registers the channel once per process; later calls only change which service answers.
      /// </summary>
      internal static void Serve(ConfigurationService service)
      {
        lock (MsKey)
          if (channel == null) ChannelServices.RegisterChannel(channel = new ServiceChannel(), false);
        channel.service = service;
      }

      public string ChannelName { get { return "SwitchBoardTests"; } }
      public int ChannelPriority { get { return 100; } }
      /// <summary>
      /// Returns null for any URL; calls reach this channel through CreateMessageSink only.
      /// </summary>
      public string Parse(string url, out string objectURI) { objectURI = null; return null; }
      public IMessageSink CreateMessageSink(string url, object remoteChannelData, out string objectURI)
      {
        objectURI = url;
        // Only the configuration service URL gets this sink; null for any other URL leaves it to
        // other channels.
        return url == "tcp://localhost:8013/ConfigurationServices" ? this : null;
      }
      public IMessageSink NextSink { get { return null; } }
      /// <summary>
      /// Runs the call directly on the in-process service object and returns its reply.
      /// </summary>
      public IMessage SyncProcessMessage(IMessage msg) { return RemotingServices.ExecuteMessage(service, (IMethodCallMessage)msg); }
      public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink) { throw new NotSupportedException(); }
    }

    static string Rule(XmlNode n)
    {
      // Uses the element name and only its first attribute; an allow element with roles
      // BUILTIN\Administrators gives "allow roles=BUILTIN\Administrators".
      return n.Name + " " + n.Attributes[0].Name + "=" + n.Attributes[0].Value;
    }

    [Fact]
    public void TracingOffCommentsOutEveryListener()
    {
      // The SwitchBoard config file with two trace listeners that the tracing option reads and
      // edits.
      string config = root + "MailSecurity/SwitchBoard.exe.config";
      File.WriteAllText(config, "<configuration><system.diagnostics><trace><listeners>" +
        "<add name=\"a\" type=\"System.Diagnostics.TextWriterTraceListener\" initializeData=\"a.log\" />" +
        "<add name=\"b\" type=\"System.Diagnostics.TextWriterTraceListener\" initializeData=\"b.log\" />" +
        "</listeners></trace></system.diagnostics></configuration>");
      RegistryValues rv = new RegistryValues();
      TracingOptions options = TracingOptions.GetTracingOptions(rv);
      TracingItem item = Find(options);
      Assert.True(item.Enabled);

      item.Enabled = false;
      // Turning the option off saves each listener as a comment, and turning it on restores them
      // as add elements.
      options.Save();
      Assert.False(Find(TracingOptions.GetTracingOptions(rv)).Enabled);
      XmlDocument doc = new XmlDocument();
      doc.Load(config);
      Assert.Equal(0, doc.SelectNodes("//listeners/add").Count);
      Assert.Equal(2, doc.SelectNodes("//listeners/comment()").Count);

      item.Enabled = true;
      options.Save();
      doc.Load(config);
      Assert.Equal(2, doc.SelectNodes("//listeners/add").Count);
    }

    [Fact]
    public void TracingKeyMissingReadsOffAndIsMadeOnSave()
    {
      // A fresh key name per run, so the key does not exist when the item is first read.
      string key = @"SOFTWARE\BackEndTests\SwitchBoard\Missing" + Guid.NewGuid().ToString("N");
      TracingItem item = new TracingItem(new[] { new TracingValue(key, TracingTypes.RegistryKey) }, "Scan engine");
      Assert.False(item.Enabled);

      item.Enabled = true;
      // Saves an options object that holds only this item, which creates the key.
      new TracingOptions { TracingItems = new ArrayList { item } }.Save();
      Assert.True(new TracingItem(new[] { new TracingValue(key, TracingTypes.RegistryKey) }, "Scan engine").Enabled);
      Registry.LocalMachine.DeleteSubKey(key);
    }

    static TracingItem Find(TracingOptions options)
    {
      // Returns the item with that display name, or null when the options have none.
      foreach (TracingItem t in options.TracingItems)
        if (t.DisplayName == "LANDETRO MailSecurity SwitchBoard") return t;
      return null;
    }
  }
}
