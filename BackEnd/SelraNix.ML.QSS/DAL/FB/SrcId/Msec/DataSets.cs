/*
 * Defines schema-only DataSets for the MSec plug-in's extension tables: item properties, threats
 * and parts. Each constructor adds one table named like its store table, with typed columns and no
 * rows. Rows join to the core tables through itemid, and through threatid or partid for threats
 * and parts.
 */
using System;
using System.Data;

namespace SelraNix.ML.QSS.DAL.FB.SrcId.Msec
{
	/// <summary>
	/// Typed DataSets of the MSec plug-in's extension tables, named like the tables in the store.
	/// </summary>
	public class DataSetMsecItemProps : DataSet
	{
		public DataSetMsecItemProps()
		{
			// Extension columns for one item, keyed by itemid and itempropsid like quaritemprops.
			DataTable table = Tables.Add("msecitemprops");
			table.Columns.Add("itemid", typeof(string));
			table.Columns.Add("itempropsid", typeof(string));
			table.Columns.Add("itemdatabasename", typeof(string));
			table.Columns.Add("itemmailboxname", typeof(string));
			table.Columns.Add("itemfoldername", typeof(string));
			table.Columns.Add("itemurlname", typeof(string));
			table.Columns.Add("itemsendername", typeof(string));
			table.Columns.Add("itemsenderaddrtype", typeof(string));
			table.Columns.Add("itemsenderemailaddress", typeof(string));
			table.Columns.Add("itemsentrepresentingname", typeof(string));
			table.Columns.Add("itemsentrepresentingaddrtype", typeof(string));
			// Lookups by column name must use this spelling exactly.
			table.Columns.Add("itemsentrepresentingemailaddres", typeof(string));
			table.Columns.Add("itemreceivedbyname", typeof(string));
			table.Columns.Add("itemreceivedbyaddrtype", typeof(string));
			table.Columns.Add("itemreceivedbyemailaddress", typeof(string));
			table.Columns.Add("itemdisplayto", typeof(string));
			table.Columns.Add("itemaddrto", typeof(string));
			table.Columns.Add("itemdisplaycc", typeof(string));
			table.Columns.Add("itemaddrcc", typeof(string));
			// The submit time is split into date and time-of-day parts, like the core delivery
			// time.
			table.Columns.Add("itemsubmittime", typeof(DateTime));
			table.Columns.Add("itemsubmitdatepart", typeof(DateTime));
			table.Columns.Add("itemsubmittimepart", typeof(DateTime));
			table.Columns.Add("itemscanresult", typeof(int));
			table.Columns.Add("itemscandirection", typeof(int));
			table.Columns.Add("itemsenderorig", typeof(string));
			table.Columns.Add("itemrecipientorig", typeof(string));
		}
	}

	public class DataSetMsecItemThreats : DataSet
	{
		public DataSetMsecItemThreats()
		{
			DataTable table = Tables.Add("msecitemthreats");
			// itemid plus threatid match one row of quaritemthreats, adding the rule that threat
			// infringed.
			table.Columns.Add("itemid", typeof(string));
			table.Columns.Add("threatid", typeof(string));
			table.Columns.Add("threatinfringedruleid", typeof(string));
		}
	}

	public class DataSetMsecItemParts : DataSet
	{
		public DataSetMsecItemParts()
		{
			DataTable table = Tables.Add("msecitemparts");
			// Per-part extension data keyed by itemid plus partid; the rendering is kept as raw
			// bytes.
			table.Columns.Add("itemid", typeof(string));
			table.Columns.Add("partid", typeof(string));
			table.Columns.Add("partrendering", typeof(byte[]));
		}
	}
}
