/*
 * Builds the server side of the quarantine store and routes stored items through it. The
 * constructor opens the items store and the filters store, loads the source-id extensions, and
 * builds one core context that the input object and the item-management object share. It then runs
 * the discard queue once. A new item goes through QuarInput: the raw file is copied into the
 * discard queue's raw data directory, the extension chosen by the item's source id adds to the
 * property, part and threat records, and the records are inserted in a fixed order. Reads,
 * releases and deletes go through QuarManageItem, which looks up the item's source id and hands
 * the call to that extension. close shuts the parts down in the reverse order of opening.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Data;
using System.IO;
using LANDETRO.Common.ModuleContext;
using MEC;
using SelraNix.ML.QSS.DAL.QuarFilters;
using SelraNix.ML.QSS.SrcIDPlugins;

namespace SelraNix.ML.QSS.Server
{
	/// <summary>
	/// The quarantine-store core: opens the items and filters stores named in the program's
	/// .config (QuarStorePath, else ProductPath/QuarStoreFB; FBConnString, FBFiltersConnString)
	/// and loads the source-id extensions listed in QssSrcIDPlugins.xml. The back-end service
	/// publishes it over remoting as "QuarantineStore".
	/// </summary>
	public class QuarantineStore : MarshalByRefObject, IQuarantineStore
	{
		private IMcx m_mcx;
		private IItemsDal m_itemsDal;
		private IQssDalQuarFilters m_filters;
		private QssSrcIDPluginsManager m_plugins;
		/// <summary>
		/// The one context shared by m_input and m_manageItem, which carries the items store, the
		/// store path and the discard queue manager; addQuarItem also locks on it.
		/// </summary>
		private QssCoreCtx m_ctx;
		private QuarInput m_input;
		private QuarFilterManager m_filterManager;
		private QuarManageItem m_manageItem;

		public QuarantineStore()
		{
			// The logging context named QSSCore, with tracing on, is also handed to QuarInput,
			// QuarManageItem and the plug-in manager.
			m_mcx = new McxImpl("QSSCore");
			m_mcx.initContext(TRACERTYPE.TRACE_ON);

			// A QuarStorePath key in appSettings wins; when the key is missing the path becomes
			// ProductPath plus QuarStoreFB, and if ProductPath is also missing Path.Combine throws
			// and the constructor fails.
			string quarStorePath = ConfigurationSettings.AppSettings["QuarStorePath"];
			if (quarStorePath == null)
				quarStorePath = Path.Combine(ConfigurationSettings.AppSettings["ProductPath"], "QuarStoreFB");

			// The items store must initialise before anything else, because the core context and
			// both worker objects read and write through it; on failure the constructor throws
			// with the store path in the message.
			m_itemsDal = DAL.FB.QuarItems.QuarItemsFBDal.createItemsDalInstance();
			if (m_itemsDal.initQssDal() != QSSRESULT.RESULT_SUCCESS)
				throw new ApplicationException("The items store does not open: " + quarStorePath);
			m_filters = DAL.FB.QuarFilters.FbQuarFilters.createDalFiltersInstance();
			m_filters.initDalQuarFilters(new Hashtable());

			// Plug-ins are listed in QssSrcIDPlugins.xml and created through the factory name
			// createQssSrcIDPlugin; anything other than SUCCESS from loadPlugins aborts
			// construction.
			m_plugins = new QssSrcIDPluginsManager(m_mcx, "QssSrcIDPlugins.xml", "createQssSrcIDPlugin", null, new Hashtable());
			if (m_plugins.loadPlugins() != QSSRESULT.SUCCESS)
				throw new ApplicationException("The source-id extensions do not load");

			// The context is built only after the items store is open, since it wraps that store,
			// and both worker objects below receive this same instance.
			m_ctx = new QssCoreCtx(m_itemsDal, quarStorePath);
			m_input = new QuarInput(m_mcx, m_ctx, m_plugins);
			m_filterManager = new QuarFilterManager(m_filters);
			m_manageItem = new QuarManageItem(m_mcx, m_ctx, m_plugins);
			// Pending discards are processed once, after all wiring is in place and before the
			// store is returned to the service.
			m_ctx.QssDiscardQueueManager.processDiscardQueue();
			m_mcx.logDebugInfo("QuarantineStore::open " + quarStorePath + "...ok");
		}

		/// <summary>
		/// A null lifetime service means the remoting lease never expires, so the published object
		/// lives as long as its host.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public IQuarInput getQuarInput()
		{
			return m_input;
		}

		public IQuarFilterManager getQuarFilterManager()
		{
			return m_filterManager;
		}

		/// <summary>Reading, releasing and deleting stored items.</summary>
		public QuarManageItem getQuarManageItem()
		{
			return m_manageItem;
		}

		/// <summary>The filters store it opened.</summary>
		public IQssDalQuarFilters QuarFilters { get { return m_filters; } }

		/// <summary>The items store and the directory services, as the source-id extensions get them.</summary>
		public QssCoreCtx CoreCtx { get { return m_ctx; } }

		/// <summary>
		/// Shutdown runs in the reverse order of opening: the discard queue, then plug-ins, then
		/// filters, then the items store, which the others still use while closing.
		/// </summary>
		public void close()
		{
			m_ctx.QssDiscardQueueManager.close();
			m_plugins.uninitPlugins();
			m_filters.uninitDalQuarFilters();
			m_itemsDal.uninitQssDal();
		}
	}

	/// <summary>The filter definitions, from the filters store.</summary>
	public class QuarFilterManager : MarshalByRefObject, IQuarFilterManager
	{
		private IQssDalQuarFilters m_filters;

		public QuarFilterManager(IQssDalQuarFilters filters)
		{
			m_filters = filters;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// The remoting signature takes a ref, but the value comes from the store's out parameter,
		/// so anything the caller passed in is replaced.
		/// </summary>
		public QSSRESULT getFilterDefList(ref Hashtable filterDefList)
		{
			return m_filters.getFilterDefList(out filterDefList);
		}

		public QSSRESULT getFilterIdList(ref ArrayList filterIdList)
		{
			return m_filters.getFilterIdList(out filterIdList);
		}
	}

	/// <summary>
	/// Stores new items: the raw file is copied into the RawData folder, the source-id extension
	/// chosen by PROPID_ItemSourceId composes the records, and the items store inserts them.
	/// </summary>
	public class QuarInput : MarshalByRefObject, IQuarInput
	{
		private IMcx m_mcx;
		private QssCoreCtx m_ctx;
		private QssSrcIDPluginsManager m_plugins;

		public QuarInput(IMcx mcx, QssCoreCtx ctx, QssSrcIDPluginsManager plugins)
		{
			m_mcx = mcx;
			m_ctx = ctx;
			m_plugins = plugins;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		// one item is stored at a time: concurrent inserts from several callers (QssImport's
		// workers) left the embedded engine waiting for ever
		public QSSRESULT addQuarItem(Hashtable itemProps, string rawDataFilePath, ref string errorMessage)
		{
			// Locking on the shared context lets only one storeItem run at a time, across all
			// callers of this object and any other code that locks the same context.
			lock (m_ctx)
				return storeItem(itemProps, rawDataFilePath, ref errorMessage);
		}

		private QSSRESULT storeItem(Hashtable itemProps, string rawDataFilePath, ref string errorMessage)
		{
			// The item id comes from PROPID_ItemId when given. Otherwise it is a new upper-case
			// GUID wrapped in braces, a 38-character string.
			string itemId = itemProps[ItemSchema.PROPID_ItemId] == null ? "{" + Guid.NewGuid().ToString().ToUpper() + "}" : itemProps[ItemSchema.PROPID_ItemId].ToString();
			m_mcx.logDebugInfo("QuarInputImpl::addQuarItem " + itemId + "...");
			// Per QSSRESULT, RESULT_OK means the item is already present. The duplicate is
			// rejected before any file is copied, so nothing needs cleaning up.
			if (m_ctx.ItemsDal.isItemInStore(itemId) == QSSRESULT.RESULT_OK)
			{
				errorMessage = "Item " + itemId + " is already in the store";
				return QSSRESULT.QSSRESULT_NO_INSERT_DUPLICATE;
			}

			// Convert.ToInt32 turns a missing source id (null) into 0, so an item without one is
			// looked up as source id 0 and fails here unless a plug-in serves that id.
			int srcId = Convert.ToInt32(itemProps[ItemSchema.PROPID_ItemSourceId]);
			IQssSrcIDExt ext = m_plugins.getPlugin(srcId) as IQssSrcIDExt;
			if (ext == null)
			{
				errorMessage = "No source-id extension handles source id " + srcId;
				return QSSRESULT.RESULT_FAIL;
			}

			// The stored copy gets a fresh GUID name with a .raw extension, so the caller's file
			// name never collides. Only the bare name is recorded, relative to RawDataDir.
			string rawFile = Guid.NewGuid().ToString() + ".raw";
			string rawPath = Path.Combine(m_ctx.QssDiscardQueueManager.RawDataDir, rawFile);
			try
			{
				// File.Copy does not overwrite; if it throws, the catch below still deletes
				// rawPath, and File.Delete on a missing file does nothing.
				File.Copy(rawDataFilePath, rawPath);
				// The copy is opened read-only with shared reads and passed to each extension call
				// so they can parse it; the using block closes it before the method returns.
				using (FileStream itemData = new FileStream(rawPath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					DateTime delivery = itemProps[ItemSchema.PROPID_ItemDeliveryTime] == null ? DateTime.Now : Convert.ToDateTime(itemProps[ItemSchema.PROPID_ItemDeliveryTime]);
					int qssTime;
					// The store's own clock value, an int, becomes itemquarstoretime.
					m_ctx.ItemsDal.getQssTime(out qssTime);

					Hashtable record = new Hashtable();
					record["itemid"] = itemId;
					record["itempropsid"] = itemId;
					record["itemservername"] = itemProps[ItemSchema.PROPID_ItemServerName] == null ? Environment.MachineName : itemProps[ItemSchema.PROPID_ItemServerName];
					record["itemsubject"] = itemProps[ItemSchema.PROPID_ItemSubject];
					record["itemdeliverytime"] = delivery;
					// The delivery time is split into two columns: the date part is midnight of
					// that day; the time part keeps only the time of day on DateTime's first day.
					// A delivery at 14:30 gives 14:30 on that first day.
					record["itemdeliverydatepart"] = delivery.Date;
					record["itemdeliverytimepart"] = new DateTime(delivery.TimeOfDay.Ticks);
					record["itemsourceclassid"] = itemProps[ItemSchema.PROPID_ItemSourceClassId];
					record["itemsourceid"] = srcId;
					record["itemmultiparttype"] = itemProps[ItemSchema.PROPID_ItemMultiPartType];
					// When no threat report was supplied, an empty string is stored. The same null
					// test below decides whether threats are parsed at all.
					record["itemthreatreport"] = itemProps[ItemSchema.PROPID_ItemThreatReport] == null ? "" : itemProps[ItemSchema.PROPID_ItemThreatReport];
					record["itemquarstoretime"] = qssTime;
					// The extension may add or overwrite columns in record before it is inserted.
					ext.addItemProps(m_ctx, itemId, itemProps, itemData, ref record);

					// a single-part item's one part comes from the item's part properties
					string singlePartId = Guid.NewGuid().ToString();
					ArrayList parts = new ArrayList();
					Hashtable single = new Hashtable();
					single["itemid"] = itemId;
					single["partid"] = singlePartId;
					single["partindex"] = 0;
					single["partfilename"] = itemProps[ItemSchema.PROPID_PartFileName];
					single["partdisplayname"] = itemProps[ItemSchema.PROPID_PartDisplayName] == null ? itemProps[ItemSchema.PROPID_PartFileName] : itemProps[ItemSchema.PROPID_PartDisplayName];
					single["partcontenttype"] = itemProps[ItemSchema.PROPID_PartContentType];
					single["partcontentlength"] = itemProps[ItemSchema.PROPID_PartContentLength] == null ? itemData.Length : itemProps[ItemSchema.PROPID_PartContentLength];
					single["partrawdatafile"] = rawFile;
					parts.Add(single);
					// The extension may append more parts. itempartcount is the final count, so
					// two added parts give 3.
					ext.addItemParts(m_ctx, itemId, singlePartId, itemProps, itemData, ref parts);
					record["itempartcount"] = parts.Count;

					// threats, the top threat of each part and of the item
					ArrayList threats = new ArrayList();
					Hashtable partTopThreats = new Hashtable();
					Hashtable top = null;
					if (itemProps[ItemSchema.PROPID_ItemThreatReport] != null)
					{
						DataSet report;
						// The extension turns the report into a DataSet, and each row of its
						// "threat" table becomes one threat. DBNull values get defaults: a new
						// GUID for threatid, 0 for priority and "" for partid.
						ext.getThreatReportDS(itemProps, out report);
						foreach (DataRow row in report.Tables["threat"].Rows)
						{
							Hashtable threat = new Hashtable();
							threat["itemid"] = itemId;
							threat["partid"] = row["partid"] == DBNull.Value ? "" : row["partid"];
							threat["threatid"] = row["threatid"] == DBNull.Value ? Guid.NewGuid().ToString() : row["threatid"];
							threat["threatpluginid"] = row["threatpluginid"] == DBNull.Value ? null : row["threatpluginid"];
							threat["threatparentpluginid"] = row["threatparentpluginid"] == DBNull.Value ? null : row["threatparentpluginid"];
							threat["threatpriority"] = row["threatpriority"] == DBNull.Value ? 0 : row["threatpriority"];
							threat["threatdetail"] = row["threatdetail"] == DBNull.Value ? null : row["threatdetail"];
							threat["threaterror"] = row["threaterror"] == DBNull.Value ? null : row["threaterror"];
							ext.addThreat(row, ref threat);
							threats.Add(threat);
							// The item's top threat is the highest priority. A tie keeps the first
							// one seen because the test is strict, so priorities 2, 5, 5 pick the
							// first 5. The casts need threatpriority boxed as an int.
							if (top == null || (int)threat["threatpriority"] > (int)top["threatpriority"])
								top = threat;
							string partId = threat["partid"].ToString();
							// Only threats with a non-empty part id compete for a part's top
							// threat; one with "" counts only toward the item's top threat.
							if (partId.Length > 0 && (!partTopThreats.ContainsKey(partId) || (int)threat["threatpriority"] > (int)((Hashtable)partTopThreats[partId])["threatpriority"]))
								partTopThreats[partId] = threat;
						}
					}
					if (top != null)
					{
						record["itemtopthreatpluginid"] = top["threatpluginid"];
						record["itemtopthreatparentpluginid"] = top["threatparentpluginid"];
						record["itemtopthreaterror"] = top["threatdetail"];
					}
					// One threat-part row is made per part that has at least one threat, carrying
					// that part's top threat.
					ArrayList threatParts = new ArrayList();
					foreach (Hashtable threat in partTopThreats.Values)
					{
						Hashtable threatPart = new Hashtable();
						threatPart["itemid"] = itemId;
						threatPart["partid"] = threat["partid"];
						threatPart["parttopthreatpluginid"] = threat["threatpluginid"];
						threatPart["parttopthreatdetail"] = threat["threatdetail"];
						threatParts.Add(threatPart);
					}

					// The quaritems row ties the item id to its raw data file, with an empty bag
					// file and encode type 0.
					Hashtable item = new Hashtable();
					item["itemid"] = itemId;
					item["itempropsid"] = itemId;
					item["itemrawbagfile"] = "";
					item["itemrawdatafile"] = rawFile;
					item["itemrawdataencodetype"] = 0;

					// Inserts run props, parts, threats, threat parts, then the quaritems row,
					// each only if the one before succeeded. Threats and threat parts are skipped
					// when empty. Any failure throws into the catch below.
					QSSRESULT ret = m_ctx.ItemsDal.insertItemProps(record, srcId);
					if (ret == QSSRESULT.RESULT_SUCCESS)
						ret = m_ctx.ItemsDal.insertItemParts(parts, srcId);
					if (ret == QSSRESULT.RESULT_SUCCESS && threats.Count > 0)
						ret = m_ctx.ItemsDal.insertItemThreats(threats, srcId);
					if (ret == QSSRESULT.RESULT_SUCCESS && threatParts.Count > 0)
						ret = m_ctx.ItemsDal.insertItemThreatParts(threatParts, srcId);
					if (ret == QSSRESULT.RESULT_SUCCESS)
						ret = m_ctx.ItemsDal.insertQuarItem(item);
					if (ret != QSSRESULT.RESULT_SUCCESS)
						throw new ApplicationException("The items store refused the item: " + ret);
				}
				m_mcx.logDebugInfo("QuarInputImpl::addQuarItem " + itemId + "...ok");
				return QSSRESULT.RESULT_SUCCESS;
			}
			catch (Exception e)
			{
				// On any exception the caller gets the message text and RESULT_FAIL, and the
				// copied raw file is deleted.
				m_mcx.logDebugError("QuarInputImpl::addQuarItem " + itemId + " EXCEPTION " + e);
				errorMessage = e.Message;
				File.Delete(rawPath);
				return QSSRESULT.RESULT_FAIL;
			}
		}
	}

	/// <summary>
	/// Reading, releasing and deleting stored items: each operation goes to the source-id
	/// extension that handles the item's source id, which calls back getItemProps,
	/// getItemPartProps and discardItem.
	/// </summary>
	public class QuarManageItem : MarshalByRefObject, IQuarManageItemBase
	{
		private IMcx m_mcx;
		private QssCoreCtx m_ctx;
		private QssSrcIDPluginsManager m_plugins;

		public QuarManageItem(IMcx mcx, QssCoreCtx ctx, QssSrcIDPluginsManager plugins)
		{
			m_mcx = mcx;
			m_ctx = ctx;
			m_plugins = plugins;
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Resolves the item's source id through the items store, then the plug-in for it. It
		/// returns null when either lookup fails, and callers map null to their own failure code.
		/// </summary>
		private IQssSrcIDExt extension(string itemId)
		{
			int srcId;
			if (m_ctx.ItemsDal.getItemSourceID(itemId, out srcId) != QSSRESULT.RESULT_SUCCESS)
				return null;
			return m_plugins.getPlugin(srcId) as IQssSrcIDExt;
		}

		/// <summary>
		/// The item's record under the store's column names, its base properties under their
		/// PROPID_ keys, and the extension's properties.
		/// </summary>
		public QSSRESULT getItemProps(string itemId, out Hashtable itemProps)
		{
			itemProps = null;
			Hashtable record;
			QSSRESULT ret;
			try
			{
				// Exceptions from the items store become RESULT_FAIL, with itemProps left null.
				ret = m_ctx.ItemsDal.getItemProps(itemId, out record);
			}
			catch (Exception e)
			{
				m_mcx.logDebugError("QuarManageItemImpl::getItemProps " + itemId + " EXCEPTION " + e);
				return QSSRESULT.RESULT_FAIL;
			}
			if (ret != QSSRESULT.RESULT_SUCCESS)
				return ret;
			// The result keeps every column under its store name and adds the base properties
			// again under their PROPID_ keys. The extension then sees both the raw record and this
			// table.
			itemProps = new Hashtable(record);
			itemProps[ItemSchema.PROPID_ItemId] = record["itemid"];
			itemProps[ItemSchema.PROPID_ItemServerName] = record["itemservername"];
			itemProps[ItemSchema.PROPID_ItemSubject] = record["itemsubject"];
			itemProps[ItemSchema.PROPID_ItemDeliveryTime] = record["itemdeliverytime"];
			itemProps[ItemSchema.PROPID_ItemSourceClassId] = record["itemsourceclassid"];
			itemProps[ItemSchema.PROPID_ItemSourceId] = record["itemsourceid"];
			itemProps[ItemSchema.PROPID_ItemMultiPartType] = record["itemmultiparttype"];
			itemProps[ItemSchema.PROPID_ItemThreatReport] = record["itemthreatreport"];
			itemProps[ItemSchema.PROPID_ItemPartCount] = record["itempartcount"];
			// The source id is read from the record already fetched, so extension() and its second
			// lookup are not needed here.
			IQssSrcIDExt ext = m_plugins.getPlugin(Convert.ToInt32(record["itemsourceid"])) as IQssSrcIDExt;
			return ext == null ? QSSRESULT.RESULT_FAIL : ext.getItemProps(record, ref itemProps);
		}

		public QSSRESULT getItemPartProps(string itemId, int partIndex, ref Hashtable itemPartProps)
		{
			Hashtable record;
			QSSRESULT ret = m_ctx.ItemsDal.getItemPartProps(itemId, partIndex, out record);
			if (ret != QSSRESULT.RESULT_SUCCESS)
				return ret;
			// The caller's table is replaced, not merged. Display name and content type go under
			// PROPNAME_ keys; file name and content length go under PROPID_ keys.
			itemPartProps = new Hashtable(record);
			itemPartProps[ItemSchema.PROPNAME_PartDisplayName] = record["partdisplayname"];
			itemPartProps[ItemSchema.PROPNAME_PartContentType] = record["partcontenttype"];
			itemPartProps[ItemSchema.PROPID_PartFileName] = record["partfilename"];
			itemPartProps[ItemSchema.PROPID_PartContentLength] = record["partcontentlength"];
			IQssSrcIDExt ext = extension(itemId);
			return ext == null ? QSSRESULT.RESULT_FAIL : ext.getItemPartProps(record, ref itemPartProps);
		}

		public QSSRESULT discardItem(string itemId)
		{
			// Discarding needs no extension; it goes straight to the discard queue manager.
			return m_ctx.QssDiscardQueueManager.discardItem(itemId);
		}

		public QSSRESULT getItemData(string itemId, out Stream itemData)
		{
			// The output is set to null first, so a caller sees null whenever no extension is
			// found.
			itemData = null;
			IQssSrcIDExt ext = extension(itemId);
			return ext == null ? QSSRESULT.QSS_EXT_FAILED_RESYNCH : ext.getItemData(this, m_ctx, itemId, out itemData);
		}

		public QSSRESULT getItemPartData(string itemId, int partIndex, out Stream itemPartData)
		{
			itemPartData = null;
			IQssSrcIDExt ext = extension(itemId);
			return ext == null ? QSSRESULT.QSS_EXT_FAILED_RESYNCH : ext.getItemPartData(this, m_ctx, itemId, partIndex, out itemPartData);
		}

		/// <summary>addparams "action": approve, stripapprove or deletenotify; none releases.</summary>
		public QSSRESULT approveItem(string itemId, Hashtable addparams)
		{
			// Passing this lets the extension call back into getItemProps, getItemPartProps and
			// discardItem while it handles the request.
			IQssSrcIDExt ext = extension(itemId);
			return ext == null ? QSSRESULT.QSS_EXT_FAILED_RESYNCH : ext.approveItem(this, m_ctx, itemId, addparams);
		}

		public QSSRESULT resubmitItem(string itemId, Hashtable addparams)
		{
			IQssSrcIDExt ext = extension(itemId);
			return ext == null ? QSSRESULT.QSS_EXT_FAILED_RESYNCH : ext.resubmitItem(this, m_ctx, itemId, addparams);
		}
	}
}
