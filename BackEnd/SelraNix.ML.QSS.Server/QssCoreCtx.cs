using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Threading;
using LANDETRO.Common.ModuleContext;
using MEC;
using MEC.TicketManager.Base;

namespace SelraNix.ML.QSS.Server
{
	/// <summary>
	/// What the quarantine-store core hands to the source-id plug-ins.
	/// </summary>
	public class QssCoreCtx : IQssCoreCtx
	{
		private IQssDirectoryServices m_dirsvc;
		private IItemsDal m_itemsDal;
		private RawDataDal m_rawDataDal;
		private QssDiscardQueueManager m_discard;
		private QssContextManager m_context;
		private QuarTicketManager m_tickets;

		public QssCoreCtx(IItemsDal itemsDal, string quarStorePath)
		{
			m_itemsDal = itemsDal;
			m_dirsvc = new QssDirectoryServices();
			m_rawDataDal = new RawDataDal(itemsDal);
			m_discard = new QssDiscardQueueManager(itemsDal, Path.Combine(quarStorePath, "RawData"));
			m_context = new QssContextManager();
			m_tickets = new QuarTicketManager(Path.Combine(Path.Combine(quarStorePath, "TicketMan"), "tickman.key"));
		}

		public IQssDirectoryServices QssDirectoryServices { get { return m_dirsvc; } }
		public IItemsDal ItemsDal { get { return m_itemsDal; } }
		public RawDataDal RawDataDal { get { return m_rawDataDal; } }
		public QssDiscardQueueManager QssDiscardQueueManager { get { return m_discard; } }
		public QssContextManager QssContextManager { get { return m_context; } }
		public QuarTicketManager QuarTicketManager { get { return m_tickets; } }
	}

	/// <summary>
	/// The service's settings the plug-ins read: the SMTP virtual server whose pickup folder
	/// releases go to (appSetting SmtpSvcInstance, default 1).
	/// </summary>
	public class QssContextManager
	{
		public int SmtpSvcInstance
		{
			get
			{
				string instance = ConfigurationSettings.AppSettings["SmtpSvcInstance"];
				return instance == null ? 1 : Convert.ToInt32(instance);
			}
		}
	}

	/// <summary>
	/// The items' raw data: one file per item in the store's RawData folder.
	/// </summary>
	public class RawDataDal
	{
		private IItemsDal m_itemsDal;

		public RawDataDal(IItemsDal itemsDal)
		{
			m_itemsDal = itemsDal;
		}

		public QSSRESULT getRawData(string itemId, out Stream rawData)
		{
			rawData = null;
			string file = m_itemsDal.getFullFilename(itemId);
			if (file.Length == 0 || !File.Exists(file))
				return QSSRESULT.RESULT_FAIL;
			rawData = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
			return QSSRESULT.RESULT_SUCCESS;
		}
	}

	/// <summary>
	/// Deletes what the store no longer needs: discarded items (their raw file and metadata) and
	/// the temporary files the plug-ins queue. Files whose id is leased by an open
	/// QssMonitoredStream are kept until the lease ends. The queue is worked every minute and
	/// after each discard.
	/// </summary>
	public class QssDiscardQueueManager
	{
		private IItemsDal m_itemsDal;
		private string m_rawDataDir;
		private Hashtable m_leases = new Hashtable();
		private ArrayList m_vparts = new ArrayList();
		private Timer m_timer;

		public QssDiscardQueueManager(IItemsDal itemsDal, string rawDataDir)
		{
			m_itemsDal = itemsDal;
			m_rawDataDir = rawDataDir;
			m_timer = new Timer(delegate(object o) { processDiscardQueue(); }, null, 60000, 60000);
		}

		public string RawDataDir
		{
			get { return m_rawDataDir; }
		}

		public void addLease(string id)
		{
			lock (this)
				m_leases[id] = (m_leases.ContainsKey(id) ? (int)m_leases[id] : 0) + 1;
		}

