/*
 * Defines schema-only DataSets, one per items-store table. Each constructor adds a single table,
 * named like its store table, with typed columns and no rows. The column names are the same keys
 * that QuarInput.storeItem puts into its record, part, threat, threat-part and item tables, so a
 * Hashtable row maps column by column onto these schemas. itemid links every table to one item,
 * and partid links parts to their threats. FilterFields differs: each of its rows maps a filter
 * property name to a store column and a type code.
 */
using System;
using System.Data;

namespace SelraNix.ML.QSS.DAL.FB.QuarItems
{
	/// <summary>
	/// Typed DataSets of the items store: the first table of each is named like its table in the store.
	/// </summary>
	public class DataSetQuarItems : DataSet
	{
		public DataSetQuarItems()
		{
			// Matches the item table that storeItem inserts last: the raw data file name is
			// relative to the raw data directory, and the bag file is empty there.
			DataTable table = Tables.Add("quaritems");
			table.Columns.Add("itemid", typeof(string));
			table.Columns.Add("itempropsid", typeof(string));
			table.Columns.Add("itemrawbagfile", typeof(string));
			table.Columns.Add("itemrawdatafile", typeof(string));
			table.Columns.Add("itemrawdataencodetype", typeof(int));
		}
	}

	public class DataSetQuarItemProps : DataSet
	{
		public DataSetQuarItemProps()
		{
			DataTable table = Tables.Add("quaritemprops");
			table.Columns.Add("itemid", typeof(string));
			table.Columns.Add("itempropsid", typeof(string));
			table.Columns.Add("itemservername", typeof(string));
			table.Columns.Add("itemsubject", typeof(string));
			table.Columns.Add("itemdisplaysrcaddr", typeof(string));
			table.Columns.Add("itemdisplaydstaddr", typeof(string));
			// Delivery time is kept whole and also split into a date part and a time-of-day part;
			// storeItem fills all three from one value.
			table.Columns.Add("itemdeliverytime", typeof(DateTime));
			table.Columns.Add("itemdeliverydatepart", typeof(DateTime));
			table.Columns.Add("itemdeliverytimepart", typeof(DateTime));
			table.Columns.Add("itemsourceclassid", typeof(int));
			table.Columns.Add("itemsourceid", typeof(int));
			table.Columns.Add("itemmultiparttype", typeof(int));
			table.Columns.Add("itemthreatreport", typeof(byte[]));
			table.Columns.Add("itempartcount", typeof(int));
			table.Columns.Add("itemtopthreatparentpluginid", typeof(int));
			table.Columns.Add("itemtopthreatpluginid", typeof(int));
			table.Columns.Add("itemtopthreaterror", typeof(string));
			// An int, as produced by IItemsDal.getQssTime.
			table.Columns.Add("itemquarstoretime", typeof(int));
		}
	}

	public class DataSetQuarItemParts : DataSet
	{
		public DataSetQuarItemParts()
		{
			DataTable table = Tables.Add("quaritemparts");
			table.Columns.Add("itemid", typeof(string));
			table.Columns.Add("partid", typeof(string));
			table.Columns.Add("partrawdatafile", typeof(string));
			table.Columns.Add("partdisplayname", typeof(string));
			table.Columns.Add("partfilename", typeof(string));
			table.Columns.Add("partcontentlength", typeof(int));
			table.Columns.Add("partcontenttype", typeof(string));
			table.Columns.Add("partcontentcodepage", typeof(int));
			table.Columns.Add("partencoding", typeof(string));
			// The default part is written with index 0; parts that extensions add follow it.
			table.Columns.Add("partindex", typeof(int));
		}
	}

	public class DataSetQuarItemThreatParts : DataSet
	{
		public DataSetQuarItemThreatParts()
		{
			// One row per part that has a threat, holding only that part's top threat plugin id
			// and detail.
			DataTable table = Tables.Add("quaritemthreatparts");
			table.Columns.Add("itemid", typeof(string));
			table.Columns.Add("partid", typeof(string));
			table.Columns.Add("parttopthreatpluginid", typeof(int));
			table.Columns.Add("parttopthreatdetail", typeof(string));
		}
	}

	public class DataSetQuarItemThreats : DataSet
	{
		public DataSetQuarItemThreats()
		{
			DataTable table = Tables.Add("quaritemthreats");
			table.Columns.Add("itemid", typeof(string));
			table.Columns.Add("partid", typeof(string));
			table.Columns.Add("threatid", typeof(string));
			table.Columns.Add("threatparentpluginid", typeof(int));
			table.Columns.Add("threatpluginid", typeof(int));
			// The int that storeItem compares when choosing the item's and each part's top threat.
			table.Columns.Add("threatpriority", typeof(int));
			table.Columns.Add("threatdetail", typeof(string));
			table.Columns.Add("threaterror", typeof(string));
		}
	}

	public class DataSetQuarDiscardQueue : DataSet
	{
		public DataSetQuarDiscardQueue()
		{
			// Same ids and file names as the quaritems row, without the encode type.
			DataTable table = Tables.Add("quardiscardqueue");
			table.Columns.Add("itemid", typeof(string));
			table.Columns.Add("itempropsid", typeof(string));
			table.Columns.Add("itemrawbagfile", typeof(string));
			table.Columns.Add("itemrawdatafile", typeof(string));
		}
	}

	public class FilterFields : DataSet
	{
		public FilterFields()
		{
			// Each row maps a filter property name to its store column and a type code.
			DataTable table = Tables.Add("FilterField");
			table.Columns.Add("PropertyName", typeof(string));
			table.Columns.Add("PropertyDbField", typeof(string));
			table.Columns.Add("PropertyType", typeof(int));
		}
	}
}
