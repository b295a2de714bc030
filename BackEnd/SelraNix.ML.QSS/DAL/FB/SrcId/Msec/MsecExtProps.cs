/*
 * Converts extended message properties for a fixed set of source IDs between Hashtables keyed by
 * property name and typed DataSets, and passes those DataSets to MsecPropsDALCore for storage and
 * lookup. The constructor sets up a logging context and the core, and fills the name-to-type
 * tables that callers read through the property getters. Each insert method builds DataRows with
 * addToDR, which leaves a column untouched when its key is absent or null, and then hands the
 * whole DataSet to the core in one call. getItemExtProps reverses this with addToHt on the first
 * returned row. createItemsDalPlugin builds an instance from a parameter Hashtable.
 */
using System;
using System.Collections;
using System.Data;

using SelraNix.ML.QSS;
using SelraNix.ML.QSS.SrcIDPlugins;
using SelraNix.ML.QSS.DAL;
using SelraNix.ML.QSS.DAL.QuarItems;
using FirebirdSql.Data.FirebirdClient;

using LANDETRO.Common.ModuleContext;

namespace SelraNix.ML.QSS.DAL.FB.SrcId.Msec
{
    public class MsecExtProps : IQuarItemsDALSrcIDExt, ISrcIDExtBase
    {
        /// <summary>
        /// Hashtable.Add throws ArgumentException on a duplicate key, so listing a property name
        /// twice in any of the tables below makes construction fail. The item and threat tables map
        /// names to FbDbType values, while the snapshot table maps them to SqlDbType values.
        /// </summary>
        public MsecExtProps(IQssDalPluginsView qssdal)
        {
            mcx = new McxImpl("QSSMSecFbDalPlugin");
            mcx.initContext();

            // The core is created before any insert or get method can run, and all of those
            // methods delegate to it.
            msecdalCore = new MsecPropsDALCore(qssdal);
            
            //setup default hashtables.  
            itemExtPropNames = new Hashtable();
            itemExtPropNames.Add("itemdatabasename",FbDbType.VarChar);
            itemExtPropNames.Add("itemmailboxname",FbDbType.VarChar);
            itemExtPropNames.Add("itemfoldername",FbDbType.VarChar);
            itemExtPropNames.Add("itemurlname",FbDbType.VarChar);

            itemExtPropNames.Add("itemsendername",FbDbType.VarChar);
            itemExtPropNames.Add("itemsenderaddrtype",FbDbType.VarChar);
            itemExtPropNames.Add("itemsenderemailaddress",FbDbType.VarChar);

            itemExtPropNames.Add("itemsentrepresentingname",FbDbType.VarChar);
            itemExtPropNames.Add("itemsentrepresentingaddrtype",FbDbType.VarChar);
            itemExtPropNames.Add("itemsentrepresentingemailaddress",FbDbType.VarChar);

            itemExtPropNames.Add("itemreceivedbyname",FbDbType.VarChar);
            itemExtPropNames.Add("itemreceivedbyaddrtype",FbDbType.VarChar);
            itemExtPropNames.Add("itemreceivedbyemailaddress",FbDbType.VarChar);

            itemExtPropNames.Add("itemdisplayto",FbDbType.VarChar);
            itemExtPropNames.Add("itemaddrto",FbDbType.VarChar);
            itemExtPropNames.Add("itemdisplaycc",FbDbType.VarChar);
            itemExtPropNames.Add("itemaddrcc",FbDbType.VarChar);

            itemExtPropNames.Add("itemsubmittime",FbDbType.TimeStamp);
            itemExtPropNames.Add("itemsubmitdatepart",FbDbType.TimeStamp);
            itemExtPropNames.Add("itemsubmittimepart",FbDbType.TimeStamp);
            itemExtPropNames.Add("itemscanresult",FbDbType.Integer);
            itemExtPropNames.Add("itemscandirection", FbDbType.Integer);
            itemExtPropNames.Add("itemsenderorig", FbDbType.VarChar);
            itemExtPropNames.Add("itemrecipientorig", FbDbType.VarChar);


            //snapshot record
            itemSnapshotNames = new Hashtable();

            itemSnapshotNames.Add("itemsendername", SqlDbType.NVarChar);
            itemSnapshotNames.Add("itemsenderaddrtype", SqlDbType.NVarChar);
            itemSnapshotNames.Add("itemsenderemailaddress", SqlDbType.NVarChar);

            itemSnapshotNames.Add("itemdisplayto", SqlDbType.NVarChar);
            itemSnapshotNames.Add("itemaddrto", SqlDbType.NVarChar);
            itemSnapshotNames.Add("itemdisplaycc", SqlDbType.NVarChar);
            itemSnapshotNames.Add("itemaddrcc", SqlDbType.NVarChar);


            //threat record
            itemThreatExtPropNames = new Hashtable();
            // This goes through the property getter, which returns the field assigned just above,
            // so the assignment has to come first or the Add would hit a null reference.
            ItemThreatExtPropNames.Add("threatinfringedruleid", FbDbType.VarChar);

            mcx.logDebugInfo("MSec SQL DALPlugin Loaded.....");
        }

