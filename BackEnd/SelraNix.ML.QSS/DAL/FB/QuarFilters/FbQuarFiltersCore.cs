/*
 * Gives the filter property store a thin Firebird data layer. initQssDal builds a connection
 * string from application settings. Each query or write method then opens its own connection from
 * that string, runs one operation and closes the connection in a finally block. That string is the
 * only state shared between calls, so initQssDal or the strConnection setter must run first. Each
 * method logs an exception thrown inside its try block and returns qssERROR. The insert and update
 * paths write DataSet rows through adapters that private helpers bind to positional SQL
 * parameters.
 */
using System;
using System.Configuration;
using System.IO;
using System.Data;
using System.Collections;

using FirebirdSql.Data.FirebirdClient;

using LANDETRO.Common.ModuleContext;

namespace SelraNix.ML.QSS.DAL.FB.QuarFilters
{
	public class FbQuarFiltersCore
	{
		/// <summary>
		/// Logging context created in the constructor; progress goes to logDebugInfo and exception
		/// text to logDebugError.
		/// </summary>
		IMcx m_mcx;

		/// <summary>
		/// Connection string handed to a new FbConnection on every call; it stays null until
		/// initQssDal or the strConnection setter assigns it.
		/// </summary>
		string m_strConnection;

		public string strConnection
		{
			get { return m_strConnection; }
			set { m_strConnection = value; }
		}

		public FbQuarFiltersCore()
		{
			m_mcx = new McxImpl();
			m_mcx.initContext(TRACERTYPE.TRACER_CUSTOM );
		}
		
		/// <summary>
		/// Only resolves the connection string and opens nothing. A bad path therefore surfaces
		/// when a later method calls Open. It returns qssOK on every path that does not throw.
		/// </summary>
		public QSSRESULT initQssDal(IDictionary dalProps)
		{
			m_mcx.logDebugInfo ( "FiltersDAL::initQssFiltersDal..." );

			string strProductPath = ConfigurationSettings.AppSettings["ProductPath"];
			string strQuarStoreFilesPath = ConfigurationSettings.AppSettings["QuarStorePath"];
			string strFBFiltersConnString = ConfigurationSettings.AppSettings["FBFiltersConnString"];

			// AppSettings yields null for a missing key. Only a missing QuarStorePath falls back,
			// so ProductPath C:\App gives C:\App\QuarStoreFB. An empty QuarStorePath is kept as it
			// is, and if ProductPath is also missing, Path.Combine throws.
			if ( strQuarStoreFilesPath == null )
				strQuarStoreFilesPath = Path.Combine ( strProductPath, @"QuarStoreFB" );

			// A missing or empty setting is replaced by one that points at Filters\QSS2Filters.FDB
			// under the store path, for example C:\App\QuarStoreFB\Filters\QSS2Filters.FDB.
			if ( ( strFBFiltersConnString == null ) || ( strFBFiltersConnString == "" ) )
				strFBFiltersConnString = @"Database=" + strQuarStoreFilesPath + @"\Filters\QSS2Filters.FDB;" + "User=SA;Password=PLACEHOLDER_PASSWORD;Dialect=3;ServerType=1;";

			m_strConnection = strFBFiltersConnString;
			
			m_mcx.logDebugInfo ( "FiltersDAL::initQssFiltersDal...ok" );

			return QSSRESULT.qssOK;
		}

		public QSSRESULT uninitQssDal()
		{
			m_mcx.logDebugInfo ( "FiltersDAL::uninitQssFiltersDal...ok" );
	
			return QSSRESULT.qssOK;
		}

		/// <summary>
		/// Sends the SQL text to the server unchanged, with no parameters. On a Fill failure,
		/// dataSet is the empty DataSet created here, not null.
		/// </summary>
		public QSSRESULT getDataSetFromQuery( string strSelectQuery, out DataSet dataSet )
		{
			FbConnection fbconnection = new FbConnection ( m_strConnection );
			// Open runs before the try, so a connection failure reaches the caller as an exception
			// rather than qssERROR. The same holds in each method below that opens a connection.
			fbconnection.Open();

			FbCommand fbcommand = new FbCommand();
			FbDataAdapter fbdaSqlQuery = new FbDataAdapter();
			
			dataSet = new DataSet();
		
			fbcommand.CommandText = strSelectQuery;
			fbdaSqlQuery.SelectCommand = fbcommand;
			fbcommand.Connection = fbconnection;
		
			try
			{
				// With no table name, Fill stores the rows in a table named Table, which callers
				// read as Tables[0].
				fbdaSqlQuery.Fill ( dataSet );
			}
			catch ( Exception ex )
			{
				m_mcx.logDebugError ( "FiltersDAL::getDataSetFromQuery....EXCEPTION " + ex );
	
				return QSSRESULT.qssERROR;
			}
			finally
			{
				fbdaSqlQuery.Dispose();
				fbcommand.Dispose();
				fbconnection.Close();
			}
			return QSSRESULT.qssOK;
		}

