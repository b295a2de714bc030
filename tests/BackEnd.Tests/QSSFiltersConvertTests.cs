/*
 * Checks the QSSFiltersConvert program, which copies user filters and tickets from an old store
 * into the Firebird store made by QSSFBCreate. Setup builds a product folder: it runs QSSFBCreate,
 * copies the converter and every DLL into bin/, and writes the old store as SQLite files through
 * the sqlite3 command-line tool. Convert runs the program from bin/ with the old store path as its
 * only argument, asserts exit code 0 and returns the log written under DebugLogs/. The tests
 * search that log for progress lines and then count rows in the Firebird files.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BackEnd.Tests
{
  public class QSSFiltersConvertTests : IDisposable
  {
    string root;

    public void Dispose()
    {
      if (root != null)
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Schema version 4 and four rows: two system filters with fltsysflag 1, and two user filters,
    /// the first with every purge and feed field set so the copied values can be checked one by
    /// one.
    /// </summary>
    const string FiltersMdb =
      "CREATE TABLE quarfilterstoreinfo (schemaversion INT); INSERT INTO quarfilterstoreinfo VALUES (4);" +
      "CREATE TABLE quarfilterprops (fltid VARCHAR(255), fltdisplayname VARCHAR(255), fltsysflag BIT, fltautprgflag BIT, fltautprginterval INT, fltrssflag BIT," +
      " fltrssupdateinterval INT, fltrssmaxitems INT, fltdefstring TEXT, fltrssprivguidflag BIT, fltrssprivguid VARCHAR(255));" +
      "INSERT INTO quarfilterprops VALUES ('allitems','All items',1,0,0,0,0,0,'<xml></xml>',0,'');" +
      "INSERT INTO quarfilterprops VALUES ('lastmonth','Last month',1,0,0,0,0,0,'<xml></xml>',0,'');" +
      "INSERT INTO quarfilterprops VALUES ('{11111111-1111-1111-1111-111111111111}','Spam',0,1,7,1,60,25,'PGZpbHRlcj4=',1,'{22222222-2222-2222-2222-222222222222}');" +
      "INSERT INTO quarfilterprops VALUES ('{33333333-3333-3333-3333-333333333333}','Large mail',0,0,0,0,0,0,'PGZpbHRlcj4y',0,'');";
    /// <summary>
    /// Two tickets with ttl 5 and aqsstime 100; after conversion the tests find ttl 1 and aqsstime
    /// 0 instead.
    /// </summary>
    const string TicketsMdb =
      "CREATE TABLE quarticketmanager (tick_id VARCHAR(255), tick_itemid VARCHAR(255), tick_key VARCHAR(255), tick_ttl INT, tick_aqsstime INT);" +
      "INSERT INTO quarticketmanager VALUES ('t1','{AAAA}','k1',5,100); INSERT INTO quarticketmanager VALUES ('t2','{BBBB}','k2',5,100);";

    // A product folder with the program in bin/, an empty DebugLogs/ and the store QSSFBCreate
    // makes, plus an old store (SQLite files in place of the Access ones) beside it.
    static string Setup(bool withTickets, out string oldStore)
    {
      string root = QSSFBCreateTests.TempRoot();
      string output;
      QSSFBCreateTests.Create(root, out output);
      // Convert reads the program's log from this folder.
      Directory.CreateDirectory(Path.Combine(root, "DebugLogs"));
      string bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
      // Copies every DLL and any file whose name starts with QSSFiltersConvert.exe, so
      // QSSFiltersConvert.exe.config goes along too when present.
      foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
        if (file.EndsWith(".dll") || Path.GetFileName(file).StartsWith("QSSFiltersConvert.exe"))
          File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
      oldStore = Path.Combine(root, "QuarStore");
      // The old store keeps the .mdb names but holds SQLite data, and the folder is created inline
      // so that its full path comes back for the file name.
      Sqlite(Path.Combine(Directory.CreateDirectory(Path.Combine(oldStore, "Filters")).FullName, "quarfilters.mdb"), FiltersMdb);
      // Without tickets the TicketMan folder is never made, which MissingTicketsDatabaseIsSkipped
      // depends on.
      if (withTickets)
        Sqlite(Path.Combine(Directory.CreateDirectory(Path.Combine(oldStore, "TicketMan")).FullName, "quartickman.mdb"), TicketsMdb);
      return root;
    }

    static void Sqlite(string file, string sql)
    {
      // The whole script travels as one double-quoted argument, and it works because the SQL uses
      // only single quotes.
      ProcessStartInfo psi = new ProcessStartInfo("sqlite3", "\"" + file + "\" \"" + sql + "\"");
      psi.UseShellExecute = false;
      // The exit code is not checked, so a failed script shows up later only as missing rows.
      using (Process p = Process.Start(psi))
        p.WaitForExit();
    }

    static string Convert(string root, string oldStore)
    {
      string output;
      // The program runs from the copied bin/ folder, not from the build output, so it sits inside
      // the product folder.
      Assert.Equal(0, QSSFBCreateTests.RunExe(Path.Combine(root, "bin", "QSSFiltersConvert.exe"), "\"" + oldStore + "\"", out output));
      return File.ReadAllText(Path.Combine(root, "DebugLogs", "QSSFiltersConvert.log"));
    }

    static int Count(string root, string dir, string file, string sql)
    {
      // System.Convert is written out in full because this class's own Convert method hides the
      // type name.
      return System.Convert.ToInt32(QSSFBCreateTests.Scalar(Path.Combine(root, "QuarStoreFB", dir, file), sql));
    }

    [Fact]
    public void ConvertsUserFiltersAndTicketsIntoTheFirebirdStore()
    {
      string oldStore;
      root = Setup(true, out oldStore);
      string log = Convert(root, oldStore);
      Assert.Contains("Filters SchemaVersion : 4", log);
      Assert.Contains("Filters To Firebird...OK", log);
      Assert.Contains("Tickets To Firebird...OK", log);
      // Only the user filter with that id has sysflag 0, interval 7, max items 25 and flag 1, so
      // the match shows those columns arrived as written.
      Assert.Equal(1, Count(root, "Filters", "qss2filters.fdb", "SELECT count(*) FROM quarfilterprops WHERE fltid='{11111111-1111-1111-1111-111111111111}' AND fltsysflag=0 AND fltautprginterval=7 AND fltrssmaxitems=25 AND fltrssprivguidflag=1"));
      // Both tickets arrive with ttl 1 and aqsstime 0 in place of the old 5 and 100.
      Assert.Equal(2, Count(root, "TicketMan", "qss2tickman.fdb", "SELECT count(*) FROM quarticketmanager WHERE tick_ttl=1 AND tick_aqsstime=0"));
    }

    [Fact]
    public void SkipsSystemFiltersAndRowsAlreadyThere()
    {
      string oldStore;
      root = Setup(true, out oldStore);
      // The first run's log is dropped, so the second run meets every user filter and ticket
      // already in place.
      Convert(root, oldStore);
      string log = Convert(root, oldStore);
      Assert.Contains("Filter Already Present {33333333-3333-3333-3333-333333333333}", log);
      Assert.Contains("Ticket Already Present t2", log);
      // lastmonth is a system filter in the old store and is not copied.
      Assert.Equal(0, Count(root, "Filters", "qss2filters.fdb", "SELECT count(*) FROM quarfilterprops WHERE fltid='lastmonth'"));
      // 6 = the 4 system filters seeded by QSSFBCreate plus the 2 user filters, each present once
      // after two runs.
      Assert.Equal(6, Count(root, "Filters", "qss2filters.fdb", "SELECT count(*) FROM quarfilterprops"));
      Assert.Equal(2, Count(root, "TicketMan", "qss2tickman.fdb", "SELECT count(*) FROM quarticketmanager"));
    }

    [Fact]
    public void MissingTicketsDatabaseIsSkipped()
    {
      string oldStore;
      root = Setup(false, out oldStore);
      string log = Convert(root, oldStore);
      Assert.Contains("Conversion of Tickets SKIPPED .. Database not found", log);
      // Filters are still converted without the ticket database; the 2 rows with sysflag 0 are the
      // old store's user filters.
      Assert.Equal(2, Count(root, "Filters", "qss2filters.fdb", "SELECT count(*) FROM quarfilterprops WHERE fltsysflag=0"));
    }
  }
}
