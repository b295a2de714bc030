/*
 * Runs a filter query once, keeps the matching item ids in memory as a snapshot, and serves them
 * in fixed-size pages with each item's properties filled in. The constructor calls
 * refreshSnapShot. That call decodes the filter definition string into a tree of filter objects,
 * turns the tree into simple and complex filter implementations, lets them build the command
 * through DalCore, and on success stores the ids, the page size and the sort list. getNumPages
 * works out the page count from that stored state. getPage turns one page's ids into an IN list,
 * joins the property tables, applies the stored sort order and converts each row into a Hashtable.
 */
using System;
using System.Text;
using System.Data;
using System.Collections;
using FirebirdSql.Data.FirebirdClient;
using LANDETRO.Common.ModuleContext;
using SelraNix.ML.QSS.DAL;
using SelraNix.ML.QSS.DAL.QuarItems;
using SelraNix.ML.QSS.DAL.QuarFilters;
using MEC;
using System.Threading;
using System.Globalization;

namespace SelraNix.ML.QSS.DAL.FB.QuarItems
{
	/// <summary>
	/// Deriving from MarshalByRefObject lets remoting callers hold a proxy to this instance rather
	/// than a serialized copy, so the snapshot state stays in one place.
	/// </summary>
	public class QuarSnapShotFromFilterImpl : MarshalByRefObject,IQuarSnapShotFromFilter,IDisposable
	{
		private IMcx m_mcx = null;

		private IQssScanPlugInInfoManager m_scanplugininfomanager=null;

		private DalCore m_dalcore = null;

		private IQssDirectoryServices m_dirsvc = null;

		private QuarSortPropsCollection m_sortFields = null;

		/// <summary>
		/// Page size from the last successful refresh; it stays 0 until one succeeds.
		/// </summary>
		private int m_itemsPerPage = 0;

		/// <summary>
		/// Item id strings in the order the filter query returned them; getPage slices pages out of
		/// this list by index.
		/// </summary>
		private ArrayList m_snapshot = null;

        /// <summary>
        /// Assigned to the calling thread's CurrentCulture at the start of refreshSnapShot and
        /// getPage, and left in place afterwards.
        /// </summary>
        private CultureInfo cultureInfo = new CultureInfo("en-US");

        internal QuarSnapShotFromFilterImpl(IMcx					 mcx,
                                            IQssScanPlugInInfoManager scanplugininfomanager,
		                                    DalCore					 dalmanager,
		                                    IQssDirectoryServices	 dirsvc,
		                                    IQuarFilterDef		     quarFilterDef,
                                            QuarSortPropsCollection	 sortPropsOverride,
		                                    int						 itemsPerPage
			                               )
		{
			m_mcx = mcx;
			m_dalcore = dalmanager;
			m_scanplugininfomanager= scanplugininfomanager;
			m_dirsvc = dirsvc;
			m_mcx.logDebugInfo("QuarSnapShotImpl::QuarSnapShotImpl...");
			
			//initial values.
			m_itemsPerPage = 0;
			// Empty collections are created before the refresh, so a failed first refresh leaves
			// zero items rather than null fields.
			m_snapshot	   = new ArrayList();
			m_sortFields   = new QuarSortPropsCollection();

			//refresh snapshot.
			this.refreshSnapShot(quarFilterDef,sortPropsOverride,itemsPerPage);

			m_mcx.logDebugInfo("QuarSnapShotImpl::QuarSnapShotImpl...ok");
		}

