// Stand-in for System.Data.OleDb.OleDbConnection with the Jet 4.0 (Access) provider, which Mono
// does not have. It opens the SQLite file that the connection string's "Data Source=" names; that
// file holds the same tables as the Access database.
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
  public class OleDbConnection
  {
    internal SqliteConnection sqlite;

    public OleDbConnection()
    {
    }

    public OleDbConnection(string connectionString)
    {
      ConnectionString = connectionString;
    }

    public string ConnectionString { get; set; }

    public void Open()
    {
      DbConnectionStringBuilder jet = new DbConnectionStringBuilder();
      jet.ConnectionString = ConnectionString;
      SqliteConnectionStringBuilder sb = new SqliteConnectionStringBuilder();
      // Jet takes Windows paths; a missing file fails as it does in Jet instead of being created.
      sb.DataSource = ((string)jet["Data Source"]).Replace('\\', Path.DirectorySeparatorChar);
      sb.FailIfMissing = true;
      sqlite = new SqliteConnection(sb.ToString());
      sqlite.Open();
    }

    public void Close()
    {
      if (sqlite != null)
        sqlite.Close();
    }
  }
}
