using System;
using System.Collections;
using System.Data;
using SelraNix.ML.QSS.DAL.QuarFilters;

namespace SelraNix.ML.QSS.DAL.FB.QuarFilters
{
	/// <summary>
	/// This class implements the methods declared in the IQuarFilter interface, with the specific task of saving and
	/// retrieving the filter set for the component.
	/// </summary>
	public class FbQuarFilters : IQssDalQuarFilters
    {
        /// <summary>
        /// Every public entry point assigns this to the current thread's culture. It replaces the
        /// caller's culture for as long as that thread runs.
        /// </summary>
        System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo("en-US");
		#region Declarations
		private	QuarFilterDefTDG	m_QuarFilterDefTDG;
        private FbQuarFiltersCore 	m_FbDbCore = null;
		#endregion Declarations

		#region Constructors
		/// <summary>
		/// Constructor of the class
		/// </summary>
		public FbQuarFilters():base()
		{
			// Both fields stay null until initDalQuarFilters runs. Any load, save, purge or list
			// call made before that throws NullReferenceException.
			m_FbDbCore = null;
			m_QuarFilterDefTDG = null;
		}//~Constructor
		#endregion

		#region Factory
		/// <summary>
		/// Creates a new instance of the filters DAL.
		/// </summary>
		/// <returns>A new IQssDalQuarFilters object.</returns>
		public static IQssDalQuarFilters createDalFiltersInstance()
		{
			return new FbQuarFilters();
		}//~createDalFiltersInstance
		#endregion
		
		#region Interface Implementation --> IQssDalQuarFilters
		/// <summary>
		/// Initialization of the component session.<br></br>
		/// The component expects the following properties:<br></br>
		/// * "DBUID": A registered user id in the database<br></br>
		/// * "DBPWD": The user's password<br></br>
		/// * "DBDSN": The data source to connect to, usually localhost<br></br>
		/// * "WorkingDir": The working directory (normally the server dir)<br></br>
		/// </summary>
		/// <param name="dalProps">
		///		The list of properties needed for the DAL.
		/// </param>
		/// <returns>QSSSTATUS</returns>
		public QSSRESULT initDalQuarFilters(IDictionary dalProps)
        {
			// Sets the calling thread's culture to en-US before the database layer is built. The
			// setting stays on the thread after this method returns, and every public method
			// repeats it.
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;

			// Instance of connection class
			m_FbDbCore = new FbQuarFiltersCore();
			// FbQuarFiltersCore does not read dalProps either: the connection string comes
			// from the application settings.
			m_FbDbCore.initQssDal(dalProps);

			// The TDG shares this core instance, so its calls use the session opened above.
			m_QuarFilterDefTDG	= new QuarFilterDefTDG(m_FbDbCore);

			return QSSRESULT.QSS_E_SUCCESS;
		}

		/// <summary>
		/// Terminates the current session by shuting down the connection to the database
		/// </summary>
		/// <returns>QSSSTATUS</returns>
		public QSSRESULT uninitDalQuarFilters()
        {
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;

			// Uninit connection
			m_FbDbCore.uninitQssDal();

			return QSSRESULT.QSS_E_SUCCESS;
		}
		#endregion

		#region Helper Methods
		