		/// <summary>
		/// Adds one child filter under filterImpl, which must be a QuarComplexFilterImpl or the
		/// cast below throws. Each child takes its sort props from its own filter, not from the
		/// root's override.
		/// </summary>
		private void recursiveFilterImplFromFilter(IQuarFilterBase filter,ref IQuarFilterImpl filterImpl)
		{
			QuarSortPropsCollection sortPropsOverride = new QuarSortPropsCollection();

			IEnumerator ie = ((IQuarFilterSortProps)filter).getSortProps();
			ie.Reset();
			while(ie.MoveNext())
			{
				sortPropsOverride.addSortProp((QuarSortProp)ie.Current);
			}

			QuarComplexFilterImpl filterImplTemp=(QuarComplexFilterImpl)filterImpl;

			if (filter is IQuarSimpleFilter)
			{
				IQuarSimpleFilter filterTemp = (IQuarSimpleFilter)filter;
				QuarSimpleFilterImpl filterNew = new QuarSimpleFilterImpl(filterTemp.FilterProp,filterTemp.FilterOperator,filterTemp.FilterPropValue,sortPropsOverride);
				
				filterImplTemp.addCondition(filterNew);
			}
			else if (filter is IQuarComplexFilter)
			{

				IQuarComplexFilter filterTemp = (IQuarComplexFilter)filter;
				// The new complex child is attached to its parent first, and its own conditions
				// are then added to it through filterNew by recursing.
				QuarComplexFilterImpl filterImplChild = new QuarComplexFilterImpl(filterTemp.ExpressionOperator,sortPropsOverride);

				IQuarFilterImpl filterNew = filterImplChild;
				filterImplTemp.addCondition(filterImplChild);

				IEnumerator ie2 = filterTemp.getConditions();
				
				ie2.Reset();
				while(ie2.MoveNext())
				{
					this.recursiveFilterImplFromFilter((IQuarFilterBase)ie2.Current,ref filterNew);
				}
			}
		}

		//Convert IQuarFilterDef to IQuarFilterImpl.
		private QSSRESULT getFilterImplFromFilterDef(IQuarFilterDef filterDef,out IQuarFilterImpl filterImpl,QuarSortPropsCollection sortPropsOverride)
		{
			// The stored definition is a string; the codec rebuilds the filter tree from it before
			// the tree is converted.
			IQuarFilterBase filter = QuarFilterCoDec.GetFilterFromDefString(filterDef.FilterDefString);
			return this.getFilterImplFromFilter(filter,out filterImpl,sortPropsOverride);
		}

