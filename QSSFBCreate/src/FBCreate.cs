using System;
using System.IO;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;

namespace QSSFBCreate
{
  internal class FBCreate
  {
    /// <summary>
    /// Credentials used in every connection string this class builds.
    /// </summary>
    private const string username="SA";
    private const string password="pass";

    public static void CreateDatabase(string dbfilename, string sqlsfilename)
    {
      FbConnectionStringBuilder sb = new FbConnectionStringBuilder();

      sb.Database = dbfilename;
      sb.UserID = username;
      sb.Password = password;
      sb.Dialect = 3;

      sb.ServerType = FbServerType.Embedded;
      // Page size is 4096 bytes, and the file exists from this point on, even if reading or
      // running the script fails below.
      FbConnection.CreateDatabase(sb.ToString(),4096,false,false);

      // The resource name is the namespace plus the given name, so "qss2ItemsFirebird2.sql" is
      // looked up as "QSSFBCreate.qss2ItemsFirebird2.sql"; a null stream means no resource has
      // that name.
      Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QSSFBCreate."+sqlsfilename);
      if (stream == null)
        throw new Exception("SQL in Resource MISSING");
      StreamReader sr = new StreamReader(stream);
      String qarsqls = sr.ReadToEnd();
      sr.Close();

      qarsqls = qarsqls.Replace("/*end*/","¬");
      String [] queries = qarsqls.Split("¬".ToCharArray());
      foreach (String query in queries)
      {
        // CRLF line breaks become spaces so a statement spread over many lines reaches the server
        // as one line, and pieces that are only whitespace end up empty and are skipped.
        String q=query.Replace("\r\n"," ");
        q = q.Trim();
        if (q=="") continue;
        FbConnection cnx = new FbConnection(sb.ToString());
        try
        {
          cnx.Open();
          FbCommand cmd=new FbCommand();
          cmd.CommandText=q;
          cmd.Connection = cnx;
          cmd.ExecuteNonQuery();
        }
        catch(FbException ex)
        {
          Console.WriteLine("Error Creating Tables/Procedures "+ex);
          Console.WriteLine(q);
          Console.WriteLine("====================================================");
          // An FbException is logged together with the failing statement and rethrown wrapped,
          // which stops the loop; exceptions of other types propagate unwrapped.
          throw new ApplicationException("Failed to Create Databases",ex);
        }
        finally
        {
          cnx.Close();
        }
      }
    }

    /// <summary>
    /// Same steps as CreateDatabase, but no file is created, so the database named by dbfilename
    /// must already exist.
    /// </summary>
    public static void UpgradeDatabase(string dbfilename, string sqlsfilename)
    {
      FbConnectionStringBuilder sb = new FbConnectionStringBuilder();

      sb.Database = dbfilename;
      sb.UserID = username;
      sb.Password = password;
      sb.Dialect = 3;

      sb.ServerType = FbServerType.Embedded;

      Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("QSSFBCreate."+sqlsfilename);
      if (stream == null)
        throw new Exception("SQL in Resource MISSING");
      StreamReader sr = new StreamReader(stream);
      String qarsqls = sr.ReadToEnd();
      sr.Close();

      qarsqls = qarsqls.Replace("/*end*/","¬");
      String [] queries = qarsqls.Split("¬".ToCharArray());
      foreach (String query in queries)
      {
        String q=query.Replace("\r\n"," ");
        q = q.Trim();
        if (q=="") continue;
        FbConnection cnx = new FbConnection(sb.ToString());
        try
        {
          cnx.Open();
          FbCommand cmd=new FbCommand();
          cmd.CommandText=q;
          cmd.Connection = cnx;
          cmd.ExecuteNonQuery();
        }
        catch(FbException ex)
        {
          Console.WriteLine("Error Upgrading Tables/Procedures "+ex);
          Console.WriteLine(q);
          Console.WriteLine("====================================================");
          throw new ApplicationException("Failed to Upgrade Databases",ex);
        }
        finally
        {
          cnx.Close();
        }
      }
    }
		
    /// <summary>
    /// Reads SCHEMAVERSION from the given table through ExecuteScalar, which yields the first
    /// column of the first row. Any failure to open, query or convert is printed and returns -1.
    /// </summary>
    public static int CheckDBVersion(string dbfilename, string schemaTable, int version)
    {
      FbConnection cnx = null;
      try
      {
        FbConnectionStringBuilder sb = new FbConnectionStringBuilder();
        sb.Database = dbfilename;
        sb.UserID = username;
        sb.Password = password;
        sb.Dialect = 3;

        sb.ServerType = FbServerType.Embedded; 
        cnx = new FbConnection(sb.ToString());
        cnx.Open();
        // * Get Storage Schema Version *
        FbCommand cmd = new FbCommand();
        cmd.Connection = cnx;
        cmd.CommandText="SELECT SCHEMAVERSION FROM "+schemaTable;

        int ver = Convert.ToInt32(cmd.ExecuteScalar());
        if (ver == version)
          return ver;
        return ver;
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex);
        return -1;
      }
      finally
      {
        if (cnx != null)
          cnx.Close();
      }
    }

    /// <summary>
    /// Releases the client's pooled connections; any exception raised while doing so is ignored.
    /// </summary>
    public static void ClearPools()
    {
      try
      {
        FbConnection.ClearAllPools();
      }
      catch{}
    }
  }
}