		/// <summary>
		/// Runs a command built by the caller, so parameters can be bound. The cast to FbCommand
		/// runs before the try and throws for any other command type. Only the adapter is disposed
		/// here; the caller's command stays undisposed, with its Connection still set to the closed
		/// connection.
		/// </summary>
		public QSSRESULT getDataSetFromCommand ( IDbCommand command, out DataSet dataSet )
		{
			FbConnection fbconnection = new FbConnection ( m_strConnection );
			fbconnection.Open();

			FbDataAdapter fbdaSqlQuery = new FbDataAdapter();
			
			dataSet = new DataSet();
			
			fbdaSqlQuery.SelectCommand = ( FbCommand )command;
			command.Connection = fbconnection;

			try
			{
				fbdaSqlQuery.Fill ( dataSet, "Table" );
			}
			catch ( Exception ex )
			{
				m_mcx.logDebugError ( "FiltersDAL::getDataSetFromCommand....EXCEPTION " + ex );
		
				return QSSRESULT.qssERROR;
			}
			finally
			{
				fbdaSqlQuery.Dispose();
				fbconnection.Close();
			}
			return QSSRESULT.qssOK;
		}

		/// <summary>
		/// Returns the first column of the first row, or null when there are no rows or the call
		/// fails. It also disposes the caller's command, so that command cannot be reused
		/// afterwards.
		/// </summary>
		public QSSRESULT getScalarFromCommand ( IDbCommand command, out object result )
		{
			FbConnection fbconnection = new FbConnection ( m_strConnection );
			fbconnection.Open();
			
			result = null;
			command.Connection = fbconnection;

			try
			{
				result = command.ExecuteScalar();
			}
			catch ( Exception ex )
			{
				m_mcx.logDebugError ( "FiltersDAL::getScalarFromCommand....EXCEPTION " + ex );
		
				return QSSRESULT.qssERROR;
			}
			finally
			{
				command.Dispose();
				fbconnection.Close();
			}
			return QSSRESULT.qssOK;
		}

		/// <summary>
		/// For SQL text that returns no rows; the affected-row count is discarded.
		/// </summary>
		public QSSRESULT executeNonQuery( string strCommandText )
		{
			FbConnection fbconnection = new FbConnection ( m_strConnection );
			fbconnection.Open();

			FbCommand fbcommand = new FbCommand();
		
			fbcommand.CommandText = strCommandText;
			fbcommand.Connection = fbconnection;
		
			try
			{
				fbcommand.ExecuteNonQuery();
			}
			catch ( Exception ex )
			{
				m_mcx.logDebugError ( "FiltersDAL::executeNonQuery....EXCEPTION " + ex );
	
				return QSSRESULT.qssERROR;
			}
			finally
			{
				fbcommand.Dispose();
				fbconnection.Close();
			}
			return QSSRESULT.qssOK;
		}

		/// <summary>
		/// Parameterised form of executeNonQuery. Like getScalarFromCommand, it disposes the
		/// command it is given.
		/// </summary>
		public QSSRESULT executeNonQueryCommand( IDbCommand command )
		{
			FbConnection fbconnection = new FbConnection ( m_strConnection );
			fbconnection.Open();

			command.Connection = fbconnection;
		
			try
			{
				command.ExecuteNonQuery();
			}
			catch ( Exception ex )
			{
				m_mcx.logDebugError ( "FiltersDAL::executeNonQueryCommand....EXCEPTION " + ex );
	
				return QSSRESULT.qssERROR;
			}
			finally
			{
				command.Dispose();
				fbconnection.Close();
			}
			return QSSRESULT.qssOK;
		}

		/// <summary>
		/// Hands out a new DataSetQuarFilterProps without touching the database. SaveFilterDef
		/// fills a row of its first table and passes the DataSet to the write paths.
		/// </summary>
		public QSSRESULT getDataSetQuarFilterProps( out DataSet dsQuarFilterProps )
		{
			dsQuarFilterProps = new DataSetQuarFilterProps();
			
			return QSSRESULT.qssOK;
		}