		//Convert IQuarFilter to IQuarFilterImpl.
		private QSSRESULT getFilterImplFromFilter(IQuarFilterBase filter,out IQuarFilterImpl filterImpl,QuarSortPropsCollection sortPropsOverride)
		{
			// The override applies only to the root implementation; nested filters use their own
			// sort props through recursiveFilterImplFromFilter.
			QuarSortPropsCollection sortPropsNow = null;
			if (sortPropsOverride != null)
			{
				sortPropsNow = sortPropsOverride;
			}
			else
			{
				sortPropsNow = new QuarSortPropsCollection();
				IEnumerator ie = ((IQuarFilterSortProps)filter).getSortProps();
				ie.Reset();
				while(ie.MoveNext())
				{
					sortPropsNow.addSortProp((QuarSortProp)ie.Current);
				}
			}
			
			if (filter is IQuarSimpleFilter)
			{
				IQuarSimpleFilter filterTemp = (IQuarSimpleFilter)filter;
				
				m_mcx.logDebugInfo("QuarFilterManagerImpl::getFilterImplFromFilter::SimpleFilter::Property::" + filterTemp.FilterProp);
				m_mcx.logDebugInfo("QuarFilterManagerImpl::getFilterImplFromFilter::SimpleFilter::Value::" + filterTemp.FilterPropValue);

				filterImpl = new QuarSimpleFilterImpl(filterTemp.FilterProp,filterTemp.FilterOperator,filterTemp.FilterPropValue,sortPropsNow);
				return QSSRESULT.SS_OK;
			}
			else if (filter is IQuarComplexFilter)
			{
				IQuarComplexFilter filterTemp = (IQuarComplexFilter)filter;
				// A complex root gets one child implementation per condition, each added by the
				// recursive helper.
				QuarComplexFilterImpl cfi = new QuarComplexFilterImpl(filterTemp.ExpressionOperator,sortPropsNow);
				IQuarFilterImpl imp = cfi;
				
				IEnumerator ie = filterTemp.getConditions();
				
				ie.Reset();
				while(ie.MoveNext())
				{
					recursiveFilterImplFromFilter((IQuarFilterBase)ie.Current,ref imp);
				}
				filterImpl = cfi;
				return QSSRESULT.SS_OK;
			}
			// A filter that is neither simple nor complex yields a null implementation and a
			// failure code.
			filterImpl = null;
			return QSSRESULT.SS_ERR_MAKEQUERY_FAILED;
		}
		
		
		public QSSRESULT refreshSnapShot(IQuarFilterDef quarFilterDef,QuarSortPropsCollection sortPropsOverride,int itemsPerPage)
		{
            // Fixes the culture on the calling thread, so values turned into strings while the
            // query is built follow en-US rules.
            Thread.CurrentThread.CurrentCulture = this.cultureInfo;

			m_mcx.logDebugInfo("QuarSnapShotImpl::refreshSnapShot...");

			
			//initial return values.
			QSSRESULT resTemp = QSSRESULT.SS_ERR_MAKEQUERY_FAILED;
			IQuarFilterImpl filterImpl = null;
			QuarSortPropsCollection sortProps = null;
			DataSet dsTemp = null;
			string strQuery = null;
			IDbCommand queryCmdTemp = null;

			m_mcx.logDebugInfo("QuarSnapShotImpl::refreshSnapShot::getFilterImplFromFilterDef...");
			//convert IQuarFilterDef to IQuarFilterImpl.
			this.getFilterImplFromFilterDef(quarFilterDef,out filterImpl,sortPropsOverride);
			m_mcx.logDebugInfo("QuarSnapShotImpl::refreshSnapShot::getFilterImplFromFilterDef...ok");
			
			//Get Query.
			if (QSSRESULT.OK != filterImpl.getFilterQueryString(m_dalcore,out strQuery,out queryCmdTemp))
				return resTemp;

			m_mcx.logDebugInfo("QuarSnapShotImpl::refreshSnapShot Query::" + strQuery);
			m_mcx.logDebugInfo("QuarSnapShotImpl::getDataSetFromCommand...");

			//Performing query.
			resTemp = m_dalcore.getDataSetFromCommand(queryCmdTemp, out dsTemp);

			m_mcx.logDebugInfo("QuarSnapShotImpl::getDataSetFromCommand...ok");

			// State is replaced only on success; a maintenance or error result keeps the previous
			// snapshot, page size and sort list.
			if (QSSRESULT.SS_OK == resTemp)
			{
				m_itemsPerPage = 0;
				m_snapshot.Clear();
				m_sortFields   = new QuarSortPropsCollection();

				m_itemsPerPage = itemsPerPage;

				foreach(DataRow row in  dsTemp.Tables[0].Rows)
				{
					// Only the itemid column is kept, as a string; the other columns are fetched
					// per page by getPage.
					m_snapshot.Add(row["itemid"].ToString());
				}

				// An explicit override wins over the sort props held by the filter implementation.
				if (sortPropsOverride != null)
				{
					sortProps = sortPropsOverride;
				}
				else
				{
					//Get sortfields;
					filterImpl.getSortFieldsCollection(out sortProps);
				}
				
				// Copying into the fresh collection keeps m_sortFields from sharing an instance
				// with the caller's override or with the filter.
				foreach(QuarSortProp sortProp in sortProps)
				{
					m_sortFields.addSortProp(sortProp);
				}

				m_mcx.logDebugInfo("QuarSnapShotImpl::refreshSnapShot...ok,[" + m_snapshot.Count + "] items in snapshot]");
			}
            else if (QSSRESULT.SS_ERR_MAINTENANCE_INPROGRESS == resTemp)
            {
                m_mcx.logDebugInfo("QuarSnapShotImpl::refreshSnapShot...Maintenance in progress.");
            }
			else
			{
				m_mcx.logDebugWarning("QuarSnapShotImpl::refreshSnapShot...FAILED,QSSRESULT[" + resTemp + "]");
			}
			return resTemp;
		}

