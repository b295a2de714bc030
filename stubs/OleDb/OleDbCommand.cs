// Stand-in for System.Data.OleDb.OleDbCommand, OleDbParameter, OleDbParameterCollection and
// OleDbType (Jet 4.0 provider, missing on Mono): the command runs on the SQLite file that its
// OleDbConnection opened; "?" parameters bind by position, as in OleDb.
using System.Collections;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
  public enum OleDbType
  {
    Integer = 3,
    DBDate = 133,
    VarWChar = 202
  }

  public class OleDbParameter
  {
    public OleDbParameter()
    {
    }

    public OleDbParameter(string name, OleDbType dataType, int size, string srcColumn)
    {
      // Only the type is kept: name, size and source column are dropped, unlike OleDb, which
      // stores them as ParameterName, Size and SourceColumn.
      OleDbType = dataType;
    }

    public OleDbType OleDbType { get; set; }
    public object Value { get; set; }
  }

  public class OleDbParameterCollection : CollectionBase
  {
    public OleDbParameter Add(OleDbParameter value)
    {
      List.Add(value);
      return value;
    }
  }

  public class OleDbCommand
  {
    private OleDbParameterCollection parameters = new OleDbParameterCollection();

    public string CommandText { get; set; }
    public OleDbConnection Connection { get; set; }
    public OleDbParameterCollection Parameters { get { return parameters; } }

    internal SqliteCommand ToSqlite()
    {
      SqliteCommand cmd = new SqliteCommand(CommandText, Connection.sqlite);
      foreach (OleDbParameter p in parameters)
      {
        SqliteParameter sp = new SqliteParameter();
        sp.Value = p.Value;
        cmd.Parameters.Add(sp);
      }
      return cmd;
    }

    public object ExecuteScalar()
    {
      using (SqliteCommand cmd = ToSqlite())
        return OleDbDataReader.JetValue(cmd.ExecuteScalar());
    }

    public OleDbDataReader ExecuteReader()
    {
      return new OleDbDataReader(ToSqlite().ExecuteReader());
    }
  }
}
