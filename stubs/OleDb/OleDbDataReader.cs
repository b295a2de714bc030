// Stand-in for System.Data.OleDb.OleDbDataReader and OleDbDataAdapter (Jet 4.0 provider, missing
// on Mono): they read rows from the SQLite file. As Jet does, whole numbers come back as Int32
// (Jet has no 64-bit integer) and a column name that several joined tables share is named
// "alias.column".
using System.Collections;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
  public class OleDbDataReader
  {
    private SqliteDataReader reader;

    internal OleDbDataReader(SqliteDataReader reader)
    {
      this.reader = reader;
    }

    public bool Read()
    {
      return reader.Read();
    }

    public bool GetBoolean(int i)
    {
      return reader.GetBoolean(i);
    }

    public string GetString(int i)
    {
      return reader.GetString(i);
    }

    public int GetInt32(int i)
    {
      return reader.GetInt32(i);
    }

    internal static object JetValue(object value)
    {
      if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue)
        return (int)(long)value;
      return value;
    }

    internal static Type JetType(Type type)
    {
      return type == typeof(long) ? typeof(int) : type;
    }

    // Jet names the columns of a join by their own name, or "alias.column" where the name occurs
    // more than once; the alias is the one the FROM list gives the column's table.
    internal static string[] JetNames(SqliteDataReader reader, string sql)
    {
      Hashtable aliases = new Hashtable(StringComparer.OrdinalIgnoreCase);
      Match from = Regex.Match(sql, @"\bFROM\b(.*?)(\bWHERE\b|\bGROUP\b|\bORDER\b|;|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
      foreach (string source in from.Groups[1].Value.Split(','))
      {
        string[] words = source.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0)
          aliases[words[0]] = words[words.Length - 1];
      }
      DataTable schema = reader.GetSchemaTable();
      Hashtable seen = new Hashtable(StringComparer.OrdinalIgnoreCase);
      string[] names = new string[reader.FieldCount];
      for (int i = 0; i < names.Length; i++)
      {
        names[i] = reader.GetName(i);
        seen[names[i]] = seen.ContainsKey(names[i]) ? (int)seen[names[i]] + 1 : 1;
      }
      for (int i = 0; i < names.Length; i++)
      {
        if ((int)seen[names[i]] > 1)
        {
          string table = schema.Rows[i]["BaseTableName"] as string;
          names[i] = (aliases[table] ?? table) + "." + names[i];
        }
      }
      return names;
    }
  }

  public class OleDbDataAdapter
  {
    private DataTableMappingCollection tableMappings = new DataTableMappingCollection();

    public OleDbCommand SelectCommand { get; set; }
    public OleDbCommand InsertCommand { get; set; }
    public DataTableMappingCollection TableMappings { get { return tableMappings; } }

    public int Fill(DataSet dataSet)
    {
      string name = tableMappings.Contains("Table") ? tableMappings["Table"].DataSetTable : "Table";
      DataTable table = dataSet.Tables.Contains(name) ? dataSet.Tables[name] : dataSet.Tables.Add(name);
      int rows = 0;
      using (SqliteCommand cmd = SelectCommand.ToSqlite())
      using (SqliteDataReader reader = cmd.ExecuteReader())
      {
        string[] names = OleDbDataReader.JetNames(reader, SelectCommand.CommandText);
        for (int i = 0; i < names.Length; i++)
        {
          if (!table.Columns.Contains(names[i]))
            table.Columns.Add(names[i], OleDbDataReader.JetType(reader.GetFieldType(i)));
        }
        while (reader.Read())
        {
          DataRow row = table.NewRow();
          for (int i = 0; i < names.Length; i++)
            row[names[i]] = OleDbDataReader.JetValue(reader.GetValue(i));
          table.Rows.Add(row);
          rows++;
        }
      }
      return rows;
    }
  }
}
