/*
 * Firebird-backed storage for quarantined items: their store records, properties, parts, threats,
 * per-part threat summaries and the discard queue. Every SQL statement runs through one DalCore
 * instance. Extra per-source columns and tables are handled by IQuarItemsDALSrcIDExt plugins,
 * which are chosen by the item's numeric source id. initQssDal must run before the other methods,
 * because it creates the DalCore and the plugin manager and copies each plugin's column names into
 * the DalCore mappings. Removing an item takes two steps: moveItemToDiscardQueue parks the item's
 * file references in quardiscardqueue and deletes the quaritems row, then
 * doQuarDiscardItemMetaData deletes the remaining rows and finally the queue entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;

using LANDETRO.Common.ModuleContext;
using FirebirdSql.Data.FirebirdClient;

using SelraNix.ML.QSS;
using SelraNix.ML.QSS.SrcIDPlugins;
using System.Threading;
using System.Globalization;


namespace SelraNix.ML.QSS.DAL.FB.QuarItems
{
    /// <summary>
    /// Firebird implementation of IItemsDal. An instance cannot be used until initQssDal has run,
    /// because dalcore and srcidPluginManager are assigned only there and nearly every public
    /// method dereferences one of them.
    /// </summary>
    public class QuarItemsFBDal : IItemsDal
    {
        /// <summary>
        /// Runs every query, insert and delete in this class. It is created in initQssDal and the
        /// same object is handed to the plugins and to snapshot objects, so they all share its
        /// connection string and column mappings.
        /// </summary>
        DalCore dalcore;

	    /// <summary>
	    /// Logging context. It is created in the constructor, so logging already works before
	    /// initQssDal.
	    /// </summary>
	    IMcx mcx;

	    /// <summary>
	    /// Maps an item's numeric source id to the plugin that owns the extra property, part and
	    /// threat tables for that source.
	    /// </summary>
	    QssSrcIDPluginsManager srcidPluginManager;
        /// <summary>
        /// Applied to the calling thread at the start of most public methods, so culture-sensitive
        /// formatting and parsing on that thread follow en-US whatever the host settings are.
        /// </summary>
        private CultureInfo cultureInfo = new CultureInfo("en-US");  
        
        
        /// <summary>
        /// Sets up logging with tracing on and does nothing else; no database work happens until
        /// initQssDal.
        /// </summary>
        public QuarItemsFBDal()
	    {
		    mcx = new McxImpl("QSSItemsDalFb");
            mcx.initContext(TRACERTYPE.TRACE_ON);

        }   
       
	    /// <summary>
	    /// The steps run in an order that later steps rely on: read the configuration, compact the
	    /// database if it is due, initialise DalCore, load the plugins (which receive that
	    /// DalCore), then register each plugin's extended columns with DalCore. Only an exception
	    /// from DalCore initialisation returns RESULT_FAIL. A failed compaction, a non-success
	    /// DalCore result and a failed plugin load are only logged, and the method still reaches
	    /// RESULT_SUCCESS.
	    /// </summary>
	    public QSSRESULT initQssDal()
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
    		
		    mcx.logDebugInfo("ITEMSDAL::initQssItemsDal...");

		    //Read Qss config settings
		    String sProductPath = System.Configuration.ConfigurationSettings.AppSettings["ProductPath"];
		    String sQuarStorePath = System.Configuration.ConfigurationSettings.AppSettings["QuarStorePath"];
		    String sConnstring = System.Configuration.ConfigurationSettings.AppSettings["FBConnString"];

		    // A missing QuarStorePath falls back to a QuarStoreFB folder under ProductPath. An
		    // empty QuarStorePath is kept as it is, whereas the connection string below falls back
		    // on both null and empty. If ProductPath is missing as well, Path.Combine throws
		    // ArgumentNullException.
		    if(sQuarStorePath == null) {
                sQuarStorePath = System.IO.Path.Combine(sProductPath, "QuarStoreFB" );
		    }

		    // The default connection string points at MetaData\QSS2ITEMS.FDB inside the store path
		    // and uses SQL dialect 3.
		    if(sConnstring == null || sConnstring == "") {
                sConnstring = "Database=" +
                         sQuarStorePath + "\\MetaData\\QSS2ITEMS.FDB" +
                      ";User=SA" +
                      ";Password=pass" +
                      ";Dialect=3" +
                      ";ServerType=1;";			
		    }
		    FBCompat fbc;        
		    bool bret;
		    // Compaction is best effort. FBCompat decides whether it is due, and any exception is
		    // logged and swallowed, so startup continues against the database as it is.
		    try
		    {
                fbc = new FBCompat(mcx, sConnstring);
			    if(fbc.DBShouldCompact())
			    {
				    bret = fbc.CompatDB();
				    mcx.logDebugInfo("Firebird Compaction...."+bret.ToString());	
			    }
		    }
		    catch(Exception oexcp)
		    {
				mcx.logDebugError("Firebird Compaction EXCEPTION " + oexcp);
		    }
		    		    
		    dalcore = new DalCore(mcx);
		    
		    // DalCore takes its settings as a name-keyed Hashtable; only the connection string is
		    // passed here.
		    Hashtable dalcoreinfo = new Hashtable();
		    dalcoreinfo.Add("connectionString",sConnstring);
    		
    		
		    mcx.logDebugInfo("ITEMSDAL::initQssItemsDal...init DAL Core");
		    try
		    {
			    // A result other than RESULT_SUCCESS is only logged and initialisation continues.
			    // The method returns early only when this call throws.
			    QSSRESULT ret = dalcore.initQssDal(dalcoreinfo);
			    if(ret != QSSRESULT.RESULT_SUCCESS)
			    {
				    mcx.logDebugError("ITEMSDAL::initQssItemsDal...init DAL Failed");
			    }
		    }
		    catch(Exception ex)
		    {
                mcx.logDebugError("ITEMSDAL::initQssItemsDal...init DAL,  EXCEPTION " + ex);
			    return QSSRESULT.RESULT_FAIL;
		    }

    		//
		    //  Initialize the plugins and manager
		    //

		    mcx.logDebugInfo("ITEMSDAL::initQssItemsDal...init DAL Plugins");

		    // The plugins receive the shared DalCore through this table under the key "dalcore",
		    // so their own statements run through it.
		    Hashtable srcidPluginsInit = new Hashtable();
		    srcidPluginsInit["dalcore"] = dalcore;

		    // The manager is given the plugin definition file QssDALFbPlugins.xml, the factory
		    // name createItemsDalPlugin and the init table built above.
		    srcidPluginManager = new QssSrcIDPluginsManager(mcx,"QssDALFbPlugins.xml","createItemsDalPlugin",null,srcidPluginsInit);
		    if(srcidPluginManager.loadPlugins() == QSSRESULT.RESULT_SUCCESS)
		    {
			    mcx.logDebugInfo("ITEMSDAL::initQssItemsDal...init DAL Plugins...ok");
		    }
		    else
		    {
			    mcx.logDebugError("ITEMSDAL::initQssItemsDal...init DAL Plugins...fail");
		    }    


		    //  
		    //  Load table entries to core (after the plugins set the ext property tables mapping)
		    //
		    ArrayList plugins = srcidPluginManager.getPlugins();
		    // Each loaded plugin must implement IQuarItemsDALSrcIDExt, or this foreach cast throws
		    // InvalidCastException. Hashtable.Add throws ArgumentException on a duplicate key. So
		    // if two plugins, or one plugin's item and threat sets, declare the same property
		    // name, startup ends in an exception that is not caught here.
		    foreach(IQuarItemsDALSrcIDExt plugin in plugins)
		    {
			    foreach(String propname in plugin.ItemExtPropNames.Keys)
			    {
				    dalcore.columnTableMapping.Add(propname,plugin.ItemExtPropsTableName);
                    dalcore.columnsNamesDataTypes.Add(propname, plugin.ItemExtPropNames[propname]);
			    }    
			    // Snapshot property names are mapped to the plugin's item table, not to a table of
			    // their own, and they get no data type entry.
			    foreach(String propname in plugin.SnapshotExtPropNames.Keys)
			    {
				    dalcore.columnTableMappingSnapShot.Add(propname,plugin.ItemExtPropsTableName);
			    }    				  
			    foreach(String propname in plugin.ItemThreatExtPropNames.Keys)
			    {
				    dalcore.columnTableMapping.Add(propname,plugin.ItemThreatExtPropsTableName);
                    dalcore.columnsNamesDataTypes.Add(propname, plugin.ItemThreatExtPropNames[propname]);
			    }    					 			    
		    }


		    mcx.logDebugInfo("ITEMSDAL::initQssItemsDal...ok");
		    return QSSRESULT.RESULT_SUCCESS;
	    }

	    /// <summary>
	    /// Plugins are released before DalCore, the reverse of the order they were created in. The
	    /// null checks let this run after an initialisation that failed part way or never ran.
	    /// </summary>
	    public QSSRESULT uninitQssDal()
	    {        
            Thread.CurrentThread.CurrentCulture = cultureInfo;
		    if(srcidPluginManager != null) 
		    {
			    srcidPluginManager.uninitPlugins();
		    }

		    if(dalcore != null)
		    {
			    dalcore.uninitQssDal();
		    }

		    mcx.logDebugInfo("ITEMSDAL::uninitQssItemsDal...ok");
		    return QSSRESULT.RESULT_SUCCESS;
	    }

	    /// <summary>
	    /// Doubles every single quote so the value can sit inside a quoted SQL literal; for
	    /// example, it's becomes it''s. Null stays null, and concatenating null into a query gives
	    /// an empty literal ''.
	    /// </summary>
	    static String escapeSql(String value)
	    {
		    return value == null ? null : value.Replace("'", "''");
	    }

	    /// <summary>
	    /// Stores DBNull as null, so callers only have to test for null, and the key is present
	    /// after every call. DataRow's indexer throws ArgumentException for a column that is not in
	    /// the result, so every name passed must be a column the query selected.
	    /// </summary>
	    void addToHt(DataRow row, String fieldName, Hashtable itemProps)
	    {
		    Object dbValue = row[fieldName];
		    if(dbValue != null && dbValue != DBNull.Value)
		    {
			    itemProps[fieldName] = dbValue;
		    }
		    else
		    {
			    itemProps[fieldName] = null;
		    }
	    }
        
	    /// <summary>
	    /// The reverse of addToHt: copies a hashtable value into the row. A null or DBNull value,
	    /// including a key the hashtable lacks, leaves the column at its default.
	    /// </summary>
	    void addToDR(DataRow row, String fieldName, Hashtable itemProps)
	    {
		    Object val = null;
  
  		//
  		// Convert the item threat report from STRING to binary
  		//
  		
	    if(fieldName.CompareTo("itemthreatreport") == 0)
		    {
			    // This branch calls ToString on the value, so itemthreatreport must be present and
			    // non-null in the hashtable whenever it is copied; otherwise a
			    // NullReferenceException is thrown.
			    val = System.Text.Encoding.UTF8.GetBytes(itemProps[fieldName].ToString());
		    	

		    } else {
        	val = itemProps[fieldName];
        }	
	    if(val != null && val != DBNull.Value)
        {
        	row[fieldName] = val;
        }
        
	    }

	    /// <summary>
	    /// Finds the plugin through the item's source id. It returns null when the id is not found
	    /// or the lookup throws, and callers then query only the base tables.
	    /// </summary>
	    IQuarItemsDALSrcIDExt getPluginForItem(String itemId)
	    {

		    try
		    {
			    int srcid;
			    QSSRESULT ret = getItemSourceIDSimple(itemId, out srcid);
			    if(ret == QSSRESULT.RESULT_SUCCESS) 
			    {
				    return (IQuarItemsDALSrcIDExt)srcidPluginManager.getPlugin(srcid);
			    }
		    }
		    catch(Exception)
		    {
			    mcx.logDebugError("getPluginForItem...FAILED");
		    }

		    return null;
	    }


	    /// <summary>
	    /// Returns RESULT_OK (not RESULT_SUCCESS) when the item is found and RESULT_WARN when it is
	    /// not, with itemDetails left null. Any other DalCore result is passed back unchanged.
	    /// </summary>
	    public QSSRESULT isItemInStore(String itemId, out Hashtable itemDetails)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 

		    itemDetails = null;


            // The id is bound as a parameter here, so it needs no escaping, unlike the
            // string-built queries further down.
            String query = "SELECT * FROM quaritems WHERE itemid=@param1;";

		    QSSRESULT ret = QSSRESULT.RESULT_FAIL;
		    DataSet itemRows;

            FbCommand cmd = new FbCommand();
            cmd.CommandText = query;

            FbParameter param1 = new FbParameter();
            param1.FbDbType = FbDbType.VarChar;
            param1.Value    = itemId;
            param1.ParameterName = "@param1";

            cmd.Parameters.Add(param1);

            

            ret = dalcore.getDataSetFromCommand(cmd, out itemRows);
            
            if(QSSRESULT.RESULT_SUCCESS != ret)
		    {			
			    return ret;
		    }

		    if(itemRows.Tables[0].Rows.Count == 0)
		    {
                // On a miss the id is retried once in braced upper-case form; for example, "ab12"
                // becomes "{AB12}". The retried id starts with "{", so the recursion stops there.
                // An id that already has braces but lower-case letters is not retried.
                if(!itemId.StartsWith("{"))
                {
                    itemId = "{" + itemId.ToUpper() + "}";
                    return isItemInStore(itemId, out itemDetails);
                } 
                

                mcx.logDebugWarning("ITEMSDAL::Item NOT in store " + itemId);
			    return QSSRESULT.RESULT_WARN;
		    }

		    
		    itemDetails = new Hashtable();

		    // Only the first matching row is read, and only its four store columns are copied.
		    DataRow row  = itemRows.Tables[0].Rows[0];

            
            addToHt(row,"itemid",itemDetails);
		    addToHt(row,"itempropsid",itemDetails);		
		    addToHt(row,"itemrawbagfile",itemDetails);		
		    addToHt(row,"itemrawdatafile",itemDetails);	

		    return QSSRESULT.RESULT_OK;    
	    }

	    /// <summary>
	    /// The same existence check through the ISITEMINSTORE stored procedure. A null or DBNull
	    /// scalar means the item was not found, and it gets the same brace retry and RESULT_WARN; a
	    /// found item gives RESULT_OK.
	    /// </summary>
	    public QSSRESULT isItemInStore(String itemId)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo;

		    QSSRESULT ret = QSSRESULT.RESULT_FAIL;
            
            FbCommand cmd = new FbCommand();
            cmd.CommandText = "ISITEMINSTORE";			
            cmd.CommandType = CommandType.StoredProcedure;

            FbParameter param1 = new FbParameter();
            param1.FbDbType = FbDbType.VarChar;
            param1.Value = itemId;
            param1.ParameterName = "@itemid";

            cmd.Parameters.Add(param1);

            
            Object itemCount;
            ret = dalcore.getScalarFromCommand(cmd, out itemCount);

		    if(QSSRESULT.RESULT_SUCCESS != ret)
		    {			
			    return ret;
		    }

		    if( itemCount == null || itemCount == DBNull.Value)
		    {
                if(!itemId.StartsWith("{"))
                {
                    itemId = "{" + itemId.ToUpper() + "}";
                    return isItemInStore(itemId);
                } 

                mcx.logDebugWarning("ITEMSDAL::Item NOT in store " + itemId);
			    return QSSRESULT.RESULT_WARN;
		    }	    

		    return QSSRESULT.RESULT_OK;    
	    }

	    /// <summary>
	    /// Looks up the source id through the GETITEMSOURCEID procedure. If the item is still
	    /// missing after the brace retry, it returns RESULT_FAIL, not the RESULT_WARN of
	    /// isItemInStore, with sourceId left at 0.
	    /// </summary>
	    public QSSRESULT getItemSourceID(String itemId, out int sourceId)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
    		
		    sourceId = 0;
		    
		    QSSRESULT ret = QSSRESULT.RESULT_FAIL;
 
            FbCommand cmd = new FbCommand();
            cmd.CommandText = "GETITEMSOURCEID";			
            cmd.CommandType = CommandType.StoredProcedure;

            FbParameter param1 = new FbParameter();
            param1.FbDbType = FbDbType.VarChar;
            param1.Value = itemId;
            param1.ParameterName = "@itemid";

            cmd.Parameters.Add(param1);
            
            Object srcIdObj;
            ret = dalcore.getScalarFromCommand(cmd,out srcIdObj);

            if(QSSRESULT.RESULT_SUCCESS != ret)
		    {			
			    return ret;
		    }

            if (srcIdObj == null || srcIdObj == DBNull.Value)
		    {
                if(!itemId.StartsWith("{"))
                {
                    itemId = "{" + itemId.ToUpper() + "}";
                    return getItemSourceID(itemId, out sourceId);
                } 
				
                mcx.logDebugWarning("ITEMSDAL::Item NOT in store " + itemId);
			    return QSSRESULT.RESULT_FAIL;
		    }

            // This is an unboxing cast, so the scalar must be a boxed Int32; any other numeric
            // type throws InvalidCastException.
            sourceId = (Int32)srcIdObj;			
		    return QSSRESULT.RESULT_SUCCESS;
	    }

	    QSSRESULT getItemSourceIDSimple(String itemId, out int sourceId)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
    		
		    sourceId = 0;
		    
		    QSSRESULT ret = QSSRESULT.RESULT_FAIL;
 
            FbCommand cmd = new FbCommand();
            cmd.CommandText = "GETITEMSOURCEIDSIMPLE";			
            cmd.CommandType = CommandType.StoredProcedure;

            FbParameter param1 = new FbParameter();
            param1.FbDbType = FbDbType.VarChar;
            param1.Value = itemId;
            param1.ParameterName = "@param1";

            cmd.Parameters.Add(param1);
            
            Object srcIdObj;
            ret = dalcore.getScalarFromCommand(cmd,out srcIdObj);

            if(QSSRESULT.RESULT_SUCCESS != ret)
		    {			
			    return ret;
		    }

            if (srcIdObj == null || srcIdObj == DBNull.Value)
		    {
                if(!itemId.StartsWith("{"))
                {
                    itemId = "{" + itemId.ToUpper() + "}";
                    return getItemSourceIDSimple(itemId, out sourceId);
                } 

                mcx.logDebugWarning("ITEMSDAL::Item NOT in store " + itemId);
			    return QSSRESULT.RESULT_FAIL;
		    }

            sourceId = (Int32)srcIdObj;			
		    return QSSRESULT.RESULT_SUCCESS;    	    
	    }

	    /// <summary>
	    /// Only builds the snapshot object over the shared DalCore; all filtering and paging is
	    /// done inside QuarSnapShotFromFilterImpl.
	    /// </summary>
	    public IQuarSnapShotFromFilter getSnapShotFromFilter(IQssScanPlugInInfoManager scanplugininfomanager, IQssDirectoryServices dirsvc,
				    IQuarFilterDef quarFilterDef,QuarSortPropsCollection sortPropsOverride, int itemsPerPage)
	    {

            Thread.CurrentThread.CurrentCulture = cultureInfo;
		    return new QuarSnapShotFromFilterImpl(
				    mcx,scanplugininfomanager,
				    dalcore,dirsvc, 
				    quarFilterDef,sortPropsOverride,
				    itemsPerPage);
	    }

        /// <summary>
        /// Reads the base props row, then lets the item's plugin add its extended properties to the
        /// same hashtable. RESULT_MAINTENANCE is passed back with an info log instead of an error
        /// log.
        /// </summary>
        public QSSRESULT getItemProps(String itemId, out Hashtable itemProps)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
            //
		    //  The item id exists,  get the item props and return it
		    //
    		
		    itemProps = null;
		    String query = "SELECT * FROM quaritemprops WHERE itemid='" + escapeSql(itemId) + "';";
    		
		    DataSet props = null;
		    DataRow row = null;
    		
		    QSSRESULT ret = dalcore.getDataSetFromQuery(query,out props);
		    if(QSSRESULT.RESULT_MAINTENANCE == ret)
		    {
			    mcx.logDebugInfo("ITEMSDAL::getItemProps,Maintenance in progress.");
			    return ret;
		    }



		    if(QSSRESULT.RESULT_SUCCESS != ret)
		    {
			    mcx.logDebugError("ITEMSDAL::getDataSetFromQuery FAILED,QSSRESULT["+ret+"]");
			    return ret;
		    }

		    row = props.Tables[0].Rows[0];

		    itemProps = new Hashtable();

		    addToHt(row,"itemid",itemProps);
		    addToHt(row,"itemidshort",itemProps);				
		    addToHt(row,"itemservername",itemProps);
		    addToHt(row,"itemsubject",itemProps);		   
		    addToHt(row,"itemdeliverytime",itemProps);

		    addToHt(row,"itemsourceclassid",itemProps);
		    addToHt(row,"itemsourceid",itemProps);
		    addToHt(row,"itemmultiparttype",itemProps);
		    addToHt(row,"itemthreatreport",itemProps);
		    addToHt(row,"itempartcount",itemProps);
		    addToHt(row,"itemtopthreaterror",itemProps);
            addToHt(row, "itemdisplaysrcaddr", itemProps);
            addToHt(row, "itemdisplaydstaddr", itemProps);		    
            addToHt(row,"itemtopthreatparentpluginid",itemProps);
		    addToHt(row,"itemtopthreatpluginid",itemProps);		    
		    addToHt(row, "itemtopthreaterror", itemProps);

		    //  Find the right database plugin to deal with this item
		    //  we may have extended properties to bring
		    IQuarItemsDALSrcIDExt plugin = (IQuarItemsDALSrcIDExt)srcidPluginManager.getPlugin(Convert.ToInt32(itemProps["itemsourceid"]));
		    ret = plugin.getItemExtProps(itemId,ref itemProps);
		    if(QSSRESULT.RESULT_SUCCESS != ret)
		    {
			    mcx.logDebugError("ITEMSDAL::getDataSetFromQuery FAILED,QSSRESULT["+ret+"]");
			    return ret;
		    }
		    
		    return QSSRESULT.RESULT_SUCCESS;
	    }

	    /// <summary>
	    /// Builds one hashtable per threat of the item, across all its parts, with the highest
	    /// threatpriority first. A plugin with a threat table adds its columns; otherwise only
	    /// quaritemthreats is read.
	    /// </summary>
	    public QSSRESULT getItemFullThreatList(String itemId, out ArrayList itemThreats)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
            //
		    //  Build arraylist of hashtables
		    //

		    String query;
    		
		    itemThreats = null;
		    QSSRESULT ret = QSSRESULT.RESULT_FAIL;
    		
		    IQuarItemsDALSrcIDExt plugin = getPluginForItem(itemId);
		    if(plugin == null || plugin.ItemThreatExtPropsTableName == "")
		    {
			    query = "SELECT * FROM quaritemthreats WHERE itemid='" + escapeSql(itemId) + "' ORDER BY threatpriority DESC;";			
		    }
		    else
		    {
		    	// The LEFT OUTER JOIN keeps threats that have no row in the plugin table. Their
		    	// extended columns come back as DBNull, which addToHt turns into null. The
		    	// subquery narrows quaritemthreats to this item before the join.
		    	query = "SELECT * FROM (SELECT * FROM quaritemthreats WHERE itemid = '" + escapeSql(itemId) + "') AS tb1 " +
		    				"LEFT OUTER JOIN " + plugin.ItemThreatExtPropsTableName + " ON " +
		    				"tb1.threatid = " + plugin.ItemThreatExtPropsTableName + ".threatid " +                                                
		    				"ORDER BY tb1.threatpriority DESC" + ";";			
		    }
    	
		    DataSet items = null;
		    ArrayList outList = new ArrayList();

		    ret = dalcore.getDataSetFromQuery(query,out items);
		    if(QSSRESULT.RESULT_SUCCESS != ret)
		    {
			    mcx.logDebugError("ITEMSDAL::getItemFullThreatList,getDataSetFromQuery FAILED,QSSRESULT["+ret+"]");
			    return ret;
		    }

		    foreach(DataRow row in items.Tables[0].Rows)
		    {
			    Hashtable tp = new Hashtable();

			    addToHt(row,"threatpluginid",tp);
			    addToHt(row,"threatdetail",tp);
			    addToHt(row,"threaterror",tp);

			    // This is the same test that chose the query, so extended columns are read only
			    // when they were joined in.
			    if(plugin != null && plugin.ItemThreatExtPropsTableName != "")
			    {				
				    foreach(String propname in plugin.ItemThreatExtPropNames.Keys)
				    {
					    addToHt(row,propname,tp);
				    }
			    }    
			    outList.Add(tp);
		    }    
		
		    itemThreats = outList;
		    return QSSRESULT.RESULT_SUCCESS;
	    }

	    /// <summary>
	    /// Root threats are rows whose partid equals the item id, that is, threats recorded against
	    /// the item itself rather than one of its parts. For item X, only rows with itemid='X' and
	    /// partid='X' match, sorted by priority descending.
	    /// </summary>
	    public QSSRESULT getItemRootThreatList(String itemId, out ArrayList itemThreats)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
            //
		    //  Build arraylist of hashtables
		    //

		    itemThreats = null;
		    QSSRESULT ret = QSSRESULT.RESULT_SUCCESS;

		    ArrayList outList = new ArrayList();
	        String query = "SELECT itemThreats.threatpluginid,itemThreats.threatpriority,itemThreats.threatdetail," + 
			        "itemThreats.threaterror FROM quaritemthreats itemThreats WHERE  " +
				    		        " itemThreats.itemid='" + escapeSql(itemId) + "' AND " +
							        " itemThreats.partid='" + escapeSql(itemId) + "' " +
							        "ORDER BY threatpriority DESC ;";
		    

		    DataSet items = null;
		    ret = dalcore.getDataSetFromQuery(query,out items);
		    if(QSSRESULT.RESULT_SUCCESS != ret)
		    {
			    mcx.logDebugError("ITEMSDAL::getItemRootThreatList,getDataSetFromQuery FAILED,QSSRESULT["+ret+"]");
			    return ret;
		    }

		    foreach(DataRow row in items.Tables[0].Rows)
		    {
			    Hashtable tp = new Hashtable();
			   
			    addToHt(row,"threatpluginid",tp);
			    addToHt(row,"threatdetail",tp);
			    addToHt(row,"threaterror",tp);
			    addToHt(row,"threatpriority",tp);

			    outList.Add(tp);
		    }

		    itemThreats = outList;
		    return QSSRESULT.RESULT_SUCCESS;
	    }

	    /// <summary>
	    /// Returns the per-part top-threat summary rows of the item, or an empty list when there
	    /// are none. RESULT_MAINTENANCE is passed back with an info log.
	    /// </summary>
	    public QSSRESULT getItemPartsThreatList(String itemId, out ArrayList itemThreatParts)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
		    QSSRESULT ret = QSSRESULT.RESULT_FAIL;
		    itemThreatParts = null;

		    ArrayList partList = new ArrayList();
    						    
		    String query = "SELECT * FROM quaritemthreatparts WHERE  " +
						        		    " itemid='" + escapeSql(itemId) + "';";
    														        
		    DataSet items = null;

		    ret = dalcore.getDataSetFromQuery(query,out items);
		    if(QSSRESULT.RESULT_MAINTENANCE == ret)
		    {
			    mcx.logDebugInfo("ITEMSDAL::getItemPartsThreatList,Maintenance in progress.");
			    return ret;
		    }
		    if(QSSRESULT.RESULT_SUCCESS != ret)
		    {
			    mcx.logDebugError("ITEMSDAL::getItemPartsThreatList,getDataSetFromQuery FAILED,QSSRESULT["+ret+"]");
			    return ret;
		    }

		    foreach(DataRow row in items.Tables[0].Rows)
		    {
			    Hashtable pt = new Hashtable();

			    addToHt(row,"partid",pt);
			    addToHt(row,"parttopthreatdetail",pt);
			    addToHt(row,"parttopthreatpluginid",pt);

			    partList.Add(pt);
		    }

		    itemThreatParts = partList;

		    return QSSRESULT.RESULT_SUCCESS;
    		
	    }

	    /// <summary>
	    /// Selects one part by item id and partIndex, joining the plugin's parts table when there
	    /// is one. The whole body is inside try, so any exception, including one from a missing
	    /// row, gives RESULT_FAIL with partProps left null.
	    /// </summary>
	    public QSSRESULT getItemPartProps(String itemId, int partIndex, out Hashtable partProps)
	    {
            
		    partProps = null;
            try
            {
                Thread.CurrentThread.CurrentCulture = cultureInfo;
                QSSRESULT ret = QSSRESULT.RESULT_FAIL;

                Hashtable partProp = new Hashtable();

                DataSet items = null;
                String query;
                DataRow row = null;

                mcx.logDebugInfo("QuarItemsFBDal.getItemPartProps...");

                IQuarItemsDALSrcIDExt plugin = getPluginForItem(itemId);
                if (plugin == null || plugin.ItemPartsExtPropsTableName == "")
                {
                    query = "SELECT * FROM quaritemparts WHERE " +
                                    " itemid = '" + escapeSql(itemId) + "'" +
                                    " AND" + " partindex = " + partIndex.ToString() + ";";
                }
                else
                {
                    // The plugin table is matched on partid. The LEFT OUTER JOIN keeps the part
                    // even when the plugin has no row for it.
                    query = "SELECT * FROM (SELECT * FROM quaritemparts WHERE itemid = '" + escapeSql(itemId) +
                                    "' AND partindex=" + partIndex.ToString() + " ) AS tb1 " +
                                    "LEFT OUTER JOIN " + plugin.ItemPartsExtPropsTableName + " ON " +
                                    "tb1.partid = " + plugin.ItemPartsExtPropsTableName + ".partid" +
                                    ";";
                }


                ret = dalcore.getDataSetFromQuery(query, out items);
                if (QSSRESULT.RESULT_SUCCESS != ret)
                {
                    mcx.logDebugError("ITEMSDAL::getItemPartProps,getDataSetFromQuery FAILED,QSSRESULT[" + ret + "]");
                    return ret;
                }

                mcx.logDebugInfo("QuarItemsFBDal.getItemPartProps...transfer");
                row = items.Tables[0].Rows[0];

                addToHt(row, "partdisplayname", partProp);
                addToHt(row, "partfilename", partProp);
                addToHt(row, "partcontentlength", partProp);
                addToHt(row, "partcontenttype", partProp);
                addToHt(row, "partcontentcodepage", partProp);
                addToHt(row, "partencoding", partProp);
                addToHt(row, "partrawdatafile", partProp);
                addToHt(row, "partindex", partProp);

                // These two are copied directly rather than through addToHt, so a DBNull here
                // stays DBNull instead of becoming null.
                partProp["itemid"] = row["itemid"];
                partProp["partid"] = row["partid"];

                if (plugin != null && plugin.ItemPartsExtPropsTableName != "")
                {
                    foreach (String propname in plugin.ItemPartExtPropNames.Keys)
                    {
                        addToHt(row, propname, partProp);
                    }
                }
                mcx.logDebugInfo("QuarItemsFBDal.getItemPartProps...ok");
                partProps = partProp;
                return QSSRESULT.RESULT_SUCCESS;
            }
            catch(Exception)
            {
                return QSSRESULT.RESULT_FAIL;
            }
	    }

	    /// <summary>
	    /// Joins the item's parts to its threats on partid for one partIndex, sorts by priority
	    /// descending and keeps the first row as the top threat. When there are no threats it
	    /// returns an empty hashtable, not null, with RESULT_SUCCESS.
	    /// </summary>
	    public QSSRESULT getItemPartTopThreat(String itemId, int partIndex, out Hashtable partTopThreat)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo;

            partTopThreat = null;

		    String query = "SELECT itemThreats.threatpluginid,itemThreats.threatdetail," +
						  "itemThreats.threaterror,itemThreats.threatpriority " +
						  "FROM quaritemparts itemParts,quaritemthreats itemThreats WHERE  " +
						  " itemParts.itemid='" + escapeSql(itemId) + "' AND " +
						  " itemThreats.itemid='" + escapeSql(itemId) + "' AND " +
						  " itemThreats.partid= itemParts.partid " +
						  " AND itemParts.partindex=" + partIndex.ToString() + " ORDER BY itemThreats.threatpriority DESC ;";

		    DataSet items = null;
		    QSSRESULT ret = dalcore.getDataSetFromQuery(query,out items);
		    if(QSSRESULT.RESULT_SUCCESS != ret)
		    {
			    mcx.logDebugError("ITEMSDAL::getItemPartPropsThreatList,getDataSetFromQuery FAILED,QSSRESULT["+ret+"]");
			    return ret;
		    }

		    partTopThreat = new Hashtable();
		    if(items.Tables.Count > 0 && items.Tables[0].Rows.Count > 0)
		    {
			    DataRow row = items.Tables[0].Rows[0];
			    addToHt(row,"threaterror",partTopThreat);
			    addToHt(row,"threatpriority",partTopThreat);
			    addToHt(row,"threatpluginid",partTopThreat);
		    }
    		
		    return QSSRESULT.RESULT_SUCCESS;


	    }

	    /// <summary>
	    /// Lists every threat of one part, highest priority first. Only quaritemparts is filtered
	    /// by itemid and partindex; threats are matched to it through partid.
	    /// </summary>
	    public QSSRESULT getItemPartThreatList(String itemId, int partIndex, out ArrayList itemPartThreats)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
    		
		    QSSRESULT ret = QSSRESULT.RESULT_FAIL;
		    itemPartThreats = null;

		    ArrayList threatList = new ArrayList();
    						    
		    String query = "SELECT itemThreats.threatpluginid,itemThreats.threatpriority,itemThreats.threatdetail,itemThreats.threaterror " +
									    "FROM quaritemparts itemParts,quaritemthreats itemThreats WHERE  " +
									    " itemParts.itemid='" + escapeSql(itemId) + "' AND " +
									    " itemParts.partindex=" + partIndex.ToString() + " AND " +
									    " itemThreats.partid= itemParts.partid "+
									    "ORDER BY threatpriority DESC ;";
				    
		    DataSet items;

		    ret = dalcore.getDataSetFromQuery(query,out items);
		    if(QSSRESULT.RESULT_SUCCESS != ret)
		    {
			    mcx.logDebugError("ITEMSDAL::getItemPartThreatList,getDataSetFromQuery FAILED,QSSRESULT["+ret+"]");
			    return ret;
		    }		

		    foreach(DataRow row in items.Tables[0].Rows)
		    {
			    Hashtable tp = new Hashtable();

			    addToHt(row,"threatdetail",tp);
			    addToHt(row,"threaterror",tp);
			    addToHt(row,"threatpriority",tp);			    
			    addToHt(row,"threatpluginid",tp);			    			
			    threatList.Add(tp);

		    }

		    itemPartThreats = threatList;

		    return QSSRESULT.RESULT_SUCCESS;

	    }

	    /// <summary>
	    /// Returns the item ids waiting in the discard queue.
	    /// </summary>
	    public QSSRESULT getQuarDiscardQueue(out ArrayList discardItems)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
		    discardItems = null;

		    //query DiscardQueue
		    String query = "SELECT itemid FROM quardiscardqueue;";
		    // The list is created before the query runs, so on a failed query the caller gets an
		    // empty list, not null.
		    discardItems = new ArrayList();
    		
		    DataSet items;
		    QSSRESULT ret = dalcore.getDataSetFromQuery(query,out items);
		    if(QSSRESULT.RESULT_SUCCESS != ret)
		    {
			    mcx.logDebugError("ITEMSDAL::getQuarDiscardQueue,getDataSetFromQuery FAILED,QSSRESULT["+ret+"]");
			    return ret;
		    }

		    foreach(DataRow row in items.Tables[0].Rows)
		    {
			    discardItems.Add(row["itemid"]);
		    }
    		
		    return QSSRESULT.RESULT_SUCCESS;
		    
	    }

	    /// <summary>
	    /// Returns the file references (props id, raw data file, bag file) stored with one queued
	    /// item.
	    /// </summary>
	    public QSSRESULT getQuarDiscardItem(String itemId, out Hashtable discardItem)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
		    discardItem = null;
		    //query DiscardQueue
		    String query = "SELECT *  FROM quardiscardqueue WHERE itemid='" + escapeSql(itemId) + "';";
    		
		    DataSet items;

		    QSSRESULT ret = dalcore.getDataSetFromQuery(query,out items);
		    if(QSSRESULT.RESULT_SUCCESS != ret)
		    {
			    mcx.logDebugError("ITEMSDAL::getQuarDiscardItem,getDataSetFromQuery FAILED,QSSRESULT["+ret+"]");
			    return ret;
		    }

		    discardItem = new Hashtable();
		    DataRow row = items.Tables[0].Rows[0];
    		
		    addToHt(row,"itempropsid",discardItem);
		    addToHt(row,"itemrawdatafile",discardItem);
		    addToHt(row,"itemrawbagfile",discardItem);
		    return QSSRESULT.RESULT_SUCCESS;

	    }

	    /// <summary>
	    /// The second step of discarding an item: deletes its props, parts and threat rows, then
	    /// the plugin's extended rows, and removes the queue entry only when all of those
	    /// succeeded.
	    /// </summary>
	    public QSSRESULT doQuarDiscardItemMetaData(String itemId)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
		    mcx.logDebugInfo("ITEMSDAL::doQuarDiscardItemMetaData, itemId " + itemId);

		    //Get source id to delete plugin tables...
		    int sourceId;
		    // The source id is read before any row is deleted. If the lookup fails, sourceId stays
		    // 0 and the plugin tables are skipped.
		    getItemSourceIDSimple(itemId, out sourceId);

		    //Removal Queries
		    String itemdiscardquery = "DELETE FROM quardiscardqueue WHERE itemid='" + escapeSql(itemId) + "';";
		    String itempropsquery = "DELETE FROM quaritemprops WHERE itemid='" + escapeSql(itemId) + "';";
		    String itempartsquery = "DELETE FROM quaritemparts WHERE itemid='" + escapeSql(itemId) + "';";
		    String itemthreatpartsquery = "DELETE FROM quaritemthreatparts WHERE itemid='" + escapeSql(itemId) + "';";
		    String itemthreatsquery = "DELETE FROM quaritemthreats WHERE itemid='" + escapeSql(itemId) + "';";


		    QSSRESULT ret = QSSRESULT.RESULT_SUCCESS;

		    try
		    {
                // A statement that fails leaves RESULT_FAIL in ret; the statements after it still
                // run.
                if(dalcore.executeNonQuery(itempropsquery) != QSSRESULT.RESULT_SUCCESS) ret = QSSRESULT.RESULT_FAIL;
                if(dalcore.executeNonQuery(itempartsquery) != QSSRESULT.RESULT_SUCCESS) ret = QSSRESULT.RESULT_FAIL;
				
                if(dalcore.executeNonQuery(itemthreatsquery) != QSSRESULT.RESULT_SUCCESS) ret = QSSRESULT.RESULT_FAIL;
                if(dalcore.executeNonQuery(itemthreatpartsquery) != QSSRESULT.RESULT_SUCCESS) ret = QSSRESULT.RESULT_FAIL;
				
                            
		    }
		    catch(Exception e)
		    {
			    mcx.logDebugError("ITEMSDAL::doQuarDiscardItemMetaData, satellite records EXCEPTION " + e);
			    ret = QSSRESULT.RESULT_FAIL;
		    }
		    
		    //
		    //  Delete the plugin tables
		    //

		    if(sourceId > 0)
		    {
			    try
			    {
				    IQuarItemsDALSrcIDExt plugin = (IQuarItemsDALSrcIDExt)srcidPluginManager.getPlugin(sourceId);
				    if(plugin != null) 
				    {
					    // The plugin's item table is always cleared. The threat and part tables
					    // are cleared only when the plugin names one, as the checks below show.
					    String deleteExtItemsQuery = "DELETE FROM " + plugin.ItemExtPropsTableName + " WHERE itemid = '" + escapeSql(itemId) + "';";
					    String deleteExtPartsQuery = "DELETE FROM " + plugin.ItemPartsExtPropsTableName + " WHERE itemid = '" + escapeSql(itemId) + "';";
					    String deleteExtThreatsQuery = "DELETE FROM " + plugin.ItemThreatExtPropsTableName + " WHERE itemid = '" + escapeSql(itemId) + "';";

                        if(dalcore.executeNonQuery(deleteExtItemsQuery) != QSSRESULT.RESULT_SUCCESS) ret = QSSRESULT.RESULT_FAIL;
					    if(plugin.ItemThreatExtPropsTableName != "")
					    {
						    if(dalcore.executeNonQuery(deleteExtThreatsQuery) != QSSRESULT.RESULT_SUCCESS) ret = QSSRESULT.RESULT_FAIL; 
					    }
					    if(plugin.ItemPartsExtPropsTableName != "")
					    {
						    if(dalcore.executeNonQuery(deleteExtPartsQuery) != QSSRESULT.RESULT_SUCCESS) ret = QSSRESULT.RESULT_FAIL;
					    }
				    }
			    }
			    catch(Exception e)
			    {
				    mcx.logDebugError("ITEMSDAL::doQuarDiscardItemMetaData, extended satellite records EXCEPTION " + e);
				    ret = QSSRESULT.RESULT_FAIL;
			    }
		    }

		    //Finally Item record, once everything above is gone; else the entry stays queued
		    if(QSSRESULT.RESULT_SUCCESS != ret)
			    return ret;
		    try
		    {
                // The result of this last delete becomes the return value.
                ret = dalcore.executeNonQuery(itemdiscardquery);
                
		    }
		    catch(Exception e)
		    {
			    mcx.logDebugError("ITEMSDAL::doQuarDiscardItemMetaData, discard record EXCEPTION " + e);
			    ret = QSSRESULT.RESULT_FAIL;
		    }

		    return ret;
	    }


        /// <summary>
        /// The first step of discarding an item: copies its file references from quaritems into a
        /// new discard queue record, then deletes the quaritems row. There is no brace retry here;
        /// an id that is not found as given returns RESULT_FAIL.
        /// </summary>
        public QSSRESULT moveItemToDiscardQueue(String itemId)
        {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 

		    mcx.logDebugInfo("ITEMSDAL::moveItemToDiscard, itemId " + itemId);
		    //
		    // move item to discard queue
		    //
		    String query = "SELECT * FROM quaritems WHERE itemid='" + escapeSql(itemId) + "';";
    		
		    DataSet itemDetails;
		    QSSRESULT ret = dalcore.getDataSetFromQuery(query,out itemDetails);
		    // An empty result means the item is not in quaritems, and nothing is queued.
		    if(itemDetails.Tables[0].Rows.Count == 0)
		    {
			    return QSSRESULT.RESULT_FAIL; // not in store...exit
		    }

		    DataRow itemRow = itemDetails.Tables[0].Rows[0];

		    DataSet discardQueueRecord;
		    // DalCore supplies a DataSet with the discard queue table's schema, so NewRow gives a
		    // row with the right columns.
		    dalcore.getDataSetQuarDiscardQueue(out discardQueueRecord);
		    DataRow discardItemrow = discardQueueRecord.Tables[0].NewRow();

		    mcx.logDebugInfo("QssDiscardQueueManager::queueDiscardItemRequest::Composing QuarDiscardQueue record...");
    		
		    // The queue record keeps the id exactly as the caller passed it.
		    discardItemrow["itemid"]            = itemId;
		    discardItemrow["itempropsid"]       = itemRow["itempropsid"];
		    discardItemrow["itemrawbagfile"]    = itemRow["itemrawbagfile"];
		    discardItemrow["itemrawdatafile"]   = itemRow["itemrawdatafile"];

		    discardQueueRecord.Tables[0].Rows.Add(discardItemrow);
	
		    //The the next deletion scan will pick this up

		    try
		    {
			    // If the insert fails, the item is not deleted, so its files stay referenced.
			    ret = dalcore.insertQuarDiscardQueue(discardQueueRecord);
		    }
		    catch(Exception e)
		    {
			    ret = QSSRESULT.RESULT_FAIL;
			    mcx.logDebugError("ITEMSDAL::moveItemToDiscard,Persisting QuarDiscardQueue record...EXCEPTION " + e);
		    }
		    if(QSSRESULT.RESULT_SUCCESS != ret)
			    return ret;


		    //
		    // Delete the item from the pool
		    //

		    String itemDeleteQuery = "DELETE FROM quaritems WHERE itemid='" + escapeSql(itemId) + "';";
		    try
		    {
			    // This runs only after the queue insert succeeded. Its result is what the method
			    // returns.
			    ret = dalcore.executeNonQuery(itemDeleteQuery);
		    }
		    catch(Exception e)
		    {
			    ret = QSSRESULT.RESULT_FAIL;
			    mcx.logDebugError("ITEMSDAL::moveItemToDiscard,Discarding QuarItems record...EXCEPTION " + e);
		    }


		    if(QSSRESULT.RESULT_SUCCESS == ret)
		    {	
                mcx.logDebugInfo("ITEMSDAL::moveItemToDiscard...ok");
		    }
		    else
		    {
                mcx.logDebugError("ITEMSDAL::moveItemToDiscard...FAILED,QSSRESULT["+ret+"]");
		    }
    		
		    return ret;
	    }

	    /// <summary>
	    /// Passes straight through to DalCore's store time.
	    /// </summary>
	    public QSSRESULT getQssTime(out int qssTime)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
		    return dalcore.getQssTime(out qssTime);
	    }


	    /// <summary>
	    /// Builds one quaritems row from the hashtable, in a DataSet with the table schema taken
	    /// from DalCore, and inserts it. A missing key leaves its column at the default.
	    /// </summary>
	    public QSSRESULT insertQuarItem(Hashtable item)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
		    mcx.logDebugInfo("ITEMSDAL::insertQuarItems...");

		    DataSet res = null;
		    dalcore.getDataSetQuarItems(out res);

		    DataTable rows = res.Tables[0];

		    DataRow row = rows.NewRow();

		    addToDR(row,"itemid",item);
            addToDR(row, "itempropsid", item);
            addToDR(row, "itemrawbagfile", item);
		    addToDR(row,"itemrawdatafile",item);
		    addToDR(row,"itemrawdataencodetype",item);
		  
		    rows.Rows.Add(row);

		    QSSRESULT ret = dalcore.insertQuarItems(res);

		    mcx.logDebugInfo("ITEMSDAL::insertQuarItems...ok");
		    return ret;
	    }

	    /// <summary>
	    /// Steps in order: trim the subject, insert the base props row, insert the plugin's
	    /// extended props, then record the server name.
	    /// </summary>
	    public QSSRESULT insertItemProps(Hashtable itemProps,int sourceId)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
		    mcx.logDebugInfo("ITEMSDAL::insertItemProps...");
            // A subject of 5000 characters or more is cut to 4999 before it is copied into the
            // row.
            TrimAndInsert("itemsubject", 5000, itemProps);
		    DataSet res = null;

		    dalcore.getDataSetQuarItemProps(out res);

		    DataTable rows = res.Tables[0];
		    DataRow row = rows.NewRow();

		    
		    addToDR(row,"itempropsid",itemProps);
		    addToDR(row,"itemid",itemProps);		    
		    addToDR(row,"itemservername",itemProps);
		    addToDR(row,"itemsubject",itemProps);
            addToDR(row, "itemdisplaysrcaddr", itemProps);
            addToDR(row, "itemdisplaydstaddr", itemProps);
            addToDR(row,"itemdeliverytime",itemProps);
		    addToDR(row,"itemdeliverydatepart",itemProps);
		    addToDR(row,"itemdeliverytimepart",itemProps);
		    addToDR(row,"itemsourceclassid",itemProps);
		    addToDR(row,"itemsourceid",itemProps);
		    addToDR(row,"itemmultiparttype",itemProps);
		    addToDR(row,"itemthreatreport",itemProps);
		    addToDR(row,"itempartcount",itemProps);		    		    		   
		    addToDR(row,"itemtopthreatparentpluginid",itemProps);
		    addToDR(row,"itemtopthreatpluginid",itemProps);		   
		    addToDR(row,"itemtopthreaterror",itemProps);
		    addToDR(row,"itemquarstoretime",itemProps);		    
		    rows.Rows.Add(row);		    
		    		   

		    QSSRESULT ret = dalcore.insertQuarItemProps(res);

		    // The plugin is chosen by itemProps["itemsourceid"]. The value returned is the
		    // plugin's insert result.
		    IQuarItemsDALSrcIDExt plugin = (IQuarItemsDALSrcIDExt)srcidPluginManager.getPlugin(Convert.ToInt32(itemProps["itemsourceid"]));
		    ret = plugin.insertItemExtProps(itemProps);

            // ToString is called here, so itemservername must be present and non-null.
            insertServername(itemProps["itemservername"].ToString());

            mcx.logDebugInfo("ITEMSDAL::insertItemProps...ok");
		    return ret;
	    }

        /// <summary>
        /// Passes the server name to DalCore; insertItemProps calls this after every props insert.
        /// </summary>
        public QSSRESULT insertServername(String servername)
        {
            mcx.logDebugInfo("ITEMSDAL::insertServername...");            

            QSSRESULT ret = dalcore.insertQuarServername(servername);

            mcx.logDebugInfo("ITEMSDAL::insertServername...ok");
            return ret;
        }

        /// <summary>
        /// Returns the list DalCore loads, as it is.
        /// </summary>
        public List<String> loadServernames()
        {
            mcx.logDebugInfo("ITEMSDAL::loadServernames...");
            List<String> serverNamesList = dalcore.loadQuarServernames();
            mcx.logDebugInfo("ITEMSDAL::loadServernames...ok");

            return serverNamesList;
        }

        /// <summary>
        /// Shortens a string entry in place when it is maxlen characters or longer, keeping maxlen
        /// - 1. With maxlen 255, a 255-character value becomes 254 characters and a 254-character
        /// value is left as it is. A missing key or a null value leaves the table untouched; a
        /// value that is not a string throws InvalidCastException.
        /// </summary>
        void TrimAndInsert(string fieldname, int maxlen, Hashtable ht)
        {
            if (ht.ContainsKey(fieldname))
            {
                string v = (string)ht[fieldname];
                if (v == null) return;
                if (v.Length >= maxlen)
                {
                    mcx.logDebugInfo("Trim : " + fieldname);
                    ht[fieldname] = v.Substring(0, maxlen - 1);
                }
            }
        }

	    /// <summary>
	    /// All parts are added to one DataSet and inserted with a single DalCore call. Then the
	    /// plugin chosen by sourceId inserts its extended part properties for the same list, if it
	    /// has a parts table.
	    /// </summary>
	    public QSSRESULT insertItemParts(ArrayList itemParts,int sourceId)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
		    mcx.logDebugInfo("ITEMSDAL::insertItemParts...");

		    DataSet res = null;
		    dalcore.getDataSetQuarItemParts(out res);

		    DataTable rows = res.Tables[0];
		    
		    foreach(Hashtable part in itemParts)
		    {
			    DataRow row = rows.NewRow();

                // The trimming changes the caller's part hashtables in place, so the plugin insert
                // below also sees the shortened values.
                TrimAndInsert("partdisplayname", 255, part);
                TrimAndInsert("partrawdatafile", 255, part);
                TrimAndInsert("partfilename", 255, part);
                TrimAndInsert("partcontenttype", 50, part);

				addToDR(row,"itemid",part);
               	addToDR(row,"partid",part);	
				addToDR(row,"partrawdatafile",part);
				addToDR(row,"partdisplayname",part);
				addToDR(row,"partfilename",part);
				addToDR(row,"partcontentlength",part);
				addToDR(row,"partcontenttype",part);
				addToDR(row,"partcontentcodepage",part);
				addToDR(row,"partencoding",part);
				addToDR(row,"partindex",part);

			    
			    rows.Rows.Add(row);	
			    
		    }

		    QSSRESULT ret = dalcore.insertQuarItemParts(res);


		    IQuarItemsDALSrcIDExt plugin = (IQuarItemsDALSrcIDExt)srcidPluginManager.getPlugin(sourceId);
		    if(plugin.ItemPartsExtPropsTableName != "")
		    {
			
			    ret = plugin.insertItemPartExtProps(itemParts);
            }

            mcx.logDebugInfo("ITEMSDAL::insertItemParts...ok");
		    return ret;

	    }

        /// <summary>
        /// Inserts the per-part top-threat summary rows in one batch. There is no plugin step for
        /// this table.
        /// </summary>
        public QSSRESULT insertItemThreatParts(ArrayList threatParts, int sourceId)
        {
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            mcx.logDebugInfo("ITEMSDAL::insertItemThreatParts...");

            DataSet res = null;
            dalcore.getDataSetQuarItemThreatParts(out res);

            DataTable rows = res.Tables[0];

            foreach (Hashtable threatPart in threatParts)
            {
                DataRow row = rows.NewRow();

                addToDR(row, "itemid", threatPart);
                addToDR(row, "partid", threatPart);
                addToDR(row, "parttopthreatpluginid", threatPart);
                addToDR(row, "parttopthreatdetail", threatPart);

                rows.Rows.Add(row);

            }

            QSSRESULT ret = dalcore.insertQuarItemThreatParts(res);

            mcx.logDebugInfo("ITEMSDAL::insertItemThreatParts...ok");
            return ret;
        }

	    /// <summary>
	    /// Inserts all threats in one batch. Then the plugin chosen by sourceId adds its extended
	    /// threat properties, if it has a threat table.
	    /// </summary>
	    public QSSRESULT insertItemThreats(ArrayList itemThreats, int sourceId)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
		    mcx.logDebugInfo("ITEMSDAL::insertThreats...");

		    DataSet res = null;
		    dalcore.getDataSetQuarItemThreats(out res);

		    DataTable rows = res.Tables[0];
		    
		    foreach(Hashtable threat in itemThreats)
		    {
			    DataRow row = rows.NewRow();			

			    addToDR(row,"itemid",threat);
			    addToDR(row,"partid",threat);			    
			    addToDR(row,"threatid",threat);			    
				
			    addToDR(row,"threatparentpluginid",threat);
			    addToDR(row,"threatpluginid",threat);			    
			    addToDR(row,"threatpriority",threat);
			    addToDR(row,"threatdetail",threat);
			    addToDR(row,"threaterror",threat);
			
			  
			    rows.Rows.Add(row);			    
			    
		    }

		    QSSRESULT ret = dalcore.insertQuarItemThreats(res);

		    IQuarItemsDALSrcIDExt plugin = (IQuarItemsDALSrcIDExt)srcidPluginManager.getPlugin(sourceId);
		    if(plugin.ItemThreatExtPropsTableName != "")
		    {		
			    ret = plugin.insertItemThreatExtProps(itemThreats);
		    }

            mcx.logDebugInfo("ITEMSDAL::insertThreats...ok");
            return ret;
		    
	    }

	    /// <summary>
	    /// Queues an item from the caller's hashtable. Unlike moveItemToDiscardQueue, it does not
	    /// read or delete the quaritems row.
	    /// </summary>
	    public QSSRESULT insertDiscardItem(Hashtable discardItem)
	    {
            Thread.CurrentThread.CurrentCulture = cultureInfo; 
		    mcx.logDebugInfo("ITEMSDAL::insertDiscardItem...");
		    DataSet res = null;

		    dalcore.getDataSetQuarDiscardQueue(out res);

		    DataRow row = res.Tables[0].NewRow();

		    addToDR(row,"itemid",discardItem);
		    addToDR(row,"itempropsid",discardItem);
		    addToDR(row,"itemrawbagfile",discardItem);
		    addToDR(row,"itemrawdatafile",discardItem);

		    res.Tables[0].Rows.Add(row);

		    QSSRESULT ret = dalcore.insertQuarDiscardQueue(res);

		    mcx.logDebugInfo("ITEMSDAL::insertDiscardItem...ok");
            return ret;

	    }


        
	    /// <summary>
	    /// Passes straight through to DalCore's write-clearance wait.
	    /// </summary>
	    public QSSRESULT waitWriteClearance()
	    {
		    return dalcore.waitWriteClearance();
	    }
    	
        /// <summary>
        /// Static factory returning a new instance; the caller must still call initQssDal on it.
        /// </summary>
        public static IItemsDal createItemsDalInstance()
        {
            return new QuarItemsFBDal();
        }

        /// <summary>
        /// Returns an empty string, never null, when the query fails or no file name is stored.
        /// Otherwise the path is &lt;store&gt;\RawData\&lt;filename&gt;, using the same store path
        /// fallback as initialisation.
        /// </summary>
        public String getFullFilename(String itemid)
        {
            FbCommand cmd = new FbCommand();
            // The id is bound as a parameter, so it needs no escaping.
            cmd.CommandText = "SELECT itemfilename FROM quarfilenames WHERE itemid = @pid;";
            cmd.CommandType = CommandType.Text;

            FbParameter param1 = new FbParameter();
            param1.FbDbType = FbDbType.VarChar;
            param1.Value = itemid;
            param1.ParameterName = "@pid";

            cmd.Parameters.Add(param1);

            Object filename = null;

            QSSRESULT result = dalcore.getScalarFromCommand(cmd, out filename);

            if (QSSRESULT.RESULT_SUCCESS != result){
                return "";
            }

            if (filename == null || filename == DBNull.Value){
                return "";
            }

            String sProductPath = System.Configuration.ConfigurationSettings.AppSettings["ProductPath"];
            String sQuarStorePath = System.Configuration.ConfigurationSettings.AppSettings["QuarStorePath"];

            if (sQuarStorePath == null) {
                sQuarStorePath = System.IO.Path.Combine(sProductPath, "QuarStoreFB");
            }
            // Example: with store path D:\Q and file name a.dat, sFilePath is D:\Q\RawData\ and
            // the result is D:\Q\RawData\a.dat. Path.Combine does not add a second separator after
            // the trailing one.
            String sFilePath = System.IO.Path.Combine(sQuarStorePath, "RawData") + System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.Combine(sFilePath, filename.ToString());
	     }

        /// <summary>
        /// Reads msecitemprops directly, with no plugin lookup. On failure it returns the DalCore
        /// result with an empty hashtable, not null.
        /// </summary>
        public QSSRESULT getItemExtProps(String itemId, out Hashtable itemProps)
        {
            String query = "SELECT * FROM msecitemprops WHERE itemid = '" + escapeSql(itemId) + "';";
            DataSet props = new DataSet();
            itemProps = new Hashtable();

            QSSRESULT ret = dalcore.getDataSetFromQuery(query, out props);
            if (ret == QSSRESULT.RESULT_SUCCESS)
            {
                // Only the first row is read.
                DataRow row = props.Tables[0].Rows[0];

                addToHt(row, "itemdatabasename", itemProps);
                addToHt(row, "itemmailboxname", itemProps);
                addToHt(row, "itemfoldername", itemProps);
                addToHt(row, "itemurlname", itemProps);

                addToHt(row, "itemsendername", itemProps);
                addToHt(row, "itemsenderaddrtype", itemProps);
                addToHt(row, "itemsenderemailaddress", itemProps);
                addToHt(row, "itemsentrepresentingname", itemProps);
                addToHt(row, "itemsentrepresentingaddrtype", itemProps);
                // The database column name is one letter shorter than the hashtable key; DBNull
                // becomes null, as addToHt does.
                itemProps.Add("itemsentrepresentingemailaddress", row["itemsentrepresentingemailaddres"] == DBNull.Value ? null : row["itemsentrepresentingemailaddres"]);
                addToHt(row, "itemreceivedbyname", itemProps);
                addToHt(row, "itemreceivedbyaddrtype", itemProps);
                addToHt(row, "itemreceivedbyemailaddress", itemProps);
                addToHt(row, "itemdisplayto", itemProps);
                addToHt(row, "itemaddrto", itemProps);
                addToHt(row, "itemdisplaycc", itemProps);
                addToHt(row, "itemaddrcc", itemProps);
                addToHt(row, "itemsubmittime", itemProps);
                addToHt(row, "itemscanresult", itemProps);
                addToHt(row, "itemscandirection", itemProps);
                addToHt(row, "itemsenderorig", itemProps);
                addToHt(row, "itemrecipientorig", itemProps);
                
            }
            return ret;
        }

        

    }


}