		/// <summary>
		/// The ? markers are positional, so the parameter list must keep the same order as the
		/// INSERT column list. Each FbParameter's last argument names the DataRow column its value
		/// is read from.
		/// </summary>
		private FbDataAdapter getInsertDataAdapterQuarFilterProps( FbConnection fbconnection )
		{
			FbCommand fbcommand = new FbCommand();
			FbDataAdapter fbdaQuarFilterProps = new FbDataAdapter();
			
			fbcommand.CommandText = "INSERT INTO quarfilterprops(fltrssprivguidflag, fltrssprivguid, fltrssflag, fltrssupdateinterval, fltrssmaxitems, fltautprgflag, fltautprginterval, fltdefstring, fltsysflag, fltspamdefstring, fltdisplayname, fltid) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
			fbcommand.Connection = fbconnection;
			fbcommand.Parameters.Add ( new FbParameter ( "fltrssprivguidflag", FbDbType.SmallInt, 2, "fltrssprivguidflag" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltrssprivguid", FbDbType.VarChar, 255, "fltrssprivguid" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltrssflag", FbDbType.SmallInt, 2, "fltrssflag" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltrssupdateinterval", FbDbType.Integer, 0, "fltrssupdateinterval" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltrssmaxitems", FbDbType.Integer, 0, "fltrssmaxitems" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltautprgflag", FbDbType.SmallInt, 2, "fltautprgflag" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltautprginterval", FbDbType.Integer, 0, "fltautprginterval" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltdefstring", FbDbType.VarChar, 0, "fltdefstring" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltsysflag", FbDbType.SmallInt, 2, "fltsysflag" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltspamdefstring", FbDbType.VarChar, 0, "fltspamdefstring" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltdisplayname", FbDbType.VarChar, 0, "fltdisplayname" ) );
			fbcommand.Parameters.Add ( new FbParameter ("fltid", FbDbType.VarChar, 255, "fltid" ) );
			
			fbdaQuarFilterProps.InsertCommand = fbcommand;
			
			// Update(DataSet) works from source table Table, and this mapping sends it to the
			// DataSet table named quarfilterprops. The rows to write must therefore sit in a table
			// with that name.
			fbdaQuarFilterProps.TableMappings.AddRange ( new System.Data.Common.DataTableMapping[] {
				new System.Data.Common.DataTableMapping ("Table", "quarfilterprops", new System.Data.Common.DataColumnMapping[] {
				new System.Data.Common.DataColumnMapping("fltautprgflag", "fltautprgflag"),
				new System.Data.Common.DataColumnMapping("fltautprginterval", "fltautprginterval"),
				new System.Data.Common.DataColumnMapping("fltrssflag", "fltrssflag"),
				new System.Data.Common.DataColumnMapping("fltrssupdateinterval", "fltrssupdateinterval"),
				new System.Data.Common.DataColumnMapping("fltrssmaxitems", "fltrssmaxitems"),
				new System.Data.Common.DataColumnMapping("fltrssprivguidflag", "fltrssprivguidflag"),
				new System.Data.Common.DataColumnMapping("fltrssprivguid", "fltrssprivguid"),
				new System.Data.Common.DataColumnMapping("fltdefstring", "fltdefstring"),
				new System.Data.Common.DataColumnMapping("fltsysflag", "fltsysflag"),
				new System.Data.Common.DataColumnMapping("fltspamdefstring", "fltspamdefstring"),
				new System.Data.Common.DataColumnMapping("fltdisplayname", "fltdisplayname"),
				new System.Data.Common.DataColumnMapping("fltid", "fltid")})});
		
			return fbdaQuarFilterProps;
		}

		/// <summary>
		/// Only Added rows have a command here. A Modified or Deleted row makes Update throw, and
		/// the method returns qssERROR.
		/// </summary>
		public QSSRESULT insertQuarFilterProps( DataSet dsQuarFilterProps )
		{
			FbConnection fbconnection = new FbConnection ( m_strConnection );
			fbconnection.Open();

			FbDataAdapter fbdaQuarFilterProps = getInsertDataAdapterQuarFilterProps ( fbconnection );
			
			try
			{	
				fbdaQuarFilterProps.Update ( dsQuarFilterProps );
			}
			catch ( Exception ex )
			{
				m_mcx.logDebugError ( "FiltersDAL::insertQuarFilterProps....EXCEPTION " + ex );
	
				return QSSRESULT.qssERROR;
			}
			finally
			{
				fbdaQuarFilterProps.Dispose();
				fbconnection.Close();
			}

			return QSSRESULT.qssOK;
		}