		/// <summary>
		/// Get the canned filter definition string for the given filter id.
		/// If filterId does not correspond to a pre-defined filter then return null
		/// </summary>
		/// <param name="filterId"> The unique filter ID</param>
		/// <returns>
		///		Returns the pre-defined filter definition string if filterId corresponds to a pre-defined filter, ortherwise it returns null.
		/// </returns>
		private String getCannedFilterString (String filterId)
		{
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;

			QuarFilterDef filterDef = new QuarFilterDef(filterId);

			// Ids are matched with case-sensitive Equals, so only the lower-case spellings are
			// canned. A null filterId throws NullReferenceException.
			if (filterId.Equals("today"))
			{
				DateTime d = System.DateTime.Now;
				// InvariantInfo fixes the format as two-digit month, two-digit day and four-digit
				// year, whatever the thread culture. LIKE is used rather than equality.
				String todayStr = d.ToString("MM/dd/yyyy", System.Globalization.DateTimeFormatInfo.InvariantInfo);
				QuarSimpleFilter filterCond = new QuarSimpleFilter("ItemDeliveryDatePart",FILTEROPERATORS.COMPARE_OPERATOR_LIKE,todayStr);
				filterCond.SaveToFilterDef(filterDef);	
			}
			else if (filterId.Equals("yesterday"))
			{
				DateTime d = System.DateTime.Now;
				// AddDays handles month and year boundaries, so the first day of a month yields
				// the last day of the previous month.
				DateTime yesterday = d.AddDays(-1);
				String yesterdayStr	= yesterday.ToString("MM/dd/yyyy",System.Globalization.DateTimeFormatInfo.InvariantInfo);
				QuarSimpleFilter filterCond = new QuarSimpleFilter("ItemDeliveryDatePart",FILTEROPERATORS.COMPARE_OPERATOR_LIKE,yesterdayStr);
				filterCond.SaveToFilterDef(filterDef);	
			}
			else if (filterId.Equals("allitems"))
			{
				// An OR expression with no conditions added.
				QuarComplexFilter filterExp = new QuarComplexFilter(EXPRESSIONOPERATORS.LOGICALOPERATOR_OR);
				filterExp.SaveToFilterDef(filterDef);
			}
			else if (filterId.Equals("thisweek"))
			{
				DateTime d = System.DateTime.Now;
				String currDateStr = d.ToString("MM/dd/yyyy", System.Globalization.DateTimeFormatInfo.InvariantInfo);

				DateTime firstDayOfWeek = System.DateTime.Now;

				// Walks back one day at a time until Monday, so the week always starts on Monday
				// whatever the culture. On a Monday the loop does not run, and on a Sunday it
				// steps back 6 days.
				while (System.DayOfWeek.Monday.Equals(firstDayOfWeek.DayOfWeek) != true)
				{
					firstDayOfWeek=firstDayOfWeek.AddDays(-1);
				}//~while

				String firstDayOfWeekStr = firstDayOfWeek.ToString("MM/dd/yyyy", System.Globalization.DateTimeFormatInfo.InvariantInfo);
			
				QuarComplexFilter filterExp = new QuarComplexFilter(EXPRESSIONOPERATORS.LOGICALOPERATOR_AND);
				// The range is inclusive at both ends, from that Monday through today, and both
				// bounds are "MM/dd/yyyy" strings.
				filterExp.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart",FILTEROPERATORS.COMPARE_OPERATOR_GREATEROREQUAL,firstDayOfWeekStr));
				filterExp.addCondition(new QuarSimpleFilter("ItemDeliveryDatePart",FILTEROPERATORS.COMPARE_OPERATOR_LESSOREQUAL,currDateStr));
				filterExp.SaveToFilterDef(filterDef);
			}//~if...else if...else if
			else
			{
				// Null is the signal callers use for "not a canned id". They then keep or save the
				// stored definition as is.
				return null;
			}//~if...else
			return filterDef.FilterDefString;
		}//~getCannedFilterString

		#endregion Helper Methods

		#region IQuarFilters Members

		/// <summary>
		/// Initializes a new instance of the QuarFilterDef class and return a IQuarFilterDef object.
		/// </summary>
		/// <param name="filterDef">A valid IQuarFilterDef object.</param>
		/// <returns>
		///		The status will return QSS_E_SUCCESS always and filterDef output param will be an object of type IQuarFilterDef with
		///     a new GUID generated as FilterId.
		/// </returns>
		/// <seealso cref="QuarFilterDef" />
		public QSSRESULT createFilterDef(out IQuarFilterDef filterDef)
        {
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;

			// Each call yields a fresh GUID string, so ids never collide with the lower-case
			// canned ids.
			filterDef = new QuarFilterDef(Guid.NewGuid().ToString());
			return QSSRESULT.QSS_E_SUCCESS;
		}//~createFilterDef