		public void releaseLease(string id)
		{
			lock (this)
			{
				if (!m_leases.ContainsKey(id))
					return;
				if ((int)m_leases[id] <= 1)
					m_leases.Remove(id);
				else
					m_leases[id] = (int)m_leases[id] - 1;
			}
		}

		/// <summary>Queues a temporary file of the RawData folder for deletion under an id.</summary>
		public void queueDiscardVPartRequest(string id, string fileName)
		{
			lock (this)
				m_vparts.Add(new string[] { id, Path.Combine(m_rawDataDir, fileName) });
		}

		/// <summary>Moves an item to the discard queue and works the queue.</summary>
		public QSSRESULT discardItem(string itemId)
		{
			QSSRESULT ret = m_itemsDal.moveItemToDiscardQueue(itemId);
			processDiscardQueue();
			return ret;
		}

		public void processDiscardQueue()
		{
			lock (this)
			{
				foreach (string[] vpart in (ArrayList)m_vparts.Clone())
				{
					if (m_leases.ContainsKey(vpart[0]))
						continue;
					try
					{
						File.Delete(vpart[1]);
						m_vparts.Remove(vpart);
					}
					catch (IOException e)
					{
						System.Diagnostics.Trace.WriteLine("discard " + vpart[1] + ": " + e.Message, "QssDiscardQueueManager");
					}
				}

				ArrayList items;
				if (m_itemsDal.getQuarDiscardQueue(out items) != QSSRESULT.RESULT_SUCCESS)
					return;
				foreach (string itemId in items)
				{
					if (m_leases.ContainsKey(itemId))
						continue;
					Hashtable item;
					if (m_itemsDal.getQuarDiscardItem(itemId, out item) != QSSRESULT.RESULT_SUCCESS)
						continue;
					if (item["itemrawdatafile"] != null && item["itemrawdatafile"].ToString().Length > 0)
						File.Delete(Path.Combine(m_rawDataDir, item["itemrawdatafile"].ToString()));
					m_itemsDal.doQuarDiscardItemMetaData(itemId);
				}
			}
		}
	}

	/// <summary>
	/// Display texts of an item's sender and recipients: "name [TYPE:address]" for the sender, the
	/// display names (else the addresses) of the To and Cc recipients.
	/// </summary>
	public class QssDirectoryServices : IQssDirectoryServices
	{
		public string composedisplaysrc(Hashtable sourceProps)
		{
			string name = Convert.ToString(sourceProps[ItemSchema.PROPID_ItemSenderName]);
			string type = Convert.ToString(sourceProps[ItemSchema.PROPID_ItemSenderAddrType]);
			string address = Convert.ToString(sourceProps[ItemSchema.PROPID_ItemSenderEmailAddress]);
			if (address.Length == 0)
				return name;
			return (name + " [" + (type.Length == 0 ? "SMTP" : type) + ":" + address + "]").TrimStart();
		}

		public string composedisplaydst(Hashtable destProps)
		{
			string to = recipients(destProps, ItemSchema.PROPID_ItemDisplayTo, ItemSchema.PROPID_ItemAddrTo);
			string cc = recipients(destProps, ItemSchema.PROPID_ItemDisplayCc, ItemSchema.PROPID_ItemAddrCc);
			return cc.Length == 0 ? to : to + "; " + cc;
		}

		private string recipients(Hashtable props, string displayKey, string addrKey)
		{
			string display = Convert.ToString(props[displayKey]).Trim();
			if (display.Length > 0)
				return display;
			// "SMTP:a@b;SMTP:c@d;" gives "a@b; c@d"
			ArrayList addresses = new ArrayList();
			foreach (string entry in Convert.ToString(props[addrKey]).Split(';'))
			{
				string a = entry.Trim();
				if (a.Length > 0)
					addresses.Add(a.IndexOf(':') >= 0 ? a.Substring(a.IndexOf(':') + 1) : a);
			}
			return String.Join("; ", (string[])addresses.ToArray(typeof(string)));
		}
	}
}
