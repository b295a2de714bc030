/*
 * Runs the QSSFBCreate program end to end as a separate mono process in a fresh temporary folder,
 * then opens the Firebird files it leaves there with the embedded client to check schema versions
 * and seeded rows. Each test stores its root in the field so that Dispose deletes the whole tree.
 * xUnit builds a new instance for each test, so roots never mix. RunExe, Create, TempRoot and
 * Scalar are internal so the other test classes can build a store with them and read it back.
 */
using System;
using System.Diagnostics;
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using Xunit;

namespace BackEnd.Tests
{
  public class QSSFBCreateTests : IDisposable
  {
    /// <summary>
    /// Stays null in tests that make no folder, which is why Dispose checks it before deleting.
    /// </summary>
    string root;

    public void Dispose()
    {
      if (root != null)
        Directory.Delete(root, true);
    }

    // Runs a program of the build the way its users do: mono <exe> args, with MONO_IOMAP=all.
    internal static int RunExe(string exe, string args, out string output)
    {
      // The exe path is quoted so temp paths with spaces survive, while args are appended as
      // given, so callers quote their own values.
      ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
      psi.UseShellExecute = false;
      psi.RedirectStandardOutput = true;
      // MONO_IOMAP=all lets Mono match file paths regardless of letter case and backslash or slash
      // separators.
      psi.EnvironmentVariables["MONO_IOMAP"] = "all";
      using (Process p = Process.Start(psi))
      {
        // Reading all output before WaitForExit keeps the child from blocking on a full stdout
        // pipe while the test waits for it to exit.
        output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return p.ExitCode;
      }
    }

    internal static int Create(string root, out string output)
    {
      // Looks for QSSFBCreate.exe next to the test assembly and passes the root quoted after
      // /dbpath; DbPathWithoutValueIsAnError drops the value.
      return RunExe(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QSSFBCreate.exe"), "/dbpath \"" + root + "\"", out output);
    }

    internal static string TempRoot()
    {
      // The N format gives 32 hex digits without dashes, so each root is a unique folder named
      // qss- plus those digits under the system temp path.
      string root = Path.Combine(Path.GetTempPath(), "qss-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(root);
      return root;
    }

    internal static object Scalar(string db, string sql)
    {
      FbConnectionStringBuilder sb = new FbConnectionStringBuilder();
      sb.Database = db;
      sb.UserID = "SA";
      sb.Password = "pass";
      // Embedded opens the .fdb file in process, with no server to start.
      sb.ServerType = FbServerType.Embedded;
      // With pooling off, disposing the connection really closes the file, so the program under
      // test and Directory.Delete can open it afterwards.
      sb.Pooling = false;
      using (FbConnection cnx = new FbConnection(sb.ToString()))
      {
        cnx.Open();
        using (FbCommand cmd = new FbCommand(sql, cnx))
          return cmd.ExecuteScalar();
      }
    }

    static string Db(string root, string dir, string file)
    {
      // Each database sits at QuarStoreFB/dir/file below the root given to /dbpath.
      return Path.Combine(root, "QuarStoreFB", dir, file);
    }

    [Fact]
    public void CreatesTheThreeDatabasesAtTheirVersions()
    {
      root = TempRoot();
      string output;
      Assert.Equal(0, Create(root, out output));
      Assert.Contains("Finished", output);
      Assert.True(Directory.Exists(Path.Combine(root, "QuarStoreFB", "RawData")));
      string items = Db(root, "MetaData", "qss2items.fdb");
      string filters = Db(root, "Filters", "qss2filters.fdb");
      // Expected after a fresh run: items schema 14 with a single clock row, filters schema 5,
      // tickets schema 1.
      Assert.Equal(14, Convert.ToInt32(Scalar(items, "SELECT schemaversion FROM quaritemstoreinfo")));
      Assert.Equal(1, Convert.ToInt32(Scalar(items, "SELECT count(*) FROM quarstoreclock")));
      Assert.Equal(5, Convert.ToInt32(Scalar(filters, "SELECT schemaversion FROM quarfilterstoreinfo")));
      // The four system filters must be seeded with fltsysflag 1.
      Assert.Equal(4, Convert.ToInt32(Scalar(filters, "SELECT count(*) FROM quarfilterprops WHERE fltsysflag=1 AND fltid IN ('allitems','today','yesterday','thisweek')")));
      Assert.Equal(1, Convert.ToInt32(Scalar(Db(root, "TicketMan", "qss2tickman.fdb"), "SELECT schemaversion FROM quarticketstoreinfo")));
    }

    [Fact]
    public void SecondRunFindsTheDatabasesAndCreatesNothing()
    {
      root = TempRoot();
      string output;
      // Only the second run is checked: it must report what it found and create nothing.
      Create(root, out output);
      Assert.Equal(0, Create(root, out output));
      Assert.DoesNotContain("Creating", output);
      Assert.Contains("Items DataBase Found", output);
      Assert.Contains("Filters Database OK", output);
      // Still 4 filter rows, so the system filters were not inserted a second time.
      Assert.Equal(4, Convert.ToInt32(Scalar(Db(root, "Filters", "qss2filters.fdb"), "SELECT count(*) FROM quarfilterprops")));
    }

    [Fact]
    public void UpgradesFiltersFromVersion4To5()
    {
      root = TempRoot();
      string output;
      Create(root, out output);
      string filters = Db(root, "Filters", "qss2filters.fdb");
      // Setting the version back to 4 makes the next run treat the filters store as older and run
      // its upgrade to 5.
      Scalar(filters, "UPDATE quarfilterstoreinfo SET schemaversion = 4");
      Assert.Equal(0, Create(root, out output));
      Assert.Contains("Filter Database Upgrade...OK", output);
      Assert.Equal(5, Convert.ToInt32(Scalar(filters, "SELECT schemaversion FROM quarfilterstoreinfo")));
    }

    [Fact]
    public void AFailedUpgradeEndsWithExitCode1()
    {
      root = TempRoot();
      string output;
      Create(root, out output);
      string items = Db(root, "MetaData", "qss2items.fdb");
      // Version 12, below the 14 a fresh store has, makes the next run attempt an items upgrade.
      Scalar(items, "UPDATE quaritemstoreinfo SET schemaversion = 12");
      // a store set read-only (as for a backup): the upgrade's statement fails
      FbConnectionStringBuilder sb = new FbConnectionStringBuilder();
      sb.Database = items;
      sb.UserID = "SA";
      sb.Password = "pass";
      sb.ServerType = FbServerType.Embedded;
      // FbConfiguration takes a connection string rather than a path, so the builder repeats
      // Scalar's settings without opening a connection.
      new FbConfiguration(sb.ToString()).SetAccessMode(true);
      Assert.Equal(1, Create(root, out output));
      // The driver's error text is expected to reach standard output along with the exit code 1.
      Assert.Contains("attempted update on read-only database", output);
    }

    [Fact]
    public void DbPathWithoutValueIsAnError()
    {
      string output;
      // No folder is made here, so root stays null; /dbpath with nothing after it must give exit
      // code 1.
      Assert.Equal(1, RunExe(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QSSFBCreate.exe"), "/dbpath", out output));
      Assert.Contains("Must Specify DB Path", output);
    }
  }
}