		/// <summary>
		/// Reports how many ids the last successful refresh stored; an empty snapshot gives 0 with
		/// SS_OK.
		/// </summary>
		public QSSRESULT getNumOfItems(out int numOfItems)
		{
			m_mcx.logDebugInfo("QuarSnapShotImpl::getNumOfItems...");
			
			QSSRESULT qssRes = QSSRESULT.SS_ERR_MAKEQUERY_FAILED;
			
			if (m_snapshot == null)
			{
				numOfItems = 0;
				qssRes = QSSRESULT.SS_ERR_MAKEQUERY_FAILED;
			}
			
			if (m_snapshot.Count == 0)
			{
				numOfItems = 0;
				qssRes = QSSRESULT.SS_OK;
			}
			else
			{
				numOfItems = m_snapshot.Count;
				qssRes = QSSRESULT.SS_OK;
			}

			if (QSSRESULT.SS_OK == qssRes)
			{
				m_mcx.logDebugInfo("QuarSnapShotImpl::getNumOfItems...ok,[" + numOfItems + "] items in snapshot.");
			}
			else
			{
				m_mcx.logDebugError("QuarSnapShotImpl::getNumOfItems...FAILED,QSSRESULT[" + qssRes + "]");
			}
			return qssRes;
		}	
		
		public QSSRESULT getNumPages(out int numPages)
		{
			m_mcx.logDebugInfo("QuarSnapShotImpl::getNumPages...");
			
			QSSRESULT qssRes = QSSRESULT.SS_ERR_MAKEQUERY_FAILED;
			
			if (m_snapshot == null)
			{
				numPages = 0;
				qssRes = QSSRESULT.SS_ERR_MAKEQUERY_FAILED;
			}
			
			if (m_snapshot.Count == 0)
			{
				numPages = 0;
				qssRes = QSSRESULT.SS_OK;
			}
			else
			{
				double totalItems = m_snapshot.Count;
				double itemsOfPerPage = m_itemsPerPage;
				// Ceiling division means a partial last page counts as a page: 25 items at 10 per
				// page gives 2.5, which rounds up to 3 pages.
				numPages = (int)Math.Ceiling(totalItems / itemsOfPerPage);
				qssRes = QSSRESULT.SS_OK;
			}

			if (QSSRESULT.SS_OK == qssRes)
			{
				m_mcx.logDebugInfo("QuarSnapShotImpl::getNumPages...ok,[" + numPages + "] pages in snapshot.");
			}
			else
			{
				m_mcx.logDebugError("QuarSnapShotImpl::getNumPages...FAILED,QSSRESULT[" + qssRes + "]");
			}
			return qssRes;
		}	

		/// <summary>
		/// Copies a column into the table only when it holds a value, so a missing key means NULL
		/// in the database. The column must exist in the row, because the DataRow indexer throws
		/// ArgumentException for an unknown name.
		/// </summary>
		private void checkDsAddHt(DataRow pageRow,string fieldName,Hashtable itemProps,string itemKey)
		{
			object o = pageRow[fieldName];
			if ( (o!=null) & (o!=System.DBNull.Value))
			{
				itemProps[itemKey] = o;
			}
		}

		/// <summary>
		/// Keeps only letters, digits and underscores, so a sort name such as "item-date;" becomes
		/// "itemdate" before it is placed into the ORDER BY text.
		/// </summary>
		private string plainIdentifier(string name)
		{
			StringBuilder sb = new StringBuilder();
			if (name != null)
			{
				foreach(char c in name)
				{
					if (char.IsLetterOrDigit(c) || c == '_')
					{
						sb.Append(c);
					}
				}
			}
			return sb.ToString();
		}

