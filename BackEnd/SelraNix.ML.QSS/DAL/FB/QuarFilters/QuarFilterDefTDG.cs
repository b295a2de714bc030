/*
 * Reads and writes quarfilterprops rows through an FbQuarFiltersCore, which supplies every
 * connection; this class only builds commands and reads the results. Lookups by fltid bind the id
 * as a VarChar parameter. The list methods build their WHERE and ORDER BY text from a flag mask.
 * SaveFilterDef checks existence with isFilterInStore before it picks the core's update or insert
 * path. The core must already hold a connection string.
 */
using System.Data;
using System.Text;

using FirebirdSql.Data.FirebirdClient;

using LANDETRO.Common.ModuleContext;

namespace SelraNix.ML.QSS.DAL.FB.QuarFilters
{
	public class QuarFilterDefTDG
	{
		IMcx m_mcx;
		/// <summary>
		/// Shared data core; every query here runs on its connection string.
		/// </summary>
		FbQuarFiltersCore m_fbDbCore;

		public QuarFilterDefTDG(FbQuarFiltersCore fbDbCore)
		{
				m_fbDbCore = fbDbCore;
				m_mcx = new McxImpl();
				m_mcx.initContext(TRACERTYPE.TRACER_CUSTOM );
		}

		/// <summary>
		/// True only when a row with this fltid exists. A failed query returns false, so
		/// SaveFilterDef then takes the insert path.
		/// </summary>
		private bool isFilterInStore(string strFilterId)
		{
			QSSRESULT iRet = QSSRESULT.qssERROR;
			
			string strCommandText = string.Format("SELECT * FROM {0} WHERE {1}=?;", "quarfilterprops", "fltid" );

			FbCommand command = new FbCommand();
			command.CommandText = strCommandText;
			
			// Unnamed parameter; it fills the single ? by position.
			FbParameter paramFilterId = new FbParameter();
			paramFilterId.FbDbType = FbDbType.VarChar;
			paramFilterId.Value = strFilterId;
			
			command.Parameters.Add ( paramFilterId );

			DataSet dsFilter = null;
			iRet = m_fbDbCore.getDataSetFromCommand ( command, out dsFilter );

			if ( iRet != QSSRESULT.qssOK )
				return false;

			if ( dsFilter.Tables[0].Rows.Count > 0 )
				return true;

			return false;
		}

		/// <summary>
		/// Returns qssERROR with drFilterDef null both when the query fails and when no row
		/// matches, so the result code alone cannot tell these apart.
		/// </summary>
		public QSSRESULT LoadFilterDef( string strFilterId, out DataRow drFilterDef )
		{
			QSSRESULT qssRet = QSSRESULT.qssERROR;
			drFilterDef = null;

			string strCommandText = string.Format("SELECT * FROM {0} WHERE {1}=?;", "quarfilterprops", "fltid" );

			FbCommand command = new FbCommand();
			
			command.CommandText = strCommandText;
			
			FbParameter paramFilterId = new FbParameter();
			paramFilterId.FbDbType = FbDbType.VarChar;
			paramFilterId.Value = strFilterId;
			
			command.Parameters.Add ( paramFilterId );
			
			DataSet dsFilter = null;
			qssRet = m_fbDbCore.getDataSetFromCommand ( command, out dsFilter );

			if ( qssRet != QSSRESULT.qssOK )
				return QSSRESULT.qssERROR;

			if ( dsFilter.Tables[0].Rows.Count == 0 )
				return QSSRESULT.qssERROR;

			// If several rows share a fltid, the first one returned is taken; the query has no
			// ORDER BY, so which row that is can vary.
			drFilterDef = dsFilter.Tables[0].Rows[0];
			
			return QSSRESULT.qssOK;
		}
		
