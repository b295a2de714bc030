/*
 * Builds a quarantine store in a temporary root, runs the Attendant service from a copy of its
 * build against it, and fills the store over .NET remoting before any test runs. The service's
 * config is rewritten to point at the root, a private rules file and a free loopback port; the
 * fixture waits for the service's first output line, adds the items, reads the filter ids, then
 * kills the service so the store's files are free for the examples program. Tests share that one
 * fixture. They read its recorded results, run Examples.exe verbs through Example, query the items
 * database through Items and read release and notification files from Pickup. Mutating verbs each
 * act on their own item letter.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using MEC;
using SelraNix.ML.QSS;
using Xunit;

namespace BackEnd.Tests
{
  // A store made by QSSFBCreate, the back-end service started on it as the README says, and items
  // added over remoting from this process; then the service is stopped, so that the quarantine
  // example can open the store.
  public class ServiceFixture : IDisposable
  {
    /// <summary>
    /// Root is the temporary store root; Bin holds the copied service build; Config is the
    /// rewritten service config, which Example also hands to the examples program; Pickup is where
    /// released and notification messages are written.
    /// </summary>
    public string Root, Bin, Config, Pickup;
    /// <summary>
    /// Added gathers the results of the first ten adds with |=, so one assertion covers them all;
    /// AddedAgain holds only the second add of item A.
    /// </summary>
    public QSSRESULT Added, AddedAgain;
    /// <summary>
    /// Filled through the ref argument of getFilterIdList while the service is still running.
    /// </summary>
    public ArrayList FilterIds;

    static string Repo(string dir)
    {
      // Resolves from the test's own output directory five levels up, then into the named
      // project's bin/Debug/net48 build, so it depends on that folder layout.
      return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../..", dir, "bin/Debug/net48"));
    }

    public ServiceFixture()
    {
      string output;
      // The store must exist before the config below points the service at Root.
      Root = QSSFBCreateTests.TempRoot();
      QSSFBCreateTests.Create(Root, out output);
      Pickup = Path.Combine(Root, "pickup");
      Directory.CreateDirectory(Pickup);
      Bin = Path.Combine(Root, "bin");
      Copy(Repo("Attendant"), Bin);
      // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at once
      // so the service can bind that port itself.
      TcpListener free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      int port = ((IPEndPoint)free.LocalEndpoint).Port;
      free.Stop();
      Config = Path.Combine(Bin, "SelraNix.ML.SVC.Attendant.exe.config");
      // Each Replace works on the shipped config text: the store path becomes Root, the port 8013
      // becomes the free port, and the empty RulesPath setting points at Root/rules.xml.
      File.WriteAllText(Config, File.ReadAllText(Config).Replace("/var/lib/backend", Root).Replace("8013", port.ToString())
        .Replace("key=\"RulesPath\" value=\"\"", "key=\"RulesPath\" value=\"" + Root + "/rules.xml\""));
      // The service then reads its own copy of the shipped ConfigurationRules.xml, with the text
      // ">3<" changed to ">0<", instead of the file in Bin.
      File.WriteAllText(Path.Combine(Root, "rules.xml"), File.ReadAllText(Path.Combine(Bin, "ConfigurationRules.xml")).Replace(">3<", ">0<"));

      ProcessStartInfo psi = new ProcessStartInfo("mono", "SelraNix.ML.SVC.Attendant.exe");
      psi.WorkingDirectory = Bin;
      psi.UseShellExecute = false;
      psi.RedirectStandardOutput = true;
      // Mono's MONO_IOMAP=all maps Windows-style path separators and file name case, which the
      // service's paths may use.
      psi.EnvironmentVariables["MONO_IOMAP"] = "all";
      using (Process service = Process.Start(psi))
      {
        // ReadLine blocks until the service writes its first line; no remote call is made before
        // it reports that it is listening.
        Assert.Contains("listening", service.StandardOutput.ReadLine());
        // Activator.GetObject only builds a proxy for the URL; the connection happens on the first
        // call through it.
        IQuarantineStore store = (IQuarantineStore)Activator.GetObject(typeof(IQuarantineStore), "tcp://localhost:" + port + "/QuarantineStore");
        IQuarInput input = store.getQuarInput();
        // Seven items with the defaults: source class 10, multipart type 1 and sender properties
        // set.
        foreach (string item in new string[] { "A", "B", "C", "D", "E", "F", "G" })
          Added |= Add(input, item);
        // H has no sender properties, T a different source class and Z multipart type 0; the
        // approve and missing-data tests rely on these.
        Added |= Add(input, "H", 10u, 1u, false);
        Added |= Add(input, "T", 20u);
        Added |= Add(input, "Z", 10u, 0u);
        // Repeats A after every other add so the store already holds it and the result should be a
        // duplicate.
        AddedAgain = Add(input, "A");
        store.getQuarFilterManager().getFilterIdList(ref FilterIds);
        // Waiting for exit after Kill ensures the store files are released before any test opens
        // the store.
        service.Kill();
        service.WaitForExit();
      }
    }

    /// <summary>
    /// Writes a two-part raw message for the item, each part tagged with a PartID header (for "C":
    /// "C-p1" and "C-p2"), the second being a base64 attachment named v&amp;x.exe, then adds it
    /// with a property table whose threat report ties threat "C-t1" to part "C-p2".
    /// </summary>
    QSSRESULT Add(IQuarInput input, string item, uint sourceClass = 10u, uint multiPartType = 1u, bool sender = true)
    {
      string raw = Path.Combine(Root, item + ".eml");
      File.WriteAllText(raw, "From: Alice <alice@example.com>\r\nTo: bob@localhost\r\nSubject: Invoice\r\nMessage-ID: <m1@example.com>\r\n"
        + "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"BB\"\r\n\r\n--BB\r\nContent-Type: text/plain\r\n"
        + "X-EC0D2A8E-5CB7-4969-9C36-46D859D137BE-PartID: " + item + "-p1\r\n\r\nHello body\r\n--BB\r\n"
        + "Content-Type: application/octet-stream; name=\"v&x.exe\"\r\nContent-Disposition: attachment; filename=\"v&x.exe\"\r\n"
        + "Content-Transfer-Encoding: base64\r\nX-EC0D2A8E-5CB7-4969-9C36-46D859D137BE-PartID: " + item + "-p2\r\n\r\nTVqQAAMAAAAEAAAA\r\n--BB--\r\n");
      Hashtable props = new Hashtable();
      // Ids are wrapped in braces, so item "A" is stored as "{A}", which is the form the SQL
      // checks and Example use.
      props[ItemSchema.PROPID_ItemId] = "{" + item + "}";
      props[ItemSchema.PROPID_ItemSourceClassId] = sourceClass;
      props[ItemSchema.PROPID_ItemSourceId] = 1u;
      props[ItemSchema.PROPID_ItemMultiPartType] = multiPartType;
      if (sender)
      {
        props[ItemSchema.PROPID_ItemSenderName] = "Alice";
        props[ItemSchema.PROPID_ItemSenderAddrType] = "SMTP";
        props[ItemSchema.PROPID_ItemSenderEmailAddress] = "alice@example.com";
      }
      props[ItemSchema.PROPID_ItemAddrTo] = "SMTP:bob@localhost;";
      props[ItemSchema.PROPID_ItemSubject] = "Invoice";
      props[ItemSchema.PROPID_ItemThreatReport] = "<ThreatReport><threat><threatid>" + item + "-t1</threatid><partid>" + item + "-p2</partid><threatpluginid>5</threatpluginid>"
        + "<threatpriority>10</threatpriority><threatdetail>Virus X</threatdetail><threatinfringedruleid>rule-7</threatinfringedruleid></threat></ThreatReport>";
      string error = null;
      // The error text comes back through the ref argument and is not read here; only the result
      // code is returned.
      return input.addQuarItem(props, raw, ref error);
    }

    static void Copy(string from, string to)
    {
      // File.Copy without overwrite throws if a target exists, so this expects a fresh
      // destination.
      Directory.CreateDirectory(to);
      foreach (string f in Directory.GetFiles(from))
        File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
      foreach (string d in Directory.GetDirectories(from))
        Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    // Runs the quarantine example verb on the store, the way the README says.
    public string Example(string operation, string item, string part = "")
    {
      // For Example("getitempartdata", "A", "1") the arguments become: "<examples>/Examples.exe"
      // quarantine "<Config>" getitempartdata {A} 1; with no part the line ends in a space.
      ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Repo("examples"), "Examples.exe") + "\" quarantine \"" + Config + "\" " + operation + " {" + item + "} " + part);
      psi.WorkingDirectory = Bin;
      psi.UseShellExecute = false;
      psi.RedirectStandardOutput = true;
      psi.EnvironmentVariables["MONO_IOMAP"] = "all";
      using (Process p = Process.Start(psi))
      {
        // Reading all output before WaitForExit keeps a full output pipe from blocking the child.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
      }
    }

    public object Items(string sql)
    {
      // Runs one statement on the items database and returns a single value; tests also use it for
      // DELETE.
      return QSSFBCreateTests.Scalar(Path.Combine(Root, "QuarStoreFB", "MetaData", "qss2items.fdb"), sql);
    }

    public string Released(string item)
    {
      // The release file for an item has a fixed name prefix plus "{item}.eml"; reading it throws
      // if the verb wrote none.
      return File.ReadAllText(Path.Combine(Pickup, "skip-b2b5bce4-6a79-4ec2-a38d-130b5abf61cc-qss-approval-item-{" + item + "}.eml"));
    }

    public void Dispose()
    {
      // Removes the store, the service copy, raw messages and the pickup folder in one recursive
      // delete.
      Directory.Delete(Root, true);
    }
  }

  /// <summary>
  /// One ServiceFixture is built for all tests in this class, so the service runs once and items
  /// are shared.
  /// </summary>
  public class ServiceTests : IClassFixture<ServiceFixture>
  {
    ServiceFixture f;

    public ServiceTests(ServiceFixture fixture)
    {
      f = fixture;
    }

    [Fact]
    public void AddedItemIsStoredWithPartsAndMSecPropsAndASecondAddIsADuplicate()
    {
      Assert.Equal(QSSRESULT.SUCCESS, f.Added);
      Assert.Equal(QSSRESULT.QSSRESULT_NO_INSERT_DUPLICATE, f.AddedAgain);
      // Each raw message carries two parts, so two part rows are expected for A.
      Assert.Equal(2, Convert.ToInt32(f.Items("SELECT count(*) FROM quaritemparts WHERE itemid='{A}'")));
      Assert.Equal("alice@example.com", f.Items("SELECT itemsenderemailaddress FROM msecitemprops WHERE itemid='{A}'"));
      Assert.Equal("rule-7", f.Items("SELECT threatinfringedruleid FROM msecitemthreats WHERE threatid='A-t1'"));
      Assert.Contains("allitems", f.FilterIds.ToArray());
    }

    [Fact]
    public void ItemDataAndOnePartsDataComeBack()
    {
      Assert.Contains("Hello body", f.Example("getitemdata", "A"));
      string part = f.Example("getitempartdata", "A", "1");
      Assert.Contains("getitempartdata {A}: OK", part);
      Assert.Contains("MZ", part);
    }

    [Fact]
    public void ApproveWritesTheReleaseFileWithEnvelopeAndTicket()
    {
      Assert.Contains("approve {B}: OK", f.Example("approve", "B"));
      string released = f.Released("B");
      Assert.StartsWith("x-sender:alice@example.com\r\nx-receiver:bob@localhost\r\nx-landetro-smtp: end\r\n", released);
      Assert.Contains("\r\nX-LANDETRO-METKTSID:", released);
      Assert.Contains("\r\nX-LANDETRO-METKTSIG:", released);
      // A successful approve takes the item out of quaritems.
      Assert.Equal(0, Convert.ToInt32(f.Items("SELECT count(*) FROM quaritems WHERE itemid='{B}'")));
    }

    // A failed x-sender line (an item without a sender) left the unclosed release file in the pickup folder.
    [Fact]
    public void ApproveWithoutASenderFailsAndLeavesNoReleaseFile()
    {
      string output = f.Example("approve", "H");
      Assert.Contains("approve {H}: ", output);
      Assert.DoesNotContain("approve {H}: OK", output);
      Assert.False(File.Exists(Path.Combine(f.Pickup, "skip-b2b5bce4-6a79-4ec2-a38d-130b5abf61cc-qss-approval-item-{H}.eml")));
      // The failed approve must leave H in the store.
      Assert.Equal(1, Convert.ToInt32(f.Items("SELECT count(*) FROM quaritems WHERE itemid='{H}'")));
    }

    // A missing display stream (TNEF class) and a single-attachment item's missing raw data came back as OK with no data.
    [Fact]
    public void DataMissingFromTheStoreIsAFailure()
    {
      string data = f.Example("getitemdata", "T");
      Assert.Contains("getitemdata {T}: ", data);
      Assert.DoesNotContain("getitemdata {T}: OK", data);
      // Removes Z's raw data file, whose name is read from its quaritems row, so the store no
      // longer has data for the item.
      File.Delete(Path.Combine(f.Root, "QuarStoreFB", "RawData", (string)f.Items("SELECT itemrawdatafile FROM quaritems WHERE itemid='{Z}'")));
      string part = f.Example("getitempartdata", "Z", "0");
      Assert.Contains("getitempartdata {Z}: ", part);
      Assert.DoesNotContain("getitempartdata {Z}: OK", part);
    }

    // stripBadHeaders renamed nothing: its GetBytes calls threw on unequal lengths.
    [Fact]
    public void ApproveRenamesTheMessagesOwnMessageId()
    {
      f.Example("approve", "F");
      string released = f.Released("F");
      Assert.Contains("\r\nX-OldMsgId: <m1@example.com>", released);
      Assert.DoesNotContain("\r\nMessage-ID:", released);
    }

    [Fact]
    public void StripApproveRemovesTheThreatPartAndAddsTheNotice()
    {
      Assert.Contains("stripapprove {C}: OK", f.Example("stripapprove", "C"));
      string released = f.Released("C");
      Assert.Contains("Subject: Fabrikam MailEssentials Sanitized Email - Invoice", released);
      Assert.Contains("SecurityNotice.html", released);
      Assert.Contains("Hello body", released);
      // "TVqQ" begins the attachment's base64 body, so its absence shows the threat part was
      // removed.
      Assert.DoesNotContain("TVqQ", released);
    }

    [Fact]
    public void DeleteNotifyWritesTheNotificationAndDiscardsTheItem()
    {
      Assert.Contains("deletenotify {D}: OK", f.Example("deletenotify", "D"));
      // D and G both write notifications into the shared pickup folder, so the check looks for any
      // notification file addressed to the recipient.
      Assert.Contains(Directory.GetFiles(f.Pickup, "notification-*.eml"), n => File.ReadAllText(n).Contains("To: bob@localhost"));
      Assert.Equal(0, Convert.ToInt32(f.Items("SELECT count(*) FROM quaritems WHERE itemid='{D}'")));
    }

    // The part's file name was escaped twice: "v&x.exe" reached the notification as "v&amp;x.exe".
    [Fact]
    public void DeleteNotificationNamesThePartFileOnce()
    {
      f.Example("deletenotify", "G");
      Assert.Contains(Directory.GetFiles(f.Pickup, "notification-*.eml"), n => File.ReadAllText(n).Contains("v&x.exe (application/octet-stream)"));
      // This covers every notification in the folder, D's included.
      Assert.DoesNotContain(Directory.GetFiles(f.Pickup, "notification-*.eml"), n => File.ReadAllText(n).Contains("&amp;"));
    }

    // A failed part lookup was not seen (the older result was tested) and ended in a NullReferenceException.
    [Fact]
    public void DeleteNotifyWithAMissingPartFailsAndKeepsTheItem()
    {
      // Deletes E's part row with index 1 directly in the database before the verb runs.
      f.Items("DELETE FROM quaritemparts WHERE itemid='{E}' AND partindex=1");
      string output = f.Example("deletenotify", "E");
      Assert.Contains("deletenotify {E}: ", output);
      Assert.DoesNotContain("deletenotify {E}: OK", output);
      Assert.Equal(1, Convert.ToInt32(f.Items("SELECT count(*) FROM quaritems WHERE itemid='{E}'")));
    }
  }
}
