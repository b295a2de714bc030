/*
 * Constant URI keys that name the properties of a mail item and of its parts. The PROPID_
 * constants are distinct keys. Several PROPNAME_ constants equal a PROPID_ value and so name the
 * same property under either constant, while the others add keys of their own.
 */
namespace MEC
{
	/// <summary>
	/// The keys of an item's properties, one value per key for every part.
	/// </summary>
	public static class ItemSchema
	{
		/// <summary>
		/// Every key shares one base URI. The last segment is the lowercased name without its Item
		/// prefix, e.g. PROPID_ItemAddrTo ends in "addrto", while Part keys keep the prefix, as in
		/// "partcontentlength".
		/// </summary>
		public const string PROPID_DKIM_SIGNED = "http://schemas.landetro.com/selranix/item/dkimsigned";
		public const string PROPID_ItemAddrCc = "http://schemas.landetro.com/selranix/item/addrcc";
		public const string PROPID_ItemAddrTo = "http://schemas.landetro.com/selranix/item/addrto";
		public const string PROPID_ItemDatabaseName = "http://schemas.landetro.com/selranix/item/databasename";
		public const string PROPID_ItemDeliveryTime = "http://schemas.landetro.com/selranix/item/deliverytime";
		public const string PROPID_ItemDisplayCc = "http://schemas.landetro.com/selranix/item/displaycc";
		public const string PROPID_ItemDisplayTo = "http://schemas.landetro.com/selranix/item/displayto";
		public const string PROPID_ItemFolderName = "http://schemas.landetro.com/selranix/item/foldername";
		public const string PROPID_ItemId = "http://schemas.landetro.com/selranix/item/id";
		public const string PROPID_ItemMailboxName = "http://schemas.landetro.com/selranix/item/mailboxname";
		public const string PROPID_ItemMultiPartType = "http://schemas.landetro.com/selranix/item/multiparttype";
		public const string PROPID_ItemPartCount = "http://schemas.landetro.com/selranix/item/partcount";
		public const string PROPID_ItemRawDataFile = "http://schemas.landetro.com/selranix/item/rawdatafile";
		public const string PROPID_ItemReceivedByAddrType = "http://schemas.landetro.com/selranix/item/receivedbyaddrtype";
		public const string PROPID_ItemReceivedByEmailAddress = "http://schemas.landetro.com/selranix/item/receivedbyemailaddress";
		public const string PROPID_ItemReceivedByName = "http://schemas.landetro.com/selranix/item/receivedbyname";
		public const string PROPID_ItemScanDirection = "http://schemas.landetro.com/selranix/item/scandirection";
		public const string PROPID_ItemScanResult = "http://schemas.landetro.com/selranix/item/scanresult";
		public const string PROPID_ItemSenderAddrType = "http://schemas.landetro.com/selranix/item/senderaddrtype";
		public const string PROPID_ItemSenderEmailAddress = "http://schemas.landetro.com/selranix/item/senderemailaddress";
		public const string PROPID_ItemSenderName = "http://schemas.landetro.com/selranix/item/sendername";
		public const string PROPID_ItemSentRepresentingAddrType = "http://schemas.landetro.com/selranix/item/sentrepresentingaddrtype";
		public const string PROPID_ItemSentRepresentingEmailAddress = "http://schemas.landetro.com/selranix/item/sentrepresentingemailaddress";
		public const string PROPID_ItemSentRepresentingName = "http://schemas.landetro.com/selranix/item/sentrepresentingname";
		public const string PROPID_ItemServerName = "http://schemas.landetro.com/selranix/item/servername";
		public const string PROPID_ItemSourceClassId = "http://schemas.landetro.com/selranix/item/sourceclassid";
		public const string PROPID_ItemSourceId = "http://schemas.landetro.com/selranix/item/sourceid";
		public const string PROPID_ItemSubject = "http://schemas.landetro.com/selranix/item/subject";
		public const string PROPID_ItemSubmitTime = "http://schemas.landetro.com/selranix/item/submittime";
		public const string PROPID_ItemThreatReport = "http://schemas.landetro.com/selranix/item/threatreport";
		public const string PROPID_ItemUrlName = "http://schemas.landetro.com/selranix/item/urlname";
		/// <summary>
		/// Keys with the Part prefix describe a single part of an item rather than the whole item.
		/// </summary>
		public const string PROPID_PartContentLength = "http://schemas.landetro.com/selranix/item/partcontentlength";
		public const string PROPID_PartContentType = "http://schemas.landetro.com/selranix/item/partcontenttype";
		public const string PROPID_PartDisplayName = "http://schemas.landetro.com/selranix/item/partdisplayname";
		public const string PROPID_PartFileName = "http://schemas.landetro.com/selranix/item/partfilename";

		/// <summary>
		/// These aliases are equal strings, so a lookup with PROPNAME_ItemId or PROPID_ItemId finds
		/// the same entry. Being const, their values are compiled into the code that uses them.
		/// </summary>
		public const string PROPNAME_ItemDeliveryTime = PROPID_ItemDeliveryTime;
		public const string PROPNAME_ItemId = PROPID_ItemId;
		/// <summary>
		/// A key with no PROPID_ counterpart. It differs from PROPNAME_ItemId only in its last
		/// segment, "idshort" against "id", so the two keys never collide.
		/// </summary>
		public const string PROPNAME_ItemIdShort = "http://schemas.landetro.com/selranix/item/idshort";
		public const string PROPNAME_ItemSubject = PROPID_ItemSubject;
		public const string PROPNAME_ItemTopThreatError = "http://schemas.landetro.com/selranix/item/topthreaterror";
		public const string PROPNAME_ItemTopThreatPlugInDisplayName = "http://schemas.landetro.com/selranix/item/topthreatplugindisplayname";
		public const string PROPNAME_ItemTopThreatPlugInId = "http://schemas.landetro.com/selranix/item/topthreatpluginid";
		public const string PROPNAME_PartContentType = PROPID_PartContentType;
		public const string PROPNAME_PartDisplayName = PROPID_PartDisplayName;
		public const string PROPNAME_ThreatInfringedRuleId = "http://schemas.landetro.com/selranix/item/threatinfringedruleid";
	}
}
