/*
 * Holds one stored filter's settings as a serializable value object whose properties all read
 * straight from private fields: id, display name, system flag, auto-purge and RSS feed options,
 * and the encoded filter and spam-filter strings.
 */
using System;

namespace SelraNix.ML.QSS
{
	public interface IQuarFilterDef
	{
		string FilterId { get; }
		string FilterDisplayName { get; }
		/// <summary>
		/// SysFilter and FilterDefString are the only members with setters, so they are the only
		/// settings that can change after construction.
		/// </summary>
		bool SysFilter { get; set; }
		string FilterDefString { get; set; }
		bool AutoPurgeEnabled { get; }
		int AutoPurgeInterval { get; }
		bool RssFeedEnabled { get; }
		int RssFeedUpdateInterval { get; }
		int RssFeedMaxItems { get; }
		bool RssPrivacyGuidEnabled { get; }
		string RssPrivacyGuid { get; }
		string SpamFilterDefString { get; }
	}

	/// <summary>
	/// A stored filter definition; passed by value to remote clients.
	/// </summary>
	[Serializable]
	public class QuarFilterDef : IQuarFilterDef
	{
		private string m_FilterId;
		/// <summary>
		/// String fields other than the id start empty rather than null, so a definition built from
		/// the id alone reads empty strings, false flags and zero counts.
		/// </summary>
		private string m_FilterDisplayName = "";
		private bool m_SysFilter;
		private string m_FilterDefString = "";
		private bool m_AutoPurgeEnabled;
		private int m_AutoPurgeInterval;
		private bool m_RssFeedEnabled;
		private int m_RssFeedUpdateInterval;
		private int m_RssFeedMaxItems;
		private bool m_RssPrivacyGuidEnabled;
		private string m_RssPrivacyGuid = "";
		private string m_SpamFilterDefString = "";

		public QuarFilterDef(string id)
		{
			m_FilterId = id;
		}

		/// <summary>
		/// The two definition strings come last in the parameter list, after the guid, unlike their
		/// place among the fields, so callers must pass them in this order.
		/// </summary>
		public QuarFilterDef(string id, string name, bool sys, bool autoPurge, int autoPurgeInterval, bool rss, int rssUpdateInterval,
			int rssMaxItems, bool guidFlag, string guid, string defString, string spamDefString)
		{
			m_FilterId = id;
			m_FilterDisplayName = name;
			m_SysFilter = sys;
			m_AutoPurgeEnabled = autoPurge;
			m_AutoPurgeInterval = autoPurgeInterval;
			m_RssFeedEnabled = rss;
			m_RssFeedUpdateInterval = rssUpdateInterval;
			m_RssFeedMaxItems = rssMaxItems;
			m_RssPrivacyGuidEnabled = guidFlag;
			m_RssPrivacyGuid = guid;
			m_FilterDefString = defString;
			m_SpamFilterDefString = spamDefString;
		}

		public string FilterId { get { return m_FilterId; } }
		public string FilterDisplayName { get { return m_FilterDisplayName; } }
		public bool SysFilter { get { return m_SysFilter; } set { m_SysFilter = value; } }
		/// <summary>
		/// SaveToFilterDef on the filter classes replaces this string with the codec's encoding of
		/// the filter.
		/// </summary>
		public string FilterDefString { get { return m_FilterDefString; } set { m_FilterDefString = value; } }
		public bool AutoPurgeEnabled { get { return m_AutoPurgeEnabled; } }
		public int AutoPurgeInterval { get { return m_AutoPurgeInterval; } }
		public bool RssFeedEnabled { get { return m_RssFeedEnabled; } }
		public int RssFeedUpdateInterval { get { return m_RssFeedUpdateInterval; } }
		public int RssFeedMaxItems { get { return m_RssFeedMaxItems; } }
		public bool RssPrivacyGuidEnabled { get { return m_RssPrivacyGuidEnabled; } }
		public string RssPrivacyGuid { get { return m_RssPrivacyGuid; } }
		public string SpamFilterDefString { get { return m_SpamFilterDefString; } }
	}
}