		public QSSRESULT getPage(int pageNumber,out ArrayList pageItems)
		{
		    System.Threading.Thread.CurrentThread.CurrentCulture = this.cultureInfo;
            
		    m_mcx.logDebugInfo("QuarSnapShotImpl::getPage...");
			pageItems = null;

			QSSRESULT qssRes = QSSRESULT.SS_ERR_MAKEQUERY_FAILED;

			//Initial variables.
			string strSnapShotSS = "";
			string strItemIDSS = "";

			string strSortFieldSS = null;
			DataSet dsTemp = null;

			int i = 0;
			ArrayList itemDetailsList = new ArrayList();

			int endAt	  = 0;
             
			//Check input parameters.
			int numPages = 0;
			int curPage = 0;

			int beginIndex = 0;
			
			int itemsPerPage = m_itemsPerPage;
            
			// Page numbers are 1-based; 0 and negative values are rejected.
			if (pageNumber <= 0)
			{
				m_mcx.logDebugError("QuarSnapShotImpl::getPage...FAILED,The page index which has been provided is invalid (Negative page index).");
				return QSSRESULT.SS_ERR_MAKEQUERY_FAILED;
			}

			curPage = pageNumber;

			//Get total page number.
			qssRes = this.getNumPages(out numPages);
			if (qssRes != QSSRESULT.SS_OK)
			{
				m_mcx.logDebugError("QuarSnapShotImpl::getPage...FAILED,getNumPages FAILED,QSSRESULT[" + qssRes +"]");
				return qssRes;
			}


			// An empty snapshot has 0 pages, so every page number fails this check.
			if (curPage > numPages)
			{
				m_mcx.logDebugError("QuarSnapShotImpl::getPage...FAILED,The page index which has been provided is invalid (Page index out of range).");
				return QSSRESULT.SS_ERR_MAKEQUERY_FAILED;
			}

			// Page 3 at 10 per page starts at index 20.
			beginIndex = (curPage - 1) * itemsPerPage;


			//Composing snap shot set
			m_mcx.logDebugInfo("QuarSnapShotImpl::getPage,Composing snapshot set...");
			
			endAt	  = beginIndex + m_itemsPerPage;
			
			strItemIDSS = "(";
			// The loop stops at endAt or at the end of the snapshot, whichever comes first. With
			// 25 ids, page 3 covers indexes 20 to 24, and no comma follows index 24 because it is
			// Count-1, giving ('a','b','c','d','e').
			for (;beginIndex<endAt && beginIndex<m_snapshot.Count;beginIndex++)
			{
				// Each id is written as an SQL string literal with embedded single quotes doubled,
				// so O'Neil becomes 'O''Neil'.
				strItemIDSS += "'" + m_snapshot[beginIndex].ToString().Replace("'", "''") + "'";
				if (beginIndex != endAt - 1 && beginIndex != m_snapshot.Count - 1)
				{
					strItemIDSS += ",";
				}
			}
			strItemIDSS += ")";

			m_mcx.logDebugInfo("QuarSnapShotImpl::getPage,Composing snapshot set...ok");




			//Build sortfields string
			if (m_sortFields != null)
			{
				if (m_sortFields.Count > 0)
				{
					strSortFieldSS = " ORDER BY ";
				
					for (i=0;i<m_sortFields.Count;i++)
					{
						if (i > 0)
						{
							strSortFieldSS += ",";
						}

						// Lowered with the invariant culture so the name comparisons below and the
						// mapping lookup do not depend on the thread culture.
						string sortprop = ((QuarSortProp)m_sortFields[i]).SortProp.ToLower(CultureInfo.InvariantCulture);
						if (sortprop == "itemsubject" ||
                            sortprop == "itemdisplaysrcaddr" ||
                            sortprop == "itemdisplaydstaddr" ||
                            sortprop == "itemtopthreaterror")
						{
							// These four text columns are sorted by the upper-cased first 55
							// characters rather than by the raw value.
							strSortFieldSS += "upper(substring(props." + sortprop + " FROM 1 FOR 55))";
						}
                        else if (m_dalcore.columnTableMapping.ContainsKey(sortprop))
                        {
                            // A mapped column lives in its own table, which the page query does
                            // not join; it is read per item (the largest value of the item's rows).
                            strSortFieldSS += "(SELECT MAX(" + sortprop + ") FROM " + m_dalcore.columnTableMapping[sortprop] + " WHERE " + m_dalcore.columnTableMapping[sortprop] + ".itemid=props.itemid)";
                        }
						else
						{
							// Any other sort property is taken as a column of props, with its name
							// reduced by plainIdentifier.
							strSortFieldSS += "props." + this.plainIdentifier(((QuarSortProp)m_sortFields[i]).SortProp);
						}

						// Any direction other than SD_DESC, including unknown values, sorts
						// ascending.
						switch (((QuarSortProp)m_sortFields[i]).SortDirection)
						{
							case SORTDIRECTION.SD_ASC:
							{
								strSortFieldSS += " ASC ";
								break;
							}
							case SORTDIRECTION.SD_DESC:
							{
								strSortFieldSS += " DESC ";
								break;
							}
							default:
							{
								strSortFieldSS += " ASC ";
								break;
							}
						}

					}
					strSortFieldSS += " ";
				}
				else
				{
					strSortFieldSS = "";
				}
			}
			else
			{
				strSortFieldSS = "";
			}

            // The fixed column list is split around the extra snapshot columns, each written as
            // table.column. appendedtable records every distinct table once so that each is joined
            // only one time.
            strSnapShotSS = "SELECT props.itemid,props.itemidshort,props.itemsourceclassid,props.itemsourceid,props.itemdisplaysrcaddr,props.itemdisplaydstaddr,props.itemsubject,props.itemquarstoretime,";
            //Build select items string
            ArrayList appendedtable = new ArrayList();
            foreach (string columnName in m_dalcore.columnTableMappingSnapShot.Keys)
            {
                string tablename = (string)m_dalcore.columnTableMappingSnapShot[columnName];

                strSnapShotSS += string.Format("{0}.{1},", tablename, columnName);

                if (!appendedtable.Contains(tablename))
                    appendedtable.Add(tablename);
            }
            strSnapShotSS += "props.itemdeliverytime,props.itemtopthreatparentpluginid,props.itemtopthreatpluginid,props.itemtopthreaterror";

            string strBracket = "";
            // One opening bracket per extra table. With two tables the text reads FROM ( ((
            // (SELECT ...) AS tbnew LEFT OUTER JOIN props ON ...) and then two joins that each end
            // with ')', so the brackets balance.
            strBracket = strBracket.PadLeft(appendedtable.Count, '(');
            // The inner SELECT limits quaritems to this page's ids before the joins, so the joins
            // only touch this page's rows.
            strSnapShotSS += " FROM ( " + strBracket + "(SELECT * FROM quaritems WHERE (quaritems.itemid IN " + strItemIDSS + " ) ) AS tbnew LEFT OUTER JOIN quaritemprops AS props ON tbnew.itemid= props.itemid)";

            foreach (string tablename in appendedtable)
            {
                strSnapShotSS += " LEFT OUTER JOIN " + tablename + " ON tbnew.itemid=" + tablename + ".itemid) ";
            }

            strSnapShotSS = strSnapShotSS + strSortFieldSS + ";";


			m_mcx.logDebugInfo("QuarSnapShotImpl::getPage,Page query[" + strSnapShotSS + "]");
			m_mcx.logDebugInfo("QuarSnapShotImpl::getPage,Performing page query...");

			// A maintenance result returns at once with pageItems still null, and so does any
			// other failure.
			qssRes = m_dalcore.getDataSetFromQuery(strSnapShotSS,out dsTemp);
			if (QSSRESULT.SS_ERR_MAINTENANCE_INPROGRESS == qssRes)
			{
				m_mcx.logDebugInfo("QuarSnapShotImpl::getPage,Performing page query,Maintenance in progress.");
				return qssRes;
			}
			if (qssRes != QSSRESULT.SS_OK)
			{
				m_mcx.logDebugInfo("QuarSnapShotImpl::getPage,Performing page query,getDataSetFromQuery FAILED,QSSRESULT[" + qssRes +"]");
				return qssRes;
			}


			//Composing item property set
			m_mcx.logDebugInfo("QuarSnapShotImpl::getPage,Composing item property set...");

			// Builds one Hashtable per result row; rows come back in ORDER BY order, not in
			// snapshot order.
			foreach(DataRow row in dsTemp.Tables[0].Rows)
			{
				Hashtable itemProps = new Hashtable();

				//ItemID.
				this.checkDsAddHt(row,"itemid"					,itemProps,ItemSchema.PROPNAME_ItemId);
				//ItemIDShort.
				this.checkDsAddHt(row,"itemidshort"				,itemProps,ItemSchema.PROPNAME_ItemIdShort);
				//ItemSourceClassId.
				this.checkDsAddHt(row,"itemsourceclassid"		,itemProps,ItemSchema.PROPID_ItemSourceClassId);
				//ItemSubject.
				this.checkDsAddHt(row,"itemsubject"				,itemProps,ItemSchema.PROPNAME_ItemSubject);
				//ItemDisplaySrcAddr.
				this.checkDsAddHt(row,"itemdisplaysrcaddr"		,itemProps,"ItemDisplaySrcAddr");
				//ItemDisplayDstAddr.
				this.checkDsAddHt(row,"itemdisplaydstaddr"		,itemProps,"ItemDisplayDstAddr");
				//ItemDeliveryTime.
				this.checkDsAddHt(row,"itemdeliverytime"		,itemProps,ItemSchema.PROPNAME_ItemDeliveryTime);
				
				
				//ItemQuarStoreTime.
				this.checkDsAddHt(row,"itemquarstoretime"		,itemProps,"ItemQuarStoreTime");
			
				//ItemTopThreatName.
				if (row["itemtopthreatpluginid"]!=null && System.DBNull.Value!=row["itemtopthreatpluginid"])
				{
					// The column is cast straight to int, so the database must return an Int32
					// value here.
					int topthreatpluginid = (int)row["itemtopthreatpluginid"];
					itemProps[ItemSchema.PROPNAME_ItemTopThreatPlugInId] = topthreatpluginid;

					ScanPlugInInfoEntry plugin = (ScanPlugInInfoEntry)m_scanplugininfomanager.ScanPlugInInfoTable[topthreatpluginid];
					
					if (plugin != null)
					{
						// When the plug-in asks for its parent's name, the stored plug-in id is
						// replaced by the parent's id. The parent must also be in the table and
						// the parent id column must be non-null, or the casts and lookups below
						// throw.
						if (plugin.ScanPlugInUseParentPlugInDisplayName)
						{
							//Use parent plugin display name
							int parentpluginid = (int)row["itemtopthreatparentpluginid"];
							
							itemProps[ItemSchema.PROPNAME_ItemTopThreatPlugInId] = parentpluginid;
							
							ScanPlugInInfoEntry parentplugin = (ScanPlugInInfoEntry)m_scanplugininfomanager.ScanPlugInInfoTable[parentpluginid];
							itemProps[ItemSchema.PROPNAME_ItemTopThreatPlugInDisplayName] = parentplugin.ScanPlugInDisplayName;
						}
						else
						{
							itemProps[ItemSchema.PROPNAME_ItemTopThreatPlugInDisplayName] = plugin.ScanPlugInDisplayName;
						}
					}
					else if (itemProps[ItemSchema.PROPNAME_ItemTopThreatPlugInDisplayName] == null || string.IsNullOrEmpty(itemProps[ItemSchema.PROPNAME_ItemTopThreatPlugInDisplayName].ToString()) == true)
					{
						// A plug-in id that is not in the table gets the display name N/A, since
						// nothing has set that key for this row yet.
						itemProps[ItemSchema.PROPNAME_ItemTopThreatPlugInDisplayName] = "N/A";
					}

					m_mcx.logDebugInfo("QuarSnapShotImpl::getPage...");
				}

				//ItemTopThreatError.
				this.checkDsAddHt(row,"itemtopthreaterror"		,itemProps,ItemSchema.PROPNAME_ItemTopThreatError);
				
				//Add to list.
				itemDetailsList.Add(itemProps);


				//Try to use org address when display probe
				if (!itemProps.ContainsKey("ItemDisplaySrcAddr") || itemProps["ItemDisplaySrcAddr"] == null || itemProps["ItemDisplaySrcAddr"] == System.DBNull.Value || ((string)itemProps["ItemDisplaySrcAddr"]).TrimStart().TrimEnd().Length == 0)
				{
					m_mcx.logDebugInfo("QuarSnapShotImpl::getPage,Composing ItemDisplaySrcAddr...");

					//Display From.
					Hashtable sourceProps = new Hashtable();

					this.checkDsAddHt(row,"itemsendername"			,sourceProps, ItemSchema.PROPID_ItemSenderName);
					this.checkDsAddHt(row,"itemsenderaddrtype"		,sourceProps, ItemSchema.PROPID_ItemSenderAddrType);
					this.checkDsAddHt(row,"itemsenderemailaddress"	,sourceProps, ItemSchema.PROPID_ItemSenderEmailAddress);
													

					itemProps["ItemDisplaySrcAddr"] = m_dirsvc.composedisplaysrc(sourceProps);

					m_mcx.logDebugInfo("QuarSnapShotImpl::getPage,Composing ItemDisplaySrcAddr...ok");
				}
				
				if (!itemProps.ContainsKey("ItemDisplayDstAddr") || itemProps["ItemDisplayDstAddr"] == null || itemProps["ItemDisplayDstAddr"] == System.DBNull.Value || ((string)itemProps["ItemDisplayDstAddr"]).TrimStart().TrimEnd().Length == 0)
				{

					//Display Destination.
					if (dsTemp.Tables[0].Columns.Contains("itemaddrto") == true)
					{
						m_mcx.logDebugInfo("QuarSnapShotImpl::getPage,Composing ItemDisplayDstAddr...");
						
						Hashtable destProps = new Hashtable();
						
						this.checkDsAddHt(row,"itemsourceclassid",destProps, ItemSchema.PROPID_ItemSourceClassId);
						this.checkDsAddHt(row,"itemsourceid",destProps, ItemSchema.PROPID_ItemSourceId);
						this.checkDsAddHt(row,"itemdisplayto",destProps, ItemSchema.PROPID_ItemDisplayTo);
						this.checkDsAddHt(row,"itemaddrto",destProps, ItemSchema.PROPID_ItemAddrTo);
						this.checkDsAddHt(row,"itemdisplaycc",destProps, ItemSchema.PROPID_ItemDisplayCc);
						this.checkDsAddHt(row,"itemaddrcc",destProps, ItemSchema.PROPID_ItemAddrCc);

						itemProps["ItemDisplayDstAddr"] = m_dirsvc.composedisplaydst(destProps);
					}
					else
					{
						// Without the recipient columns the destination is set to a single space.
						itemProps["ItemDisplayDstAddr"] = " ";
					}

					m_mcx.logDebugInfo("QuarSnapShotImpl::getPage,Composing ItemDisplayDstAddr...ok");
				}


				//Extended properties
				foreach (string column in m_dalcore.columnTableMappingSnapShot.Keys)
				{
					// Extra snapshot columns are stored under their raw column name as the key,
					// and only when non-null.
					this.checkDsAddHt(row, column, itemProps, column);
				}

			}

			m_mcx.logDebugInfo("QuarSnapShotImpl::getPage,Composing item property set...ok");
			pageItems = itemDetailsList;

			m_mcx.logDebugInfo("QuarSnapShotImpl::getPage...ok");
			return QSSRESULT.SS_OK;
		}
		
		#region IDisposable Members

		/// <summary>
		/// Drops every reference the instance holds, including the snapshot and the sort list.
		/// </summary>
		public void Dispose()
		{
			this.m_mcx=null;
			this.m_scanplugininfomanager=null;
            this.m_dalcore = null;
            this.m_dirsvc = null;
            this.m_sortFields = null;
            this.m_snapshot = null;
		}

		#endregion

	}
}
