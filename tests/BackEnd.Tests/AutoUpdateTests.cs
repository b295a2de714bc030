/*
 * Runs the auto-update plug-ins AuLicense, AuDownload, AuUpdate and AuNotify against a settings
 * table built by Parameters, with the test object itself passed as the core context. xUnit makes a
 * new instance for each test, so each test gets its own temporary folder, administrator address
 * and repository id, and Dispose removes the folder. Download tests start Stubs.UpdateServer on
 * files written by ServerFiles and pass its port as the proxy port. The publish tests skip the
 * download and lay out its result with Downloaded. Mail checks read the pickup folder for this
 * test's administrator.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using LANDETRO.Common.AutoUpdate;
using LANDETRO.Common.AutoUpdate.Base;
using SelraNix.AutoUpdate;
using Xunit;

namespace BackEnd.Tests
{
  /// <summary>
  /// The auto-update plug-ins behind the licence check (which always refuses here): the
  /// update-server stand-in is reached as AuDownload's proxy on 127.0.0.1.
  /// </summary>
  public class AutoUpdateTests : IAUCoreContext, IDisposable
  {
    private const string REGROOT = @"SOFTWARE\BackEndTests\AutoUpdate";
    /// <summary>
    /// Holds the working directory (work) and the server's files (srv), so tests never see each
    /// other's downloads.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "autest-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A unique recipient lets Mail pick this test's message out of a pickup folder that every test
    /// writes to.
    /// </summary>
    private readonly string admin = Guid.NewGuid().ToString("N") + "@localhost";

    public AutoUpdateTests()
    {
      Directory.CreateDirectory(dir);
      // CreateSubKey opens the key if it exists and creates it otherwise. Dispose removes only the
      // folder, so the key stays after the tests.
      Microsoft.Win32.Registry.LocalMachine.CreateSubKey(REGROOT + @"\licsvc").Close();
    }

    public void Dispose()
    {
      Directory.Delete(dir, true);
    }

    /// <summary>
    /// Explicit implementation that drops any state report, so the tests judge the plug-ins only by
    /// what they write into the settings table.
    /// </summary>
    void IAUCoreContext.UpdateState(string engineId, UPDATESTATE state, object info)
    {
    }

    // the example service's settings, pointed at this test's folders, mailbox and server
    private Hashtable Parameters(int port)
    {
      Hashtable parm = Examples.AutoUpdateService.Parameters("");
      // A new repository id on each call gives each test its own published folder Repository/<id>
      // and erplevel file.
      parm["MSECPROPERTY_REPID"] = "rep" + Guid.NewGuid().ToString("N");
      parm["MSECPROPERTY_SUITEREGISTRYROOT"] = REGROOT;
      parm["MSECPROPERTY_LICENSEEVALUATION"] = false;
      parm["MSECPROPERTY_LICENSEAVEXPIRED"] = false;
      parm["MSECPROPERTY_ABOUTTOEXPIRE"] = false;
      parm["ADMINISTRATOREMAIL"] = admin;
      parm["WORKINGDIRECTORYBASE"] = Path.Combine(dir, "work");
      // AuDownload's proxy port; tests that download nothing pass 0.
      parm["PROXYPORT"] = port;
      return parm;
    }

    /// <summary>
    /// Builds a zip in memory with one entry, or two when name2 is not null. ms is read only after
    /// the using block, once disposing ZipOutputStream has written the archive's closing records.
    /// </summary>
    private static byte[] Zip(string name1, byte[] data1, string name2, byte[] data2)
    {
      MemoryStream ms = new MemoryStream();
      using (ZipOutputStream zip = new ZipOutputStream(ms))
      {
        zip.PutNextEntry(new ZipEntry(name1));
        zip.Write(data1, 0, data1.Length);
        if (name2 != null)
        {
          zip.PutNextEntry(new ZipEntry(name2));
          zip.Write(data2, 0, data2.Length);
        }
      }
      return ms.ToArray();
    }

    // the update server's files for version n: the revision file and the full zip, which holds
    // eed.zip (the engine's files) and the revision file with eed.zip's MD5
    private string ServerFiles(int version, string engineData)
    {
      // Every call in a test uses the same srv folder, so a later call overwrites the earlier
      // version's files in place.
      string srv = Path.Combine(dir, "srv");
      Directory.CreateDirectory(Path.Combine(srv, "eed"));
      byte[] inner = Zip("engine.dat", System.Text.Encoding.ASCII.GetBytes(engineData), null, null);
      // For version 5 the text is the versiononfo section with version=5, the Base64 MD5 of the
      // inner zip's exact bytes and oldestpatch=1, with CRLF line ends. The outer zip holds both
      // the inner zip and this text.
      string rev = "[versiononfo]\r\nversion=" + version + "\r\nMD5=" + Convert.ToBase64String(MD5.Create().ComputeHash(inner)) + "\r\noldestpatch=1\r\n";
      File.WriteAllText(Path.Combine(srv, "eed", "eed_current_revision.txt"), rev);
      File.WriteAllBytes(Path.Combine(srv, "eed", "eed_current_version.zip"),
        Zip("eed.zip", inner, "eed_current_revision.txt", System.Text.Encoding.ASCII.GetBytes(rev)));
      return srv;
    }

    // the mail submitted to this test's administrator, or null
    private string Mail()
    {
      // Looks in Pickup under the base directory. A missing folder, or no .eml with this test's
      // x-receiver, gives null, and the Contains checks that follow then fail.
      string pickup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pickup");
      if (Directory.Exists(pickup))
        foreach (string eml in Directory.GetFiles(pickup, "*.eml"))
        {
          string text = File.ReadAllText(eml);
          if (text.Contains("x-receiver: " + admin))
            return text;
        }
      return null;
    }

    [Fact]
    public void LicenceRefusesKeyAndEndedEvaluation()
    {
      // The first run has no LICENSEKEY and must end not valid with the evaluation marked expired.
      // The same table then runs again with a key that must be refused.
      Hashtable parm = Parameters(0);
      new AuLicense().DoWork(parm, this);
      Assert.Equal(LICENSEFINALSTATE.LFS_NOT_VALID, parm["LICENSEFINALSTATE"]);
      Assert.True((bool)parm["MSECPROPERTY_LICENSEEVALUATIONEXPIRED"]);
      parm["LICENSEKEY"] = "ABCD-EFGH-IJKL";
      new AuLicense().DoWork(parm, this);
      Assert.Equal(LICENSEFINALSTATE.LFS_NOT_VALID, parm["LICENSEFINALSTATE"]);
      Assert.False((bool)parm["MSECPROPERTY_LICENSEVALIDKEY"]);
    }

    // a current download clears the download error, not the update error
    [Fact]
    public void DownloadFullZipThenCurrentThenCheckOnlyNewer()
    {
      using (Stubs.UpdateServer server = new Stubs.UpdateServer(ServerFiles(5, "engine v5")))
      {
        AuDownload download = new AuDownload();
        // Init must succeed before DoWork. The same AuDownload and table serve all three runs, so
        // each later run starts from the keys the earlier runs wrote.
        Assert.True(download.Init());
        Hashtable parm = Parameters(server.Port);

        download.DoWork(parm, this);
        Assert.Equal(DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_UPTODATE, parm["DOWNLOADFINALSTATE"]);
        Assert.Equal("engine v5", File.ReadAllText(Path.Combine((string)parm["DOWNLOADFINALUPDATEDIRECTORY"], "engine.dat")));

        // Both error keys are seeded while the server still holds version 5, so this run finds
        // nothing new and must end CURRENT.
        parm["DOWNLOADFINALSTATEERROR"] = "earlier error";
        parm["UPDATEFINALSTATEERROR"] = "update error";
        download.DoWork(parm, this);
        Assert.Equal(DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_CURRENT, parm["DOWNLOADFINALSTATE"]);
        Assert.Equal("", parm["DOWNLOADFINALSTATEERROR"]);
        Assert.Equal("update error", parm["UPDATEFINALSTATEERROR"]);

        ServerFiles(6, "engine v6");
        parm["CHECKUPDATES"] = true;
        download.DoWork(parm, this);
        Assert.Equal(DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_NEWER, parm["DOWNLOADFINALSTATE"]);
        download.Uninit();
      }
    }

    // the POST's body (license, path) must reach the server before the response is read
    // (request-stream race), so a file the server lacks is its 404, not a lost request
    [Fact]
    public void MissingFileIsProtocolError()
    {
      // The empty folder is never created, so the server's File.Exists check fails for any path. A
      // POST to /license/landetro.key that carries a path field then gets 404; a missing path or
      // another URL would get 400.
      using (Stubs.UpdateServer server = new Stubs.UpdateServer(Path.Combine(dir, "empty")))
      {
        AuDownload download = new AuDownload();
        download.Init();
        Hashtable parm = Parameters(server.Port);
        download.DoWork(parm, this);
        Assert.Equal(DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_PROTOCOLERR, parm["DOWNLOADFINALSTATE"]);
      }
    }

    // no server answers: the request-stream callback must still let the POST go on to fail
    [Fact]
    public void DownloadErrorSendsDownloadMail()
    {
      // A listener is started only to get a free loopback port and is stopped at once. Nothing
      // listens there afterwards, so the download ends in CONNERR.
      System.Net.Sockets.TcpListener closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
      closed.Start();
      int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
      closed.Stop();
      AuDownload download = new AuDownload();
      download.Init();
      Hashtable parm = Parameters(port);
      download.DoWork(parm, this);
      Assert.Equal(DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_CONNERR, parm["DOWNLOADFINALSTATE"]);

      new AuNotify().DoWork(parm, this);
      string mail = Mail();
      Assert.Contains("Subject: MailSecurity: downloading the update of EED engine failed", mail);
      Assert.Contains("Error: " + parm["DOWNLOADFINALSTATEERROR"], mail);
    }

    // the downloaded folder and the revision file beside it, as AuDownload leaves them
    private Hashtable Downloaded(string revision)
    {
      // No server is used. Under the same work path that Parameters sets, the layout is
      // EED/eed.zip.unzipped holding engine.dat, with the revision file beside the unzipped
      // folder.
      Hashtable parm = Parameters(0);
      string engine = Path.Combine(dir, "work", "EED");
      string unzipped = Path.Combine(engine, "eed.zip.unzipped");
      Directory.CreateDirectory(unzipped);
      File.WriteAllText(Path.Combine(unzipped, "engine.dat"), "engine v5");
      File.WriteAllText(Path.Combine(engine, "eed_current_revision.txt"), revision);
      parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.DOWNLOADFINALSTATE_UPTODATE;
      parm["DOWNLOADFINALUPDATEDIRECTORY"] = unzipped;
      return parm;
    }

    [Fact]
    public void PublishPutsFolderInPlaceAndSendsUpdatedMail()
    {
      Hashtable parm = Downloaded("[versiononfo]\r\nversion=5\r\nerpcount=3\r\n");
      new AuUpdate().DoWork(parm, this);
      Assert.Equal(UPDATEFINALSTATE.UPDATE_NOERROR, parm["UPDATEFINALSTATE"]);
      Assert.Equal(3, parm["http://schemas.landetro.com/selranix/repository/erplevel"]);
      // The published copy lands under the base directory, outside this test's folder, so the test
      // deletes it itself at the end.
      string published = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Repository", (string)parm["MSECPROPERTY_REPID"]);
      Assert.Equal("engine v5", File.ReadAllText(Path.Combine(published, "engine.dat")));

      new AuNotify().DoWork(parm, this);
      Assert.Contains("Subject: MailSecurity: EED engine is updated to ERP level 3", Mail());
      Directory.Delete(published, true);
      File.Delete(published + ".erplevel");
    }

    // the failed publish is in UPDATEFINALSTATE; AuNotify looked for it in DOWNLOADFINALSTATE
    [Fact]
    public void FailedPublishSendsUpdateErrorMail()
    {
      Hashtable parm = Downloaded("[versiononfo]\r\nversion=5\r\n");
      // With the unpacked folder deleted before publishing, AuUpdate must fail fatally, and the
      // mail must carry the error text that AuUpdate leaves.
      Directory.Delete((string)parm["DOWNLOADFINALUPDATEDIRECTORY"], true);
      new AuUpdate().DoWork(parm, this);
      Assert.Equal(UPDATEFINALSTATE.UPDATE_FATAL_ERROR, parm["UPDATEFINALSTATE"]);

      new AuNotify().DoWork(parm, this);
      string mail = Mail();
      Assert.Contains("Subject: MailSecurity: updating EED engine failed", mail);
      Assert.Contains("Error: update folder not found", mail);
    }
  }
}