		/// <summary>
		/// A mask of 0, or one holding every qssLOAD_ALL bit, adds no WHERE clause and lists all
		/// filters. Each selected flag adds a condition joined with AND. For example,
		/// SYSTEM|RSS_ENABLED gives "WHERE (1=1) AND fltsysflag= 1 AND fltrssflag= 1"; a mask with
		/// no known flag lists all filters. Results are sorted by display name.
		/// </summary>
		public QSSRESULT GetFilterDefListByMask( ulong mask, out DataRowCollection drFilterDefs )
		{
			QSSRESULT iRet = QSSRESULT.qssERROR;
			drFilterDefs = null;

			StringBuilder strSQLCommand = new StringBuilder();
			strSQLCommand.AppendFormat ( "SELECT * FROM {0}", "quarfilterprops" );

			// Each test compares the masked value with the whole flag, so a flag matches only when
			// all of its bits are set in mask.
			if ( ( mask != 0x0 ) && ( ( mask & ( ulong )( QSSFILTERSMASK.qssLOAD_ALL ) ) != ( ulong )( QSSFILTERSMASK.qssLOAD_ALL ) ) )
			{ 				
				bool iterationStatus = true;

				// (1=1) gives each flag condition a term to follow, so every condition can start
				// with AND whichever flags came before it.
				strSQLCommand.Append ( " WHERE (1=1)" );
				if ( ( mask & ( ulong )( QSSFILTERSMASK.qssLOAD_SYSTEM ) ) == ( ulong )( QSSFILTERSMASK.qssLOAD_SYSTEM ) )
				{
					if ( iterationStatus == true )
						strSQLCommand.Append ( " AND " );

					strSQLCommand.AppendFormat ( "{0}= 1", "fltsysflag" );
					iterationStatus = true;
				}

				if ( ( mask & ( ulong )( QSSFILTERSMASK.qssLOAD_AUTOPURGE_ENABLED ) ) == ( ulong )( QSSFILTERSMASK.qssLOAD_AUTOPURGE_ENABLED ) )
				{
					if ( iterationStatus == true )
						strSQLCommand.Append ( " AND " );

					strSQLCommand.AppendFormat ( "{0}= 1", "fltautprgflag" );
					iterationStatus = true;
				}

				if ( ( mask & ( ulong )( QSSFILTERSMASK.qssLOAD_RSS_ENABLED ) ) == ( ulong )( QSSFILTERSMASK.qssLOAD_RSS_ENABLED ) )
				{
					if ( iterationStatus == true )
						strSQLCommand.Append ( " AND " );

					strSQLCommand.AppendFormat ( "{0}= 1", "fltrssflag" );
					iterationStatus = true;
				}
			}

			strSQLCommand.Append ( " " );
			strSQLCommand.Append ( "ORDER BY" );
			strSQLCommand.Append ( " " );
			strSQLCommand.Append ( "fltdisplayname" );
			strSQLCommand.Append ( " " );
			strSQLCommand.Append ( "ASC" );
			strSQLCommand.Append ( " " );
			strSQLCommand.Append ( " ;" );

			FbCommand command = new FbCommand();			
			command.CommandText = strSQLCommand.ToString();

			DataSet dsFilterDef = null;
			iRet = m_fbDbCore.getDataSetFromCommand ( command, out dsFilterDef );

			if ( iRet != QSSRESULT.qssOK )
				return QSSRESULT.qssERROR;

			// The rows stay tied to the DataSet's table; an empty result gives an empty
			// collection, not null.
			drFilterDefs = dsFilterDef.Tables[0].Rows;
			
			return QSSRESULT.qssOK;
		}
	
		/// <summary>
		/// Uses the same mask rules and display-name order as GetFilterDefListByMask, but selects
		/// only fltid, so each returned row has one column.
		/// </summary>
		public QSSRESULT GetFilterIdListByMask( ulong mask, out DataRowCollection drFilterIds )
		{
			QSSRESULT iRet = QSSRESULT.qssERROR;
			drFilterIds = null;

			StringBuilder strSQLCommand = new StringBuilder();
			strSQLCommand.AppendFormat ( "SELECT {0} FROM {1}", "fltid", "quarfilterprops" );

			if ( ( mask != 0x0 ) && ( ( mask & ( ulong )( QSSFILTERSMASK.qssLOAD_ALL ) ) != ( ulong )( QSSFILTERSMASK.qssLOAD_ALL ) ) )
			{ 				
				bool iterationStatus = true;

				strSQLCommand.Append ( " WHERE (1=1)" );
				if ( ( mask & ( ulong )( QSSFILTERSMASK.qssLOAD_SYSTEM ) ) == ( ulong )( QSSFILTERSMASK.qssLOAD_SYSTEM ) )
				{
					if ( iterationStatus == true )
						strSQLCommand.Append ( " AND " );

					strSQLCommand.AppendFormat ( "{0}= 1", "fltsysflag" );
					iterationStatus = true;
				}

				if ( ( mask & ( ulong )( QSSFILTERSMASK.qssLOAD_AUTOPURGE_ENABLED ) ) == ( ulong )( QSSFILTERSMASK.qssLOAD_AUTOPURGE_ENABLED ) )
				{
					if ( iterationStatus == true )
						strSQLCommand.Append ( " AND " );

					strSQLCommand.AppendFormat ( "{0}= 1", "fltautprgflag" );
					iterationStatus = true;
				}

				if ( ( mask & ( ulong )( QSSFILTERSMASK.qssLOAD_RSS_ENABLED ) ) == ( ulong )( QSSFILTERSMASK.qssLOAD_RSS_ENABLED ) )
				{
					if ( iterationStatus == true )
						strSQLCommand.Append ( " AND " );

					strSQLCommand.AppendFormat ( "{0}= 1", "fltrssflag" );
					iterationStatus = true;
				}
			}

			strSQLCommand.Append ( " ORDER BY " );
			strSQLCommand.Append ( " fltdisplayname " );
			strSQLCommand.Append ( "ASC" );
			strSQLCommand.Append ( " ;" );

			FbCommand command = new FbCommand();
			command.CommandText = strSQLCommand.ToString();
			
			DataSet dsFilterId = null;
			iRet = m_fbDbCore.getDataSetFromCommand ( command, out dsFilterId );

			if ( iRet != QSSRESULT.qssOK )
				return QSSRESULT.qssERROR;

			drFilterIds = dsFilterId.Tables[0].Rows;
			
			return QSSRESULT.qssOK;
		}