		/// <summary>
		/// Initializes a new instance of the QuarFilterDef class for MEC filter with the filterID given in the call 
		///  and return a IQuarFilterDef object.
		/// </summary>
		/// <param name="filterDef">A valid IQuarFilterDef object.</param>
		/// <param name="filterID">A predefined string as FilterId.</param>
		/// <returns>
		///		The status will return QSS_E_SUCCESS always and filterDef output param will be an object of type IQuarFilterDef with
		///     a filterID as FilterId.
		/// </returns>
		/// <seealso cref="QuarFilterDef" />
		public QSSRESULT createFilterDefForMEC(out IQuarFilterDef filterDef, string filterID)
		{
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
			// The id is taken as given: no space or length check and no lower-casing.
			filterDef = new QuarFilterDef(filterID);
			return QSSRESULT.QSS_E_SUCCESS;
		}//~createFilterDefForMEC

		/// <summary>
		/// Initializes a new instance of the QuarFilterDef class with the given filterID (lower-cased),
		/// marks it as a system filter and return a IQuarFilterDef object.
		/// </summary>
		/// <param name="filterDef">A valid IQuarFilterDef object.</param>
		/// <param name="filterId">A unique filter ID string.</param>
		/// <returns>
		///		The status returns QSS_E_SUCCESS for success and QSS_E_INVALID_FILTER_ID if filterId contains 0x20 or
		///		the length of it is 6 or less and filterDef output param will be an object of type IQuarFilterDef with
		///     the given filterId as its FilterId.
		/// </returns>
		/// <seealso cref="QuarFilterDef" />
		public QSSRESULT createFilterDef(out IQuarFilterDef filterDef, string filterId)
		{
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;

			filterDef = null;
			// Only the plain space character is checked, and it is checked before lower-casing.
			// Other whitespace is let through. On any rejection filterDef stays null.
			if (filterId.IndexOf(" ") >= 0)
			{
				return QSSRESULT.QSS_E_INVALID_FILTER_ID;
			}
			// Invariant lower-casing keeps the result independent of the thread culture.
			filterId = filterId.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			
			// The length rule runs on the lower-cased id and rejects anything of 6 characters or
			// fewer. "today" (5) is refused here, while "yesterday" (9), "allitems" (8) and
			// "thisweek" (8) pass.
			if (filterId.Length <= 6)
			{
				return QSSRESULT.QSS_E_INVALID_FILTER_ID;
			}//~if

			filterDef = new QuarFilterDef(filterId);
			// Only this overload sets SysFilter. The GUID and MEC overloads leave it at whatever
			// QuarFilterDef defaults to.
			filterDef.SysFilter = true;
			return QSSRESULT.QSS_E_SUCCESS;
		}//~createFilterDef