        public QSSRESULT init()
        {
            return QSSRESULT.QSS_OK;
        }
        public  QSSRESULT uninit()
        {
            mcx.logDebugInfo("MSec SQL DALPlugin unloaded.....ok");

            return QSSRESULT.QSS_OK;
        }

        /// <summary>
        /// Each call returns a new DataSet, so rows from one insert never carry over into the next.
        /// </summary>
        private DataSet getDataSetItemPartExtProps()
        {
            return new DataSetMsecItemParts();
        }
        private DataSet getDataSetThreatExtProps()
        {
            return new DataSetMsecItemThreats();
        }

        //private method to get dataset used for various qssExtProps methods
        private DataSet getDataSetItemExtProps()
        {
            return new DataSetMsecItemProps();
        }

        /// <summary>
        /// A new empty table is returned on every read, so no part property names are advertised
        /// and anything a caller adds to the result is dropped.
        /// </summary>
        public Hashtable ItemPartExtPropNames
        {
            get
            {
                return new Hashtable();
            }
        }

        public string ItemExtPropsTableName
        {
            get
            {
                return "msecitemprops";
            }
        }

        public Hashtable SnapshotExtPropNames
        {
            get
            {
                return itemSnapshotNames;
            }
        }

        public Hashtable ItemThreatExtPropNames
        {
            get
            {
                return itemThreatExtPropNames;
            }
        }

        public string ItemThreatExtPropsTableName
        {
            get
            {
                return "msecitemthreats";
            }
        }

        /// <summary>
        /// The getter returns the field's array itself, not a copy.
        /// </summary>
        public int[] SourceIDHandled
        {
            get
            {
                return idshandled;
            }
        }

        public string ItemPartsExtPropsTableName
        {
            get
            {
                return "msecitemparts";  
            }
        }

        public Hashtable ItemExtPropNames
        {
            get
            {
                return itemExtPropNames;
            }
        }