		/// <summary>
		/// Upsert by fltid. The existence check runs first and then selects update or insert, whose
		/// result is returned.
		/// </summary>
		public QSSRESULT SaveFilterDef( string strFilterId, 
			string strFilterDisplayName, 
			bool bSysFilter,
			bool bAutoPurgeEnabled, 
			int nAutoPurgeInterval, 
			bool bRssFeedEnabled, 
			int nRssFeedUpdateInterval, 
			int nRssFeedMaxItems, 
			bool bRssPrivacyGuidEnabled, 
			string strRssPrivacyGuid, 
			string strFilterDefString,
			string strSpamFilterDefString )
		{
			DataSet dsQuarFilterProps = null;
			m_fbDbCore.getDataSetQuarFilterProps( out dsQuarFilterProps );
		
			DataTable dtQuarFilterProps = dsQuarFilterProps.Tables[0];
			DataRow drQuarFilterProps = dtQuarFilterProps.NewRow();

			// Display names longer than 900 characters are cut to their first 900; a
			// 1000-character name keeps characters 0 to 899.
			if ( strFilterDisplayName.Length > 900 ) 
				strFilterDisplayName = strFilterDisplayName.Substring( 0, 900 );

			drQuarFilterProps["fltid"] = strFilterId;
			drQuarFilterProps["fltdisplayname"] = strFilterDisplayName;
			drQuarFilterProps["fltsysflag"] = bSysFilter;
			drQuarFilterProps["fltautprgflag"] = bAutoPurgeEnabled;
			drQuarFilterProps["fltautprginterval"] = nAutoPurgeInterval;
			drQuarFilterProps["fltrssflag"] = bRssFeedEnabled;
			drQuarFilterProps["fltrssupdateinterval"] = nRssFeedUpdateInterval;
			drQuarFilterProps["fltrssmaxitems"] = nRssFeedMaxItems;
			drQuarFilterProps["fltrssprivguidflag"] = bRssPrivacyGuidEnabled;
			drQuarFilterProps["fltrssprivguid"] = strRssPrivacyGuid;
			drQuarFilterProps["fltdefstring"] = strFilterDefString;
			drQuarFilterProps["fltspamdefstring"] = strSpamFilterDefString;

			// Rows.Add leaves the row in the Added state, which is what Update acts on in both
			// adapters.
			dtQuarFilterProps.Rows.Add ( drQuarFilterProps );

			if ( isFilterInStore(strFilterId) )
				return m_fbDbCore.updateQuarFilterProps ( dsQuarFilterProps );
			else
				return m_fbDbCore.insertQuarFilterProps ( dsQuarFilterProps );
		}

		/// <summary>
		/// Deletes every row with this fltid. An id that is absent affects no rows and still
		/// returns qssOK.
		/// </summary>
		public QSSRESULT PurgeFilterDef( string strFilterId )
		{
			QSSRESULT iRet = QSSRESULT.qssERROR;

			string strCommandText = string.Format("DELETE FROM {0} WHERE {1}=?;", "quarfilterprops", "fltid" );

			FbCommand command = new FbCommand();
			command.CommandText = strCommandText;
			
			FbParameter paramFilterId = new FbParameter();
			paramFilterId.FbDbType = FbDbType.VarChar;
			paramFilterId.Value = strFilterId;
			
			command.Parameters.Add ( paramFilterId );
			
			// The core disposes this command after running it.
			iRet = m_fbDbCore.executeNonQueryCommand ( command );

			return iRet;
		}
	}
}