		/// <summary>
		/// Loads a saved filter in database for a given filter identifier and return a IQuarFilterDef object.<br></br>
		/// In the case of virtual filters, the filter definition string is generated on the fly.
		/// </summary>
		/// <param name="filterId">A unique filter ID string</param>
		/// <param name="filterDef">A valid IQuarFilterDef object.</param>
		/// <returns>
		///		The status returns QSS_E_SUCCESS and filterDef output param will be an object of type IQuarFilterDef with
		///     the values of the filter pointed by filterId or generated on the fly in the case of pre-defined filters.
		/// </returns>
		/// <seealso cref="QuarFilterDef" />
		public QSSRESULT loadFilterDef(string filterId, out IQuarFilterDef filterDef)
        {
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;

			filterDef = null;
			DataRow filterRow = null;
			QSSRESULT qssRet = m_QuarFilterDefTDG.LoadFilterDef(filterId, out filterRow);
			if (qssRet != QSSRESULT.qssOK)
				return qssRet;
				
			#region Retrieve filter properties from DB and instantiate filterDef
			System.Object tmpObj = null;

			string fltID = "";
			// A NULL column falls back to the default set just above ("", false or 0). A column
			// missing from the row throws in getCheckFilterProp.
			tmpObj = getCheckFilterProp(filterRow, "fltid");
			if (tmpObj != null)
			{
				fltID = (string)tmpObj;
			}

			string fltDisplayName = "";
			tmpObj = getCheckFilterProp(filterRow, "fltdisplayname");
			if (tmpObj != null)
			{
				fltDisplayName = (string)tmpObj;
			}

			bool fltSysFlag = false;
			tmpObj = getCheckFilterProp(filterRow, "fltsysflag");
			if (tmpObj != null)
			{
				fltSysFlag = Convert.ToBoolean(tmpObj);
			}
			
			bool fltAutPgFlag = false;
			tmpObj = getCheckFilterProp(filterRow, "fltautprgflag");
			if (tmpObj != null)
			{
				fltAutPgFlag = Convert.ToBoolean(tmpObj);
			}

			int fltAutPgInterval = 0;
			tmpObj = getCheckFilterProp(filterRow, "fltautprginterval");
			if (tmpObj != null)
			{
				// This is an unboxing cast, so the column value must be exactly an Int32. Any
				// other numeric type throws InvalidCastException, whereas the flags go through
				// Convert.ToBoolean, where 0 is false and any other number is true.
				fltAutPgInterval = (int)tmpObj;
			}
				
			bool fltRssFlag = false;
			tmpObj = getCheckFilterProp(filterRow, "fltrssflag");
			if (tmpObj != null)
			{
				fltRssFlag = Convert.ToBoolean(tmpObj);
			}

			int fltRssUpdateInterval = 0;
			tmpObj = getCheckFilterProp(filterRow, "fltrssupdateinterval");
			if (tmpObj != null)
			{
				fltRssUpdateInterval = (int)tmpObj;
			}

			int fltRssMaxItems = 0;
			tmpObj = getCheckFilterProp(filterRow, "fltrssmaxitems");
			if (tmpObj != null)
			{
				fltRssMaxItems = (int)tmpObj;
			}

			bool fltRssPrivGuidFlag = false;
			tmpObj = getCheckFilterProp(filterRow, "fltrssprivguidflag");
			if (tmpObj != null)
			{
				fltRssPrivGuidFlag = Convert.ToBoolean(tmpObj);
			}

			string fltRssPrivGuid = "";
			tmpObj = getCheckFilterProp(filterRow, "fltrssprivguid");
			if (tmpObj != null)
			{
				fltRssPrivGuid = (string)tmpObj;
			}

			string fltDefString = "";
			tmpObj = getCheckFilterProp(filterRow, "fltdefstring");
			if (tmpObj != null)
			{
				fltDefString = (string)tmpObj;
			}
								
			string fltSpamDefString = "";
			tmpObj = getCheckFilterProp(filterRow, "fltspamdefstring");
			if (tmpObj != null)
			{
				fltSpamDefString = (string)tmpObj;
			}

			filterDef = new QuarFilterDef(fltID, fltDisplayName, fltSysFlag, fltAutPgFlag, fltAutPgInterval, fltRssFlag,	fltRssUpdateInterval, fltRssMaxItems, fltRssPrivGuidFlag, fltRssPrivGuid, fltDefString, fltSpamDefString );
			#endregion //~Retrieve filter properties from DB and instantiate filterDef

			#region Is this a predefined filter id?
			// The canned check uses the requested filterId, not the fltid read from the row. The
			// stored definition string is then replaced by one built from the current date, so the
			// date views move forward with the clock.
			String strSysFilterDefString = getCannedFilterString(filterId);
			if (strSysFilterDefString != null)
			{
				filterDef.FilterDefString = strSysFilterDefString;
			}//~if
			#endregion //~Is this a predefined filter id?		

			return QSSRESULT.QSS_E_SUCCESS;
		}//~loadFilterDef

