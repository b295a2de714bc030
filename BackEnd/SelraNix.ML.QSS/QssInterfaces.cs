/*
 * Declares the contracts between the quarantine-store core, its items store and its source-id
 * plug-ins. IItemsDal is the store surface that QuarInput and QuarManageItem call: lookups,
 * inserts in the order storeItem uses, and discard-queue operations. IQuarItemsDALSrcIDExt names a
 * plug-in's extension tables and columns and inserts its rows. IQuarManageItemBase is the callback
 * view of QuarManageItem. IQuarantineStore, IQuarInput and IQuarFilterManager are the remoted
 * entry points that QuarantineStore, QuarInput and QuarFilterManager implement.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace SelraNix.ML.QSS
{
	/// <summary>
	/// A filtered, sorted and paged list of item ids; pages are read from the store on demand.
	/// </summary>
	public interface IQuarSnapShotFromFilter
	{
		/// <summary>
		/// Rebuilds the snapshot from a filter, an optional sort override and a page size; the
		/// count and page calls report on the last refresh.
		/// </summary>
		QSSRESULT refreshSnapShot(IQuarFilterDef quarFilterDef, QuarSortPropsCollection sortPropsOverride, int itemsPerPage);
		QSSRESULT getNumOfItems(out int numOfItems);
		QSSRESULT getNumPages(out int numPages);
		QSSRESULT getPage(int pageNumber, out ArrayList pageItems);
	}

	public interface IQssScanPlugInInfoManager
	{
		/// <summary>ScanPlugInInfoEntry objects keyed by plug-in id (int).</summary>
		Hashtable ScanPlugInInfoTable { get; }
	}

	/// <summary>
	/// Serializable and not MarshalByRefObject, so remote callers get a copy of each entry.
	/// </summary>
	[Serializable]
	public class ScanPlugInInfoEntry
	{
		private string m_ScanPlugInDisplayName;
		private bool m_ScanPlugInUseParentPlugInDisplayName;

		/// <summary>
		/// Both values are fixed at construction; the class exposes them only through getters.
		/// </summary>
		public ScanPlugInInfoEntry(string displayName, bool useParentPlugInDisplayName)
		{
			m_ScanPlugInDisplayName = displayName;
			m_ScanPlugInUseParentPlugInDisplayName = useParentPlugInDisplayName;
		}

		public string ScanPlugInDisplayName { get { return m_ScanPlugInDisplayName; } }
		public bool ScanPlugInUseParentPlugInDisplayName { get { return m_ScanPlugInUseParentPlugInDisplayName; } }
	}

	public interface IQssDirectoryServices
	{
		string composedisplaysrc(Hashtable sourceProps);
		string composedisplaydst(Hashtable destProps);
	}

	/// <summary>
	/// The items store as the quarantine-store core uses it.
	/// </summary>
	public interface IItemsDal
	{
		QSSRESULT initQssDal();
		QSSRESULT uninitQssDal();
		/// <summary>
		/// storeItem treats RESULT_OK as "already in the store" and rejects the insert as a
		/// duplicate.
		/// </summary>
		QSSRESULT isItemInStore(String itemId, out Hashtable itemDetails);
		QSSRESULT isItemInStore(String itemId);
		/// <summary>
		/// QuarManageItem uses this to pick the extension for every per-item call.
		/// </summary>
		QSSRESULT getItemSourceID(String itemId, out int sourceId);
		IQuarSnapShotFromFilter getSnapShotFromFilter(IQssScanPlugInInfoManager scanplugininfomanager, IQssDirectoryServices dirsvc,
			IQuarFilterDef quarFilterDef, QuarSortPropsCollection sortPropsOverride, int itemsPerPage);
		QSSRESULT getItemProps(String itemId, out Hashtable itemProps);
		QSSRESULT getItemFullThreatList(String itemId, out ArrayList itemThreats);
		QSSRESULT getItemRootThreatList(String itemId, out ArrayList itemThreats);
		QSSRESULT getItemPartsThreatList(String itemId, out ArrayList itemThreatParts);
		QSSRESULT getItemPartProps(String itemId, int partIndex, out Hashtable partProps);
		QSSRESULT getItemPartTopThreat(String itemId, int partIndex, out Hashtable partTopThreat);
		QSSRESULT getItemPartThreatList(String itemId, int partIndex, out ArrayList itemPartThreats);
		QSSRESULT getQuarDiscardQueue(out ArrayList discardItems);
		QSSRESULT getQuarDiscardItem(String itemId, out Hashtable discardItem);
		QSSRESULT doQuarDiscardItemMetaData(String itemId);
		QSSRESULT moveItemToDiscardQueue(String itemId);
		/// <summary>
		/// storeItem writes this value into itemquarstoretime.
		/// </summary>
		QSSRESULT getQssTime(out int qssTime);
		/// <summary>
		/// storeItem calls this last, after the props, parts and threat rows have been inserted.
		/// </summary>
		QSSRESULT insertQuarItem(Hashtable item);
		QSSRESULT insertItemProps(Hashtable itemProps, int sourceId);
		QSSRESULT insertServername(String servername);
		List<String> loadServernames();
		QSSRESULT insertItemParts(ArrayList itemParts, int sourceId);
		QSSRESULT insertItemThreatParts(ArrayList threatParts, int sourceId);
		QSSRESULT insertItemThreats(ArrayList itemThreats, int sourceId);
		QSSRESULT insertDiscardItem(Hashtable discardItem);
		QSSRESULT waitWriteClearance();
		String getFullFilename(String itemid);
		QSSRESULT getItemExtProps(String itemId, out Hashtable itemProps);
	}

	/// <summary>
	/// A source-id plug-in of the items store: its extension tables and columns, and their rows.
	/// </summary>
	public interface IQuarItemsDALSrcIDExt
	{
		Hashtable ItemExtPropNames { get; }
		Hashtable SnapshotExtPropNames { get; }
		Hashtable ItemThreatExtPropNames { get; }
		Hashtable ItemPartExtPropNames { get; }
		string ItemExtPropsTableName { get; }
		string ItemThreatExtPropsTableName { get; }
		string ItemPartsExtPropsTableName { get; }
		QSSRESULT insertItemExtProps(Hashtable itemProps);
		QSSRESULT insertItemPartExtProps(ArrayList itemPartProps);
		QSSRESULT insertItemThreatExtProps(ArrayList itemThreatProps);
		QSSRESULT getItemExtProps(string itemId, ref Hashtable itemProps);
	}

	/// <summary>
	/// The quarantine-store core's context handed to source-id plug-ins.
	/// </summary>
	public interface IQssCoreCtx
	{
		IQssDirectoryServices QssDirectoryServices { get; }
		IItemsDal ItemsDal { get; }
		Server.RawDataDal RawDataDal { get; }
		Server.QssDiscardQueueManager QssDiscardQueueManager { get; }
		Server.QssContextManager QssContextManager { get; }
		MEC.TicketManager.Base.QuarTicketManager QuarTicketManager { get; }
	}

	/// <summary>
	/// The quarantine-store core's item management handed to source-id plug-ins.
	/// </summary>
	public interface IQuarManageItemBase
	{
		/// <summary>
		/// QuarManageItem implements these three members and passes itself to each extension call,
		/// so an extension can read properties and discard items through it.
		/// </summary>
		QSSRESULT getItemProps(string itemId, out Hashtable itemProps);
		QSSRESULT getItemPartProps(string itemId, int partIndex, ref Hashtable itemPartProps);
		QSSRESULT discardItem(string itemId);
	}

	/// <summary>
	/// The quarantine store published over Remoting as "QuarantineStore".
	/// </summary>
	public interface IQuarantineStore
	{
		/// <summary>
		/// getQuarManageItem is on QuarantineStore but not on this interface, so a caller holding
		/// only this interface reaches input and filters.
		/// </summary>
		IQuarInput getQuarInput();
		IQuarFilterManager getQuarFilterManager();
	}

	public interface IQuarInput
	{
		/// <summary>
		/// In QuarInput, errorMessage is written only on the duplicate, missing-extension and
		/// exception paths.
		/// </summary>
		QSSRESULT addQuarItem(Hashtable itemProps, string rawDataFilePath, ref string errorMessage);
	}

	public interface IQuarFilterManager
	{
		QSSRESULT getFilterDefList(ref Hashtable filterDefList);
		QSSRESULT getFilterIdList(ref ArrayList filterIdList);
	}
}