		/// <summary>
		/// Same parameters as the insert adapter, but fltid moves to the WHERE clause, so it must
		/// stay the last ? and the last parameter.
		/// </summary>
		private FbDataAdapter getUpdateDataAdapterQuarFilterProps( FbConnection fbconnection )
		{
			FbCommand fbcommand = new FbCommand();
			FbDataAdapter fbdaQuarFilterProps = new FbDataAdapter();
			
			fbcommand.CommandText = "UPDATE quarfilterprops SET fltrssprivguidflag = ?, fltrssprivguid = ?, fltrssflag = ?, fltrssupdateinterval = ?, fltrssmaxitems = ?, fltautprgflag = ?, fltautprginterval = ?, fltdefstring = ?, fltsysflag = ?, fltspamdefstring = ?, fltdisplayname = ? WHERE (fltid = ?);";
			fbcommand.Connection = fbconnection;
			fbcommand.Parameters.Add ( new FbParameter ( "fltrssprivguidflag", FbDbType.SmallInt, 2, "fltrssprivguidflag" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltrssprivguid", FbDbType.VarChar, 255, "fltrssprivguid" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltrssflag", FbDbType.SmallInt, 2, "fltrssflag" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltrssupdateinterval", FbDbType.Integer, 0, "fltrssupdateinterval" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltrssmaxitems", FbDbType.Integer, 0, "fltrssmaxitems" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltautprgflag", FbDbType.SmallInt, 2, "fltautprgflag" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltautprginterval", FbDbType.Integer, 0, "fltautprginterval" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltdefstring", FbDbType.VarChar, 0, "fltdefstring" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltsysflag", FbDbType.SmallInt, 2, "fltsysflag" ) );
			fbcommand.Parameters.Add ( new FbParameter ( "fltspamdefstring", FbDbType.VarChar, 0, "fltspamdefstring" ) );
			FbParameter fltDisplayNameParameter = new FbParameter ( "fltdisplayname", FbDbType.VarChar, 0, "fltdisplayname" );
			// On this path only, the display name is sent with the UNICODE_FSS character set.
			fltDisplayNameParameter.Charset = FbCharset.UnicodeFss; 
			fbcommand.Parameters.Add ( fltDisplayNameParameter );
			fbcommand.Parameters.Add ( new FbParameter ("fltid", FbDbType.VarChar, 255, "fltid" ) );

			// The UPDATE is installed as both InsertCommand and UpdateCommand. A freshly added
			// row, as SaveFilterDef produces, is therefore written as an UPDATE matched on fltid,
			// not as an insert.
			fbdaQuarFilterProps.InsertCommand = fbcommand;
			fbdaQuarFilterProps.UpdateCommand = fbcommand;
			
			fbdaQuarFilterProps.TableMappings.AddRange ( new System.Data.Common.DataTableMapping[] {
				new System.Data.Common.DataTableMapping ("Table", "quarfilterprops", new System.Data.Common.DataColumnMapping[] {
				new System.Data.Common.DataColumnMapping("fltautprgflag", "fltautprgflag"),
				new System.Data.Common.DataColumnMapping("fltautprginterval", "fltautprginterval"),
				new System.Data.Common.DataColumnMapping("fltrssflag", "fltrssflag"),
				new System.Data.Common.DataColumnMapping("fltrssupdateinterval", "fltrssupdateinterval"),
				new System.Data.Common.DataColumnMapping("fltrssmaxitems", "fltrssmaxitems"),
				new System.Data.Common.DataColumnMapping("fltrssprivguidflag", "fltrssprivguidflag"),
				new System.Data.Common.DataColumnMapping("fltrssprivguid", "fltrssprivguid"),
				new System.Data.Common.DataColumnMapping("fltdefstring", "fltdefstring"),
				new System.Data.Common.DataColumnMapping("fltsysflag", "fltsysflag"),
				new System.Data.Common.DataColumnMapping("fltspamdefstring", "fltspamdefstring"),
				new System.Data.Common.DataColumnMapping("fltdisplayname", "fltdisplayname"),
				new System.Data.Common.DataColumnMapping("fltid", "fltid")})});
		
			return fbdaQuarFilterProps;
		}

		/// <summary>
		/// Because of the command setup above, Added and Modified rows both become UPDATEs keyed on
		/// fltid.
		/// </summary>
		public QSSRESULT updateQuarFilterProps( DataSet dsQuarFilterProps )
		{
			FbConnection fbconnection = new FbConnection ( m_strConnection );
			fbconnection.Open();

			FbDataAdapter fbdaQuarFilterProps = getUpdateDataAdapterQuarFilterProps ( fbconnection );
			
			try
			{	
				fbdaQuarFilterProps.Update ( dsQuarFilterProps );
			}
			catch ( Exception ex )
			{
				m_mcx.logDebugError ( "FiltersDAL::updateQuarFilterProps....EXCEPTION " + ex );
	
				return QSSRESULT.qssERROR;
			}
			finally
			{
				fbdaQuarFilterProps.Dispose();
				fbconnection.Close();
			}

			return QSSRESULT.qssOK;
		}

		public QSSRESULT waitWriteClearance()
		{
			return QSSRESULT.qssOK;
		}
	}
}