		/// <summary>
		/// Saves the given filter properties in database through a Stored Procedure.
		/// </summary>
		/// <param name="filterDef">A valid IQuarFilterDef object.</param>
		/// <returns>
		///		The status is the result of executing the Stored Procedure.  It returns QSS_E_SUCCESS if no error was produced during
		///		execution.
		/// </returns>
		/// <seealso cref="QuarFilterDef" />
		public QSSRESULT saveFilterDef(IQuarFilterDef filterDef)
        {
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
			System.Diagnostics.Trace.WriteLine("BASE64::saveFilterDef::" + filterDef.FilterDefString);

			// Check for system filter (predefined filter) and use different SQL.
			//
			// Note: this method does not save filter string for system filters.
			//
            String strSysFilterDefString = getCannedFilterString (filterDef.FilterId);
			if (strSysFilterDefString != null)
			{
				// For canned ids the stored definition is the placeholder "<xml></xml>" and the
				// spam definition is empty. Loading always rebuilds the real string, so only the
				// other properties are kept from filterDef.
				return m_QuarFilterDefTDG.SaveFilterDef(filterDef.FilterId,
					filterDef.FilterDisplayName,
					filterDef.SysFilter,
					filterDef.AutoPurgeEnabled,
					filterDef.AutoPurgeInterval,
					filterDef.RssFeedEnabled,
					filterDef.RssFeedUpdateInterval,
					filterDef.RssFeedMaxItems,
					filterDef.RssPrivacyGuidEnabled,
					filterDef.RssPrivacyGuid,
					"<xml></xml>",
					""	);
			}

			return m_QuarFilterDefTDG.SaveFilterDef(filterDef.FilterId,
				filterDef.FilterDisplayName,
				filterDef.SysFilter,
				filterDef.AutoPurgeEnabled,
				filterDef.AutoPurgeInterval,
				filterDef.RssFeedEnabled,
				filterDef.RssFeedUpdateInterval,
				filterDef.RssFeedMaxItems,
				filterDef.RssPrivacyGuidEnabled,
				filterDef.RssPrivacyGuid,
				filterDef.FilterDefString,
				filterDef.SpamFilterDefString	);
		}//~saveFilterDef

		/// <summary>
		/// Marks a filter record as purged for a given filter Id.
		/// </summary>
		/// <param name="filterId">A unique filter ID string</param>
		/// <returns>
		///		The status is the result of executing the Stored Procedure.  It returns QSS_E_SUCCESS if no error was produced during
		///		execution.
		/// </returns>
		public QSSRESULT purgeFilterDef(string filterId)
        {
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;

			// Check for system filter (predefined filter)
            String strSysFilterDefString = getCannedFilterString (filterId);
			// Any id that getCannedFilterString recognises counts as canned, whether or not a row
			// exists for it.
			if (strSysFilterDefString != null)
			{
				// Canned views cannot be purged, and the database is not touched for them.
				return QSSRESULT.QSS_E_INVALID_FILTER_ID;
			}

			return m_QuarFilterDefTDG.PurgeFilterDef(filterId);
		}//~purgeFilterDef

		/// <summary>
		/// Returns a list of all filters of a given type, in this case all user defined.
		/// </summary>
		/// <param name="filterDefList">A list of filter definition objects passed by reference and
		/// filled in by the list of all user defined filters.
		/// The returned list is a System.Collections.Hashtable of QuarFilterDef objects keyed by filter id.</param>
		/// <returns>
		///		The status is the result of executing the Stored Procedure.  It returns QSS_E_SUCCESS if no error was produced during
		///		execution.
		/// </returns>
		public QSSRESULT getFilterDefList(out System.Collections.Hashtable filterDefList)
        {
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;

			// Bit 0x1 selects the user-defined filters, per the mask table on
			// getFilterDefListByMask.
			ulong userDefinedMask = 0x1;  //USERDEFINED
			return getFilterDefListByMask(userDefinedMask, out filterDefList);
		}//~getFilterDefList

		/// <summary>
		/// Load a filter definition property value from a data row.
		/// </summary>
		/// <param name="filterRow">
		///		The row to retrieve the value from.
		/// </param>
		/// <param name="fieldName">
		///		The name of the field (column) in the data row to get the value of.
		/// </param>
		/// <returns>
		/// The property value.
		/// </returns>
		private System.Object getCheckFilterProp(DataRow filterRow, string fieldName)
		{
			System.Object obj = filterRow[fieldName];
			if ((obj != null) && (obj != System.DBNull.Value))
				return obj;
			return null;
		}//~end getCheckFilterProp