        /// <summary>
        /// Only one row is written per call. itemid and itempropsid are copied from the Hashtable
        /// even though they are not in itemExtPropNames.
        /// </summary>
        public  QSSRESULT insertItemExtProps(Hashtable itemProps)
        {
            mcx.logDebugInfo("insertItemExtProps....");

            DataSet dsetItemProps = getDataSetItemExtProps();
            DataTable dtbl = dsetItemProps.Tables[0];
            DataRow drNew;
            drNew = dtbl.NewRow();
            addToDR(drNew, "itemid", itemProps);
            addToDR(drNew, "itempropsid", itemProps);

            addToDR(drNew, "itemdatabasename", itemProps);
            addToDR(drNew, "itemmailboxname", itemProps);
            addToDR(drNew, "itemfoldername", itemProps);
            addToDR(drNew, "itemurlname", itemProps);

            addToDR(drNew, "itemsendername", itemProps);
            addToDR(drNew, "itemsenderaddrtype", itemProps);
            addToDR(drNew, "itemsenderemailaddress", itemProps);

            addToDR(drNew, "itemsentrepresentingname", itemProps);
            addToDR(drNew, "itemsentrepresentingaddrtype", itemProps);
            // The column name is one character shorter than the Hashtable key, so addToDR cannot
            // be used here. Unlike addToDR, this assignment runs even when the key is missing or
            // null.
            drNew["itemsentrepresentingemailaddres"] = itemProps["itemsentrepresentingemailaddress"];

            addToDR(drNew, "itemreceivedbyname", itemProps);
            addToDR(drNew, "itemreceivedbyaddrtype", itemProps);
            addToDR(drNew, "itemreceivedbyemailaddress", itemProps);

            addToDR(drNew, "itemdisplayto", itemProps);
            addToDR(drNew, "itemaddrto", itemProps);
            addToDR(drNew, "itemdisplaycc", itemProps);
            addToDR(drNew, "itemaddrcc", itemProps);

            addToDR(drNew, "itemsubmittime", itemProps);
            addToDR(drNew, "itemsubmitdatepart", itemProps);
            addToDR(drNew, "itemsubmittimepart", itemProps);

            addToDR(drNew, "itemscanresult", itemProps);
            addToDR(drNew, "itemscandirection", itemProps);
            addToDR(drNew, "itemsenderorig", itemProps);
            addToDR(drNew, "itemrecipientorig", itemProps);

            // The row must be added to the table before the DataSet goes to the core, because
            // NewRow alone does not attach it.
            dtbl.Rows.Add(drNew);
            QSSRESULT qssr = msecdalCore.insertItemExtProps(dsetItemProps);
            mcx.logDebugInfo("insertItemExtProps...." + qssr.ToString());

            return qssr;
        }

        public QSSRESULT insertItemPartExtProps(ArrayList itemPartProps)
        {
            mcx.logDebugInfo("insertItemPartExtProps....");

            DataSet dsetItemProps = getDataSetItemPartExtProps();
            DataTable dtbl = dsetItemProps.Tables[0];
            DataRow drNew;
            // Each list element is cast to Hashtable, so an element of any other type throws
            // InvalidCastException. An empty list still sends an empty table to the core.
            foreach (Hashtable htProp in itemPartProps)
            {
                drNew = dtbl.NewRow();
                addToDR(drNew, "itemid", htProp);
                addToDR(drNew, "partid", htProp);
                addToDR(drNew, "partrendering", htProp);
                dtbl.Rows.Add(drNew);
            }
            QSSRESULT qssr = msecdalCore.insertPartExtProps(dsetItemProps);
            mcx.logDebugInfo("insertItemPartExtProps...." + qssr.ToString());

            return qssr;
        }

        public QSSRESULT insertItemThreatExtProps(ArrayList itemThreatProps)
        {
            mcx.logDebugInfo("insertItemThreatExtProps....");

            DataSet dsetItemProps = getDataSetThreatExtProps();
            DataTable dtbl = dsetItemProps.Tables[0];
            DataRow drNew;
            // This loop works like the part loop: one row per Hashtable, then one core call for
            // the whole batch.
            foreach (Hashtable htProp in itemThreatProps)
            {
                drNew = dtbl.NewRow();
                addToDR(drNew, "itemid", htProp);
                addToDR(drNew, "threatid", htProp);
                addToDR(drNew, "threatinfringedruleid", htProp);
                dtbl.Rows.Add(drNew);
            }

            QSSRESULT qssr = msecdalCore.insertThreatExtProps(dsetItemProps);
            mcx.logDebugInfo("insertItemThreatExtProps...." + qssr.ToString());

            return qssr;
        }

