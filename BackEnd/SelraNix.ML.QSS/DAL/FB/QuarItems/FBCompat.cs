/*
 * Decides whether a Firebird database file has enough unused space to be worth compacting, and
 * compacts it by backing it up to a ".bak" file beside it, deleting the original and restoring
 * from that backup. DBShouldCompact runs the statistics service, whose text output an event
 * handler appends to a shared buffer for parsing; CompatDB does the backup, delete and restore.
 * Both use the path and connection string taken from the constructor's argument.
 */
namespace SelraNix.ML.QSS.DAL.FB.QuarItems
{
  using System;
  using System.Text;
  using System.IO;
  using System.Threading;
  using System.Configuration;

  using LANDETRO.Common.ModuleContext;
  using FirebirdSql.Data.Services;
  using FirebirdSql.Data.FirebirdClient;

  public class FBCompat
  {
    IMcx mcx;
    /// <summary>
    /// Recreated on each DBShouldCompact call before the service runs, so the handler appends only
    /// the current run's output.
    /// </summary>
    StringBuilder dbstatistics;
    string dbfilepath;
    FbConnectionStringBuilder connectionStringBuilder;
    public FBCompat(IMcx mcx,string conString)
    {
      this.mcx = mcx;
      connectionStringBuilder = new FbConnectionStringBuilder(conString);
      this.dbfilepath = connectionStringBuilder.Database;
    }

    public bool DBShouldCompact() {
      string sFBCompat = System.Configuration.ConfigurationSettings.AppSettings["FBCompat"];
      if (!"true".Equals(sFBCompat, StringComparison.OrdinalIgnoreCase)) {
        return false;
      }
      dbstatistics = new StringBuilder();
      FileInfo dbfileinfo= new FileInfo(dbfilepath);
      mcx.logDebugInfo("Firebird Database size = " + dbfileinfo.Length.ToString());
      // Files under 19,000,000 bytes are never compacted, and the statistics service is not run
      // for them.
      if (dbfileinfo.Length < 19000000)
        return false;
      FbStatistical fbstatistics = new FbStatistical();
      fbstatistics.ConnectionString = connectionStringBuilder.ToString();
      fbstatistics.Options = FbStatisticalFlags.DataPages;
      fbstatistics.ServiceOutput += new EventHandler<ServiceOutputEventArgs>(fbstatistics_ServiceOutput);
      fbstatistics.Execute();
      string stats = dbstatistics.ToString();
      if (stats.IndexOf("firebird.msg not found") != -1) {
        mcx.logDebugWarning("firebird.msg not found...FBCompaction Disabled");
        return false;
      }     
      int page_size_index = stats.IndexOf("Page size");
      // Reads the five characters starting ten past the "Page size" label as the page size number.
      string page_size_str = stats.Substring(page_size_index + 10,5);
      int page_size = Convert.ToInt32(page_size_str);
      int data_pages = 0;
      int data_pages_index = 1;
      // Sums the number between each "Data pages:" label and the next comma; each search starts 20
      // characters past the previous match (the first at 21), and the loop ends when no further
      // label is found.
      while (data_pages_index > 0) {
        data_pages_index = stats.IndexOf("Data pages:", data_pages_index + 20);
        if (data_pages_index > 0) {
          int endOfNumber = stats.IndexOf(',', data_pages_index);
          string data_pages_str = stats.Substring(data_pages_index + 12,endOfNumber - (data_pages_index + 12));
          data_pages = data_pages + Convert.ToInt32(data_pages_str);
        }
      }
      long estimated_db_used = (long)page_size * data_pages;
      // For example, a 40,000,000-byte file with 4096-byte pages and 3,000 data pages uses
      // 12,288,000 bytes, which is about 69.3% free, above the 50% threshold, so the method
      // returns true.
      double percentFree = 100.0 * ((double)(dbfileinfo.Length - estimated_db_used) / dbfileinfo.Length);
      mcx.logDebugInfo("FBCompat... %age free space = " + percentFree.ToString());
      if (percentFree > 50 )
        return true;
      return false;
    }

    private void fbstatistics_ServiceOutput(object sender, ServiceOutputEventArgs e) {
      dbstatistics.Append(e.Message);
    }

    /// <summary>
    /// Returns false if the backup fails or the file cannot be deleted. An exception from the
    /// restore is not caught and leaves the .bak file in place. If the database file is missing, no
    /// backup is made and the restore uses any existing .bak file.
    /// </summary>
    public bool CompatDB() {
      if (System.IO.File.Exists(this.dbfilepath)) { 
        try {
          File.Delete(this.dbfilepath + ".bak");
        }
        catch {}
        try {
          mcx.logDebugInfo("FBCompat...Backup");
          FbBackup fbbak = new FbBackup();
          fbbak.ConnectionString = connectionStringBuilder.ToString();
          fbbak.BackupFiles.Add(new FbBackupFile(this.dbfilepath + ".bak", 2048));
          fbbak.Options = FbBackupFlags.IgnoreLimbo | FbBackupFlags.NonTransportable;
          fbbak.Verbose = true;
          fbbak.ServiceOutput += new EventHandler<ServiceOutputEventArgs>(fbbak_ServiceOutput);
          fbbak.Execute();
          mcx.logDebugInfo("FBCompat...Backup OK");
        }
        catch {
          return false;
        }
        // Clears pooled connections so that none still holds the database file open when it is
        // deleted.
        FbConnection.ClearAllPools();
      }

      bool bRetry=true;
      int nTries = 0;
      // Retries every 300 ms, 20 times at most; then the database stays as it is, uncompacted.
      while (bRetry) {
        try {
          mcx.logDebugInfo("FBCompat...Delete Database File");
          File.Delete(this.dbfilepath);
          bRetry = false;
        }
        catch {
          if (++nTries >= 20)
            return false;
          Thread.Sleep(300);
        }
      }
      mcx.logDebugInfo("FBCompat...Restore");
      FbRestore fbres = new FbRestore();
      fbres.ConnectionString = connectionStringBuilder.ToString();
      // The restored database always gets 4096-byte pages, whatever its earlier page size was.
      fbres.PageSize = 4096;
      fbres.BackupFiles.Add(new FbBackupFile(this.dbfilepath + ".bak", 2048));
      fbres.Options = FbRestoreFlags.NoValidity | FbRestoreFlags.Replace | FbRestoreFlags.Create;
      fbres.Verbose = true;
      fbres.ServiceOutput += new EventHandler<ServiceOutputEventArgs>(fbres_ServiceOutput);
      fbres.Execute();
      mcx.logDebugInfo("FBCompat...Restore OK");
      FbConnection.ClearAllPools();

      // Delete Temp Backup file 
      try {
        File.Delete(this.dbfilepath + ".bak");
        mcx.logDebugInfo("FBCompat...Backup Database File Deleted");
      }
      catch {}

      return true;
    }

    private void fbres_ServiceOutput(object sender, ServiceOutputEventArgs e) {
      mcx.logDebugInfo("FBCompat...Restore " + e.Message);
    }

    private void fbbak_ServiceOutput(object sender, ServiceOutputEventArgs e) {
      mcx.logDebugInfo("FBCompat...Backup " + e.Message);
    }
  }
}