		/// <summary>
		/// Returns a list of filters of a given type, depending on the mask provided.<br></br>
		/// Mask values:<br></br>
		/// * USERDEFINED = 0x0000000000000001<br></br>
		/// * VIRTUALALL  = 0x0000000000000002<br></br>
		/// * VIRTUALTODAY= 0x0000000000000004<br></br>
		/// * VIRTUALYESTERDAY	= 0x0000000000000008<br></br>
		/// * VIRTUALTHISWEEK	= 0x0000000000000010
		/// </summary>
		/// <param name="mask">A valid mask value as described above.</param>
		/// <param name="filterDefList">A list of filter definition objects passed by reference and
		///   filled in by the list of all user defined filters if 1, all virtual filters if 2, specific virtual
		///   filter if flag is last 4 bits of Part 1 is selected.
		///   e.g. 0x0000000000000001, 0x2, 0x4,0x8, 0x10: Part1 only.  Part 2 ignored.
		///   The returned list is a System.Collections.Hashtable of QuarFilterDef objects keyed by filter id.</param>
		/// <returns>
		/// The status is QSS_E_SUCCESS if the method was successful.
		/// </returns>
		/// <see cref="QuarFilterDef" />
		public QSSRESULT getFilterDefListByMask(ulong mask, out System.Collections.Hashtable filterDefList)
        {
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;

			System.Diagnostics.Trace.WriteLine("getFilterDefListByMask...", "QSS");

			filterDefList = null;

			#region Get filter list from TDG
			System.Data.DataRowCollection coll = null;
			m_QuarFilterDefTDG.GetFilterDefListByMask(mask, out coll);
			// coll must be set by the TDG call, since its Count is read immediately.
			filterDefList = new Hashtable(coll.Count);
			#endregion

			foreach (DataRow filterRow in coll)
			{
				#region Retrieve filter properties from DB and instantiate filterDef
				System.Diagnostics.Trace.WriteLine("getFilterDefListByMask::Instantiating FilterDef...", "QSS");
				System.Object tmpObj = null;

				string fltID = "";
				tmpObj = getCheckFilterProp(filterRow, "fltid");
				if (tmpObj != null)
				{
					fltID = (string)tmpObj;
				}

				string fltDisplayName = "";
				tmpObj = getCheckFilterProp(filterRow, "fltdisplayname");
				if (tmpObj != null)
				{
					fltDisplayName = (string)tmpObj;
				}

				bool fltSysFlag = false;
				tmpObj = getCheckFilterProp(filterRow, "fltsysflag");
				if (tmpObj != null)
				{
					fltSysFlag = Convert.ToBoolean(tmpObj);
				}

				bool fltAutPgFlag = false;
				tmpObj = getCheckFilterProp(filterRow, "fltautprgflag");
				if (tmpObj != null)
				{
					fltAutPgFlag = Convert.ToBoolean(tmpObj);
				}

				int fltAutPgInterval = 0;
				tmpObj = getCheckFilterProp(filterRow, "fltautprginterval");
				if (tmpObj != null)
				{
					fltAutPgInterval = (int)tmpObj;
				}

				bool fltRssFlag = false;
				tmpObj = getCheckFilterProp(filterRow, "fltrssflag");
				if (tmpObj != null)
				{
					fltRssFlag = Convert.ToBoolean(tmpObj);
				}

				int fltRssUpdateInterval = 0;
				tmpObj = getCheckFilterProp(filterRow, "fltrssupdateinterval");
				if (tmpObj != null)
				{
					fltRssUpdateInterval = (int)tmpObj;
				}

				int fltRssMaxItems = 0;
				tmpObj = getCheckFilterProp(filterRow, "fltrssmaxitems");
				if (tmpObj != null)
				{
					fltRssMaxItems = (int)tmpObj;
				}

				bool fltRssPrivGuidFlag = false;
				tmpObj = getCheckFilterProp(filterRow, "fltrssprivguidflag");
				if (tmpObj != null)
				{
					fltRssPrivGuidFlag = Convert.ToBoolean(tmpObj);
				}

				string fltRssPrivGuid = "";
				tmpObj = getCheckFilterProp(filterRow, "fltrssprivguid");
				if (tmpObj != null)
				{
					fltRssPrivGuid = (string)tmpObj;
				}

				string fltDefString = "";
				tmpObj = getCheckFilterProp(filterRow, "fltdefstring");
				if (tmpObj != null)
				{
					fltDefString = (string)tmpObj;
				}
								
				string fltSpamDefString = "";
				tmpObj = getCheckFilterProp(filterRow, "fltspamdefstring");
				if (tmpObj != null)
				{
					fltSpamDefString = (string)tmpObj;
				}

				QuarFilterDef filterDef = new QuarFilterDef(fltID, fltDisplayName, fltSysFlag, fltAutPgFlag, fltAutPgInterval, fltRssFlag,	fltRssUpdateInterval, fltRssMaxItems, fltRssPrivGuidFlag, fltRssPrivGuid, fltDefString, fltSpamDefString );
				System.Diagnostics.Trace.WriteLine("getFilterDefListByMask::Instantiating FilterDef...ok", "QSS");
				#endregion //~Retrieve filter properties from DB and instantiate filterDef

				#region Check filter id and replace filter definition with canned filter
				String strSysFilterDefString = getCannedFilterString(filterDef.FilterId);
				System.Diagnostics.Trace.WriteLine("getFilterDefListByMask::getCannedFilterString...ok", "QSS");

				if (strSysFilterDefString != null)
				{
					// Same override as in loadFilterDef, but keyed by the id read from the row.
					filterDef.FilterDefString = strSysFilterDefString;
					System.Diagnostics.Trace.WriteLine("getFilterDefListByMask::null != strSysFilterDefString...ok", "QSS");
				}//~if
				#endregion //~Check filter id and replace filter definition with canned filter

				// The key is read straight from the row, so a NULL fltid throws
				// InvalidCastException here even though fltID above fell back to "". A duplicate
				// fltid makes Hashtable.Add throw ArgumentException.
				filterDefList.Add((string)filterRow["fltid"], filterDef);
			}//~foreach

			System.Diagnostics.Trace.WriteLine("getFilterDefListByMask...ok", "QSS");
			return QSSRESULT.QSS_E_SUCCESS;
		}//~getFilterDefListByMask

