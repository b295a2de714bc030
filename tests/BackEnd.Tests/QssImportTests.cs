/*
 * Tests the QssImport window, which moves items of an old quarantine (an SQLite database plus
 * encrypted raw files) into a running store service. QssImportService is an xUnit class fixture
 * shared by every test of the class. It creates a store with QSSFBCreate, copies the built service
 * beside it, rewrites the service's config for a test port and root, starts it, and reaches its
 * items through .NET remoting. Each test builds an old quarantine with OldQuarantine and drives
 * the window on its own STA thread through Import. It then checks the window's rows and status
 * line and asks the service what it stored. RawDataFS is also tested alone on a file spanning
 * several buffers.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using QssImport;
using SelraNix.ML.QSS;
using SelraNix.ML.QSS.Server;
using Xunit;

namespace BackEnd.Tests
{
  /// <summary>
  /// The back-end service on a store QSSFBCreate made, at the URL app.config gives QssImport's
  /// RemotingActivator, and an X server of its own for the import window.
  /// </summary>
  public class QssImportService : IDisposable
  {
    /// <summary>
    /// Put in place of 8013 in the copied config, so the test service listens on a port of its own.
    /// </summary>
    public const int Port = 18013;
    /// <summary>
    /// Made once for the fixture, and QSSFBCreate fills it from the constructor.
    /// </summary>
    public readonly string Root = QSSFBCreateTests.TempRoot();
    private readonly Process attendant;

    public QssImportService()
    {
      SwitchBoardTests.EnsureDisplay();

      string output;
      Assert.Equal(0, QSSFBCreateTests.Create(Root, out output));
      Directory.CreateDirectory(Path.Combine(Root, "Temp"));
      // TrimEnd drops the trailing slash so that GetFileName and GetDirectoryName act on the last
      // folder names.
      string build = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
      string solution = build;
      // Walks up from the build folder to the first one holding BackEnd.sln.
      while (!File.Exists(Path.Combine(solution, "BackEnd.sln")))
        solution = Path.GetDirectoryName(solution);
      string bin = Path.Combine(Root, "service");
      Directory.CreateDirectory(bin);
      // Takes the service's output from the same two trailing folders as the tests': a test base
      // of .../bin/Debug/net48 maps to Attendant/bin/Debug/net48.
      string built = Path.Combine(solution, "Attendant", "bin", Path.GetFileName(Path.GetDirectoryName(build)), Path.GetFileName(build));
      foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
      {
        // Keeps the relative layout, subfolders included, under Root/service.
        string copy = Path.Combine(bin, file.Substring(built.Length + 1));
        Directory.CreateDirectory(Path.GetDirectoryName(copy));
        File.Copy(file, copy);
      }
      string config = Path.Combine(bin, "SelraNix.ML.SVC.Attendant.exe.config");
      // Two plain text replacements in the copied config: the quoted "8013" becomes Port, and
      // /var/lib/backend becomes Root, so the service works on this test store.
      File.WriteAllText(config, File.ReadAllText(config).Replace("\"8013\"", "\"" + Port + "\"").Replace("/var/lib/backend", Root));

      ProcessStartInfo psi = new ProcessStartInfo("mono", "SelraNix.ML.SVC.Attendant.exe");
      psi.WorkingDirectory = bin;
      psi.UseShellExecute = false;
      psi.RedirectStandardOutput = true;
      psi.EnvironmentVariables["MONO_IOMAP"] = "all";
      attendant = Process.Start(psi);
      // Blocks until the service writes its first line of output, which is what the tests wait for
      // before connecting.
      attendant.StandardOutput.ReadLine();
    }

    public QuarManageItem Items
    {
      get { return ((QuarantineStore)Activator.GetObject(typeof(QuarantineStore), "tcp://localhost:" + Port + "/QuarantineStore")).getQuarManageItem(); }
    }

    public void Dispose()
    {
      // WaitForExit after Kill makes sure the process is gone before Root is deleted.
      attendant.Kill();
      attendant.WaitForExit();
      Directory.Delete(Root, true);
    }
  }

  public class QssImportTests : IClassFixture<QssImportService>
  {
    /// <summary>
    /// One service and one store serve the whole class, so each test uses fresh ids from Ids to
    /// keep its items apart.
    /// </summary>
    private readonly QssImportService service;

    public QssImportTests(QssImportService service)
    {
      this.service = service;
    }

    // As the old store wrote them: Rijndael, 32-byte key of zeros, zero IV, no padding (the
    // message is filled up with spaces to whole blocks).
    static byte[] Encrypt(byte[] message)
    {
      using (RijndaelManaged rijndael = new RijndaelManaged())
      {
        // With no padding, TransformFinalBlock accepts only whole 16-byte blocks, which Message
        // ensures.
        rijndael.Padding = PaddingMode.None;
        rijndael.Key = new byte[32];
        rijndael.IV = new byte[16];
        using (ICryptoTransform encryptor = rijndael.CreateEncryptor())
          return encryptor.TransformFinalBlock(message, 0, message.Length);
      }
    }

    static byte[] Message(string from, string to, string subject, string body)
    {
      string text = "From: " + from + "\r\nTo: " + to + "\r\nSubject: " + subject + "\r\n" + body;
      // Appends 0 to 15 spaces up to a multiple of 16: a 45-character text gets 3 for 48, and the
      // outer % 16 gives 0 when it already fits.
      return Encoding.ASCII.GetBytes(text + new string(' ', (16 - text.Length % 16) % 16));
    }

    // An old quarantine: quarmdat.mdb (SQLite in place of Access) and RawData/ with the first
    // three items' raw files; the fourth item's raw file is missing.
    static string OldQuarantine(string[] ids, byte[][] messages)
    {
      string dir = QSSFBCreateTests.TempRoot();
      Directory.CreateDirectory(Path.Combine(dir, "RawData"));
      StringBuilder sql = new StringBuilder(
        "CREATE TABLE quaritems (itemid VARCHAR(255), itempropsid VARCHAR(255), itemrawbagfile VARCHAR(255), itemrawdataencodetype INT, itemrawdatafile VARCHAR(255));" +
        "CREATE TABLE quaritemprops (itemidshort INTEGER, itemid VARCHAR(255), itempropsid VARCHAR(255), itemservername VARCHAR(255), itemsubject TEXT," +
        " itemsendername VARCHAR(255), itemsenderemailaddress VARCHAR(255), itemdisplaysrcaddr TEXT, itemdisplayto TEXT, itemaddrto TEXT, itemsourceclassid INT," +
        " itemsourceid INT, itemmultiparttype INT, itemscanresult INT, itemscandirection INT, itempartcount INT, itemdeliverytime DATETIME, itemsubmittime DATETIME);" +
        "CREATE TABLE quaritemparts (itemid VARCHAR(255), partindex INT, partfilename VARCHAR(255), partcontenttype VARCHAR(255), partdisplayname VARCHAR(255), partcontentlength INT);");
      for (int i = 0; i < ids.Length; i++)
      {
        string raw = "r" + i + ".raw";
        // Only the first three raw files are written, so the fourth row points at r3.raw, which
        // never exists.
        if (i < 3)
          File.WriteAllBytes(Path.Combine(dir, "RawData", raw), Encrypt(messages[i]));
        // itemid and itempropsid share the same id, with encode type 1 and no bag file.
        sql.AppendFormat("INSERT INTO quaritems VALUES ('{0}','{0}','',1,'{1}');", ids[i], raw);
        // {0} is the id, {1} the 1-based number used in the names, the subject and the day of the
        // month, {2} the multipart type (1 only for the first item), and {3} the part count (2 for
        // the first item, 1 otherwise); so item one gets Subject 1 and delivery 2005-03-01
        // 10:15:00.
        sql.AppendFormat("INSERT INTO quaritemprops VALUES ({1},'{0}','{0}','MAIL1','Subject {1}','Sender {1}','sender{1}@example.com','Sender {1}','Recipient {1}'," +
          "'rcpt{1}@example.com',10,1,{2},2,1,{3},'2005-03-0{1} 10:15:00','2005-03-0{1} 10:14:00');", ids[i], i + 1, i == 0 ? 1 : 0, i == 0 ? 2 : 1);
        // One part row per item at index 0, with the message length, or 0 for the item whose raw
        // file is missing.
        sql.AppendFormat("INSERT INTO quaritemparts VALUES ('{0}',0,'m{1}.eml','message/rfc822','Message {1}',{2});", ids[i], i + 1, i < 3 ? messages[i].Length : 0);
      }
      // All statements go to sqlite3 in one call, and the script holds no double quotes, so the
      // argument's quoting stays intact.
      Sqlite(dir, sql.ToString());
      return dir;
    }

    static void Sqlite(string dir, string sql)
    {
      // Like the converter tests' helper, but it takes the folder and always writes quarmdat.mdb
      // inside it.
      ProcessStartInfo psi = new ProcessStartInfo("sqlite3", "\"" + Path.Combine(dir, "quarmdat.mdb") + "\" \"" + sql + "\"");
      psi.UseShellExecute = false;
      using (Process p = Process.Start(psi))
        p.WaitForExit();
    }

    // Picks the .mdb and the raw folder in the window, presses Start and waits until the workers
    // are done; returns the rows (in record order) and the status line.
    static string[][] Import(string dir, out string status)
    {
      string[][] rows = null;
      string shown = null;
      Exception error = null;
      // Windows Forms controls need an STA thread, so the window lives on a thread of its own, and
      // the results or any exception come back through captured locals.
      Thread ui = new Thread(delegate ()
      {
        try
        {
          using (ImportWindow window = new ImportWindow())
          {
            window.Show();
            // Relies on control order: the first text box takes the database path and the second
            // the raw folder.
            TextBox[] paths = window.Controls.OfType<TextBox>().ToArray();
            paths[0].Text = Path.Combine(dir, "quarmdat.mdb");
            paths[1].Text = Path.Combine(dir, "RawData");
            Button start = window.Controls.OfType<Button>().First(b => b.Text == "Start");
            start.PerformClick();
            // Start stays disabled while the import runs; messages are pumped every 20 ms, up to
            // 3000 times (about 60 seconds), until it is enabled again.
            for (int i = 0; i < 3000 && !start.Enabled; i++)
            {
              Application.DoEvents();
              Thread.Sleep(20);
            }
            // Each row becomes its subitem texts, sorted by the number in the first column, so
            // rows come out in record order whatever order the workers added them.
            rows = window.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>()
              .Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).OrderBy(r => int.Parse(r[0])).ToArray();
            // The status line is taken as the last label among the window's controls.
            shown = window.Controls.OfType<Label>().Last().Text;
            window.Close();
          }
        }
        catch (Exception e)
        {
          error = e;
        }
      });
      ui.SetApartmentState(ApartmentState.STA);
      ui.Start();
      ui.Join();
      // Rethrown on the test thread so that a failure inside the window fails the test.
      if (error != null)
        throw error;
      status = shown;
      return rows;
    }

    static string[] Ids()
    {
      // Four upper-case ids in braces, new on every call, so items never clash in the shared
      // store.
      return Enumerable.Range(0, 4).Select(i => "{" + Guid.NewGuid().ToString().ToUpper() + "}").ToArray();
    }

    static byte[][] Messages(string[] ids)
    {
      // Message one is multipart with an .exe attachment, message two has a 120000-character body,
      // and message three is short plain text; each subject is the item's id.
      return new byte[][] {
        Message("sender1@example.com", "rcpt1@example.com", ids[0], "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\n" +
          "Content-Type: text/plain\r\n\r\nSee the invoice.\r\n--b1\r\nContent-Type: application/octet-stream; name=\"invoice.exe\"\r\n" +
          "Content-Disposition: attachment; filename=\"invoice.exe\"\r\nContent-Transfer-Encoding: base64\r\n\r\nTVqQAAMAAAAEAAAA\r\n--b1--\r\n"),
        Message("sender2@example.com", "rcpt2@example.com", ids[1], "\r\n" + new string('x', 120000) + "\r\n"),
        Message("sender3@example.com", "rcpt3@example.com", ids[2], "\r\nLunch at noon?\r\n") };
    }

    [Fact]
    public void ImportsTheItemsOfAnOldQuarantineIntoTheStore()
    {
      string[] ids = Ids();
      byte[][] messages = Messages(ids);
      string dir = OldQuarantine(ids, messages);
      string status;
      string[][] rows = Import(dir, out status);
      // The old quarantine is removed before asserting, since rows and status are already
      // captured.
      Directory.Delete(dir, true);

      // Columns: record number, sender, recipient, delivery time in the current culture's format,
      // subject, result and raw file name.
      Assert.Equal(new string[] { "1", "sender1@example.com", "rcpt1@example.com", new DateTime(2005, 3, 1, 10, 15, 0).ToString(), "Subject 1", "OK", "r0.raw" }, rows[0]);
      // The fourth item fails because its raw file is missing.
      Assert.Equal(new string[] { "OK", "OK", "FAIL" }, rows.Skip(1).Select(r => r[5]).ToArray());
      Assert.Equal("Ready: 4 of 4 items read; OK 3, DUPLICATE 0, FAIL 1", status);

      Hashtable props;
      Assert.Equal(QSSRESULT.RESULT_SUCCESS, service.Items.getItemProps(ids[0], out props));
      Assert.Equal("Subject 1", props["itemsubject"]);
      Assert.Equal("Recipient 1", props["itemdisplayto"]);
      // Matches the itempartcount of 2 written for the first item.
      Assert.Equal(2, Convert.ToInt32(props["itempartcount"]));
      Hashtable part = null;
      // Index 1 is the second part, the attachment, so its file name is invoice.exe.
      Assert.Equal(QSSRESULT.RESULT_SUCCESS, service.Items.getItemPartProps(ids[0], 1, ref part));
      Assert.Equal("invoice.exe", part["partfilename"]);
      // The item without a raw file was not stored.
      Assert.NotEqual(QSSRESULT.RESULT_SUCCESS, service.Items.getItemProps(ids[3], out props));

      // the store keeps each raw file exactly as decrypted
      string[] stored = Directory.GetFiles(Path.Combine(service.Root, "QuarStoreFB", "RawData"));
      // Files are matched by content, so the test does not depend on how the store names them.
      for (int i = 0; i < 3; i++)
        Assert.Contains(stored, f => File.ReadAllBytes(f).SequenceEqual(messages[i]));
    }

    [Fact]
    public void ASecondImportShowsTheItemsAsDuplicates()
    {
      string[] ids = Ids();
      string dir = OldQuarantine(ids, Messages(ids));
      string status;
      // The first import's rows are thrown away, so the second import finds the three readable
      // items already stored.
      Import(dir, out status);
      string[][] rows = Import(dir, out status);
      Directory.Delete(dir, true);

      // The fourth item still fails and is not counted as a duplicate.
      Assert.Equal(new string[] { "DUPLICATE", "DUPLICATE", "DUPLICATE", "FAIL" }, rows.Select(r => r[5]).ToArray());
      Assert.Equal("Ready: 4 of 4 items read; OK 0, DUPLICATE 3, FAIL 1", status);
    }

    [Fact]
    public void ItemsTheStoreRefusesOrThatCannotBeReadShowAsFail()
    {
      string[] ids = Ids();
      string dir = OldQuarantine(ids, Messages(ids));
      // the second item comes from a source that no extension of the store handles
      Sqlite(dir, "UPDATE quaritemprops SET itemsourceid = 3 WHERE itemidshort = 2");
      string status;
      string[][] rows = Import(dir, out status);
      // Only record 2 turns to FAIL; records 1 and 3 still import, and record 4 has no raw file.
      Assert.Equal(new string[] { "OK", "FAIL", "OK", "FAIL" }, rows.Select(r => r[5]).ToArray());

      // an older quarmdat.mdb without the parts table: the query fails for every item
      Sqlite(dir, "DROP TABLE quaritemparts");
      // Same ids again: items 1 and 3 are already stored, yet with the parts query failing every
      // item reports FAIL, not DUPLICATE.
      Import(dir, out status);
      Directory.Delete(dir, true);
      Assert.Equal("Ready: 4 of 4 items read; OK 0, DUPLICATE 0, FAIL 4", status);
    }

    [Fact]
    public void RawDataFSDecryptsTheWholeRawFileIntoItsOwnFile()
    {
      // The body is 2 × 51200 + 77 characters, so the file spans two full 51200-byte reads and
      // part of a third.
      byte[] message = Message("a@example.com", "b@example.com", "big", "\r\n" + new string('y', 51200 * 2 + 77) + "\r\n");
      string dir = QSSFBCreateTests.TempRoot();
      string raw = Path.Combine(dir, "r.raw"), plain = Path.Combine(dir, "r.eml");
      File.WriteAllBytes(raw, Encrypt(message));
      byte[] buffer = new byte[51200];
      using (FileStream source = File.Open(raw, FileMode.Open))
      {
        // Given the encrypted stream and a path, RawDataFS is expected to write the decrypted
        // bytes to that path as it is read.
        RawDataFS fs = new RawDataFS(source, plain);
        // Reads until a call returns 0; the buffer's contents are ignored, and only the output
        // file is checked.
        while (fs.Read(buffer, 0, buffer.Length) > 0)
        { }
      }
      // The plain file must equal the original message byte for byte, trailing space padding
      // included.
      Assert.Equal(message, File.ReadAllBytes(plain));
      Directory.Delete(dir, true);
    }
  }
}
