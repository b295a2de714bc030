/*
 * Implements a Firebird data access layer for a quarantine store. Each database call opens its own
 * FbConnection from m_strConnection, runs a query, scalar read or non-query, or writes DataSet
 * rows through an adapter bound to a stored procedure or an INSERT statement. initQssDal has to
 * run first: it sets the connection string, checks the schema version, loads filter field
 * definitions into m_FilterFieldsInfo and starts an hourly timer that advances the store clock.
 * composeQuarFilterCondition turns one filter into a SQL fragment plus parameter, appending to
 * collections the caller owns. Server names are cached and inserted only when missing.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using LANDETRO.Common.ModuleContext;

using System.Threading;
using System.Timers;

// FIREBIRD REFERENCES
using FirebirdSql.Data.FirebirdClient;
using System.Diagnostics;
using System.Globalization;

namespace SelraNix.ML.QSS.DAL.FB.QuarItems
{
	/// <summary>
	/// One instance serves both DAL interfaces. No connection stays open between calls, so the only
	/// shared state is the connection string, the filter table, the column maps, the server-name
	/// cache and the timer with its two events.
	/// </summary>
	internal class DalCore : QSS.DAL.QuarItems.IQssDal, QSS.DAL.QuarItems.IQssDalPluginsView
	{
		/// <summary>
		/// Module context that every method here uses for debug logging.
		/// </summary>
		private LANDETRO.Common.ModuleContext.IMcx m_mcx;

		/// <summary>
		/// Read by every database method at call time, so a value assigned through strConnection
		/// takes effect on the next call. initQssDal fills it from the "connectionString" entry of
		/// its dictionary.
		/// </summary>
		private string m_strConnection;

		/// <summary>
		/// Maps a filter PropertyName to its FilterField. It is null until initFilterFieldInfo
		/// succeeds, and composeQuarFilterCondition tries to load it again whenever it is still
		/// null.
		/// </summary>
		private Hashtable m_FilterFieldsInfo;

        /// <summary>
        /// Starts unsignalled and is set once by uninitQssDal.
        /// </summary>
        private ManualResetEvent m_evtShutdown;

        // QSSTime update
        private System.Timers.Timer m_timerQssTimeUpdate;
        /// <summary>
        /// Starts signalled, meaning no clock update is running. doQssTimeUpdate resets it for the
        /// duration of its UPDATE and sets it again afterwards, and uninitQssDal waits on it. The
        /// same object also serves as the lock that makes the check-and-reset step atomic.
        /// </summary>
        private ManualResetEvent m_evtQssTimeUpdateInProgress;

        /// <summary>
        /// Keys are lower-case column names and values are table names. composeQuarFilterCondition
        /// uses an entry to add the table to JoinTableNames and as the FROM table of the UNIQUE
        /// subquery.
        /// </summary>
        internal Hashtable columnTableMapping;      //maps columns to table names
        internal Hashtable columnTableMappingSnapShot;      //maps columns to table names for snapshot, if applicable
        /// <summary>
        /// composeQuarFilterCondition casts each value to FbDbType, so entries must hold FbDbType
        /// values. A filter name that is neither a default filter field nor a key here is rejected.
        /// </summary>
        internal Hashtable columnsNamesDataTypes;           //column name (key) to database type (value)

		public string strConnection
		{
			get { return m_strConnection;}
			set { m_strConnection = value;}
		}

        /// <summary>
        /// Cache of server names for insertQuarServername, compared without regard to case. On a
        /// cache miss it is replaced wholesale by the list read back from the database.
        /// </summary>
        private List<string> serverNames = new List<string>();


        /// <summary>
        /// Touches no database. The timer is created here but gets no interval or handler until
        /// initQssDal runs.
        /// </summary>
        public DalCore( LANDETRO.Common.ModuleContext.IMcx mcx )
		{
			m_mcx = mcx;

            m_evtShutdown = new ManualResetEvent(false);
            m_timerQssTimeUpdate = new System.Timers.Timer();
            m_evtQssTimeUpdateInProgress = new ManualResetEvent(true);

            // Only these five threat columns are mapped. A filter on any of them adds
            // quaritemthreats to the join list, and the UNIQUE subquery reads from that table.
            columnTableMapping = new Hashtable();                                       //column name to table name mapping, using itemid to do a JOIN where required
            columnTableMapping.Add("threatparentpluginid", "quaritemthreats");
            columnTableMapping.Add("threatpluginid", "quaritemthreats");
            columnTableMapping.Add("threatpriority", "quaritemthreats");
            columnTableMapping.Add("threatdetail", "quaritemthreats");
            columnTableMapping.Add("threaterror", "quaritemthreats");


            columnTableMappingSnapShot = new Hashtable();                               //column name to table name mapping, using itemid to do a JOIN where required
            columnsNamesDataTypes = new Hashtable();                                    //used to determine what type of query will be formed

        }

		/// <summary>
		/// The dictionary entry must be a string, or the cast throws. A wrong schema version and a
		/// failed filter load are only logged, and initialization goes on. Whenever the method
		/// returns normally, the result is SUCCESS.
		/// </summary>
		public QSS.QSSRESULT initQssDal( IDictionary dalProps )
		{
			m_strConnection = (string)dalProps["connectionString"];

			// The check result only drives the log message. Later calls still run against whatever
			// schema the database holds.
			if (checkDBSchema() != QSSRESULT.SUCCESS)
			{
				m_mcx.logDebugError("ALERT - SCHEMA IS NOT CORRECT FOR DAL!!!!!");
			}
			try
			{
                m_mcx.logDebugInfo("initFilterFieldInfo...");
                // The out argument writes straight into the field, and initFilterFieldInfo sets it
                // to null first. If loading fails or throws, the field is left null, so
                // composeQuarFilterCondition retries the load later.
                initFilterFieldInfo(out m_FilterFieldsInfo);
                m_mcx.logDebugInfo("initFilterFieldInfo...ok");
            }
            catch (Exception e)
            {
                m_mcx.logDebugError("initFilterFieldInfo...EXCEPTION::" + e);
            }

            /*
             qss time update
            */
            m_timerQssTimeUpdate.Elapsed += new ElapsedEventHandler(onQssTimeUpdateInterval);
            // 1000 × 60 × 60 = 3,600,000 ms, so one hour. Each Elapsed event adds 1 to
            // quarstoretime, so the stored clock advances one unit per hour the service runs.
            // Elapsed is raised on a thread-pool thread, so updates can run alongside other calls.
            m_timerQssTimeUpdate.Interval = 1000 * 60 * 60;     // every hour
            m_timerQssTimeUpdate.Enabled = true;
            m_timerQssTimeUpdate.Start();

            m_mcx.logDebugInfo(string.Format("CLR Version {0}", Environment.Version.ToString()));
			return QSS.QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// Stops the timer before signalling shutdown so that no new hourly tick begins. It then
		/// gives any running clock update up to 2.5 seconds to finish.
		/// </summary>
		public QSSRESULT uninitQssDal()
		{
			m_mcx.logDebugInfo("Dal::uninitQssDal...");
            m_timerQssTimeUpdate.Stop();
            m_timerQssTimeUpdate.Enabled = false;
            m_evtShutdown.Set();
            m_mcx.logDebugInfo("Dal::uninitQssDal,Waiting on any pending QSS Time Update...");
            // The WaitOne result is not checked. If an update is still running after 2500 ms,
            // shutdown goes on anyway and SUCCESS is still returned.
            m_evtQssTimeUpdateInProgress.WaitOne(2500, false);
            m_mcx.logDebugInfo("Dal::uninitQssDal,Waiting on any pending QSS Time Update...ok");
			m_mcx.logDebugInfo("Dal::uninitQssDal...ok");
			return QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// Firebird needs no maintenance step here, so this reports SUCCESS without doing anything.
		/// </summary>
		public QSSRESULT doDatabaseMaintenance( IDictionary dic )
		{
			// not interresting for DBMS
			return QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// Reads the single schemaversion value, and only the exact value 14 passes. With no row,
		/// ExecuteScalar yields null and Convert.ToInt32 gives 0, so the check fails. An
		/// FbException is logged and also ends in UNEXPECTED.
		/// </summary>
		private QSSRESULT checkDBSchema()
		{
			FbConnection conexion = new FbConnection( this.m_strConnection );

			try
			{
				conexion.Open();
				FbCommand cmd = new FbCommand();
			    cmd.CommandText = "SELECT schemaversion FROM quaritemstoreinfo;";
				cmd.Connection = conexion;

				int schemaversion = System.Convert.ToInt32(cmd.ExecuteScalar());
			    if(14 == schemaversion)
			    {
					return QSSRESULT.SUCCESS;
				}
			}
			catch (FbException ex)
			{
				m_mcx.logDebugError("checkDBSchema Version....SQL EXCEPTION " + ex);
			}
			finally
			{
				// Runs on the early SUCCESS return as well, so the connection is closed on every
				// path out of the try.
				conexion.Close();
			}

			return QSSRESULT.UNEXPECTED;
		}

		/// <summary>
		/// Reads one row from quarfiltersinfo with KEYF 'filterfields' and takes its valuef text as
		/// an XML document. It loads that XML into the FilterFields typed DataSet and builds a
		/// table keyed by PropertyName. On any early failure the out value stays null and
		/// UNEXPECTED is returned.
		/// </summary>
		private QSSRESULT initFilterFieldInfo(out Hashtable FilterFieldInfo)
		{
			FilterFieldInfo = null;
			Hashtable tmpFilterFieldsInfo = new Hashtable();

			string strQueryFilterfields = null;
			DataSet dsFilterFields = new DataSet();

			strQueryFilterfields = "SELECT * FROM quarfiltersinfo WHERE KEYF = 'filterfields';";

			getDataSetFromQuery(strQueryFilterfields, out dsFilterFields);

			// A failed query leaves the DataSet with no tables.
			if (dsFilterFields.Tables.Count==0 || dsFilterFields.Tables[0].Rows.Count==0)
			{
                //FAILED TO LOAD DEFAULT FILTERS
				m_mcx.logDebugError("initFilterFieldInfo....FAILED to load FilterFieldDef");
				return QSSRESULT.UNEXPECTED;
			}

			// The definition string is turned into UTF-16 bytes so the XmlReader can parse it from
			// a MemoryStream. GetByteCount sizes the buffer exactly to the encoded text.
			System.Text.UnicodeEncoding encoding = new System.Text.UnicodeEncoding();	

			String FilterFieldDefinition = (string)dsFilterFields.Tables[0].Rows[0]["valuef"];
				
			byte[] FilterByteArray = new byte [encoding.GetByteCount(FilterFieldDefinition)];
			encoding.GetBytes(FilterFieldDefinition, 0, FilterFieldDefinition.Length, FilterByteArray, 0);

			System.IO.MemoryStream ms = new System.IO.MemoryStream(FilterByteArray);
			FilterFields ds = new FilterFields();
			System.Xml.XmlReaderSettings xmlSettings = new System.Xml.XmlReaderSettings();
			// Ignoring DTDs and setting no resolver means parsing never fetches external documents
			// or entities.
			xmlSettings.DtdProcessing = System.Xml.DtdProcessing.Ignore;
			xmlSettings.XmlResolver = null;
			ds.ReadXml(System.Xml.XmlReader.Create(ms, xmlSettings));

			// Assumes FilterFields defines at least one table. A document that parses but has no
			// field rows counts as a failed load.
			if (ds.Tables[0].Rows.Count==0)
			{
                //FilterFields FAILED TO LOAD
                m_mcx.logDebugError("initFilterFieldInfo....FAILED to load FilterFieldDef..no rows");
				return QSSRESULT.UNEXPECTED;
			}
			
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				// PropertyName and PropertyDbField must be strings and PropertyType an int, or the
				// casts throw.
				FilterField filterfield = new FilterField((string)row["PropertyName"] , (string)row["PropertyDbField"] ,(int)row["PropertyType"] );
                // If a PropertyName appears more than once, the first definition is kept and later
                // ones are ignored.
                if (!tmpFilterFieldsInfo.ContainsKey((string)row["PropertyName"]))                              //default filter field names...
                {
                    tmpFilterFieldsInfo[(string)row["PropertyName"]] = filterfield;
                }
			}

			// Assigned only after every row is processed, so a throw partway through leaves the
			// caller with null.
			FilterFieldInfo = tmpFilterFieldsInfo;

			return QSS.QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// Opens a new connection for each call and fills a fresh DataSet with whatever the SELECT
		/// returns. Fill errors are logged and become UNEXPECTED. The connection is opened before
		/// the try, so a connection failure reaches the caller as an exception. The out DataSet is
		/// never null.
		/// </summary>
		public QSSRESULT getDataSetFromQuery(string strSelectQuery, out DataSet dataSet)
		{
			FbConnection sqlConn;
			sqlConn = new FbConnection( m_strConnection );
			sqlConn.Open();

			FbCommand sqlcmd = new FbCommand();
			sqlcmd.CommandText = strSelectQuery;
			sqlcmd.Connection = sqlConn;

			FbDataAdapter sqlda = new FbDataAdapter();
			sqlda.SelectCommand = sqlcmd;

			// Created before Fill so that the out parameter is assigned on the UNEXPECTED path
			// too.
			dataSet = new DataSet();
			try
			{
				sqlda.Fill( dataSet);
			}
			catch (Exception ex)
			{
				m_mcx.logDebugError("getDataSetFromQuery....EXCEPTION " + ex);
				return QSSRESULT.UNEXPECTED;
			}
			finally
			{
				sqlda.Dispose();
				sqlcmd.Dispose();
				sqlConn.Close();
			}

			return QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// The command must be an FbCommand, because the adapter cast requires it. Its Connection
		/// is replaced by a fresh one that is closed before returning. The result lands in a table
		/// named "Table". The command object itself is not disposed and stays with the caller.
		/// </summary>
		public QSSRESULT getDataSetFromCommand(System.Data.IDbCommand command, out System.Data.DataSet dataSet)
		{
		    FbConnection sqlConn;
			sqlConn = new FbConnection( m_strConnection );
			sqlConn.Open();
			FbDataAdapter sqlda = new FbDataAdapter();
			dataSet = new DataSet();

			sqlda.SelectCommand = (FbCommand)command;
			command.Connection = sqlConn;
		
			try
			{
				// Naming the table "Table" gives callers a fixed name to look up, whatever the
				// query selects.
				sqlda.Fill(dataSet, "Table");
			}
			catch (Exception ex)
			{
				m_mcx.logDebugError("getDataSetFromCommand....EXCEPTION " + ex);
				return QSSRESULT.UNEXPECTED;
			}
			finally
			{
				sqlda.Dispose();
 				sqlConn.Close();
			}

			return QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// Runs the caller's command on a fresh connection and returns its first column of the
		/// first row. result stays null when the command throws, and the method then reports
		/// UNEXPECTED.
		/// </summary>
		public QSSRESULT getScalarFromCommand(System.Data.IDbCommand command, out object result)
		{
			FbConnection sqlConn;
			sqlConn = new FbConnection( m_strConnection );
			sqlConn.Open();
			result = null;
			command.Connection = sqlConn;
		
			try
			{
				result = command.ExecuteScalar();
			}
			catch (Exception ex)
			{
				m_mcx.logDebugError("getScalarFromCommand....EXCEPTION " + ex);
				return QSSRESULT.UNEXPECTED;
			}
			finally
			{
 				sqlConn.Close();
			}

			return QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// Runs a text command once. The affected-row count is discarded, so zero affected rows
		/// still counts as SUCCESS. Only a thrown exception gives UNEXPECTED.
		/// </summary>
		public QSSRESULT executeNonQuery(string strCommandText)
		{
			FbConnection sqlConn;
			sqlConn = new FbConnection( m_strConnection );
			sqlConn.Open();

			FbCommand sqlcmd = new FbCommand();
			sqlcmd.CommandText = strCommandText;
			sqlcmd.Connection = sqlConn;

			try
			{
				sqlcmd.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				m_mcx.logDebugError("executeNonQuary....EXCEPTION " + ex);
				return QSSRESULT.UNEXPECTED;
			}
			finally
			{
				sqlcmd.Dispose();
				sqlConn.Close();
			}
			return QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// No write gate is needed with Firebird, so this returns SUCCESS at once.
		/// </summary>
		public QSSRESULT waitWriteClearance()
		{
			//no such thing exists in Firebird...
			return QSSRESULT.SUCCESS;
		}

        /// <summary>
        /// Advances the store clock by one, letting only one update run at a time. A caller that
        /// finds an update already running returns SUCCESS at once without waiting. Every path
        /// returns SUCCESS, even when the UPDATE fails.
        /// </summary>
        public QSSRESULT doQssTimeUpdate()
        {
            /*
             update time on each quarserver start and add period thereafter
            */
            lock (m_evtQssTimeUpdateInProgress)
            {
                // A zero timeout tests the event without blocking. Unsignalled means another
                // thread reset it and is running the UPDATE now.
                if (!m_evtQssTimeUpdateInProgress.WaitOne(0, false))
                {
                    m_mcx.logDebugInfo("QSS time update already in progress.");
                    return QSSRESULT.SUCCESS;
                }

                // The reset happens before the lock is released. Any thread entering the lock
                // after this sees the event unsignalled and backs off.
                m_evtQssTimeUpdateInProgress.Reset();
            }

            try
            {
                // Has no WHERE clause, so every row of quarstoreclock is incremented. Example: a
                // value of 41 becomes 42 after one hourly tick.
                string sql = "UPDATE quarstoreclock SET quarstoretime = quarstoretime + 1";
                // executeNonQuery catches command errors itself and its result is ignored. The
                // catch below therefore mostly sees failures while opening the connection.
                executeNonQuery(sql);
            }
            catch (Exception ex)
            {
                m_mcx.logDebugError("Exception thrown during QSS Time Update: " + ex);
            }
            finally
            {
                //signal other threads we're done
                lock (m_evtQssTimeUpdateInProgress)
                {
                    // Setting the event under the same lock pairs with the check above. It also
                    // releases uninitQssDal if that method is waiting.
                    m_evtQssTimeUpdateInProgress.Set();
                }
            }

            return QSSRESULT.SUCCESS;
        }

        /// <summary>
        /// Reads the current store clock. With no row, ExecuteScalar returns null, or a failed
        /// query leaves o null. Either way qssTime stays 0 and the result is UNEXPECTED.
        /// </summary>
        public QSSRESULT getQssTime(out int qssTime)
        {
            qssTime = 0;
            FbConnection sqlConn = new FbConnection(m_strConnection);
            sqlConn.Open();

            const string CMDSTR = "SELECT quarstoretime FROM quarstoreclock;";
            FbCommand comm = new FbCommand(CMDSTR);
            comm.Connection = sqlConn;
            object o = null;

            try
            {
                o = comm.ExecuteScalar();
            }
            catch (Exception ex)
            {
                m_mcx.logDebugError("getQssTime....EXCEPTION " + ex);
            }
            finally
            {
                comm.Dispose();
                sqlConn.Close();
            }

            if (o != null)
            {
                qssTime = Convert.ToInt32(o);
            }
            else
            {
                return QSSRESULT.UNEXPECTED;
            }

            return QSSRESULT.SUCCESS;
        }

        /// <summary>
        /// Timer callback that runs on a thread-pool thread. The result code is discarded.
        /// </summary>
        public void onQssTimeUpdateInterval(object source, ElapsedEventArgs args)
        {
            doQssTimeUpdate();
        }

		/// <summary>
		/// Builds one WHERE fragment for one filter. The steps are: make sure filter definitions
		/// are loaded, turn '#' constants into dates, find the field's column and type, pick the
		/// SQL operator, build an FbParameter named after its position in ParametersCollection, and
		/// append to the caller's collections. Callers can call it repeatedly to combine filters.
		/// Every UNEXPECTED return leaves strCondition null.
		/// </summary>
		public QSSRESULT composeQuarFilterCondition(string strFilterField, QSS.FILTEROPERATORS FilterOperator, string FilterFieldValue, out string strCondition, ref System.Collections.ArrayList ParametersCollection, ref System.Collections.ArrayList JoinsCollection, ref System.Collections.ArrayList JoinTableNames)
		{
            m_mcx.logDebugInfo("Dal::composeQuarFilterCondition..." + strFilterField + " " + FilterFieldValue);

            // Lazy reload for the case where initQssDal could not load the definitions. If it
            // fails again, the filter is refused.
            if (m_FilterFieldsInfo == null)
            {
                m_mcx.logDebugInfo("Dal::composeQuarFilterCondition...filling filterfields...again");
                initFilterFieldInfo(out m_FilterFieldsInfo);
                if (m_FilterFieldsInfo == null)
                {
                    strCondition = null;
                    return QSS.QSSRESULT.UNEXPECTED;
                }
            }
            // Values starting with '#' are symbolic dates. Each one becomes a month/day/year
            // string formatted with the invariant culture, so the separator stays '/' whatever the
            // locale, and DateTime.Parse reads it back later.
            if (FilterFieldValue.StartsWith("#"))
            {
                switch (FilterFieldValue)
                {
                    case "#today":
                        FilterFieldValue = DateTime.Now.ToString("MM/dd/yyyy", DateTimeFormatInfo.InvariantInfo);
                        break;
                    case "#yesterday":
                        FilterFieldValue = DateTime.Now.AddDays(-1).ToString("MM/dd/yyyy", DateTimeFormatInfo.InvariantInfo);
                        break;
                    // Gives the same value as "#today".
                    case "#thisweek1":
                        FilterFieldValue = DateTime.Now.ToString("MM/dd/yyyy", DateTimeFormatInfo.InvariantInfo);
                        break;

                    case "#thisweek2":  //last monday
                        // The loop steps back one day at a time, at most six times, until it
                        // reaches a Monday. Example: on a Thursday it steps back three days, and
                        // on a Monday it keeps today's date.
                        DateTime previousMonday = DateTime.Today;       //our calendar today (may not have same datetime as sql datetime)
                        previousMonday = DateTime.Now;                  //today in sql given current time
                        while (!DayOfWeek.Monday.Equals(previousMonday.DayOfWeek))
                        {
                            previousMonday = previousMonday.AddDays(-1);
                        }
                        FilterFieldValue = previousMonday.ToString("MM/dd/yyyy", DateTimeFormatInfo.InvariantInfo);
                        break;
                    // "#thisweek3" means seven days back. "#thismonth" means one calendar month
                    // back, and AddMonths clamps the day to the length of the target month.
                    case "#thisweek3":
                        FilterFieldValue = DateTime.Now.AddDays(-7).ToString("MM/dd/yyyy", DateTimeFormatInfo.InvariantInfo);
                        break;
                    case "#thismonth":
                        FilterFieldValue = DateTime.Now.AddMonths(-1).ToString("MM/dd/yyyy", DateTimeFormatInfo.InvariantInfo);
                        break;
                    default:
                        double d = 0;
                        // Parses the text after '#' as a day offset from now. "#-1" gives
                        // yesterday, "#2" gives two days ahead, and "#-0.5" goes back half a day
                        // before the time is dropped by the date-only format.
                        if (double.TryParse(FilterFieldValue.Substring(1), out d))  //a relative date, e.g. '-1', means today's date - 1 day, etc...
                        {
                            FilterFieldValue = DateTime.Now.AddDays(d).ToString("MM/dd/yyyy", DateTimeFormatInfo.InvariantInfo);
                        }
                        else
                        {
                            m_mcx.logDebugError("Dal::composeQuarFilterCondition...UNKNOWN CONSTANT");
                            // An unrecognised constant becomes "0". For an INT field that compares
                            // against 0.
                            FilterFieldValue = "0";
                        }
                        break;
                }

                m_mcx.logDebugInfo("Dal::composeQuarFilterCondition...CONSTANT " + FilterFieldValue);
            }

            strCondition = null;
            string FilterFieldDBName = null;
            string strOperator = null;
            string strParamName = null;
            string strParamValue = null;

            FilterField filterfield = null;

            // Names not found among the default definitions fall back to columnsNamesDataTypes.
            // There the filter name is also used as the column name, and the type is derived from
            // the FbDbType.
            if (!m_FilterFieldsInfo.Contains(strFilterField))
            {
                m_mcx.logDebugWarning("Dal::composeQuarFilterCondition...NOT DEFAULT");
                if (this.columnsNamesDataTypes.Contains(strFilterField))
                {
                    // STRING is the starting value, so an FbDbType not listed below keeps string
                    // handling after the error is logged.
                    int filterType = (int)FILTERTYPES.STRING;
                    switch ((FbDbType)this.columnsNamesDataTypes[strFilterField])
                    {
                        case FbDbType.Integer:
                            filterType = (int)FILTERTYPES.INT;
                            break;
                        case FbDbType.Char:
                        case FbDbType.VarChar:
                        case FbDbType.Text:
                            filterType = (int)FILTERTYPES.STRING;
                            break;
                        case FbDbType.Date:
                            filterType = (int)FILTERTYPES.DATETIME;
                            break;
                        case FbDbType.TimeStamp:
                            filterType = (int)FILTERTYPES.DATETIME;
                            break;
                        default:
                            m_mcx.logDebugError("Dal::composeQuarFilterCondition...UNKNOWN TYPE");
                            break;                        
                    }
                    filterfield = new FilterField(strFilterField, strFilterField, filterType);
                }
                else
                {
                    // The name is neither a default filter field nor a known column, so the filter
                    // is refused.
                    m_mcx.logDebugWarning("Dal::composeQuarFilterCondition...gotcha");
                    return QSS.QSSRESULT.UNEXPECTED;
                }

            }
            else
            {
                filterfield = (FilterField)m_FilterFieldsInfo[strFilterField];
            }

            FilterFieldDBName = filterfield.PropertyDbField;

            // Range operators are produced only for INT and DATETIME fields. For STRING, and for
            // the literal type 4, GT, GOE, LT and LOE quietly become "=". STARTS_W gives LIKE for
            // strings, or CONTAINING for the two display address columns, and "=" for other types.
            // UNIQUE also uses "=" and adds a subquery further down.
            switch (FilterOperator)
            {
                case QSS.FILTEROPERATORS.FILTERFIELD_EQ:
                    strOperator = "=";
                    break;
                case QSS.FILTEROPERATORS.FILTERFIELD_GT:
                    switch (filterfield.PropertyType)
                    {
                        case (int)FILTERTYPES.INT:
                            strOperator = ">";
                            break;
                        case (int)FILTERTYPES.DATETIME:
                            strOperator = ">";
                            break;
                        default:
                            strOperator = "=";
                            break;
                    }
                    break;
                case QSS.FILTEROPERATORS.FILTERFIELD_GOE:
                    switch (filterfield.PropertyType)
                    {
                        case (int)FILTERTYPES.INT:
                            strOperator = ">=";
                            break;
                        case (int)FILTERTYPES.DATETIME:
                            strOperator = ">=";
                            break;
                        default:
                            strOperator = "=";
                            break;
                    }
                    break;
                case QSS.FILTEROPERATORS.FILTERFIELD_LT:
                    switch (filterfield.PropertyType)
                    {
                        case (int)FILTERTYPES.INT:
                            strOperator = "<";
                            break;
                        case (int)FILTERTYPES.DATETIME:
                            strOperator = "<";
                            break;
                        default:
                            strOperator = "=";
                            break;
                    }
                    break;
                case QSS.FILTEROPERATORS.FILTERFIELD_LOE:
                    switch (filterfield.PropertyType)
                    {
                        case (int)FILTERTYPES.INT:
                            strOperator = "<=";
                            break;
                        case (int)FILTERTYPES.DATETIME:
                            strOperator = "<=";
                            break;
                        default:
                            strOperator = "=";
                            break;
                    }
                    break;
                case QSS.FILTEROPERATORS.FILTERFIELD_STARTS_W:
                    if (filterfield.PropertyType == (int)FILTERTYPES.STRING)
                    {
                        if (FilterFieldDBName == "itemdisplaysrcaddr" || FilterFieldDBName == "itemdisplaydstaddr")
                        {
                            strOperator = " CONTAINING ";   //firebird 2.1 has substr to allow "startsWith" (like)
                        }
                        else
                        {
                            strOperator = " LIKE ";         //firebird 2.1 has substr to allow "startsWith" (like)
                        }
                    }
                    else
                    {
                        strOperator = "=";
                    }
                    break;
                case QSS.FILTEROPERATORS.FILTERFIELD_UNIQUE:        //handled within the construction of the filter parameter masks
                    strOperator = "=";
                    break;
                default:
                    m_mcx.logDebugInfo("Dal::composeQuarFilterCondition, FAILED");
                    return QSS.QSSRESULT.UNEXPECTED;
            }

            // Builds the parameter according to the field type. For INT, int.Parse throws
            // FormatException on a value that is not an integer, and nothing in this method
            // catches it.
            FbParameter FilterFieldDbParameter = new FbParameter();
            switch (filterfield.PropertyType)
            {
                case (int)FILTERTYPES.INT:
                    strParamName = "?";
                    strParamValue = FilterFieldValue;
                    FilterFieldDbParameter.FbDbType = FbDbType.Integer;
                    FilterFieldDbParameter.Value = int.Parse(strParamValue);

                    break;
                case (int)FILTERTYPES.STRING:
                    if (FilterOperator == QSS.FILTEROPERATORS.FILTERFIELD_STARTS_W)
                    {
                        if (strOperator != " CONTAINING ")
                        {
                            // The backslash is escaped first, so the escapes added for '%' and '_'
                            // are not doubled. Example: 50%_a\b becomes %50\%\_a\\b% and then
                            // %50\%\_A\\B% once upper-cased. The leading '%' lets the text match
                            // anywhere in the column, not only at its start.
                            strParamName = "? ESCAPE '\\'";
                            //ensure correct escaping of '_' and '%' (search for literal characters)
                            strParamValue = "%" + FilterFieldValue.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
                        }
                        else
                        {
                            // Used only for the two display address columns. Their condition below
                            // inlines the value as a literal instead of using this name.
                            strParamName = "?";
                            // CONTAINING takes no wildcards and no escape, so the value is used
                            // as given, only upper-cased below.
                            strParamValue = FilterFieldValue.Trim();
                        }

                        //Force search value to be uppercase to avoid  Locale mismatch errors
                        strParamValue = strParamValue.ToUpper(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Non-STARTS_W string filters keep the value's case, so the SUBSTRING
                        // comparison built below is case-sensitive.
                        strParamName = "?";
                        strParamValue = FilterFieldValue;
                    }

                    // Strings are sent as UnicodeFss VarChar, the same character set the insert
                    // adapters use for their text columns.
                    FilterFieldDbParameter.FbDbType = FbDbType.VarChar;
                    FilterFieldDbParameter.Charset = FbCharset.UnicodeFss;
                    // The literal text "null" for a non-STARTS_W string filter becomes DBNull with
                    // " IS ", giving a condition such as "threaterror IS null". Its unused parameter
                    // still names the column for the inner query. A STARTS_W value never matches here, because it has already
                    // become "%NULL%" or "NULL".
                    if (strParamValue == "null")
                    {
                        FilterFieldDbParameter.Value = DBNull.Value;
                        strOperator = " IS ";
                    }
                    else
                    {
                        FilterFieldDbParameter.Value = strParamValue;
                    }
                    // The size is the final text length plus 5. Example: "%ABC%" has length 5, so
                    // Size is 10.
                    FilterFieldDbParameter.Size = strParamValue.Length + 5;
                    m_mcx.logDebugInfo("Dal::composeQuarFilterCondition,Setting parameter value:" + strParamValue);
                    break;
                // Only date text is parsed here, so "#today" becomes midnight of today. With GT,
                // for example, that means anything after the start of today.
                case (int)FILTERTYPES.DATETIME:
                    strParamName = "?";
                    strParamValue = FilterFieldValue;

                    FilterFieldDbParameter.FbDbType = FbDbType.TimeStamp;
                    FilterFieldDbParameter.Value = DateTime.Parse(strParamValue, DateTimeFormatInfo.InvariantInfo);

                    break;
                // The literal type 4 is handled exactly like DATETIME.
                case 4:         //time
                    strParamName = "?";
                    strParamValue = FilterFieldValue;

                    FilterFieldDbParameter.FbDbType = FbDbType.TimeStamp;
                    FilterFieldDbParameter.Value = DateTime.Parse(strParamValue, DateTimeFormatInfo.InvariantInfo);

                    break;
                default:
                    m_mcx.logDebugInfo("Dal::composeQuarFilterCondition, FAILED2");
                    return QSS.QSSRESULT.UNEXPECTED;
            }

            // The subquery first collapses each item's rows to distinct (itemid, column value)
            // pairs. It then keeps items with exactly one such pair. Example: an item whose
            // threats have threatpluginid 7 and 7 has one pair and is kept; one with 7 and 9 has
            // two pairs and is dropped. The caller receives the subquery through JoinsCollection.
            if (FilterOperator == QSS.FILTEROPERATORS.FILTERFIELD_UNIQUE)
            {
                m_mcx.logDebugInfo("Dal::composeQuarFilterCondition,FILTEROPERATORS.UNIQUE...");

                string strTableName = "";
                if (columnTableMapping.ContainsKey(FilterFieldDBName))
                    strTableName = (string)columnTableMapping[FilterFieldDBName];
                    //overload of column may have multiple tables for column defs, only grouping by by column requested by LOC/USER

                string uniqueQuery = String.Format("SELECT itemid FROM (SELECT itemid,{0} FROM {1} GROUP BY {1}.itemid,{1}.{0}) as uniqueTable GROUP BY itemid HAVING Count(*) = 1", FilterFieldDBName, strTableName);
                JoinsCollection.Add(uniqueQuery);
 
                m_mcx.logDebugInfo("Dal::composeQuarFilterCondition,FILTEROPERATORS.UNIQUE...ok");
            }
            else
            {
                Trace.WriteLine("Dal::composeQuarFilterCondition,_NOT_ FILTEROPERATORS.UNIQUE");   
            }

            //parameter name must match with auto-increment value of parameter collection...
            string finalParamName = "@parm" + ParametersCollection.Count.ToString();
            // Worked example: with two parameters already in ParametersCollection, "?" becomes
            // "@parm2" and "? ESCAPE '\'" becomes "@parm2 ESCAPE '\'". Every parameter is added
            // below, so names stay in step with collection positions.
            strParamName = strParamName.Replace("?", finalParamName);
            FilterFieldDbParameter.ParameterName = finalParamName;
            // Carries the database column name with the parameter. The comment at the Add call
            // below relies on it.
            FilterFieldDbParameter.SourceColumn = FilterFieldDBName;

            // The STARTS_W VarChar branches upper-case the column so it matches the value, which
            // was upper-cased earlier, making the match case-insensitive. For the two address
            // columns the value is inlined as a quoted literal, with single quotes doubled and '>'
            // removed. Example: O'Neil <a> becomes 'O''NEIL <A'. The parameter is still added to
            // ParametersCollection.
            if (FilterOperator == QSS.FILTEROPERATORS.FILTERFIELD_STARTS_W)
            {
                if (FilterFieldDbParameter.FbDbType == FbDbType.VarChar) //should always be VarChar or TimeStamp
                {
                    if (FilterFieldDBName == "itemdisplaysrcaddr" || FilterFieldDBName == "itemdisplaydstaddr")
                    {
                        strCondition = "UPPER(SUBSTRING(" + FilterFieldDBName + " FROM 1)) " + strOperator + "'"
                                     + FilterFieldDbParameter.Value.ToString().Replace("'", "''").Replace(">", "") + "'"; //workaround to builder
                    }
                    else
                    {
                        strCondition = "UPPER(SUBSTRING(" + FilterFieldDBName + " FROM 1)) " + strOperator + strParamName;
                    }

                }
                else
                {
                    // A STARTS_W filter on a non-string field got "=" above, giving for example
                    // UPPER(itemsourceid) =@parm0.
                    strCondition = "UPPER(" + FilterFieldDBName + ") " + strOperator + strParamName;
                }
            }
            else
            {
                // For non-null strings the condition reads like SUBSTRING(col FROM 1) = @parmN.
                // The two address columns again get an inlined literal, with quotes doubled and
                // '>' removed.
                if (FilterFieldDbParameter.FbDbType == FbDbType.VarChar && FilterFieldDbParameter.Value != DBNull.Value)
                {                   
                    
                    if (FilterFieldDBName == "itemdisplaysrcaddr" || FilterFieldDBName == "itemdisplaydstaddr")
                    {
                        strCondition = "SUBSTRING(" + FilterFieldDBName + " FROM 1) " + strOperator + "'"
                                     + FilterFieldDbParameter.Value.ToString().Replace("'", "''").Replace(">", "") + "'"; //workaround to builder
                    }
                    else
                    {
                        strCondition = "SUBSTRING(" + FilterFieldDBName + " FROM 1) " + strOperator + strParamName;
                    }
                }
                else
                {
                    // Null strings, numbers and timestamps are joined without added spaces.
                    // Example: a GT filter on itemdeliverytime as the second parameter gives
                    // itemdeliverytime>@parm1, and a "null" string filter gives threaterror IS
                    // null.
                    if (FilterFieldDbParameter.Value == DBNull.Value)
                    {
                        strParamName = "null";
                    }
                    strCondition = FilterFieldDBName + strOperator + strParamName;
                }
            }
            ParametersCollection.Add(FilterFieldDbParameter);             //also for 'null': its SourceColumn puts the column into the inner query
            // The table is added only once. Two filters on threatpluginid and threatpriority add
            // quaritemthreats a single time.
            if (columnTableMapping.ContainsKey(FilterFieldDBName) && !JoinTableNames.Contains(columnTableMapping[FilterFieldDBName]))
            {
                JoinTableNames.Add(columnTableMapping[FilterFieldDBName]);                   //if containing the filter, join table, based on column/field to table mapping
            }
            m_mcx.logDebugInfo("Dal::composeQuarFilterCondition...ok");
            return QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// These getters return a new, empty instance of the matching typed DataSet and read
		/// nothing from the database.
		/// </summary>
		public QSSRESULT getDataSetQuarItems( out DataSet dsQuarItems )
		{
			dsQuarItems = new DataSetQuarItems();
			return QSSRESULT.SUCCESS;
		}

		public QSSRESULT getDataSetQuarItemProps( out DataSet dsQuarItemProps )
		{
			dsQuarItemProps = new DataSetQuarItemProps();
			return QSSRESULT.SUCCESS;
		}

		public QSSRESULT getDataSetQuarItemParts( out DataSet dsQuarItemParts )
		{
			dsQuarItemParts = new DataSetQuarItemParts();
			return QSSRESULT.SUCCESS;
		}

		public QSSRESULT getDataSetQuarItemThreatParts( out DataSet dsQuarItemThreatParts )
		{
			dsQuarItemThreatParts = new DataSetQuarItemThreatParts();
			return QSSRESULT.SUCCESS;
		}

		public QSSRESULT getDataSetQuarItemThreats( out DataSet dsQuarItemThreats )
		{
			dsQuarItemThreats = new DataSetQuarItemThreats();
			return QSSRESULT.SUCCESS;
		}		

		public QSSRESULT getDataSetQuarDiscardQueue( out DataSet dsQuarDiscardQueue )
		{
			dsQuarDiscardQueue = new DataSetQuarDiscardQueue();
			return QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// Builds an adapter whose only command is the INSERTITEM stored procedure. Each parameter
		/// takes its value from the DataRow column named by its SourceColumn. The table mapping
		/// makes Update read the DataSet table named quaritems. With only an InsertCommand set,
		/// only rows in the Added state can be written.
		/// </summary>
		private FbDataAdapter getInsertDataAdapterQuarItems (FbConnection sqlconn)
		{
			FbCommand cmd = new FbCommand();
			FbDataAdapter ret = new FbDataAdapter();

			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "INSERTITEM";
			cmd.Connection = sqlconn;

			cmd.Parameters.Add(new FbParameter( "@itemid", FbDbType.VarChar, 255, "itemid"   ));
			cmd.Parameters.Add(new FbParameter( "@itempropsid", FbDbType.VarChar, 255, "itempropsid"   ));
			cmd.Parameters.Add(new FbParameter( "@itemrawbagfile", FbDbType.VarChar, 255, "itemrawbagfile"   ));
			cmd.Parameters.Add(new FbParameter( "@itemrawdatafile", FbDbType.VarChar, 255, "itemrawdatafile"   ));
			cmd.Parameters.Add(new FbParameter( "@itemrawdataencodetype", FbDbType.Integer, 0, "itemrawdataencodetype"   ));

			ret.InsertCommand = cmd;
			ret.TableMappings.AddRange(new System.Data.Common.DataTableMapping[]
				{
				new System.Data.Common.DataTableMapping("Table","quaritems", 
				new System.Data.Common.DataColumnMapping[]{
				new System.Data.Common.DataColumnMapping( "itemid" , "itemid" ),
				new System.Data.Common.DataColumnMapping( "itempropsid" , "itempropsid" ),
				new System.Data.Common.DataColumnMapping( "itemrawbagfile" , "itemrawbagfile" ),
				new System.Data.Common.DataColumnMapping( "itemrawdatafile" , "itemrawdatafile" ),
				new System.Data.Common.DataColumnMapping( "itemrawdataencodetype" , "itemrawdataencodetype" )}) });
			return ret;
		}

		/// <summary>
		/// Update runs INSERTITEM once for each added row in quaritems. Errors are not caught and
		/// reach the caller, but the finally still closes the connection. SUCCESS means no row
		/// raised an exception.
		/// </summary>
		public QSSRESULT insertQuarItems( DataSet dsQuarItems )
		{
			FbConnection sqlConn;
			sqlConn = new FbConnection( m_strConnection );
			sqlConn.Open();
			FbDataAdapter sqlda = getInsertDataAdapterQuarItems(sqlConn);
			
			try
			{
				sqlda.Update( dsQuarItems );
			}
			finally
			{
				sqlda.Dispose();
				sqlConn.Close();
			}

			return QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// Text columns that can carry arbitrary names or subjects use the UnicodeFss character
		/// set, with sizes 80, 255 or 5000. The threat report is passed as binary. The mapping
		/// points Update at the quaritemprops table of the DataSet.
		/// </summary>
		private FbDataAdapter getInsertDataAdapterQuarItemProps (FbConnection sqlconn)
		{
		    FbCommand cmd = new FbCommand();
			FbDataAdapter ret = new FbDataAdapter();

			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "INSERTITEMPROPS";
			cmd.Connection = sqlconn;

			cmd.Parameters.Add(new FbParameter( "@itemdeliverytime", FbDbType.TimeStamp, 0, "itemdeliverytime"   ));
			cmd.Parameters.Add(new FbParameter( "@itemdeliverydatepart", FbDbType.TimeStamp, 0, "itemdeliverydatepart"   ));
			cmd.Parameters.Add(new FbParameter( "@itemdeliverytimepart", FbDbType.TimeStamp, 0, "itemdeliverytimepart"   ));
			cmd.Parameters.Add(new FbParameter( "@itemid", FbDbType.VarChar, 255, "itemid"   ));
			cmd.Parameters.Add(new FbParameter( "@itemmultiparttype", FbDbType.Integer, 0, "itemmultiparttype"   ));
			cmd.Parameters.Add(new FbParameter( "@itempartcount", FbDbType.Integer, 0, "itempartcount"   ));
			cmd.Parameters.Add(new FbParameter( "@itempropsid", FbDbType.VarChar, 255, "itempropsid"   ));
            FbParameter pDisplayAddr = new FbParameter( "@itemdisplaydstaddr", FbDbType.Text, 80, "itemdisplaydstaddr");
			pDisplayAddr.Charset = FbCharset.UnicodeFss;
			cmd.Parameters.Add(pDisplayAddr);
			FbParameter pDisplaySrcAddr = new FbParameter( "@itemdisplaysrcaddr", FbDbType.Text, 80, "itemdisplaysrcaddr");
			pDisplaySrcAddr.Charset = FbCharset.UnicodeFss;
			cmd.Parameters.Add(pDisplaySrcAddr);

			FbParameter pServerNames = new FbParameter( "@itemservername", FbDbType.VarChar, 255, "itemservername");
			pServerNames.Charset = FbCharset.UnicodeFss;
			cmd.Parameters.Add(pServerNames);
			cmd.Parameters.Add(new FbParameter( "@itemsourceclassid", FbDbType.Integer, 0, "itemsourceclassid"   ));
			cmd.Parameters.Add(new FbParameter( "@itemsourceid", FbDbType.Integer, 0, "itemsourceid"   ));
			FbParameter pSubject = new FbParameter( "@itemsubject", FbDbType.VarChar, 5000, "itemsubject");
			pSubject.Charset = FbCharset.UnicodeFss;
			cmd.Parameters.Add(pSubject);
			FbParameter pThreatReport = new FbParameter( "@itemthreatreport", FbDbType.Binary, 0, "itemthreatreport");
			cmd.Parameters.Add(pThreatReport);
			cmd.Parameters.Add(new FbParameter( "@itemtopthreatparentpluginid", FbDbType.Integer, 0, "itemtopthreatparentpluginid"   ));
			cmd.Parameters.Add(new FbParameter( "@itemtopthreatpluginid", FbDbType.Integer, 0, "itemtopthreatpluginid"   ));
			FbParameter pTopThreatError = new FbParameter( "@itemtopthreaterror", FbDbType.VarChar, 5000, "itemtopthreaterror");
			pTopThreatError.Charset = FbCharset.UnicodeFss;
			cmd.Parameters.Add(pTopThreatError);
			cmd.Parameters.Add(new FbParameter( "@itemquarstoretime", FbDbType.Integer, 0, "itemquarstoretime"   ));
			
			ret.InsertCommand = cmd;
			ret.TableMappings.AddRange(new System.Data.Common.DataTableMapping[]
				{
				new System.Data.Common.DataTableMapping("Table","quaritemprops", 
				new System.Data.Common.DataColumnMapping[]{
				new System.Data.Common.DataColumnMapping( "itemdeliverytime" , "itemdeliverytime" ),
				new System.Data.Common.DataColumnMapping( "itemdeliverydatepart" , "itemdeliverydatepart" ),
				new System.Data.Common.DataColumnMapping( "itemdeliverytimepart" , "itemdeliverytimepart" ),
				new System.Data.Common.DataColumnMapping( "itemid" , "itemid" ),
				new System.Data.Common.DataColumnMapping( "itemmultiparttype" , "itemmultiparttype" ),
				new System.Data.Common.DataColumnMapping( "itempartcount" , "itempartcount" ),
				new System.Data.Common.DataColumnMapping( "itempropsid" , "itempropsid" ),
				new System.Data.Common.DataColumnMapping( "itemdisplaydstaddr" , "itemdisplaydstaddr" ),
				new System.Data.Common.DataColumnMapping( "itemdisplaysrcaddr" , "itemdisplaysrcaddr" ),
                new System.Data.Common.DataColumnMapping( "itemservername" , "itemservername" ),
				new System.Data.Common.DataColumnMapping( "itemsourceclassid" , "itemsourceclassid" ),
				new System.Data.Common.DataColumnMapping( "itemsourceid" , "itemsourceid" ),
				new System.Data.Common.DataColumnMapping( "itemsubject" , "itemsubject" ),
				new System.Data.Common.DataColumnMapping( "itemthreatreport" , "itemthreatreport" ),
				new System.Data.Common.DataColumnMapping( "itemtopthreatparentpluginid" , "itemtopthreatparentpluginid" ),
				new System.Data.Common.DataColumnMapping( "itemtopthreatpluginid" , "itemtopthreatpluginid" ),
				new System.Data.Common.DataColumnMapping( "itemtopthreaterror" , "itemtopthreaterror" ),
				new System.Data.Common.DataColumnMapping( "itemquarstoretime" , "itemquarstoretime" )}) }  );
			return ret;
		}

		/// <summary>
		/// The first table needs at least one row, or Rows[0] throws before any connection is
		/// opened. Only that first row's three date columns are adjusted, and any later rows are
		/// sent unchanged. The caller's DataSet is modified in place.
		/// </summary>
		public QSSRESULT insertQuarItemProps( DataSet dsQuarItemProps )
		{
			FbConnection sqlConn;
			sqlConn = new FbConnection( m_strConnection );
			FbDataAdapter sqlda = getInsertDataAdapterQuarItemProps(sqlConn);

			//FirebirdADO.NET requires the conversion of DateTimes, as they are not null, but rather the minimum DateTime value, which is not propagated to Db server, as SQLExpress/BDB/MSSQL/etc... do not handle this value
            DataRow row = dsQuarItemProps.Tables[0].Rows[0];
            Object o1  = row["itemdeliverytime"];
            Object o2  = row["itemdeliverydatepart"];
            Object o3  = row["itemdeliverytimepart"];

            // A year below 1900 is swapped for today's date while keeping the time of day, down to
            // the second. Example: year 1 at 14:30:05 becomes today at 14:30:05, and milliseconds
            // are dropped.
            if (o1 != DBNull.Value)
            {
                DateTime value = (DateTime)row["itemdeliverytime"];
                if (value.Year < 1900)
                {
                    row["itemdeliverytime"] = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, value.Hour, value.Minute, value.Second);    //set actual time
                }
            }
            if (o2 != DBNull.Value)
            {
                DateTime value = (DateTime)row["itemdeliverydatepart"];
                if (value.Year < 1900)
                {
                    row["itemdeliverydatepart"] = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, value.Hour, value.Minute, value.Second);    //set actual time
                }
            }
            if (o3 != DBNull.Value)
            {
                DateTime value = (DateTime)row["itemdeliverytimepart"];
                if (value.Year < 1900)
                {
                    row["itemdeliverytimepart"] = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, value.Hour, value.Minute, value.Second);    //set actual time
                }
            }

			// Opened only now, so a bad row above leaves no open connection behind.
			sqlConn.Open();
			try
			{
				sqlda.Update( dsQuarItemProps );
			}
			finally
			{
				sqlda.Dispose();
				sqlConn.Close();
			}

			return QSSRESULT.SUCCESS;
		}
		

		/// <summary>
		/// Adapter for the INSERTITEMPARTS procedure that fills each parameter from the same-named
		/// column of the quaritemparts table in the DataSet.
		/// </summary>
		private FbDataAdapter getInsertDataAdapterQuarItemParts (FbConnection sqlconn)
		{
			FbCommand cmd = new FbCommand();
			FbDataAdapter ret = new FbDataAdapter();

			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "INSERTITEMPARTS";
			cmd.Connection = sqlconn;

			cmd.Parameters.Add(new FbParameter( "@itemid", FbDbType.VarChar, 255, "itemid"   ));
			cmd.Parameters.Add(new FbParameter( "@partcontentcodepage", FbDbType.Integer, 0, "partcontentcodepage"   ));
			cmd.Parameters.Add(new FbParameter( "@partcontentlength", FbDbType.Integer, 0, "partcontentlength"   ));
			FbParameter pContentType = new FbParameter( "@partcontenttype", FbDbType.VarChar, 50, "partcontenttype");
			pContentType.Charset = FbCharset.UnicodeFss;
			cmd.Parameters.Add(pContentType);

			FbParameter pDisplayName = new FbParameter( "@partdisplayname", FbDbType.VarChar, 255, "partdisplayname");
			pDisplayName.Charset = FbCharset.UnicodeFss;
			cmd.Parameters.Add(pDisplayName);
			FbParameter pFilename = new FbParameter( "@partfilename", FbDbType.VarChar, 255, "partfilename");
			pFilename.Charset = FbCharset.UnicodeFss;
			cmd.Parameters.Add(pFilename);

			cmd.Parameters.Add(new FbParameter( "@partid", FbDbType.VarChar, 255, "partid"   ));
			cmd.Parameters.Add(new FbParameter( "@partindex", FbDbType.Integer, 0, "partindex"   ));
            cmd.Parameters.Add(new FbParameter("@partencoding", FbDbType.VarChar, 50, "partencoding"));
			FbParameter pRawDataFile = new FbParameter( "@partrawdatafile", FbDbType.VarChar, 255, "partrawdatafile");
			pRawDataFile.Charset = FbCharset.UnicodeFss;
			cmd.Parameters.Add(pRawDataFile);

			ret.InsertCommand = cmd;
			ret.TableMappings.AddRange(new System.Data.Common.DataTableMapping[]
				{
				new System.Data.Common.DataTableMapping("Table","quaritemparts", 
				new System.Data.Common.DataColumnMapping[]{
				new System.Data.Common.DataColumnMapping( "itemid" , "itemid" ),
				new System.Data.Common.DataColumnMapping( "partcontentcodepage" , "partcontentcodepage" ),
				new System.Data.Common.DataColumnMapping( "partcontentlength" , "partcontentlength" ),
				new System.Data.Common.DataColumnMapping( "partcontenttype" , "partcontenttype" ),
				new System.Data.Common.DataColumnMapping( "partdisplayname" , "partdisplayname" ),
				new System.Data.Common.DataColumnMapping( "partfilename" , "partfilename" ),
				new System.Data.Common.DataColumnMapping( "partid" , "partid" ),
				new System.Data.Common.DataColumnMapping( "partindex" , "partindex" ),
                new System.Data.Common.DataColumnMapping("partencoding" , "partencoding"),
				new System.Data.Common.DataColumnMapping( "partrawdatafile" , "partrawdatafile" )}) }  );
			return ret;
		}

		/// <summary>
		/// Inserts every added row of quaritemparts, one procedure call per row. Exceptions reach
		/// the caller after the connection is closed.
		/// </summary>
		public QSSRESULT insertQuarItemParts( DataSet dsQuarItemParts )
		{
			FbConnection sqlConn;
			sqlConn = new FbConnection( m_strConnection );
			sqlConn.Open();
			FbDataAdapter sqlda = getInsertDataAdapterQuarItemParts(sqlConn);
			
			try
			{
				sqlda.Update( dsQuarItemParts );
			}
			finally
			{
				sqlda.Dispose();
				sqlConn.Close();
			}

			return QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// Adapter for INSERTITEMTHREATPARTS, mapping four columns of quaritemthreatparts to the
		/// procedure's parameters.
		/// </summary>
		private FbDataAdapter getInsertDataAdapterQuarItemThreatParts (FbConnection sqlconn)
		{
			FbCommand cmd = new FbCommand();
			FbDataAdapter ret = new FbDataAdapter();

			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "INSERTITEMTHREATPARTS";
			cmd.Connection = sqlconn;

			cmd.Parameters.Add(new FbParameter( "@itemid", FbDbType.VarChar, 255, "itemid"   ));
			cmd.Parameters.Add(new FbParameter( "@partid", FbDbType.VarChar, 255, "partid"   ));
			cmd.Parameters.Add(new FbParameter( "@parttopthreatpluginid", FbDbType.Integer, 0, "parttopthreatpluginid"   ));

			FbParameter pTopThreatDetail = new FbParameter( "@parttopthreatdetail", FbDbType.VarChar, 5000, "parttopthreatdetail");
			pTopThreatDetail.Charset = FbCharset.UnicodeFss;
			cmd.Parameters.Add(pTopThreatDetail);

			ret.InsertCommand = cmd;
			ret.TableMappings.AddRange(new System.Data.Common.DataTableMapping[]
				{
				new System.Data.Common.DataTableMapping("Table","quaritemthreatparts", 
				new System.Data.Common.DataColumnMapping[]{
				new System.Data.Common.DataColumnMapping( "itemid" , "itemid" ),
				new System.Data.Common.DataColumnMapping( "partid" , "partid" ),
				new System.Data.Common.DataColumnMapping( "parttopthreatpluginid" , "parttopthreatpluginid" ),
				new System.Data.Common.DataColumnMapping( "parttopthreatdetail" , "parttopthreatdetail" )}) });

			return ret;
		}

		/// <summary>
		/// Inserts every added row of quaritemthreatparts. Errors are not caught here.
		/// </summary>
		public QSSRESULT insertQuarItemThreatParts( DataSet dsQuarItemThreatParts )
		{
			FbConnection sqlConn;
			sqlConn = new FbConnection( m_strConnection );
			sqlConn.Open();
			FbDataAdapter sqlda = getInsertDataAdapterQuarItemThreatParts(sqlConn);

			try
			{
				sqlda.Update( dsQuarItemThreatParts );
			}
			finally
			{
				sqlda.Dispose();
				sqlConn.Close();
			}

			return QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// Adapter for INSERTITEMTHREATS, mapping the quaritemthreats columns. That table is also
		/// the join target in columnTableMapping.
		/// </summary>
		private FbDataAdapter getInsertDataAdapterQuarItemThreats (FbConnection sqlconn)
		{
			FbCommand cmd = new FbCommand();
			FbDataAdapter ret = new FbDataAdapter();

			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = "INSERTITEMTHREATS";
			cmd.Connection = sqlconn;

			cmd.Parameters.Add(new FbParameter( "@itemid", FbDbType.VarChar, 255, "itemid"   ));
			cmd.Parameters.Add(new FbParameter( "@partid", FbDbType.VarChar, 255, "partid"   ));
			FbParameter pDetail = new FbParameter( "@threatdetail", FbDbType.VarChar, 5000, "threatdetail");
			pDetail.Charset = FbCharset.UnicodeFss;
			cmd.Parameters.Add(pDetail);
			FbParameter pError = new FbParameter( "@threaterror", FbDbType.VarChar, 5000, "threaterror");
			pError.Charset = FbCharset.UnicodeFss;
			cmd.Parameters.Add(pError);

			cmd.Parameters.Add(new FbParameter( "@threatid", FbDbType.VarChar, 255, "threatid"   ));
			cmd.Parameters.Add(new FbParameter( "@threatparentpluginid", FbDbType.Integer, 0, "threatparentpluginid"   ));
			cmd.Parameters.Add(new FbParameter( "@threatpluginid", FbDbType.Integer, 0, "threatpluginid"   ));
			cmd.Parameters.Add(new FbParameter( "@threatpriority", FbDbType.Integer, 0, "threatpriority"   ));

			ret.InsertCommand = cmd;
			ret.TableMappings.AddRange(new System.Data.Common.DataTableMapping[]
				{
				new System.Data.Common.DataTableMapping("Table","quaritemthreats", 
				new System.Data.Common.DataColumnMapping[]{
				new System.Data.Common.DataColumnMapping( "itemid" , "itemid" ),
				new System.Data.Common.DataColumnMapping( "partid" , "partid" ),
				new System.Data.Common.DataColumnMapping( "threatdetail" , "threatdetail" ),
				new System.Data.Common.DataColumnMapping( "threaterror" , "threaterror" ),
				new System.Data.Common.DataColumnMapping( "threatid" , "threatid" ),
				new System.Data.Common.DataColumnMapping( "threatparentpluginid" , "threatparentpluginid" ),
				new System.Data.Common.DataColumnMapping( "threatpluginid" , "threatpluginid" ),
				new System.Data.Common.DataColumnMapping( "threatpriority" , "threatpriority" )}) });
			return ret;

		}

		/// <summary>
		/// Inserts every added row of quaritemthreats. Errors are not caught here.
		/// </summary>
		public QSSRESULT insertQuarItemThreats( DataSet dsQuarItemThreats )
		{
			FbConnection sqlConn;
			sqlConn = new FbConnection( m_strConnection );
			sqlConn.Open();
			FbDataAdapter sqlda = getInsertDataAdapterQuarItemThreats(sqlConn);
			
			try
			{
				sqlda.Update( dsQuarItemThreats );
			}
			finally
			{
				sqlda.Dispose();
				sqlConn.Close();
			}

			return QSSRESULT.SUCCESS;
		}


		/// <summary>
		/// Unlike the other adapters, this one uses a plain parameterised INSERT with the default
		/// text command type rather than a stored procedure. Its parameter names match the @
		/// placeholders in the SQL.
		/// </summary>
		private FbDataAdapter getInsertDataAdapterQuarDiscardQueue (FbConnection sqlconn)
		{
			FbCommand cmd = new FbCommand();
			FbDataAdapter ret = new FbDataAdapter();

			cmd.CommandText = "INSERT INTO quardiscardqueue(itemid, itempropsid, itemrawbagfile, itemrawdatafile) "+
									   "VALUES (@itemid, @itempropsid, @itemrawbagfile, @itemrawdatafile)";
			cmd.Connection = sqlconn;

			cmd.Parameters.Add(new FbParameter( "@itemid", FbDbType.VarChar, 255, "itemid"   ));
			cmd.Parameters.Add(new FbParameter( "@itempropsid", FbDbType.VarChar, 255, "itempropsid"   ));
			cmd.Parameters.Add(new FbParameter( "@itemrawbagfile", FbDbType.VarChar, 255, "itemrawbagfile"   ));
			cmd.Parameters.Add(new FbParameter( "@itemrawdatafile", FbDbType.VarChar, 255, "itemrawdatafile"   ));
			ret.InsertCommand = cmd;
			ret.TableMappings.AddRange(new System.Data.Common.DataTableMapping[]
				{
				new System.Data.Common.DataTableMapping("Table","quardiscardqueue", 
				new System.Data.Common.DataColumnMapping[]{
				new System.Data.Common.DataColumnMapping( "itemid" , "itemid" ),
				new System.Data.Common.DataColumnMapping( "itempropsid" , "itempropsid" ),
				new System.Data.Common.DataColumnMapping( "itemrawbagfile" , "itemrawbagfile" ),
				new System.Data.Common.DataColumnMapping( "itemrawdatafile" , "itemrawdatafile" )}) });
			return ret;
		}

		/// <summary>
		/// Inserts every added row of quardiscardqueue through the INSERT statement above.
		/// </summary>
		public QSSRESULT insertQuarDiscardQueue( DataSet dsQuarDiscardQueue )
		{
			FbConnection sqlConn;
			sqlConn = new FbConnection( m_strConnection );
			sqlConn.Open();
			FbDataAdapter sqlda = getInsertDataAdapterQuarDiscardQueue(sqlConn);
			
			try
			{
				sqlda.Update( dsQuarDiscardQueue );
			}
			finally
			{
				sqlda.Dispose();
				sqlConn.Close();
			}

			return QSSRESULT.SUCCESS;
		}

		/// <summary>
		/// The adapter passed in must be an FbDataAdapter with an InsertCommand. Its connection is
		/// replaced by a fresh one, and the adapter is disposed before returning, so the caller
		/// cannot reuse it afterwards.
		/// </summary>
		public QSSRESULT insertDSusingDA(DataSet ds, IDbDataAdapter dad)
		{
			FbConnection sqlConn;
			sqlConn = new FbConnection( m_strConnection );
			sqlConn.Open();
			FbDataAdapter sqlda = (FbDataAdapter)dad;
			sqlda.InsertCommand.Connection = sqlConn;
			
			try
			{
				sqlda.Update( ds );
			}
			finally
			{
				sqlda.Dispose();
				sqlConn.Close();
			}

			return QSSRESULT.SUCCESS;
		}


        /// <summary>
        /// The quoted identifiers match the table and column names exactly as written in upper
        /// case. A read error is logged, and the names read up to that point are returned, possibly
        /// none. Distinct uses the default case-sensitive comparison, so "A" and "a" both survive.
        /// </summary>
        public List<string> loadQuarServernames()
        {
            List<string> reVal = new List<string>();
            
            using (FbConnection sqlConn = new FbConnection(m_strConnection))
            {
                sqlConn.Open();

                using (FbCommand sqlcmd = sqlConn.CreateCommand())
                {
                    sqlcmd.CommandText = @"SELECT ""SERVERNAME"" FROM ""SERVERNAMES"";";

                    try
                    {
                        using (FbDataReader reader = sqlcmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                reVal.Add(Convert.ToString(reader["SERVERNAME"]));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        m_mcx.logDebugError("Dal::loadQuarServernames, error: " + ex);
                    }
                    finally
                    {
                        sqlConn.Close();
                    }
                }
            }

            return reVal.Distinct().ToList<string>();
        }

        /// <summary>
        /// Checks the cache first, then reloads from SERVERNAMES, and inserts only when both miss.
        /// A name inserted here is not added to the cache, so the next call for it misses once,
        /// reloads and then finds it. Example: with "MAIL01" cached, a call with "mail01" returns
        /// SUCCESS without touching the database.
        /// </summary>
        public QSSRESULT insertQuarServername(string servername)
        {            
            //bottleneck this function
            bool serverNameStored = serverNames.Where(globalServername => servername.ToUpperInvariant() == globalServername.ToUpperInvariant()).Count() > 0;
            if (serverNameStored)
            {
                m_mcx.logDebugInfo("Dal::insertQuarServername, Server name exists");
                return QSSRESULT.SUCCESS;            //no error
            }

            // Replaces the cache with the database list, so names added elsewhere are picked up
            // before the insert is attempted.
            serverNames = loadQuarServernames();
            serverNameStored = serverNames.Where(globalServername => servername.ToUpperInvariant() == globalServername.ToUpperInvariant()).Count() > 0;
            if (serverNameStored)
            {
                m_mcx.logDebugInfo("Dal::insertQuarServername, Server name exists");
                return QSSRESULT.SUCCESS;            //no error
            }


            using (FbConnection sqlConn = new FbConnection(m_strConnection))
            {
                sqlConn.Open();

                using (FbCommand sqlcmd = sqlConn.CreateCommand())
                {
                    FbParameter pServerName = sqlcmd.CreateParameter();
                    // Passed as a parameter instead of spliced into the SQL, so quotes in the name
                    // need no escaping.
                    pServerName.FbDbType = FbDbType.Text;
                    pServerName.ParameterName = "@SERVER";
                    pServerName.Value = servername;
                    sqlcmd.Parameters.Add(pServerName);

                    sqlcmd.CommandText = @"INSERT INTO ""SERVERNAMES"" (""SERVERNAME"") VALUES (@SERVER);";

                    try
                    {
                        int iRecordCountReturned = sqlcmd.ExecuteNonQuery();
                        // The INSERT must affect exactly one row. Any other count is logged and
                        // reported as UNEXPECTED.
                        if (iRecordCountReturned != 1)
                        {
                            m_mcx.logDebugError("Dal::insertQuarServername execute query returned " + iRecordCountReturned);
                            return QSSRESULT.UNEXPECTED;
                        }
                    }
                    catch (Exception ex)
                    {
                        m_mcx.logDebugError("Dal::insertQuarServername, error: " + ex);
                        return QSSRESULT.UNEXPECTED;
                    }
                    finally
                    {
                        sqlConn.Close();
                    }
                }
            }

            return QSS.QSSRESULT.SUCCESS;
        }

	}
}