		/// <summary>
		/// Gets the list of filter IDs for all user defined filters.
		/// </summary>
		/// <param name="filterIdList">A list of filter IDs passed by reference and
		///   filled in by the IDs of all user defined filters.
		///   The returned list is a System.Collections.ArrayList of strings.</param>
		public QSSRESULT getFilterIdList(out System.Collections.ArrayList filterIdList)
        {
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;

			ulong userDefinedMask = 0x1;  //USERDEFINED
			return getFilterIdListByMask(userDefinedMask, out filterIdList);
		}//~getFilterIdList

		/// <summary>
		/// Returns a list of the logical names of all filters, depending on the mask provided.<br></br>
		/// Mask values:<br></br>
		/// * USERDEFINED = 0x0000000000000001<br></br>
		/// * VIRTUALALL  = 0x0000000000000002<br></br>
		/// * VIRTUALTODAY= 0x0000000000000004<br></br>
		/// * VIRTUALYESTERDAY = 0x0000000000000008<br></br>   
		/// * VIRTUALTHISWEEK  = 0x0000000000000010
		/// </summary>
		/// <param name="mask">A valid mask value as described above.</param>
		/// <param name="filterIdList">A list of filter IDs passed by reference and
		/// filled in by the IDs of all user defined filters if 1, all virtual filters if 2, specific virtual
		/// filter if flag is last 4 bits of Part 1 is selected.  
		/// e.g. 0x0000000000000001, 0x2, 0x4,0x8, 0x10: Only Part1 is used.  Part 2 ignored.
		/// The returned list is a System.Collections.ArrayList of strings.</param>
		/// <returns>
		/// Returns QSS_E_SUCCESS.
		///			filterIdList param will be an object of type ArrayList with the IDs of the filters selected by the mask.
		/// </returns>
		/// <seealso cref="QuarFilterDef" />
		public QSSRESULT getFilterIdListByMask(ulong mask, out System.Collections.ArrayList filterIdList)
        {
			System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;

			filterIdList = null;

			#region Get filter list from TDG
			System.Data.DataRowCollection coll = null;
			m_QuarFilterDefTDG.GetFilterIdListByMask(mask, out coll);
			filterIdList = new System.Collections.ArrayList(coll.Count);
			#endregion

			foreach (DataRow filterRow in coll)
			{
				// The cast requires a non-null fltid; DBNull throws InvalidCastException.
				filterIdList.Add((string)filterRow["fltid"]);
			}//~foreach

			return QSSRESULT.QSS_E_SUCCESS;
		}//~getFilterIdListByMask

		#endregion


	}//~class
}//~namespace