        /// <summary>
        /// The caller must pass a non-null Hashtable, because it is filled in place and never
        /// replaced. On QSS_OK the code assumes the core returned at least one row and reads only
        /// the first. Any other result leaves itemProps as it was. itemsubmitdatepart and
        /// itemsubmittimepart are written on insert but not read back here.
        /// </summary>
        public QSSRESULT getItemExtProps(string itemId, ref Hashtable itemProps)
        {
            DataSet dsExtProps;
            QSSRESULT qssr = msecdalCore.getItemExtProps(itemId, out dsExtProps);
            if (qssr == QSSRESULT.QSS_OK)
            {
                DataRow drReturn = dsExtProps.Tables[0].Rows[0];
                addToHt(drReturn, "itemdatabasename", itemProps);
                addToHt(drReturn, "itemmailboxname", itemProps);
                addToHt(drReturn, "itemfoldername", itemProps);
                addToHt(drReturn, "itemurlname", itemProps);

                addToHt(drReturn, "itemsendername", itemProps);
                addToHt(drReturn, "itemsenderaddrtype", itemProps);
                addToHt(drReturn, "itemsenderemailaddress", itemProps);

                addToHt(drReturn, "itemsentrepresentingname", itemProps);
                addToHt(drReturn, "itemsentrepresentingaddrtype", itemProps);
                // This reads back the short column name into the full key, as addToHt would:
                // overwriting, with DBNull turned into null.
                itemProps["itemsentrepresentingemailaddress"] = drReturn["itemsentrepresentingemailaddres"] == DBNull.Value ? null : drReturn["itemsentrepresentingemailaddres"];

                addToHt(drReturn, "itemreceivedbyname", itemProps);
                addToHt(drReturn, "itemreceivedbyaddrtype", itemProps);
                addToHt(drReturn, "itemreceivedbyemailaddress", itemProps);

                addToHt(drReturn, "itemdisplayto", itemProps);
                addToHt(drReturn, "itemaddrto", itemProps);
                addToHt(drReturn, "itemdisplaycc", itemProps);
                addToHt(drReturn, "itemaddrcc", itemProps);

                addToHt(drReturn, "itemsubmittime", itemProps);

                addToHt(drReturn, "itemscanresult", itemProps);
                addToHt(drReturn, "itemscandirection", itemProps);
                addToHt(drReturn, "itemsenderorig", itemProps);
                addToHt(drReturn, "itemrecipientorig", itemProps);
            }
            return qssr;
        }

        /// <summary>
        /// The Hashtable indexer returns null for a missing key, so a missing key and an explicit
        /// null are both skipped. For example, {"itemsendername": null} leaves that column as
        /// NewRow created it, while {"itemsendername": "A"} stores "A".
        /// </summary>
        private void addToDR(DataRow row, string fieldName, Hashtable itemProps)
        {
            object value = itemProps[fieldName];
            if (value != null && value != DBNull.Value)
            {
                row[fieldName] = value;

            }
        }

        /// <summary>
        /// The key is overwritten in every case, so a value from an earlier read cannot survive a
        /// DBNull column. For example, a DBNull itemaddrcc becomes itemProps["itemaddrcc"] = null.
        /// A column name missing from the row throws ArgumentException from the DataRow indexer.
        /// </summary>
        private void addToHt(DataRow row,string fieldName, Hashtable itemProps)
        {
            object o = row[fieldName];
            if (o != null && o != DBNull.Value)
            {
                itemProps[fieldName] = o;

            }
            else
            {
                itemProps[fieldName] = null;
            }
        }
        
        //factory method to create itemsdalplugin object
        public static ISrcIDExtBase createItemsDalPlugin(Hashtable param)
        {
            // If the "dalcore" entry holds any other type, the cast throws InvalidCastException.
            // If the entry is missing, null is passed to the constructor.
            return new MsecExtProps((IQssDalPluginsView)param["dalcore"]);
        }

        /// <summary>
        /// These are the source IDs returned through SourceIDHandled, ten values in all.
        /// </summary>
        private readonly int[] idshandled = new int[] { 1, 2, 51, 52, 53, 54, 101, 102, 151, 154 };
        //the hash table stores ext props and key is the property name
        private readonly Hashtable itemExtPropNames; 

        //the snapshot hashtable stores ext props and key is the property name
        private readonly Hashtable itemSnapshotNames;

        //the threat exp properties
        private readonly Hashtable itemThreatExtPropNames;

        /// <summary>
        /// This is the logging context created in the constructor and used by every logged call,
        /// including uninit.
        /// </summary>
        private IMcx mcx;
        
        /// <summary>
        /// This is the storage layer that every insert method and getItemExtProps delegate to.
        /// </summary>
        private MsecPropsDALCore msecdalCore;


    }
}
