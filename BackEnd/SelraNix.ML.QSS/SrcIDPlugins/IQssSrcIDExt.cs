/*
 * Defines the contract for plugins selected by source ID. A base interface covers start-up,
 * shutdown and the list of handled source IDs. The extended interface adds per-item actions and
 * conversions between property tables and their records. Every method reports its outcome as a
 * QSSRESULT and hands data back through out or ref parameters.
 */
using System.IO;
using System.Data;
using System.Collections;
using LANDETRO.Common.ModuleContext;

namespace SelraNix.ML.QSS.SrcIDPlugins
{
	public interface IQssSrcIDExt : ISrcIDExtBase
	{
		QSSRESULT resubmitItem(IQuarManageItemBase manageItem, IQssCoreCtx qssCoreCtx, 
			string itemId, Hashtable addparams);
		QSSRESULT approveItem(IQuarManageItemBase manageItem, IQssCoreCtx qssCoreCtx, 
			string itemId, Hashtable addparams);

		QSSRESULT getItemData(IQuarManageItemBase manageItem, IQssCoreCtx qssCoreCtx, 
			string itemId, out Stream itemData);
		QSSRESULT getItemPartData(IQuarManageItemBase manageItem, IQssCoreCtx qssCoreCtx, 
			string itemId, int partIndex, out Stream itemPartData);
		QSSRESULT discardItemPart(IQuarManageItemBase manageItem, IQssCoreCtx qssCoreCtx, 
			string itemId, int partIndex);

		/// <summary>
		/// The ref parameters let an implementation fill or replace the caller's record table or
		/// part list.
		/// </summary>
		QSSRESULT addItemProps(IQssCoreCtx qssCoreCtx, string itemId, Hashtable itemProps, Stream itemData, 
			ref Hashtable itemPropsRecord);
		QSSRESULT addItemParts(IQssCoreCtx qssCoreCtx, string itemId, string singlePartId, Hashtable itemProps, 
			Stream itemData, ref ArrayList itemParts);
		QSSRESULT getThreatReportDS(Hashtable itemProps, out DataSet threatReportDS);
		QSSRESULT addThreat(DataRow threatRow, ref Hashtable itemThreatRecord);
		/// <summary>
		/// Each of these three methods turns a record table back into the property table passed by
		/// ref.
		/// </summary>
		QSSRESULT getItemProps(Hashtable itemPropsRecord, ref Hashtable itemProps);
		QSSRESULT getItemPartProps(Hashtable itemPartPropsRecord, ref Hashtable itemPartProps);
		QSSRESULT getItemThreatProps(Hashtable threatPropsRecord, ref Hashtable threatProps);
	}

	public interface ISrcIDExtBase                                            // Base Interface
	{
		/// <summary>
		/// The plugin reports the integer source IDs it handles through this array.
		/// </summary>
		int[]     SourceIDHandled {get;}
		QSSRESULT init();
		QSSRESULT uninit();
	}
}
