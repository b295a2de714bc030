/*
 * Links a mail source to the quarantine store. When an item is quarantined, the raw message is
 * parsed with the native MIME library to build one record per leaf body part, and selected item
 * properties are copied into store records. When the item is later viewed, approved, resubmitted
 * or deleted, the raw data is read back, reshaped and acted on. init must run first, because every
 * MIME parse passes the context handle that init places in m_ctxmime; uninit releases it. Approval
 * and resubmission both end in returnItemToSource, which writes an envelope file into a pickup
 * directory and then discards the item. Items whose source class ID is 20 hold named streams as
 * top-level MIME children, picked by their StreamName or StreamAlias header.
 */
using System;
using System.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Data;
using System.Runtime.InteropServices;
using LANDETRO.Common.ModuleContext;

// MIME SDK Nested Assemblies
using LANDETRO.MimeCOM;

// MailEssentials Assemblies
using MailEssentials.Utilities.NativeWrappers.Mime;

// CS Assemblies
using SelraNix.ML.QSS;
using SelraNix.ML.QSS.SrcIDPlugins;
using MEC;
using MEC.ConfigurationServices;
using MEC.NotificationServices;
using MEC.QAS;
using MEC.TicketManager.Base;
using static MEC.ItemSchema;

namespace SelraNix.ML.QSS.SrcIDExt.MSec
{
    /// <summary>
    /// State kept between calls on one instance: the tracer, the MIME context handle, the remote
    /// service proxies fetched on first use, and the cached exchange mode with its pickup path.
    /// </summary>
    public class MSecSrcIDExt : IQssSrcIDExt
    {

        // constructor
        public MSecSrcIDExt()
        {
            // mcx is created once per instance, and every method in the class logs through it.
            // initContext sends its output to the debug-viewer tracer.
            mcx = new McxImpl("QSSMSecPlugin");
            mcx.initContext(TRACERTYPE.TRACER_DBGVIEW);	// trace level to dbgview
            mcx.logDebugInfo("MSec Plugin Loaded.....");
            
        }


        //============================================================
        // 
        //    ISrcIDExtBase
        //
        //============================================================
        IMcx                mcx;

        /// <summary>
        /// Size in bytes of every copy buffer and of the FileStream buffers in this class. 51200 is
        /// 50 × 1024, so a 120000-byte item is copied in three reads of 51200, 51200 and 17600
        /// bytes.
        /// </summary>
        const int           DAL_READWRITEBUFFER = 51200;

        /// <summary>
        /// Values of the item's multipart-type property. Type 0 is served as whole raw data and
        /// gets no part records. Types 1 and 2 are parsed into part records. When the whole item is
        /// fetched, type 2 is also converted by getItemMultiPartRfc822UuencodeData.
        /// </summary>
        const int           MULTIPARTTYPE_SINGLEPART_SINGLEATTACHMENT = 0;
        const int           MULTIPARTTYPE_SINGLEPART = 1;
        const int           MULTIPARTTYPE_INTERNET_RFC822_UUENCODE = 2;

        /// <summary>
        /// Remote proxies, each fetched through RemotingActivator when first needed and then kept.
        /// ruleDb serves GetLocalDomains and the exchange-mode lookup; that lookup fetches a new
        /// proxy each time modeexch is unset. confServices serves sendDeleteNotification, and
        /// notServices sends its notification.
        /// </summary>
        IRuleDb             ruleDb;
        INotificationServices notServices;
        IRuleDb             confServices;

        /// <summary>
        /// Matches 'SMTP:', a local part, '@', a domain, and a closing ';'. The local part is
        /// either a run of characters without brackets, commas, semicolons, colons, spaces, '@' or
        /// quotes, or a quoted string. The domain is letters, digits, dots and hyphens. Callers cut
        /// each match with Substring(5, Length - 6), dropping the five-character prefix and the
        /// trailing ';', so a 20-character match yields 14 characters. An entry without the closing
        /// ';' gives no match.
        /// </summary>
        Regex               _regx = new Regex(@"SMTP:([^\<\>\(\)\[\]\,\;\:\s\@\""]+|\""[^\\\""]+\"")@[\-\.a-zA-Z0-9]+[\.\-a-zA-Z0-9]*;");

        /// <summary>
        /// The fixed list returned by SourceIDHandled. The property returns the array itself, not a
        /// copy.
        /// </summary>
        int []				idshandled = {1,2,4,51,52,53,54,101,102,151,154};
        public int [] SourceIDHandled
        {
            get { return idshandled; }
        }
        /// <summary>
        /// Cached MODEXCH rule value. returnItemToSource reads the rules when the value is below
        /// zero. It sets the value back to -1 when looking up the pickup directory throws, so the
        /// next call reads the rules again. Values of 3 or more send output to pathToPickup without
        /// dot-stuffing; lower values use the SMTP service pickup folder.
        /// </summary>
        int					modeexch = -1;				// -1 not-initialised yet, to enable rule reading
        /// <summary>
        /// Filled from REPLAYDIRECTORYPATH only when MODEXCH is read as 3 or more; otherwise it
        /// stays empty.
        /// </summary>
        string				pathToPickup = String.Empty;// used in mode 3

        /// <summary>
        /// Native MIME context handle, filled by MimeFactory.InitW in init and released in uninit.
        /// Every CreateMimeMessage call in the class passes it, so init must run before any method
        /// that parses a message.
        /// </summary>
        IntPtr				               m_ctxmime;

        // 
        // ISrcIDExtBase INITIALISATION
        //
        public QSSRESULT init()
        {
            // mime dir = product dir + \temp
            string productPath = System.Configuration.ConfigurationSettings.AppSettings["ProductPath"];
            // The MIME library is given <ProductPath>\Temp as its folder. If the ProductPath
            // setting is missing, Path.Combine throws ArgumentNullException, so init fails by
            // exception rather than by a result code.
            string mimePath = Path.Combine(productPath,"Temp");
            // InitW writes the new context into m_ctxmime by reference. init reports success
            // without checking anything that InitW returns.
            MimeFactory.InitW(mimePath, ref m_ctxmime);

            mcx.logDebugInfo("MSec Plugin..... init ok");
            return QSSRESULT.QSS_EXT_SUCCESS;
        }

        //
        // ISrcIDExtBase UN-INITIALISATION
        //
        public QSSRESULT uninit()
        {
            // Releases the context created in init. The m_ctxmime field keeps its old value
            // afterwards.
            MimeFactory.Uninit(m_ctxmime);

            mcx.logDebugInfo("MSec Plugin..... uninit ok");
            return QSSRESULT.QSS_EXT_SUCCESS;
        }


        //============================================================
        // 
        //    IQssSrcIDExt
        //
        //============================================================


        //
        // IQssSrcIDExt addItemParts
        //
        public QSSRESULT addItemParts(IQssCoreCtx qssCoreCtx, String itemId, String singlePartId, Hashtable itemProps, Stream itemRawData, ref ArrayList itemPartsRecords)
        {
            // Builds one record per leaf body part so the store can list and later fetch parts.
            // Records are built only for multipart types 1 and 2; for any other value,
            // itemPartsRecords stays exactly as the caller passed it. An exception is logged with
            // the item ID and the raw-data length, then rethrown to the caller.
            try
            {
                // This is an unboxing cast. The stored value must be a boxed UInt32, or an
                // InvalidCastException is thrown. A missing key yields null and a
                // NullReferenceException. Both are handled by the outer catch, which logs and
                // rethrows.
                UInt32 multiparttype = (UInt32)itemProps[ItemSchema.PROPID_ItemMultiPartType];

                if ((multiparttype == MULTIPARTTYPE_SINGLEPART) || (multiparttype == MULTIPARTTYPE_INTERNET_RFC822_UUENCODE))
                {
                    // gather all item parts in one place
                    itemPartsRecords = new ArrayList();

                    IMimeMessage msgFromStream = MimeFactory.CreateMimeMessage(m_ctxmime);
                    // Rewinding makes the whole stream parse, whatever position the caller left it
                    // at. The MIME library reads it through the ManagedIStream COM wrapper.
                    itemRawData.Position = 0;
                    itemRawData.Flush();
                    msgFromStream.Load(new ManagedIStream(itemRawData));

                    IMimeEntity m = (IMimeEntity)msgFromStream;

                    // 5.3.1C, see if it is TNEF decomposed by SelraNix and pickup the subsequent MIME email
                    String stype = "10";
                    // The source class ID defaults to "10" and is compared as text, so a stored
                    // int 20 and a string "20" both select the TNEF path. A conversion failure is
                    // only logged and leaves the default.
                    try
                    {
                        if (itemProps.ContainsKey(ItemSchema.PROPID_ItemSourceClassId))
                        {
                            Object otype = itemProps[ItemSchema.PROPID_ItemSourceClassId];
                            if (otype != null) { stype = Convert.ToString(otype); }
                        }
                    }
                    catch (Exception te)
                    {
                        mcx.logDebugInfo("QuarInputImpl::addQuarItem::Exception " + te);
                    }
                    // if TNEF, pickup the relevant MIME
                    Object mimeData = null;
                    // For source class 20, the top-level children are named streams. The child
                    // whose first StreamName value, trimmed, is "STMMIME" is loaded as its own
                    // message and replaces m, so parts are enumerated from that inner message. If
                    // no child matches, the outer message is enumerated as it is.
                    if (stype == "20")
                    {
                        for (int i = 0; i < m.Children.Length; i++)
                        {
                            IMimeEntity c = m.Children[i];
                            IHeaderCollection h = c.GetHeader("X-D8729090-17D8-47b4-B60F-0257F1B946BC-StreamName");
                            // Only the first value of the header is examined. A child without the
                            // header gives an empty enumerator, and MoveNext skips it.
                            IEnumerator e = h.GetEnumerator();
                            e.Reset();
                            if (e.MoveNext())
                            {
                                IHeaderField p = (IHeaderField)e.Current;
                                if (p.Value.Trim() == "STMMIME")
                                {
                                    IMimeMessage mtnef = MimeFactory.CreateMimeMessage(m_ctxmime);
                                    mimeData = c.GetData();
                                    mtnef.Load(mimeData);
                                    m = (IMimeEntity)mtnef;
                                    break;
                                }
                            }
                        }
                    }

                    ArrayList partList = new ArrayList();
                    // Leaf parts are collected depth-first in document order. That order sets each
                    // record's partindex, the index later passed back to getItemPartData.
                    recursiveEnumBodyParts2(m, ref partList);

                    int partListCount = partList.Count;
                    mcx.logDebugInfo("QuarInputImpl::addQuarItem::Found " + partListCount.ToString() + " parts.");

                    // Each leaf becomes one store record keyed by the item ID and its position.
                    // Only keys present in the enumerated part are copied, apart from partid and
                    // partencoding, which are always written.
                    for (int i = 0; i < partListCount; i++)
                    {
                        Hashtable part = (Hashtable)partList[i];
                        // partid is the part's PartID header value. getItemPartDataHidden later
                        // finds the part by this value in the MIME tree, not by its position. A
                        // leaf without that header gets a null partid.
                        Hashtable qp = new Hashtable();
                        qp["partindex"] = i.ToString();
                        qp["itemid"] = itemId;
                        qp["partid"] = part["partid"];
                        if (part.ContainsKey("partfilename"))
                        {
                            // The file name is also used as the display name, so parts show the
                            // same text in both columns. Children with no file name carry an empty
                            // string here.
                            qp["partfilename"] = part["partfilename"];
                            qp["partdisplayname"] = part["partfilename"];
                        }
                        if (part.ContainsKey("partcontentlength"))
                        {
                            // Convert.ToUInt32 parses the decimal string from
                            // recursiveEnumBodyParts2, so "4096" becomes 4096. A size above
                            // UInt32.MaxValue throws OverflowException and aborts the whole call.
                            qp["partcontentlength"] = Convert.ToUInt32(part["partcontentlength"]);
                        }
                        if (part.ContainsKey("partcontenttype"))
                        {
                            qp["partcontenttype"] = part["partcontenttype"];
                        }
                        // Holds the part's charset. It is copied unconditionally, so a part with
                        // no charset stores null.
                        qp["partencoding"] = part["partencoding"];
                        itemPartsRecords.Add(qp);
                    }
                }
            }
            catch (Exception addex)
            {
                mcx.logDebugError("addItemParts Exception " + itemId + " .... " + addex);
                mcx.logDebugError("StackTrace " + addex.StackTrace);

                
                // Logs the raw-data length next to the error. This call itself throws if
                // itemRawData is null or its stream cannot report a length.
                mcx.logDebugError(itemRawData.Length.ToString());

                // The caller sees the failure as an exception, not as a QSSRESULT, because the
                // method only returns a result on success.
                throw addex;
            }
            return QSSRESULT.QSS_EXT_SUCCESS;
        }


        //
        // IQssSrcIDExt addItemProps
        //
        public QSSRESULT addItemProps(IQssCoreCtx qssCoreCtx, String itemId, Hashtable itemProps, Stream itemData, ref Hashtable itemPropsRecord)
        {
            // external directory service, threat report is still not parsed, do only basic information here, make use of QssDirectoryServices in IQssCoreCtx
            addToHt(itemProps, itemPropsRecord, PROPID_ItemMailboxName,                "itemmailboxname");
            // Each addToHt call copies one item property into the store record under a lowercase
            // column name. Properties that are missing or null are skipped, so absent values write
            // no column. Order does not matter here, because each call writes its own key.
            addToHt(itemProps, itemPropsRecord, PROPID_ItemDatabaseName,               "itemdatabasename");
            addToHt(itemProps, itemPropsRecord, PROPID_ItemFolderName,                 "itemfoldername");
            addToHt(itemProps, itemPropsRecord, PROPID_ItemUrlName,                    "itemurlname");

            addToHt(itemProps, itemPropsRecord, PROPID_ItemSentRepresentingName,       "itemsentrepresentingname");
            addToHt(itemProps, itemPropsRecord, PROPID_ItemSentRepresentingAddrType,   "itemsentrepresentingaddrtype");
            addToHt(itemProps, itemPropsRecord, PROPID_ItemSentRepresentingEmailAddress, "itemsentrepresentingemailaddress");

            addToHt(itemProps, itemPropsRecord, PROPID_ItemSenderName,                 "itemsendername");
            addToHt(itemProps, itemPropsRecord, PROPID_ItemSenderAddrType,             "itemsenderaddrtype");
            addToHt(itemProps, itemPropsRecord, PROPID_ItemSenderEmailAddress,         "itemsenderemailaddress");
            addToHt(itemProps, itemPropsRecord, PROPID_DKIM_SIGNED,					   "dkimsigned");

            addToHt(itemProps, itemPropsRecord, PROPID_ItemReceivedByName,             "itemreceivedbyname");
            addToHt(itemProps, itemPropsRecord, PROPID_ItemReceivedByAddrType,         "itemreceivedbyaddrtype");
            addToHt(itemProps, itemPropsRecord, PROPID_ItemReceivedByEmailAddress,     "itemreceivedbyemailaddress");

            addToHt(itemProps, itemPropsRecord, PROPID_ItemDisplayTo,                  "itemdisplayto");
            addToHt(itemProps, itemPropsRecord, PROPID_ItemAddrTo,                     "itemaddrto");
            addToHt(itemProps, itemPropsRecord, PROPID_ItemDisplayCc,                  "itemdisplaycc");
            addToHt(itemProps, itemPropsRecord, PROPID_ItemAddrCc,                     "itemaddrcc");

            addToHt(itemProps, itemPropsRecord, PROPID_ItemScanResult,                 "itemscanresult");
            addToHt(itemProps, itemPropsRecord, PROPID_ItemScanDirection,              "itemscandirection");

            // These keys are schema URIs rather than PROPID constants. The record names
            // itemsenderorig and itemrecipientorig are the ones returnItemToSource checks when it
            // chooses the envelope sender and recipients.
            addToHt(itemProps, itemPropsRecord, "http://schemas.landetro.com/selranix/item/senderemailaddressoriginal", "itemsenderorig");
            addToHt(itemProps, itemPropsRecord, "http://schemas.landetro.com/selranix/item/addrtooriginal",             "itemrecipientorig");
            addToHt(itemProps, itemPropsRecord, "http://schemas.landetro.com/selranix/item/addrccoriginal",             "itemccorig");

            // The directory service composes a display string for the source. The code below cuts
            // it down to a bare value when it carries a bracketed address tag.
            itemPropsRecord["itemdisplaysrcaddr"] = qssCoreCtx.QssDirectoryServices.composedisplaysrc(itemProps);

            String tempdisplaysrcaddr = String.Empty;

            // Any of the five tags anywhere in the string selects the regex path; without a tag,
            // the composed string is used whole. ToString throws if composedisplaysrc returned
            // null.
            if ((itemPropsRecord["itemdisplaysrcaddr"].ToString().Contains("EX:"))
                || (itemPropsRecord["itemdisplaysrcaddr"].ToString().Contains("SMTP:"))
                || (itemPropsRecord["itemdisplaysrcaddr"].ToString().Contains("X-UPN:"))
                || (itemPropsRecord["itemdisplaysrcaddr"].ToString().Contains("X-ML:"))
                || (itemPropsRecord["itemdisplaysrcaddr"].ToString().Contains("X-DN:")))
            {
                // The lookbehinds start the match right after '[EX:', '[SMTP:', '[X-UPN:',
                // '[X-ML:' or '[X-DN:'. The lazy group takes as little as it can. The lookaheads
                // end it at a ']' followed, after optional spaces and ';', by the end of the
                // string or by another tagged bracket. Match returns the first hit, so 'Name
                // [SMTP:value]' gives 'value' and '[EX:a];[SMTP:b]' gives 'a'. A tag without its
                // '[' gives no match and an empty Value.
                Regex regx = new Regex(@"((?<=(\[EX:))|(?<=(\[SMTP:))|(?<=(\[X-UPN:))|(?<=(\[X-ML:))|(?<=(\[X-DN:)))(.*?)((?=\]\s*?;?\s*?\Z)|(?=\]\s*?;?\s*?\[EX:)|(?=\]\s*?;?\s*?\[SMTP:)|(?=\]\s*?;?\s*?\[X-UPN:)|(?=\]\s*?;?\s*?\[X-ML:)|(?=\]\s*?;?\s*?\[X-DN:))");
                tempdisplaysrcaddr = regx.Match(itemPropsRecord["itemdisplaysrcaddr"].ToString()).Value;

            }
            else
            {
                tempdisplaysrcaddr = itemPropsRecord["itemdisplaysrcaddr"].ToString();
            }

            // Semicolons are dropped. A non-empty result overwrites the display, sent-representing
            // and sender address columns together, so all three hold the same value. An empty
            // result leaves all three as they were, including the full composed display string.
            tempdisplaysrcaddr = tempdisplaysrcaddr.Replace(";", "");
            if (!String.IsNullOrEmpty(tempdisplaysrcaddr))
            {
                itemPropsRecord["itemdisplaysrcaddr"] = itemPropsRecord["itemsentrepresentingemailaddress"] = itemPropsRecord["itemsenderemailaddress"] = tempdisplaysrcaddr;

            }

            // The destination display text is stored as composed, with no extraction.
            itemPropsRecord["itemdisplaydstaddr"] = qssCoreCtx.QssDirectoryServices.composedisplaydst(itemProps);

            // The submit time is stored three ways: the full value, its date at midnight, and its
            // time of day as a DateTime on DateTime.MinValue's date, built from TimeOfDay.Ticks.
            // For 14:30:05 on any day, itemsubmittimepart holds 14:30:05 on the minimum date. A
            // null value or missing key leaves all three unset. A value Convert.ToDateTime cannot
            // convert throws out of this method.
            if (itemProps.ContainsKey(ItemSchema.PROPID_ItemSubmitTime))
            {
                Object dtObj = itemProps[ItemSchema.PROPID_ItemSubmitTime];

                if (dtObj != null)
                {
                    itemPropsRecord["itemsubmittime"] = Convert.ToDateTime(dtObj);
                    itemPropsRecord["itemsubmitdatepart"] = Convert.ToDateTime(dtObj).Date;                         // 5.3.1C
                    itemPropsRecord["itemsubmittimepart"] = new DateTime(Convert.ToDateTime(dtObj).TimeOfDay.Ticks);// 5.3.1C
                }
            }

            return QSSRESULT.QSS_EXT_SUCCESS;
        }


        //
        // IQssSrcIDExt getItemProps
        //
        public QSSRESULT getItemProps(Hashtable itemPropsRecord, ref Hashtable itemProps)
        {
            // Reverses addItemProps, mapping record columns back to property IDs and again
            // skipping missing or null values. Not every column written by addItemProps comes
            // back. The display addresses, the URI-keyed originals and the separate submit date
            // and time parts are not mapped; itemsubmittime returns as the full DateTime.
            addToHt(itemPropsRecord, itemProps, "itemdatabasename", PROPID_ItemDatabaseName);
            addToHt(itemPropsRecord, itemProps, "itemmailboxname", PROPID_ItemMailboxName);
            addToHt(itemPropsRecord, itemProps, "itemfoldername", PROPID_ItemFolderName);
            addToHt(itemPropsRecord, itemProps, "itemurlname", PROPID_ItemUrlName);

            addToHt(itemPropsRecord, itemProps, "itemsendername", PROPID_ItemSenderName);
            addToHt(itemPropsRecord, itemProps, "itemsenderaddrtype", PROPID_ItemSenderAddrType);
            addToHt(itemPropsRecord, itemProps, "itemsenderemailaddress", PROPID_ItemSenderEmailAddress);
            addToHt(itemPropsRecord, itemProps, "dkimsigned", PROPID_DKIM_SIGNED);

            addToHt(itemPropsRecord, itemProps, "itemsentrepresentingname", PROPID_ItemSentRepresentingName);
            addToHt(itemPropsRecord, itemProps, "itemsentrepresentingaddrtype", PROPID_ItemSentRepresentingAddrType);
            addToHt(itemPropsRecord, itemProps, "itemsentrepresentingemailaddress", PROPID_ItemSentRepresentingEmailAddress);

            addToHt(itemPropsRecord, itemProps, "itemreceivedbyname", PROPID_ItemReceivedByName);
            addToHt(itemPropsRecord, itemProps, "itemreceivedbyaddrtype", PROPID_ItemReceivedByAddrType);
            addToHt(itemPropsRecord, itemProps, "itemreceivedbyemailaddress", PROPID_ItemReceivedByEmailAddress);

            addToHt(itemPropsRecord, itemProps, "itemdisplayto", PROPID_ItemDisplayTo);
            addToHt(itemPropsRecord, itemProps, "itemaddrto", PROPID_ItemAddrTo);
            addToHt(itemPropsRecord, itemProps, "itemdisplaycc", PROPID_ItemDisplayCc);
            addToHt(itemPropsRecord, itemProps, "itemaddrcc", PROPID_ItemAddrCc);

            addToHt(itemPropsRecord, itemProps, "itemscanresult", PROPID_ItemScanResult);
            addToHt(itemPropsRecord, itemProps, "itemscandirection", PROPID_ItemScanDirection);

            addToHt(itemPropsRecord, itemProps, "itemsubmittime", PROPID_ItemSubmitTime);


            return QSSRESULT.QSS_EXT_SUCCESS;
        }


        // 
        // IQssSrcIDExt getItemPartProps
        //
        public QSSRESULT getItemPartProps(Hashtable itemPartPropsRecord, ref Hashtable itemPartProps)
        {
            // Part records need no translation. The success result leaves itemPartProps exactly as
            // passed.
            return QSSRESULT.QSS_EXT_SUCCESS;
        }


        //
        // IQssSrcIDExt getItemThreatProps
        //
        public QSSRESULT getItemThreatProps(Hashtable threatPropsRecord, ref Hashtable threatProps)
        {
            // Only the infringed-rule ID is mapped from the threat record to its property name; no
            // other threat column is returned.
            addToHt(threatPropsRecord, threatProps, "threatinfringedruleid", PROPNAME_ThreatInfringedRuleId);
            return QSSRESULT.QSS_EXT_SUCCESS;
        }


        //
        // IQssSrcIDExt getThreatReportDS
        //
        public QSSRESULT getThreatReportDS(Hashtable itemProps, out DataSet threatDataSet)
        {
            // Turns the item's threat report string into the typed ThreatReport DataSet. The
            // string is UTF-8 encoded into an array sized exactly by GetByteCount and read through
            // a MemoryStream. A missing report makes strXml null, and GetByteCount throws
            // ArgumentNullException. A non-string value fails the cast with InvalidCastException,
            // and malformed XML fails inside ReadXml.
            UTF8Encoding encoding = new UTF8Encoding();
            string strXml = (string)itemProps[ItemSchema.PROPID_ItemThreatReport];
            Byte[] bytesXml = new Byte[encoding.GetByteCount(strXml)];
            encoding.GetBytes(strXml, 0, strXml.Length, bytesXml, 0);

            MemoryStream stream = new MemoryStream(bytesXml);
            ThreatReport	threats = new ThreatReport();
            threats.ReadXml(stream);
            threatDataSet = threats;

            return QSSRESULT.QSS_EXT_SUCCESS;
        }


        // 
        // IQssSrcIDExt addThreat
        //
        public QSSRESULT addThreat(DataRow threatRow, ref Hashtable itemThreatRecord)
        {
            // Copies the infringed-rule column from a parsed threat row into the store's threat
            // record. DataRow's indexer throws ArgumentException if the row has no such column.
            itemThreatRecord["threatinfringedruleid"] = threatRow["threatinfringedruleid"];

            return QSSRESULT.QSS_EXT_SUCCESS;
        }

        //
        // IQssSrcIDExt approveItem
        //
        public QSSRESULT approveItem(IQuarManageItemBase manageItem, IQssCoreCtx qssCoreCtx, String itemId, Hashtable addparams)
        {
            // standard release action, we do NOT care about addparams
            if ((null == addparams) || (0 == addparams.Count))
            {
                // With no parameters, the item is released as it is. Otherwise the 'action' entry
                // picks a path: 'deletenotify' notifies the recipients and discards the item,
                // 'approve' releases it unchanged, and 'stripapprove' releases it after removing
                // its threat parts. Both release paths call returnItemToSource with bRescan false,
                // so output gets the approval file name and fresh ticket headers.
                mcx.logDebugInfo("QuarManageItemImpl::approveItem.");
                return returnItemToSource(manageItem, qssCoreCtx, itemId, false, false);
            }

            if (!addparams.ContainsKey("action"))		// must have this entry !
            {
                return QSSRESULT.QSS_EXT_UNKNOWNERR;		// error
            }

            // The casts throw InvalidCastException if the action is not a string. A null action
            // matches none of the three values and reaches the error return.
            if ( (String)addparams["action"] == "deletenotify")
            {
                return sendDeleteNotification(manageItem, qssCoreCtx, itemId); 
            }
            if ((String)addparams["action"] == "approve")
            {
                return returnItemToSource(manageItem, qssCoreCtx, itemId, false, false);
            }
            if ((String)addparams["action"] == "stripapprove")
            {
                return returnItemToSource(manageItem, qssCoreCtx, itemId, false, true);
            }

            return QSSRESULT.QSS_EXT_UNKNOWNERR;		// error
        }


        //
        // IQssSrcIDExt reSubmitItem
        //
        public QSSRESULT resubmitItem(IQuarManageItemBase manageItem, IQssCoreCtx qssCoreCtx, String itemId, Hashtable addparams)
        {
            // Resubmission is a release with bRescan true. The file gets the rescan name and no
            // ticket headers, source class 20 items export their STMTNEF stream, and addparams is
            // ignored.
            return returnItemToSource(manageItem, qssCoreCtx, itemId, true, false);
        }


 
        //
        // IQssSrcIDExt discardItemPart
        //
        public QSSRESULT discardItemPart(IQuarManageItemBase manageItem, IQssCoreCtx qssCoreCtx, String itemId, Int32 partIndex)
        {
            // single-part discard is not implemented
            return QSSRESULT.QSS_EXT_NOTIMPLEMENTED;
        }
 

        //
        // IQssSrcIDExt getItemData
        //
        public QSSRESULT getItemData(IQuarManageItemBase manageItem, IQssCoreCtx qssCoreCtx, String itemId, out Stream itemData)
        {
            itemData = null;
            // getItemDataFromDAL chooses how to produce the data from the item's source class and
            // multipart type.
            return getItemDataFromDAL(manageItem, qssCoreCtx, itemId, out itemData);
        }


        //
        // IQssSrcIDExt getItemPartData
        //
        public QSSRESULT getItemPartData(IQuarManageItemBase manageItem, IQssCoreCtx qssCoreCtx, String itemId, Int32 partIndex, out Stream itemPartData)
        {
            itemPartData = null;

            // partIndex selects the stored part record. That record's partid is then searched for
            // in the parsed MIME tree.
            return getItemPartDataHidden(manageItem, qssCoreCtx, itemId, partIndex, out itemPartData);
        }


        //============================================================
        // 
        //    PRIVATE
        //
        //============================================================

        // Get ITEM DATA from QuarInput
        private QSSRESULT getItemRawData(IQssCoreCtx qssCore, String itemId, out Stream itemData)
        {
            // Fetches the stored raw message after checking the item's state. A maintenance write
            // (QSS_EXT_WRITING) is passed back unchanged. A stale item reference becomes
            // QSS_EXT_FAILED_RESYNCH. Any state other than 'in store' is returned as it is, and
            // nothing is read.
            mcx.logDebugInfo("QuarManageItemImpl::getItemRawData...");
            itemData = null;
            QSSRESULT result = QSSRESULT.QSS_EXT_UNKNOWNERR;

            result = qssCore.ItemsDal.isItemInStore(itemId);
            if (QSSRESULT.QSS_EXT_WRITING == result)
            {
                mcx.logDebugInfo("QuarManageItemImpl::getItemRawData,Maintenance in progress.");
                return result;
            }
            if (QSSRESULT.QSS_EXT_FAILED_ITEM_REFER == result)
            {
                mcx.logDebugInfo("QuarManageItemImpl::getItemRawData,Client resynch required.");
                return QSSRESULT.QSS_EXT_FAILED_RESYNCH;
            }
            if (QSSRESULT.QSS_EXT_ITEM_INSTORE != result)
            {
                mcx.logDebugError("QuarManageItemImpl::getItemRawData,isItemInStore FAILED,QSSRESULT[" + result + "]");
                return result;
            }

            // 5.3.4A - some MTA (gateway.messaging) use large POSTBODY, so the MIMECOM DLL must
            // be called on a server, the DAL împlementation must allow transferring of this stream
            // between DLLs  WebServer.SelraNix.ItemQuarantineManagement.SubmitItem

            mcx.logDebugInfo("QuarManageItemImpl::getItemRawData,Calling RawDataDAL...");
            Stream dataStream;
            // getRawData's return value is not checked. A null or zero-length stream is caught by
            // the test below instead.
            qssCore.RawDataDal.getRawData(itemId, out dataStream);

            // 5.3.4A - must transfer lease and discard-queue to out stream
            itemData = new QssMonitoredStream(mcx, dataStream, itemId, qssCore.QssDiscardQueueManager);

            // 5.3.4B, QVW sometimes complained about "Data is empty" or
            // "No policies set in quarantine item" when space in quarantine
            // store directory was exhausted, see Rule://exchenv/exchenv MODSNNRESERVE
            if ((null == dataStream) || (0 == dataStream.Length))
            {
                mcx.logDebugError("QuarManageItemImpl::getItemRawData... Data is empty!");
                return QSSRESULT.QSS_EXT_UNKNOWNERR;
            }

            mcx.logDebugInfo("QuarManageItemImpl::getItemRawData...ok");
            return QSSRESULT.QSS_EXT_SUCCESS;
        }


        //
        // Get item data from DAL
        //
        private QSSRESULT getItemDataFromDAL(IQuarManageItemBase manageItem, IQssCoreCtx qssCore,String itemId, out Stream itemData)
        {
            // Produces the data for a whole item. The item properties come first. The multipart
            // type must then unbox as an int; a missing or differently typed value makes the
            // result QSS_EXT_UNKNOWNERR. Source class 20 returns the STMDISPLAY named stream.
            // Otherwise types 0 and 1 return raw data and type 2 returns the converted
            // RFC822/uuencode copy. Each branch wraps whatever stream its helper produced in a
            // SponsoredStream.
            mcx.logDebugInfo("QuarManageItemImpl::getItemData...");
            itemData = null;
            QSSRESULT result = QSSRESULT.QSS_EXT_UNKNOWNERR;
            Hashtable itemProps = null;
            int itemMultiPartType = 0;			// 04SP1
            Stream mStrm = null;

            // Item properties
            result = manageItem.getItemProps(itemId, out itemProps);
            if (QSSRESULT.QSS_EXT_WRITING == result)
            {
                mcx.logDebugInfo("QuarManageItemImpl::getItemData,Maintenance in progress.");
                return result;
            }
            if (QSSRESULT.QSS_EXT_SUCCESS != result)
            {
                mcx.logDebugError("QuarManageItemImpl::getItemData,getDataSetFromQuery FAILED,QSSRESULT[" + result + "]");
                return result;
            }

            // 04SP1 start
            if (itemProps.ContainsKey(PROPID_ItemMultiPartType))
            {
                Object mprtTypeObj = itemProps[PROPID_ItemMultiPartType];
                try
                {
                    // This is an unboxing cast, so a value stored as UInt32 or long throws here
                    // and lands in the catch. getItemPartDataHidden uses Convert.ToInt32 for the
                    // same property instead.
                    itemMultiPartType = (int)mprtTypeObj;
                    result = QSSRESULT.QSS_EXT_SUCCESS;
                }
                catch (Exception e2)
                {
                    result = QSSRESULT.QSS_EXT_UNKNOWNERR;
                    mcx.logDebugError("QuarManageItemImpl::getItemData,Failed retrieving item multipart type.");
                    mcx.logDebugError(e2.ToString());
                }
            }
            else
            {
                mcx.logDebugError("QuarManageItemImpl::getItemData,Item multipart type missing from item properties.");
                result = QSSRESULT.QSS_EXT_UNKNOWNERR;
            }

            if (QSSRESULT.QSS_EXT_SUCCESS == result)
            {
                // 5.3.1: indicative that TNEF data should be viewed instead
                if (itemProps.ContainsKey(PROPID_ItemSourceClassId) && (int)itemProps[PROPID_ItemSourceClassId] == 20)
                {
                    mcx.logDebugInfo("QuarManageItemImpl::getItemData, TNEF getItemByStreamName");
                    // getItemDataByStreamName matches STMDISPLAY against each child's StreamName
                    // header and then its StreamAlias header.
                    result = getItemDataByStreamName(qssCore, itemId, "STMDISPLAY", out mStrm);        // STMTNEF exists also
                    itemData = new SponsoredStream(mcx, mStrm);
                    mcx.logDebugInfo("QuarManageItemImpl::getItemData, TNEF getItemByStreamName...ok");
                }
                else
                {
                    // NORMAL SINGLE-PART BEHAVIOUR
                    if (itemMultiPartType == MULTIPARTTYPE_SINGLEPART_SINGLEATTACHMENT)
                    {
                        mcx.logDebugInfo("QuarManageItemImpl::getItemData,ItemMultiPartType[" + itemMultiPartType + "] -> getItemRawData...");
                        result = getItemRawData(qssCore, itemId, out mStrm);
                        itemData = new SponsoredStream(mcx, mStrm);
                        mcx.logDebugInfo("QuarManageItemImpl::getItemData,ItemMultiPartType[" + itemMultiPartType + "] -> getItemRawData...ok");
                    }
                    
                    // 04SP1
                    else if (itemMultiPartType == MULTIPARTTYPE_SINGLEPART)
                    {
                        mcx.logDebugInfo("QuarManageItemImpl::getItemData,ItemMultiPartType[" + itemMultiPartType + "] -> getItemRawData...");
                        result = getItemRawData(qssCore, itemId, out mStrm);
                        itemData = new SponsoredStream(mcx, mStrm);
                        mcx.logDebugInfo("QuarManageItemImpl::getItemData,ItemMultiPartType[" + itemMultiPartType + "] -> getItemRawData...ok");
                    }

                    // NORMAL TEXT-ATTACHMENT BEHAVIOUR
                    else if (itemMultiPartType == MULTIPARTTYPE_INTERNET_RFC822_UUENCODE)
                    {
                        mcx.logDebugInfo("QuarManageItemImpl::getItemData,ItemMultiPartType[" + itemMultiPartType + "] -> getItemMultiPartRfc822UuencodeData...");
                        // The conversion writes a temporary file in the raw-data directory and
                        // queues it for discard. The returned stream reads that copy, not the
                        // stored item.
                        result = getItemMultiPartRfc822UuencodeData(qssCore, itemId, out mStrm);
                        itemData = new SponsoredStream(mcx, mStrm);
                        mcx.logDebugInfo("QuarManageItemImpl::getItemData,ItemMultiPartType[" + itemMultiPartType +  "] -> getItemMultiPartRfc822UuencodeData...ok");
                    }

                    // FAILURE
                    else
                    {
                        mcx.logDebugError("QuarManageItemImpl::getItemData...FAILED,ItemMultiPartType [" + itemMultiPartType + "] is not supported.");
                        itemData = null;
                        result = QSSRESULT.QSS_EXT_UNKNOWNERR;
                    }
                }

            }

            // This block only logs. The result is returned unchanged: maintenance and resync are
            // logged at info level, other failures at error level.
            if (QSSRESULT.QSS_EXT_WRITING == result)
            {
                mcx.logDebugInfo("QuarManageItemImpl::getItemData,Maintenance in progress.");
            }
            else if (QSSRESULT.QSS_EXT_FAILED_RESYNCH == result)
            {
                mcx.logDebugInfo("QuarManageItemImpl::getItemData,Client resynch required.");
            }
            else if (QSSRESULT.QSS_EXT_SUCCESS != result)
            {
                mcx.logDebugError("QuarManageItemImpl::getItemProps,getItemData...FAILED,QSSRESULT[" + result + "]");
            }
            else
            {
                mcx.logDebugInfo("QuarManageItemImpl::getItemData...ok");
            }
            return result;
        }

        // 5.3.1C
        private QSSRESULT getItemDataByStreamName(IQssCoreCtx qssCore, String itemId, String streamName, out Stream itemPartData)
        {
            // Returns one named stream from a container item. The raw data is parsed as MIME, and
            // each top-level child is checked by its StreamName header and then its StreamAlias
            // header, taking the first value of each, trimmed. The first child that matches on
            // either header wins. No match gives QSS_EXT_UNKNOWNERR and a null stream. A match is
            // wrapped in a QssMonitoredStream tied to the item ID and the discard queue.
            itemPartData = null;
            Stream mStrm;
            QSSRESULT result = getItemRawData(qssCore, itemId, out mStrm);
            if (QSSRESULT.QSS_EXT_WRITING == result)
            {
                mcx.logDebugInfo("QuarManageItemImpl::getItemDataByStreamName,Maintenance in progress.");
                return result;
            }
            if (QSSRESULT.QSS_EXT_SUCCESS != result)
            {
                mcx.logDebugError("QuarManageItemImpl::getItemDataByStreamName,getItemData FAILED,QSSRESULT[" + result + "]");
                return result;
            }

            IMimeMessage msgFromStream = MimeFactory.CreateMimeMessage(m_ctxmime);
            // Rewound so the whole raw message is parsed from its first byte.
            mStrm.Position = 0;
            mStrm.Flush();
            msgFromStream.Load(new ManagedIStream(mStrm));

            IMimeEntity m = (IMimeEntity)msgFromStream;

            for (int i = 0; i < m.Children.Length; i++)
            {
                IMimeEntity c = m.Children[i];
                IHeaderCollection h = c.GetHeader("X-D8729090-17D8-47b4-B60F-0257F1B946BC-StreamName");
                IEnumerator e = h.GetEnumerator();
                e.Reset();
                if (e.MoveNext())
                {
                    IHeaderField p = (IHeaderField)e.Current;
                    if (p.Value.Trim() == streamName)
                    {
                        // GetData returns the child's body as a COM stream. It is cast to
                        // UCOMIStream and wrapped as a .NET Stream by COMStreamW.
                        itemPartData = new COMStreamW((UCOMIStream)(c.GetData()));
                        break;
                    }
                }

                IHeaderCollection h2 = c.GetHeader("X-F59A22D6-4907-42c7-8767-AAA06BE277A5-StreamAlias");
                IEnumerator e2 = h2.GetEnumerator();
                e2.Reset();
                if (e2.MoveNext())
                {
                    IHeaderField p2 = (IHeaderField)e2.Current;
                    if (p2.Value.Trim() == streamName)
                    {
                        itemPartData = new COMStreamW((UCOMIStream)(c.GetData()));
                        break;
                    }
                }
            }

            if (null == itemPartData) { return QSSRESULT.QSS_EXT_UNKNOWNERR; }
            itemPartData = new QssMonitoredStream(mcx, itemPartData, itemId, qssCore.QssDiscardQueueManager);

            return QSSRESULT.QSS_EXT_SUCCESS;
        }


        //
        // Get ItemPart Data
        //
        private QSSRESULT getItemPartDataHidden(IQuarManageItemBase manageItem, IQssCoreCtx qssCore, String itemId, Int32 partIndex, out Stream partData)
        {
            // Returns one body part's data. For multipart type 0, the whole raw data is returned
            // whatever partIndex is. For types 1 and 2, the stored record at partIndex gives a
            // partid. The raw data is copied to a temporary .itm file and parsed, and the part
            // with that PartID is copied to a temporary .prt file, which is returned. Both files
            // get new GUID names in the discard queue's raw-data directory and are queued for
            // deletion. Any exception becomes QSS_EXT_UNKNOWNERR.
            partData = null;
            try
            {
                mcx.logDebugInfo("QuarManageItemImpl::getItemPartData...");

                QSSRESULT result = QSSRESULT.QSS_EXT_UNKNOWNERR;
                Hashtable itemProps = new Hashtable();
                int itemMultiPartType = 65535;
                Stream rawData = null;

                result = manageItem.getItemProps(itemId, out itemProps);
                if (QSSRESULT.QSS_EXT_SUCCESS != result) { return result; }

                if (itemProps.ContainsKey(PROPID_ItemMultiPartType))
                {
                    // Convert.ToInt32 accepts any numeric or numeric-string value, so a type
                    // stored as UInt32 works here.
                    itemMultiPartType = Convert.ToInt32(itemProps[PROPID_ItemMultiPartType]);
                } 
                else
                {
                    mcx.logDebugError("QuarManageItemImpl::getItemPartData,Failed to identify item multi-part type.");
                    return QSSRESULT.QSS_EXT_UNKNOWNERR;
                }

                if (MULTIPARTTYPE_SINGLEPART_SINGLEATTACHMENT == itemMultiPartType)
                {
                    result = getItemRawData(qssCore, itemId, out rawData);
                    if (QSSRESULT.QSS_EXT_SUCCESS != result) { return result; }
                    partData = new SponsoredStream(mcx, rawData);
                    return QSSRESULT.QSS_EXT_SUCCESS;
                }
                
                // 04SP1 start
                else if ((itemMultiPartType == MULTIPARTTYPE_SINGLEPART) 
                        || (itemMultiPartType == MULTIPARTTYPE_INTERNET_RFC822_UUENCODE))
                {
                    mcx.logDebugInfo("QuarManageItemImpl::getItemPartData...multiPartType 1 or 2");

                    Hashtable itemPartProps;

                    // Item part properties
                    result = qssCore.ItemsDal.getItemPartProps(itemId, partIndex, out itemPartProps);
                    if (QSSRESULT.QSS_EXT_WRITING == result)
                    {
                        mcx.logDebugInfo("QuarManageItemImpl::getItemPartData,Maintenance in progress.");
                        return result;
                    }
                    if (QSSRESULT.QSS_EXT_SUCCESS != result)
                    {
                        mcx.logDebugError("QuarManageItemImpl::getItemPartData,getDataSetFromQuery FAILED,QSSRESULT[" + result + "]");
                        return result;
                    }

                    // Construct image filename
                    String partId = (String)itemPartProps["partid"];

                    // Two separate GUIDs name the item copy (.itm) and the extracted part (.prt).
                    // FileMode.CreateNew below throws if either name already exists.
                    String tempItemId = System.Guid.NewGuid().ToString();
                    String tempPartId = System.Guid.NewGuid().ToString();

                    String path = qssCore.QssDiscardQueueManager.RawDataDir;
                    String itmFilename = tempItemId + ".itm";
                    String partPath = Path.Combine(path, itmFilename);

                    // Get data from raw-data-dal
                    result = getItemRawData(qssCore, itemId, out rawData);
                    if (QSSRESULT.QSS_EXT_SUCCESS != result) { return result; }

                    // Save image on the local disk.
                    mcx.logDebugInfo("QuarManageItemImpl::getItemPartData,Extracting item data...");
                    // FileShare.Read lets other readers open the copy while it is written. The
                    // loop copies in 51200-byte chunks until Read returns 0.
                    FileStream itmFileStream = new FileStream(partPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, DAL_READWRITEBUFFER, false);					
                    Byte[] RWBuf = new Byte[DAL_READWRITEBUFFER];
                    itmFileStream.Position = 0;
                    try
                    {
                        int bytesLeft = (int)rawData.Length;
                        int bytesCopied = 0;
                        int bytesRead;

                        while ((bytesRead = rawData.Read(RWBuf, 0, RWBuf.Length)) > 0)
                        {
                            itmFileStream.Write(RWBuf, 0, bytesRead);
                            bytesLeft = bytesLeft - bytesRead;
                            bytesCopied = bytesCopied + bytesRead;
                        }
                        itmFileStream.Flush();
                        itmFileStream.Close();
                        rawData.Close();

                        QssMonitoredStream monStreamTemp = new QssMonitoredStream(mcx, itmFileStream, tempItemId, qssCore.QssDiscardQueueManager);
                        // The .itm copy is queued for deletion as soon as it is written and
                        // closed, before it is reopened below. When it is actually removed is up
                        // to the discard queue manager.
                        qssCore.QssDiscardQueueManager.queueDiscardVPartRequest(tempItemId, itmFilename);
                    }
                    catch (Exception e1)
                    {
                        mcx.logDebugError("QuarManageItemImpl::getItemPartData,Extracting item data...EXCEPTION (" + e1 + ")");
                        return QSSRESULT.QSS_EXT_UNKNOWNERR;
                    }
                    mcx.logDebugInfo("QuarManageItemImpl::getItemPartData,Extracting item data...ok");


                    // Load item into MIME SDK Message
                    mcx.logDebugInfo("QuarManageItemImpl::getItemPartData,Loading item data into MIME SDK Message...");
                    IMimeMessage msg1 = null;
                    try
                    {
                        // The file is reopened because the writing stream was closed after the
                        // copy. Seek(0, 0, IntPtr.Zero) uses origin 0 (STREAM_SEEK_SET) and asks
                        // for no new-position output.
                        FileStream itmFileStream2 = new FileStream(partPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, DAL_READWRITEBUFFER, false);
                        msg1 = MimeFactory.CreateMimeMessage(m_ctxmime);
                        ManagedIStream istm = new ManagedIStream(itmFileStream2);
                        istm.Seek(0, 0, IntPtr.Zero);
                        msg1.Load(istm);
                    }
                    catch (Exception e2)
                    {
                        mcx.logDebugInfo("QuarManageItemImpl::getItemPartData,Loading item data into MIME SDK Message...EXCEPTION (" + e2 + ")");
                        return QSSRESULT.QSS_EXT_UNKNOWNERR;
                    }
                    mcx.logDebugInfo("QuarManageItemImpl::getItemPartData,Loading item data into MIME SDK Message...ok");

                    //
                    // Locate required ItemPart
                    //
                    try
                    {
                        mcx.logDebugInfo("QuarManageItemImpl::getItemPartData,Finding the required part...");
                        IMimeEntity m = (IMimeEntity)msg1;
                        IMimeEntity partEntity = null;

                        // 5.3.1C
                        object mimeData = null;
                        // This is the same STMMIME switch as in addItemParts. For source class 20,
                        // the search runs over the inner message that the part records were built
                        // from.
                        if (itemProps.ContainsKey(PROPID_ItemSourceClassId) && (int)itemProps[PROPID_ItemSourceClassId] == 20)
                        {
                            for (int i = 0; i < m.Children.Length; i++)
                            {
                                IMimeEntity c = m.Children[i];
                                IHeaderCollection h = c.GetHeader("X-D8729090-17D8-47b4-B60F-0257F1B946BC-StreamName");
                                IEnumerator e = h.GetEnumerator();
                                e.Reset();
                                if (e.MoveNext())
                                {
                                    IHeaderField p = (IHeaderField)e.Current;
                                    if (p.Value.Trim() == "STMMIME")
                                    {
                                        IMimeMessage mtnef = MimeFactory.CreateMimeMessage(m_ctxmime);
                                        mimeData = c.GetData();
                                        mtnef.Load(mimeData);
                                        m = (IMimeEntity)mtnef;
                                        break;
                                    }
                                }
                            }
                        }

                        // Depth-first search for the first leaf whose PartID header equals partId,
                        // ignoring case. Failure to find it returns QSS_EXT_UNKNOWNERR with
                        // partData null.
                        if (recursiveFindItemPart2(m, partId, out partEntity))
                        {
                            // Save part on the local disk.
                            String partFilename = tempPartId;
                            partFilename += ".prt";

                            String extPartPath = path;
                            extPartPath += Path.DirectorySeparatorChar;
                            extPartPath += partFilename;

                            UCOMIStream comStream = (UCOMIStream)(partEntity.GetData());
                            System.Runtime.InteropServices.STATSTG stat;

                            // Stat with flag 1 (STATFLAG_NONAME) returns sizes without the name.
                            // cbSize is the byte count given to CopyTo, so the whole part body
                            // lands in the .prt file, and Commit with flag 1 completes the write.
                            comStream.Stat(out stat, 1);
                            long dSize = stat.cbSize;
                            FileStream extPartFileStream = new FileStream(extPartPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read, DAL_READWRITEBUFFER, false);
                            ManagedIStream extPartIStream = new ManagedIStream(extPartFileStream);
                            comStream.CopyTo(extPartIStream,dSize,IntPtr.Zero, IntPtr.Zero);
                            extPartIStream.Commit(1);
                            // The caller receives the SponsoredStream over the still-open .prt
                            // file. The file is queued for discard under tempPartId. Position is
                            // reset to 0 because writing the copy left the file stream at its end.
                            SponsoredStream contractedPartData = new SponsoredStream(mcx, extPartFileStream);
                            QssMonitoredStream monStreamPart = new QssMonitoredStream(mcx, contractedPartData, tempPartId, qssCore.QssDiscardQueueManager);
                            qssCore.QssDiscardQueueManager.queueDiscardVPartRequest(tempPartId, partFilename);

                            partData = contractedPartData;
                            partData.Position = 0;
                            mcx.logDebugInfo("QuarManageItemImpl::getItemPartData,Finding the required part...ok");
                            mcx.logDebugInfo("QuarManageItemImpl::getItemPartData...ok");
                            return QSSRESULT.QSS_EXT_SUCCESS;
                        }
                        else
                        {
                            mcx.logDebugInfo("QuarManageItemImpl::getItemPartData,Finding the required part...FAILED (Part not found).");
                            mcx.logDebugError("QuarManageItemImpl::getItemPartData...FAILED");
                            partData = null;
                            return QSSRESULT.QSS_EXT_UNKNOWNERR;
                        }
                    }
                    catch (Exception ex)
                    {
                        mcx.logDebugInfo("QuarManageItemImpl::getItemPartData,Finding the required part...EXCEPTION (" + ex + ").");
                        mcx.logDebugError("QuarManageItemImpl::getItemPartData...FAILED");
                        partData = null;
                        return QSSRESULT.QSS_EXT_UNKNOWNERR;
                    }
                }
                // Reached for any multipart type other than 0, 1 or 2.
                mcx.logDebugError("QuarManageItemImpl::getItemPartData,Unsupported multi-part type[" + itemMultiPartType + "]");
                return QSSRESULT.QSS_EXT_UNKNOWNERR;
            }
            catch (Exception e4)
            {
                mcx.logDebugError("Error: QuarManageItemImpl::getItemPartData,Failure:" + e4);
                return QSSRESULT.QSS_EXT_UNKNOWNERR;
            }

        } 	// end method "getItemPartData"



        // 
        // get enabled local domains
        //
        void GetLocalDomains(ref ArrayList domainlist)
        {
            // Loads the LOCALDOMAIN values from the general rule into domainlist. They are
            // upper-cased, so CheckIfInternalEmail matches regardless of case, and then sorted.
            // ruleDb is fetched through remoting only if it is still null. Null entries are
            // skipped with a log line. Any failure sets domainlist to null, which
            // CheckIfInternalEmail treats as not internal.
            try
            {
                mcx.logDebugInfo("QuarManageItemImpl::GetLocalDomains...");
                domainlist = new ArrayList();

                RemotingActivator ra = new RemotingActivator();
                
                if (null == ruleDb)
                {
                    ruleDb = (IRuleDb)ra.GetObject(typeof(IRuleDb));
                }

                IRule generalRule = ruleDb.Read("Rule://general/<General>");
                IRuleValueList rvlist = generalRule.GetValueEx("LOCALDOMAIN");
                for (int i = 0; i < rvlist.Count; i++)
                {
                    Object localDomainObj = rvlist.GetValue("LOCALDOMAIN", i);
                    if (localDomainObj == null)
                    {
                        mcx.logDebugInfo("QuarManageItemImpl::GetLocalDomains...Null Domain");
                    }
                    else
                    {
                        String localDomainStr = Convert.ToString(localDomainObj);
                        domainlist.Add(localDomainStr.ToUpper());
                    }
                }

                domainlist.Sort();

                mcx.logDebugInfo("QuarManageItemImpl::GetLocalDomains...OK " + domainlist.Count);
            }
            catch (Exception ex)
            {
                mcx.logDebugError("QuarManageItemImpl::GetLocalDomains...Failed " + ex);
                domainlist = null;
            }
        }

        // 
        // Check If Email is Internal
        //
        bool CheckIfInternalEmail(ArrayList domainlist, String email)
        {
            // An address counts as internal when any local domain occurs anywhere in it, with both
            // upper-cased. This is a substring test, not a suffix test. A null list returns false,
            // and a null email throws NullReferenceException.
            bool isInternal = false;
            if (domainlist != null)
            {
                String uppEmail = email.ToUpper();
                foreach (String localdomain in domainlist)
                {
                    if (uppEmail.IndexOf(localdomain) >= 0)
                    {
                        isInternal = true;
                        break;
                    }
                }
            }
            mcx.logDebugInfo("QuarManageItemImpl::CheckIfInternalEmail..." + email + (isInternal ? "-Yes" : "-No"));
            return isInternal;
        }

        //
        // Return TO SOURCE section
        //
        private QSSRESULT returnItemToSource(IQuarManageItemBase manageItem, IQssCoreCtx qssCore, String itemId,bool bRescan, bool bStrip)
        {
            // Writes the item back out as a message file for the mail system to pick up, then
            // discards it from quarantine. The steps run in this order: read properties; fetch the
            // data; find the pickup directory; dot-stuff for modes below 3; optionally strip
            // threat parts; collect sender and recipients; create the output file; write the
            // envelope and injected headers; copy the message; rename clashing headers; discard
            // the item. The item is discarded only after the output file is fully written and
            // closed.
            mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource...");

            QSSRESULT result = QSSRESULT.QSS_EXT_UNKNOWNERR;
            int count = 0;
            bool isTnef = false;

            // Open original
            Hashtable itemPropsHashTable = null;
            result = manageItem.getItemProps(itemId, out itemPropsHashTable);	// IMPORTANT now used to get PROPID_ItemRelayPath if needed, see below !
            if (QSSRESULT.QSS_EXT_WRITING == result)
            {
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,getItemProps...Maintenance in progress.");
                return result;
            }
            if (QSSRESULT.QSS_EXT_SUCCESS != result)
            {
                mcx.logDebugError("QuarManageItemImpl::returnItemToSource,getItemProps...FAILED,QSSRESULT[" + result + "]");
                return result;
            }
            mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,getItemProps...ok");

            Stream itemDataStream = null;


            // 5.3.1C Export either STMTNEF or re-stitched STMMIME if resubmitting
            // requires repackaging of the item as email
            if (itemPropsHashTable.ContainsKey(PROPID_ItemSourceClassId) && (int)itemPropsHashTable[PROPID_ItemSourceClassId] == 20)
            {
                // mime persists first, so that redecompositions do not fail on approval
                if (bStrip)
                {
                    // Strip-approval exports the STMMIME stream so its MIME parts can be removed.
                    // A plain approval or a resubmission exports STMTNEF and sets isTnef, which
                    // later turns on the local-domain check for recipients.
                    result = getItemDataByStreamName(qssCore, itemId, "STMMIME", out itemDataStream);
                }
                else
                {
                    result = getItemDataByStreamName(qssCore, itemId, "STMTNEF", out itemDataStream);
                    isTnef = true;
                }

                if (QSSRESULT.QSS_EXT_WRITING == result)
                {
                    mcx.logDebugInfo("QuarManageItemImpl::getItemDataByStreamName,Maintenance in progress.");
                    return result;
                }
                if (QSSRESULT.QSS_EXT_SUCCESS != result)
                {
                    mcx.logDebugError("QuarManageItemImpl::getItemDataByStreamName,getItemData FAILED,QSSRESULT[" + result + "]");
                    return result;
                }
            }
            // All other source delivery vectors
            else
            {
                // Retrieve data 
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,getItemData...");
                // getItemData applies the multipart-type rules, so a type 2 item is sent in its
                // converted RFC822/uuencode form and types 0 and 1 as raw data.
                result = getItemData(manageItem, qssCore, itemId, out itemDataStream);
                if (QSSRESULT.QSS_EXT_WRITING == result)
                {
                    mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,getItemData...Maintenance in progress.");
                    return result;
                }
                if (QSSRESULT.QSS_EXT_SUCCESS != result)
                {
                    mcx.logDebugError("QuarManageItemImpl::returnItemToSource,getItemData...FAILED,QSSRESULT[" + result + "]");
                    return result;
                }
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,getItemData...ok");
            }
        

            // Get pickup directory
            String exchPickupDirName = String.Empty;
            try
            {
                // 5.3.4A - store mode-exch in plugin to remove IISM requirement, rules are :
                // Pickup TO CS GATEWAY		-		MODEXCH==4 && MODSMTPRESPTIMEOUT<0
                // Pickup TO CS INTERNAL	-		MODEXCH==4 && MODSMTPRESPTIMEOUT>=0
                // mode 3 - export to objectstore2 as user from perspective of CS server to satisfy ACL (INTERNAL/GW)
                // mode 2 - treat as exch 2007/2010 with edge-transport
                // mode 1 - treat as in-process transport agent
                // mode 0 - file mode
                if (modeexch < 0)	// must read from rules
                {
                    // The rule database proxy is fetched fresh whenever the mode is unread,
                    // replacing any proxy cached by GetLocalDomains. MODEXCH is unboxed as int, so
                    // a differently typed rule value throws and lands in the catch below.
                    RemotingActivator ra=new RemotingActivator();
                    ruleDb = (IRuleDb)ra.GetObject(typeof(IRuleDb));
                    
                    // get mode
                    IRule landetroRule = ruleDb.Read("Rule://exchenv/exchenv");
                    modeexch = (int)landetroRule.GetValue("MODEXCH");
                    if (modeexch >= 3)
                    {
                        // The replay path is read only in this branch. A mode read as 3 or more
                        // with no REPLAYDIRECTORYPATH leaves pathToPickup null.
                        IRule generalRule = ruleDb.Read("Rule://general/<General>");
                        pathToPickup = (String)generalRule.GetValue("REPLAYDIRECTORYPATH");
                    }

                }

                // decision chart out
                if (modeexch >= 3)
                {
                    // Modes 3 and above use the configured replay directory. Lower modes ask the
                    // IIS metabase, on every call, for the SMTP service's pickup folder of the
                    // current instance.
                    exchPickupDirName = pathToPickup;
                }
                else
                {
                    exchPickupDirName = IISMBWrapper.IISMetaBase.GetSmtpSvcPickupFolder(qssCore.QssContextManager.SmtpSvcInstance);
                }
            }
            catch (Exception ex1)
            {
                // Resetting the mode makes the next call read the rules again. The fetched data
                // stream is closed before the error is returned.
                modeexch = -1;
                itemDataStream.Close();

                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Pickup Directory EXCEPTION: " + ex1);
                result = QSSRESULT.QSS_EXT_UNKNOWNERR;
                return result;
            }


            // 5.3.5A, Stuff DOTs for pickup by QUARVIEW
            String dsTempFileName = null;
            FileStream dsTemp = null;

            if (modeexch < 3)
            {
                // Dot-stuffing runs only for the SMTP pickup modes below 3. The whole message is
                // read into memory and written byte by byte to a temp file, with an extra '.'
                // after each '.' that directly follows CR LF. The bytes 'A\r\n.B' become
                // 'A\r\n..B'. stuffAcc starts at 0, so a '.' at the very start of the data is not
                // doubled.
                dsTempFileName = System.IO.Path.GetTempFileName();

                try
                {
                    dsTemp = System.IO.File.Open(dsTempFileName, FileMode.Create,
                             FileAccess.ReadWrite, FileShare.Read);
                    // The length is cast to int. The loop keeps asking for the remaining bytes
                    // until Read returns 0, since one Read may return fewer bytes than requested.
                    int sdlen = (int)itemDataStream.Length;
                    byte[] sdata = new byte[sdlen];
                    int rlen, bs;
                    rlen = 0;
                    itemDataStream.Seek(0, SeekOrigin.Begin);

                    while ((bs = itemDataStream.Read(sdata, rlen, sdlen - rlen)) > 0)
                    {
                        rlen += bs;
                    }
                    int stuffAcc = 0;
                    
                    foreach (byte b in sdata)
                    {
                        dsTemp.WriteByte(b);
                        switch (b)
                        {
                            // 13 is CR and 10 is LF. stuffAcc becomes 1 after CR and 2 after CR
                            // LF. An LF without a CR before it resets the state, so a bare LF line
                            // break never triggers stuffing.
                            case 13:
                                stuffAcc = 1;
                                break;
                            case 10:
                                if (1 == stuffAcc)
                                    stuffAcc = 2;
                                else
                                    stuffAcc = 0;
                                break;
                            // 46 is '.'. It is doubled only in state 2, right after CR LF; any
                            // other byte resets the state to 0.
                            case 46:
                                if (2 == stuffAcc)
                                {
                                    dsTemp.WriteByte(Convert.ToByte('.'));
                                    stuffAcc = 0;
                                }
                                else
                                {
                                    stuffAcc = 0;
                                }
                                break;
                            default: stuffAcc = 0;
                                break;

                        }

                    }

                    dsTemp.Flush();
                    dsTemp.Seek(0, SeekOrigin.Begin);
                    itemDataStream.Close();

                    // From here on, the temp file stands in for the fetched data, positioned at
                    // its start. dsTemp stays open and is closed and deleted at the end of the
                    // method or on the later failure paths.
                    itemDataStream = dsTemp;
                }
                catch (System.Exception dsex)
                {
                    // On failure, the temp file is closed and deleted before the error is
                    // returned.
                    mcx.logDebugError("Failed to Stuff Dot Email " + dsex);
                    if (null != dsTemp) dsTemp.Close();
                    System.IO.File.Delete(dsTempFileName);
                    result = QSSRESULT.QSS_EXT_UNKNOWNERR;
                    return result;
                }
            }


            // try strip parts, if problems occur revert to last version
            String subjectValue = String.Empty;
            String tempItemId = String.Empty;
            String filepart = String.Empty;
            String path = String.Empty;
            try
            {
                // The message is parsed to read its subject, which later goes into the ticket
                // signature, and, when stripping, to be edited in place. The stream is rewound
                // afterwards so the later byte copy starts at the beginning.
                IMimeMessage msgFromStream = MimeFactory.CreateMimeMessage(m_ctxmime);
                msgFromStream.Load(new ManagedIStream(itemDataStream));

                IMimeEntity m = (IMimeEntity)msgFromStream;

                // Only the first Subject header is used. A null entry leaves subjectValue empty.
                IHeaderField subjectheader = m.GetHeader("Subject")[0];
                
                if (null != subjectheader)
                {
                    subjectValue = subjectheader.Value;
                }

                itemDataStream.Seek(0, SeekOrigin.Begin);

 
                // if flagged to strip, move all threat-parts to Item Threat Report
                if (bStrip)
                {
                    mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource.....stipping threat parts");

                    // temp file space
                    tempItemId = System.Guid.NewGuid().ToString();

                    path = qssCore.QssDiscardQueueManager.RawDataDir;
                    filepart = tempItemId;
                    filepart += ".itm";
                    String tempStreamItm = path;
                    tempStreamItm += System.IO.Path.DirectorySeparatorChar;
                    tempStreamItm += filepart;

                    ArrayList parts;
                    // Returns one hashtable per threat part, carrying its partid and its top
                    // threat detail text.
                    result = qssCore.ItemsDal.getItemPartsThreatList(itemId, out parts);
                    if (QSSRESULT.QSS_EXT_WRITING == result)
                    {
                        mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,getItemPartsThreatList...Maintenance in progress.");
                        return result;
                    }
                    if (QSSRESULT.QSS_EXT_SUCCESS != result)
                    {
                        mcx.logDebugError("QuarManageItemImpl::returnItemToSource,getItemPartsThreatList...FAILED,QSSRESULT[" + result + "]");
                        return result;
                    }

                    // Maps partid to threat detail. Hashtable.Add throws on a duplicate partid;
                    // the strip catch turns that into QSS_EXT_UNKNOWNERR, and the item stays in
                    // quarantine.
                    Hashtable partIDsToRemove = new Hashtable();
                    foreach (Hashtable ht in parts)
                    {
                        // partId and parttopthretailreport
                        partIDsToRemove.Add(ht["partid"], ht["parttopthreatdetail"]);
                    }

                    ArrayList removedEntities = new ArrayList();
                    // Deletes every body part whose PartID is in the map, records each as a
                    // removed entity with priority 10, and takes its ID out of the map. The IDs
                    // that remain were found nowhere in the tree.
                    traverseAndRemove(m, ref partIDsToRemove, ref removedEntities);
                    // add on those part-ids which were not marked as part-threats
                    if (0 < partIDsToRemove.Count)
                    {
                        IEnumerator partIDEnumerator = partIDsToRemove.Values.GetEnumerator();
                        partIDEnumerator.Reset();
                        while (partIDEnumerator.MoveNext())
                        {
                            removedEntities.Add(new SAThreatReport("Item-level Threats", 100, (String)partIDEnumerator.Current));
                        }

                        // clobber parts
						if (m.IsMultipart)
						{
							// Children are removed from the last index down, so each
							// RemoveBodyPart call leaves the indices still to be visited
							// unchanged.
							for(int i= m.Children.Length - 1; i >= 0; i--)
							{
								m.RemoveBodyPart(i);   
							}

						}
                        subjectValue = "Fabrikam MailEssentials Sanitized Email";
						partIDsToRemove.Clear();
                    }
                    else
                    {
                        subjectValue = "Fabrikam MailEssentials Sanitized Email - ";
                        if (null != subjectheader)
                        {
                            subjectValue += subjectheader.Value;
                        }
                    }

                    m.SetHeader("Subject", subjectValue);
                    IMimeEntity mWriter = null;
                    // A multipart message gets a new HTML attachment named SecurityNotice.html to
                    // carry the report. A single-part message has its own body turned into the
                    // HTML report, so its original content is replaced.
                    if (m.IsMultipart)
                    {
                        mWriter = m.AddBodyPart("text/html; charset=\"utf-8\"");
                        mWriter.AddHeader("Content-Disposition", "attachment;filename=\"SecurityNotice.html\"");
                    }
                    else
                    {
                        mWriter = m;
                        mWriter.SetHeader("Content-Type", "text/html; charset=\"utf-8\"");
                    }

                    UCOMIStream bodyPartStream = (UCOMIStream)mWriter.GetData();
                    // SetSize(0) empties the part's data before the transform writes into it
                    // through the COMStreamW wrapper, so no old bytes remain after the report.
                    bodyPartStream.SetSize(0);
                    COMStreamW bodyPartCStream = new COMStreamW(bodyPartStream);
                    bodyPartCStream.Seek(0, SeekOrigin.Begin);


                    // The report XML has one item per removed entity, giving its name, priority
                    // and message, with the text escaped by EncodeStringForXML. A null name or
                    // message becomes an empty string.
                    StringBuilder xmlDocMaker = new StringBuilder();
                    xmlDocMaker.Append("<topthreatitemparts>");
                    foreach (SAThreatReport sar in removedEntities)
                    {
                        xmlDocMaker.AppendFormat("<item><name>{0}</name><threatpriority>{1}</threatpriority><threatreport>{2}</threatreport></item>", EncodeStringForXML(sar.filename ?? String.Empty), sar.priority.ToString(), EncodeStringForXML(sar.message ?? String.Empty));
                    }
                    xmlDocMaker.Append("</topthreatitemparts>");
                    String xmlDoc = xmlDocMaker.ToString();
                    UTF8Encoding encoding = new UTF8Encoding(true);
                    // GetBytes does not add a byte order mark, so the MemoryStream holds only the
                    // XML text for XPathDocument to read.
                    Byte[] bytesXml = encoding.GetBytes(xmlDoc);

                    MemoryStream stream = new MemoryStream();
                    stream.Write(bytesXml, 0, bytesXml.Length);
                    stream.Flush();
                    stream.Seek(0, SeekOrigin.Begin);

                    // The transform is generated from the applicationpath, which could be a localised subfolder or such
                    XPathDocument xmlDocument = new XPathDocument(stream);
                    string transformPath = System.Configuration.ConfigurationSettings.AppSettings["SuitePath"];
                    XslTransform xformDocument = new XslTransform();
                    // The XSLT is loaded from <SuitePath>\Templates\sapprovereport\html.txt. A
                    // missing setting or file throws and lands in the strip catch.
                    xformDocument.Load(Path.Combine(transformPath, "Templates", "sapprovereport", "html.txt"));
                    XmlTextWriter xmlWriter = new XmlTextWriter(bodyPartCStream, encoding);
                    xformDocument.Transform(xmlDocument, null, xmlWriter, null);
                    xmlWriter.Flush();

                    stream.Close();
                    bodyPartCStream.Close();

                    // The edited message is saved to a temp .itm file in the raw-data directory,
                    // which then replaces itemDataStream at position 0. That file is queued for
                    // discard only after the item itself has been discarded.
                    FileStream tempFileStream = File.Create(tempStreamItm);
                    ManagedIStream tempIStream = new ManagedIStream(tempFileStream);
                    msgFromStream.Save(tempIStream, false);
                    itemDataStream.Close();
                    tempFileStream.Flush();
                    tempFileStream.Seek(0, SeekOrigin.Begin);
                    itemDataStream = tempFileStream;
                    mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource.....stripping threat parts...OK");
                }
            }
            catch (Exception striperr)
            {
                // Any failure while parsing, transforming or saving ends the release with
                // QSS_EXT_UNKNOWNERR after the dot-stuff temp file is removed. The item is not
                // discarded.
                mcx.logDebugError("QuarManageItemImpl::returnItemToSource.. Strip EXCEPTION " + striperr);
                try
                {
                    
                    if (null != dsTemp) 
                    { 
                        dsTemp.Close(); 
                        System.IO.File.Delete(dsTempFileName); 
                    }
                }
                catch (Exception ds2err)
                {
                    mcx.logDebugError("Dot Stuff Cleanup " + ds2err);
                }

                result = QSSRESULT.QSS_EXT_UNKNOWNERR;
                return result;
            }

            // The envelope uses the stored sender and To addresses. When the original recipients
            // are present and non-empty, the original recipients and the original sender are used
            // together instead.
            String sender = (String)itemPropsHashTable[PROPID_ItemSenderEmailAddress];
            String recipients = (string)itemPropsHashTable[PROPID_ItemAddrTo];

            // ORIGINALS AVAILABLE NOW IN THREATSRC TO AVOID ECHO AND OTHER SOURCES APPLIED TO RELAY
            if ((itemPropsHashTable.ContainsKey("itemrecipientorig")) && (null != itemPropsHashTable["itemrecipientorig"]) && ((String)itemPropsHashTable["itemrecipientorig"] != ""))
            {
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,using ORIGINAL SENDER/RECIPIENT");
                recipients = (String)itemPropsHashTable["itemrecipientorig"];
                sender = (String)itemPropsHashTable["itemsenderorig"];
            }


            mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Pickup Directory:[" + exchPickupDirName + "]");

            // Prepare header info
            
            ArrayList rcptAddresses = new ArrayList();			// email addresses
            bool isInternalEmail = false;

            try
            {
                ArrayList lds = null;
                // Local domains are loaded only for the STMTNEF export, so isInternalEmail stays
                // false for every other item.
                if (isTnef)
                {
                    GetLocalDomains(ref lds);
                }

                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Recipients..." + recipients);

                // Each SMTP: match is cut down to the bare address (see _regx) and added in order.
                // When local domains are loaded, isInternalEmail is set from each address's check
                // in turn. A failure here is only logged, keeping the recipients collected so far.
                MatchCollection mclist = _regx.Matches(recipients);
                count = 0;
                for (count = 0; count < mclist.Count; count++)
                {
                    String eml = mclist[count].Value.Substring(5, mclist[count].Value.Length - 5 - 1);
                    rcptAddresses.Add(eml);
                    if (lds != null)
                    {
                        isInternalEmail = CheckIfInternalEmail(lds, eml);
                    }
                }
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Got Recipients...ok");
            }
            catch (Exception x1)
            {
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Writing x-receiver/s...EXCEPTION ("+ x1 +")");
            }


            // Output file section
            if (bRescan)
            {
                // A rescan is named qss-rescan-item-<itemId>.eml, with an internaleml- prefix for
                // internal mail. An approval gets a fixed skip- prefixed name ending in
                // qss-approval-item-<itemId>.eml. Both are joined to the pickup directory with the
                // platform separator.
                exchPickupDirName += System.IO.Path.DirectorySeparatorChar;
                if (isInternalEmail)
                {
                    exchPickupDirName += "internaleml-";
                }
                exchPickupDirName += "qss-rescan-item-";
                exchPickupDirName += itemId.ToString();
                exchPickupDirName += ".eml";
            }
            else
            {
                exchPickupDirName += System.IO.Path.DirectorySeparatorChar;
                exchPickupDirName += "skip-b2b5bce4-6a79-4ec2-a38d-130b5abf61cc-qss-approval-item-";
                exchPickupDirName += itemId.ToString();
                exchPickupDirName += ".eml";
            }

            FileStream fileStreamResubm = null;
            try
            {
                // CreateNew with FileShare.None means that if a file for this item ID already
                // exists, creation throws and the release fails without overwriting it.
                fileStreamResubm = new FileStream(exchPickupDirName, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, DAL_READWRITEBUFFER, false);
                fileStreamResubm.Position = 0;
            }
            catch (Exception e1)
            {
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Resubmission file...EXCEPTION ("+e1+")");
                
                try
                {
                    
                    if (null != dsTemp) 
                    { 
                        dsTemp.Close(); 
                        System.IO.File.Delete(dsTempFileName); 
                    }
                }
                catch (Exception ds3err)
                {
                    mcx.logDebugError("Dot Stuff Cleanup " + ds3err);
                }


                result = QSSRESULT.QSS_EXT_UNKNOWNERR;
                return result;
            }
            mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Resubmission file...ok");


            // Prepare buffers
            Byte[] writebuffer = new Byte[DAL_READWRITEBUFFER];			// write buffer
            // The envelope block is x-sender, one x-receiver per recipient, and then the
            // "x-landetro-smtp: end" line, written ahead of the message.
            String xsend = "x-sender:";
            String xrecv = "x-receiver:";
            String xend = "x-landetro-smtp: end";
            String endl = "\r\n";

            // Make ASCII encoder
            ASCIIEncoding encoder = new ASCIIEncoding();

            // Write x-sender and recipients
            int writelen = 0;
            try
            {
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Writing x-sender...");

                // ASCIIEncoding replaces any non-ASCII character with '?'. Every string is encoded
                // into the start of the same buffer and written straight away.
                writelen = encoder.GetBytes(xsend, 0, xsend.Length, writebuffer, 0);
                fileStreamResubm.Write(writebuffer, 0, writelen);

                writelen = encoder.GetBytes(sender, 0, sender.Length, writebuffer, 0);
                fileStreamResubm.Write(writebuffer, 0, writelen);

                writelen = encoder.GetBytes(endl, 0, endl.Length, writebuffer, 0);
                fileStreamResubm.Write(writebuffer, 0, writelen);

                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Writing x-sender...ok");
            }
            catch (Exception ex1)
            {
                // A failure writing the sender closes both streams and deletes the partly written
                // output file and the dot-stuff temp file before the error is returned.
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Writing x-sender...EXCEPTION (" + ex1 + ")");
                fileStreamResubm.Close();
                itemDataStream.Close();
                System.IO.File.Delete(exchPickupDirName);

                try
                {
                    
                    if (null != dsTemp) 
                    { 
                        dsTemp.Close(); 
                        System.IO.File.Delete(dsTempFileName); 
                    }
                }
                catch (Exception ds4err)
                {
                    mcx.logDebugError("Dot Stuff Cleanup " + ds4err);
                }


                result = QSSRESULT.QSS_EXT_UNKNOWNERR;
                return result;
            }

            try
            {
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Writing x-receiver/s...");
                // Each recipient becomes its own 'x-receiver:' line ending in CR LF. A failure
                // partway through is only logged, and writing continues with the end marker.
                for (int i = 0; i < rcptAddresses.Count; i++)
                {
                    String rcptaddress = (String)rcptAddresses[i];

                    writelen = encoder.GetBytes(xrecv, 0, xrecv.Length, writebuffer, 0);
                    fileStreamResubm.Write(writebuffer, 0, writelen);

                    writelen = encoder.GetBytes(rcptaddress, 0, rcptaddress.Length, writebuffer, 0);
                    fileStreamResubm.Write(writebuffer, 0, writelen);

                    writelen = encoder.GetBytes(endl, 0, endl.Length, writebuffer, 0);
                    fileStreamResubm.Write(writebuffer, 0, writelen);
                }
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Writing x-receiver/s...ok");
            }
            catch (Exception xx1)
            {
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Writing x-receiver/s...EXCEPTION (" + xx1 + ")");
            }

            // The end marker closes the envelope block; headers and message content follow it.
            writelen = encoder.GetBytes(xend, 0, xend.Length, writebuffer, 0);
            fileStreamResubm.Write(writebuffer, 0, writelen);
            writelen = encoder.GetBytes(endl, 0, endl.Length, writebuffer, 0);
            fileStreamResubm.Write(writebuffer, 0, writelen);


            // 5.3.2 - if message is from an internal source, assign an internal-email header to mark the email so the
            // edge transport patch will process it.
            if (isInternalEmail)
            {
                // Marks mail judged internal with a fixed header value. This header lies before
                // TKTHeaderStartPos, so stripBadHeaders keeps it and renames only copies found
                // inside the copied message.
                String xInternalEmail = "X-LANDETRO-InternalEmail: B9CE6688-193F-4054-B828-82CF4A066C8B";
                writelen = encoder.GetBytes(xInternalEmail, 0, xInternalEmail.Length, writebuffer, 0);
                fileStreamResubm.Write(writebuffer, 0, writelen);
                writelen = encoder.GetBytes(endl, 0, endl.Length, writebuffer, 0);
                fileStreamResubm.Write(writebuffer, 0, writelen);
            }

            int TKTHeaderStartPos = -1;

            if (!bRescan)
            {
                // No point adding ticket headers if it's a rescan.
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource, email subject in signature - " + subjectValue);
                // For approvals, a ticket is built from the current time and the subject,
                // encrypted by the ticket manager, and written as METKTSID and METKTSIG header
                // lines.
                TMSignature handle = new TMSignature(DateTime.Now, subjectValue);
                TMPayload payload = qssCore.QuarTicketManager.Encrypt(handle.Signature);
                String ticketId = "X-LANDETRO-METKTSID:" + payload.Signee + endl;
                String ticketKey = "X-LANDETRO-METKTSIG:" + payload.Signature + endl;
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,TicketID - " + ticketId);
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,TicketKey - " + ticketKey);
                writelen = encoder.GetBytes(ticketId, 0, ticketId.Length, writebuffer, 0);
                writelen += encoder.GetBytes(ticketKey, 0, ticketKey.Length, writebuffer, writelen);
                // X-EndOfInjectedXHeaders: is used by the email filtering tool as it expects email stream 
                // to start after email. This handles the issue of having 2 'To:' headers - one from GL and one
                // from the EMAIL
                long msgLength = itemDataStream.Length + writelen;
                String pLength = "X-EndOfInjectedXHeaders: " + msgLength + endl;
                Byte[] plbuff = new Byte[100];
                // plbuff has 100 bytes. The marker's 25 characters, up to 19 digits and CR LF fit
                // within it.
                int plLength = encoder.GetBytes(pLength, 0, pLength.Length, plbuff, 0);
                fileStreamResubm.Write(plbuff, 0, plLength);
                fileStreamResubm.Write(writebuffer, 0, writelen);
                // Marks where the copied message begins. stripBadHeaders renames ticket and
                // internal-email headers only past this offset, so the freshly injected ones keep
                // their names.
                TKTHeaderStartPos = (int)fileStreamResubm.Length;
            }
            else
            {
                // A rescan carries no ticket, so the marker holds only the message length.
                long msgLength = itemDataStream.Length;
                String pLength = "X-EndOfInjectedXHeaders: " + msgLength + endl;
                Byte[] plbuff = new Byte[100];
                int plLength = encoder.GetBytes(pLength, 0, pLength.Length, plbuff, 0);
                fileStreamResubm.Write(plbuff, 0, plLength);
                TKTHeaderStartPos = (int)fileStreamResubm.Length;
            }


            // Write stream
            try
            {
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Writing stream...");
                while (true)
                {
                    // writebuffer is reused for the copy because all the injected lines have
                    // already been written.
                    int readlen = itemDataStream.Read(writebuffer, 0, writebuffer.Length);
                    if (0 >= readlen)
                        break;
                    fileStreamResubm.Write(writebuffer, 0, readlen);
                }
                // Flushed before stripBadHeaders, which seeks around in the same file and
                // overwrites header names in place.
                fileStreamResubm.Flush();

                // BAD HEADERS, remove from destination
                stripBadHeaders(fileStreamResubm, TKTHeaderStartPos);

                fileStreamResubm.Close();
                itemDataStream.Close();

                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Writing stream...ok");
            }
            catch (Exception ex3)
            {
                // A failure during the copy closes both streams, deletes the output file and the
                // dot-stuff temp file, and returns an error without discarding the item.
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Writing stream...EXCEPTION (" + ex3 + ")");
                fileStreamResubm.Close();
                itemDataStream.Close();
                System.IO.File.Delete(exchPickupDirName);
                if (null != dsTemp) { System.IO.File.Delete(dsTempFileName); }
                return QSSRESULT.QSS_EXT_UNKNOWNERR;
            }

            // 5.3.4A - get out of here now we are done with the file and itemstream
            result = manageItem.discardItem(itemId);
            // discardItem is retried while the store reports a maintenance write, waiting for
            // write clearance between tries. The loop ends on any other result.
            while (QSSRESULT.QSS_EXT_WRITING == result)
            {
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Maintenance in progress,Waiting...");
                qssCore.ItemsDal.waitWriteClearance();
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Maintenance completed,Retrying...");
                result = manageItem.discardItem(itemId);
            }
            mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource...ok");

            // 5.3.5A, finished with item temp-part
            if (bStrip)
            {
                mcx.logDebugInfo("QuarManageItemImpl...we stripped so we discard temp file");
                // The stripped .itm file is queued for deletion only now, after the output file
                // has been written from it.
                qssCore.QssDiscardQueueManager.queueDiscardVPartRequest(tempItemId, filepart);
            }

            // 5.3.5A clean up dsTemp if it exists
            try
            {
                
                if (null != dsTemp) 
                { 
                    dsTemp.Close(); 
                    System.IO.File.Delete(dsTempFileName); 
                }
            }
            catch (Exception ds5err)
            {
                mcx.logDebugError("Dot Stuff Cleanup " + ds5err);
            }


            return QSSRESULT.QSS_EXT_SUCCESS;
        }	// end method "returnItemToSource"

        //
        // Get an RFC822/UUEncoded version of the email item.
        //
        public QSSRESULT getItemMultiPartRfc822UuencodeData(IQssCoreCtx qssCore, String itemId, out Stream itemData)
        {
            // Converts a stored multipart item to one message saved with MimeFormatted turned off.
            // The raw data is copied to a temp .tmp file in the raw-data directory, loaded into
            // the MIME library, and saved back over the same file. The file is then reopened
            // read-only, wrapped in a QssMonitoredStream tied to the original item ID, set to
            // position 0 and queued for discard under a new GUID. If the conversion fails, the
            // temp file is deleted and itemData is null.
            mcx.logDebugInfo("QuarManageItemImpl::getItemMultiPartRfc822UuencodeData...");
            itemData = null;

            QSSRESULT result = QSSRESULT.QSS_EXT_UNKNOWNERR;

            String path = null;	// FILENAME
            String tempFilename = null;	// FILENAME
            String tempItemId = null;	// ITEMID
            String tempStreamItm = null;

            FileStream fileStreamOut = null;
            QssMonitoredStream monStrm = null;

            // FILENAME
            path = qssCore.QssDiscardQueueManager.RawDataDir;
            // FileMode.Create below overwrites an existing file with this GUID name, unlike the
            // CreateNew used elsewhere.
            tempFilename = System.Guid.NewGuid().ToString() + ".tmp";
            tempStreamItm = Path.Combine(path, tempFilename);

            // Get raw-data
            Stream rawData;
            result = getItemRawData(qssCore, itemId, out rawData);
            if (QSSRESULT.QSS_EXT_SUCCESS != result)
            {
                mcx.logDebugError("QuarManageItemImpl::getItemMultiPartRfc822UuencodeData,getItemRawData FAILED,QSSRESULT[" + result + "]");
                return result;
            }

            try
            {
                //
                // Buffer raw data to a local file.
                //
                Byte[] RWBuf = new Byte[DAL_READWRITEBUFFER];

                fileStreamOut = new FileStream(tempStreamItm, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, DAL_READWRITEBUFFER, false);					
                fileStreamOut.Position = 0;
                int bytesLeft = (int)rawData.Length;
                int bytesCopied = 0;
                while (true)
                {
                    int bytesRead = rawData.Read(RWBuf, 0, RWBuf.Length);
                    if (0 >= bytesRead)
                        break;
                    fileStreamOut.Write(RWBuf, 0, bytesRead);
                    bytesLeft = bytesLeft - bytesRead;
                    bytesCopied = bytesCopied + bytesRead;
                }
                fileStreamOut.Flush();
                fileStreamOut.Close();
                fileStreamOut = null;
                rawData.Close();

                //
                // Retrieve the content of a multipart item and return detached parts as one off RFC822/UUEncoded item.
                //
                FileStream fileStreamIn = new FileStream(tempStreamItm, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, DAL_READWRITEBUFFER, false);
                ManagedIStream istm = new ManagedIStream(fileStreamIn);
                IMimeMessage msg = MimeFactory.CreateMimeMessage(m_ctxmime);
                istm.Seek(0, 0, IntPtr.Zero);
                msg.Load(istm);
                // After the load, the same stream is rewound, truncated to zero and committed, and
                // the message is saved into it. The file ends up holding only the re-saved form.
                msg.MimeFormatted = false;
                istm.Seek(0, 0, IntPtr.Zero);
                istm.SetSize(0);
                istm.Commit(1);
                msg.Save(istm, false);
                istm.Commit(1);
                fileStreamIn.Close();

                result = QSSRESULT.QSS_EXT_SUCCESS;
            }
            catch (Exception e1)
            {
                mcx.logDebugError("QuarManageItemImpl::getItemMultiPartRfc822UuencodeData,EXCEPTION manipulating item (" + e1 + ")");
                File.Delete(tempStreamItm);
                result = QSSRESULT.QSS_EXT_UNKNOWNERR;
            }

            //
            // Return the reference to the new PP-DAL record.
            //
            if (QSSRESULT.QSS_EXT_SUCCESS == result)
            {
                // Reopened read-only; the wrapper is tied to itemId, while the file is queued for
                // discard under the separate tempItemId.
                fileStreamOut = new FileStream(tempStreamItm, FileMode.Open, FileAccess.Read, FileShare.Read, DAL_READWRITEBUFFER, false);
                monStrm = new QssMonitoredStream(mcx, fileStreamOut, itemId, qssCore.QssDiscardQueueManager);
                tempItemId = System.Guid.NewGuid().ToString();		// TMPITMID
                qssCore.QssDiscardQueueManager.queueDiscardVPartRequest(tempItemId, tempFilename);		// TMPPATH
            }

            // Return the item-data...
            itemData = monStrm;
            if (null != itemData)
            {
                itemData.Position = 0;
            }
            if (QSSRESULT.QSS_EXT_SUCCESS == result)
            {
                mcx.logDebugInfo("QuarManageItemImpl::getItemMultiPartRfc822UuencodeData...ok");
            }
            else
            {
                mcx.logDebugError("QuarManageItemImpl::getItemMultiPartRfc822UuencodeData...FAILED,QSSRESULT[" + result + "]");
            }
            return result;
        }	// end method "getItemMultiPartRfc822UuencodeData"

        // Strips out any headers outside the RFC822 standard
        // and corrects. This is primarily created to fix problems
        // resubmitting with S/MIME header information.
        private void stripBadHeaders(Stream stm, int newTKTHeaders)
        {
            // General handling for x-oldmsgid
            ASCIIEncoding ae = new ASCIIEncoding();
            // The replacement header names are written over the original bytes in place, so each
            // pair must have equal length. "Message-ID:" and "X-OldMsgId:" are both 11 bytes,
            // "Received:" and "x-old-rh:" are both 9, the two ticket names are both 20, and the
            // two internal-email names are both 25. A longer replacement would overwrite the
            // following header text.
            Byte[] xOldMsgId = new Byte["X-OldMsgId:".Length];
            ae.GetBytes("X-OldMsgId:", 0, "X-OldMsgId:".Length, xOldMsgId, 0);

            // The split markers begin with '\n' because the scan stops on each CR and reads from
            // the byte after it. A match therefore means a header name starts at the CR's offset
            // plus 2.
            Byte[] msgId = new Byte["Message-ID:".Length];
            Byte[] msgIdSplitter = new Byte["\nMessage-ID:".Length];
            Byte[] tktSplitterID = new Byte["\nX-LANDETRO-METKTSID:".Length];
            Byte[] tktSplitterSIG = new Byte["\nX-LANDETRO-METKTSIG:".Length];
            Byte[] tktSplitterInternalEml = new Byte["\nX-LANDETRO-InternalEmail:".Length];
            Byte[] receivedSplitter = new Byte["\nReceived:".Length];

            Byte[] xoldTktID = new Byte["X-LANDETRO-METKTSID:".Length];
            ae.GetBytes("X-LANDETRO-OLDTKTID:", 0, "X-LANDETRO-OLDTKTID:".Length, xoldTktID, 0);
            Byte[] xoldTktSIG = new Byte["X-LANDETRO-METKTSIG:".Length];
            ae.GetBytes("X-LANDETRO-OLDTKSIG:", 0, "X-LANDETRO-OLDTKSIG:".Length, xoldTktSIG, 0);
            Byte[] xoldInternalEml = new Byte["X-LANDETRO-InternalEmail:".Length];
            ae.GetBytes("X-LANDETRO-OldInternlEml:", 0, "X-LANDETRO-OldInternlEml:".Length, xoldInternalEml, 0);
            Byte[] xoldReceived = new Byte["Received:".Length];
            ae.GetBytes("x-old-rh:", 0, "x-old-rh:".Length, xoldReceived, 0);

            Byte[] eoh = new Byte["\n\r\n".Length];



            Byte[] buf = new Byte[DAL_READWRITEBUFFER];			// write buffer

            int readbytes = 0;
            int readcount = 0;
            int x = 0;

            stm.Position = 0;
            // A Message-ID: name at the very start of the stream has no CR before it, so it is
            // checked separately, ignoring case, and overwritten there.
            if (stm.Read(msgId, 0, msgId.Length) == msgId.Length && ae.GetString(msgId).ToLowerInvariant().CompareTo("message-id:") == 0)
            {
                stm.Position = 0;
                stm.Write(xOldMsgId, 0, xOldMsgId.Length);
            }

            stm.Position = 0;
            if (stm.Read(receivedSplitter, 0, receivedSplitter.Length) == receivedSplitter.Length && ae.GetString(receivedSplitter).ToLowerInvariant().CompareTo("\nreceived:") == 0)
            {
                stm.Position = 0;
                stm.Write(xoldReceived, 0, xoldReceived.Length);
            }


            // Scan the header block line by line
            stm.Position = 0;
            // The header block is scanned in 51200-byte chunks. For every CR at offset readcount +
            // x, the following bytes are read straight from the stream, so a match can span a
            // chunk boundary. Afterwards the position is set back to prevpos, so chunked reading
            // continues where it left off.
            readbytes = stm.Read(buf, 0, buf.Length);
            while (readbytes > 0)
            {
                for (x = 0; x < readbytes; x++)
                {
                    if (13 == buf[x])
                    {
                        long prevpos = stm.Position;
                        stm.Position = readcount + x + 1;
                        // '\n\r\n' after a CR means an empty line, the end of the headers. The
                        // scan stops there, so the body is never changed. For example, a CR at
                        // index 10 of the second chunk is at offset 51210, and bytes 51211 to
                        // 51213 are compared.
                        if (stm.Read(eoh, 0, eoh.Length) == eoh.Length && ae.GetString(eoh).ToLowerInvariant().CompareTo("\n\r\n") == 0)
                        {
                            stm.Flush();
                            return;
                        }

                        stm.Position = readcount + x + 1;
                        if (stm.Read(msgIdSplitter, 0, msgIdSplitter.Length) == msgIdSplitter.Length && ae.GetString(msgIdSplitter).ToLowerInvariant().CompareTo("\nmessage-id:") == 0)
                        {
                            // Writing starts at CR + 2, just past the LF, so only the header name
                            // is replaced. 'Message-ID:' becomes 'X-OldMsgId:' and 'Received:'
                            // becomes 'x-old-rh:', and the values stay in place.
                            stm.Position = readcount + x + 1 + 1;
                            stm.Write(xOldMsgId, 0, xOldMsgId.Length);
                        }

                        stm.Position = readcount + x + 1;
                        if (stm.Read(receivedSplitter, 0, receivedSplitter.Length) == receivedSplitter.Length && ae.GetString(receivedSplitter).ToLowerInvariant().CompareTo("\nreceived:") == 0)
                        {
                            stm.Position = readcount + x + 1 + 1;
                            stm.Write(xoldReceived, 0, xoldReceived.Length);
                        }

                        stm.Position = readcount + x + 1;
                        // Ticket and internal-email headers are renamed only past newTKTHeaders,
                        // the end of the injected block. Copies from the original message get old
                        // names while the new ones are kept. Ticket names match regardless of
                        // case; the internal-email name must match exactly.
                        if (stm.Position > newTKTHeaders && newTKTHeaders > 0)
                        {
                            if (stm.Read(tktSplitterID, 0, tktSplitterID.Length) == tktSplitterID.Length && ae.GetString(tktSplitterID).ToUpper().CompareTo("\nX-LANDETRO-METKTSID:") == 0)
                            {
                                stm.Position = readcount + x + 1 + 1;
                                stm.Write(xoldTktID, 0, xoldTktID.Length);
                            }

                            stm.Position = readcount + x + 1;
                            if (stm.Read(tktSplitterSIG, 0, tktSplitterSIG.Length) == tktSplitterSIG.Length && ae.GetString(tktSplitterSIG).ToUpper().CompareTo("\nX-LANDETRO-METKTSIG:") == 0)
                            {
                                stm.Position = readcount + x + 1 + 1;
                                stm.Write(xoldTktSIG, 0, xoldTktSIG.Length);
                            }

                            stm.Position = readcount + x + 1;
                            if (stm.Read(tktSplitterInternalEml, 0, tktSplitterInternalEml.Length) == tktSplitterInternalEml.Length && ae.GetString(tktSplitterInternalEml).CompareTo("\nX-LANDETRO-InternalEmail:") == 0)
                            {
                                stm.Position = readcount + x + 1 + 1;
                                stm.Write(xoldInternalEml, 0, xoldInternalEml.Length);
                            }
                        }

                        stm.Position = prevpos;
                    }
                }

                // A read shorter than the buffer is taken as the end of the stream, which ends the
                // scan if no empty line was found.
                if (readbytes < DAL_READWRITEBUFFER) { break; }

                readbytes = stm.Read(buf, 0, buf.Length);
                readcount += DAL_READWRITEBUFFER;
            }

            stm.Flush();

        } // end strip bad header


        // needed for quarantine item part
        bool recursiveFindItemPart2(IMimeEntity rootBodyPart, String searchPartId, out IMimeEntity foundPart)
        {
            // A non-multipart root is checked against its own PartID first. Its children are then
            // searched in order: leaves by their first PartID value, multipart children
            // recursively. The first match, ignoring case, is returned. With no match, foundPart
            // is null and the result is false.
            if (!(rootBodyPart.IsMultipart))
            {
                IHeaderCollection h = null;
                IEnumerator e = null;
                IHeaderField f = null;
                h = rootBodyPart.GetHeader("X-EC0D2A8E-5CB7-4969-9C36-46D859D137BE-PartID");
                e = h.GetEnumerator();
                e.Reset();
                if (e.MoveNext())
                {
                    f = (IHeaderField)e.Current;
                    String strOutPartId = f.Value;
                    if (strOutPartId.ToLower().CompareTo(searchPartId.ToLower()) == 0)
                    {
                        foundPart = rootBodyPart;
                        return true;
                    }
                }
            }
            for (int i = 0; i < rootBodyPart.Children.Length; i++)
            {
                IMimeEntity childPart = rootBodyPart.Children[i];

                if (!(childPart.IsMultipart))
                {
                    mcx.logDebugInfo("QuarManageItemImpl::recursiveFindItemPart... not multipart.");

                    IHeaderCollection h = null;
                    IEnumerator e = null;
                    IHeaderField f = null;
                    h = childPart.GetHeader("X-EC0D2A8E-5CB7-4969-9C36-46D859D137BE-PartID");
                    e = h.GetEnumerator();
                    e.Reset();
                    if (e.MoveNext())
                    {
                        f = (IHeaderField)e.Current;
                        String strOutPartId = f.Value;
                        mcx.logDebugInfo("QuarManageItemImpl::recursiveFindItemPart... part-id:" + strOutPartId);
                        if (strOutPartId.ToLower().CompareTo(searchPartId.ToLower()) == 0)
                        {
                            foundPart = childPart;
                            return true;
                        }
                    }
                }
                else
                {
                    if (recursiveFindItemPart2(childPart, searchPartId, out foundPart))
                    {
                        return true;
                    }
                }
            }
            foundPart = null;
            return false;
        }

        private void addToHt(Hashtable src, Hashtable dst, string id, string name)
        {
            // Copies src[id] into dst[name] only when the key exists and the value is not null. An
            // existing dst entry is overwritten in that case and otherwise left alone.
            if (src.ContainsKey(id))
            {
                Object o = src[id];
                if (o != null)
                {
                    dst[name] = o;
                }
            }
        }


        QSSRESULT recursiveEnumBodyParts2(IMimeEntity rootBodyPart, ref ArrayList bodyParts)
        {

            // Appends one hashtable per leaf body part to bodyParts, depth-first in document
            // order. Each holds the content type, file name, charset, the PartID value when
            // present, and the data size from Stat as a decimal string. A non-multipart root is
            // recorded as the only part. The result is always success; errors outside the rfc822
            // naming step propagate as exceptions.
            mcx.logDebugInfo("QuarInputImpl::recursiveEnumBodyParts2...");

            IHeaderCollection h = null;
            IEnumerator e = null;
            IHeaderField f = null;
            UCOMIStream tempStream = null;
            System.Runtime.InteropServices.STATSTG state;
            long tempStreamSize = 0;

            if (!(rootBodyPart.IsMultipart))
            {
                Hashtable partInfo = new Hashtable();

                partInfo["partcontenttype"] = rootBodyPart.ContentType;
                partInfo["partfilename"] = rootBodyPart.FileName;
                partInfo["partencoding"] = rootBodyPart.Charset;

                h = null;
                e = null;
                f = null;
                h = rootBodyPart.GetHeader("X-EC0D2A8E-5CB7-4969-9C36-46D859D137BE-PartID");
                e = h.GetEnumerator();
                e.Reset();
                if (e.MoveNext())
                {
                    f = (IHeaderField)e.Current;
                    partInfo["partid"] = f.Value;
                }

                tempStream = (UCOMIStream)(rootBodyPart.GetData());
                tempStream.Stat(out state, 1);
                tempStreamSize = state.cbSize;
                partInfo["partcontentlength"] = tempStreamSize.ToString();
                
                bodyParts.Add(partInfo);
            }
            else
            {
                for (int i = 0; i < rootBodyPart.Children.Length; i++)
                {
                    IMimeEntity childPart = rootBodyPart.Children[i];

                    if (!(childPart.IsMultipart))
                    {
                        mcx.logDebugInfo("QuarInputImpl::Part found...");

                        Hashtable partInfo = new Hashtable();

                        partInfo["partcontenttype"] = childPart.ContentType;
                        // A child with no file name gets an empty string, so the rfc822 test below
                        // can trim it and addItemParts stores text rather than null.
                        if (childPart.FileName == null)
                        {
                            partInfo["partfilename"] = "";
                        }
                        else
                        {
                            partInfo["partfilename"] = childPart.FileName;
                        }
                        partInfo["partencoding"] = childPart.Charset;

                        //Bug #9879 - When rescanning .msg file is produced other than original .msg file.
                        Object data = null;
                        try
                        {
                            // An attached message/rfc822 part without a file name is named from
                            // its own Subject. The characters < > : / \ | become '_' and '.eml' is
                            // added, so 'Re: a/b' gives 'Re_ a_b.eml'. If the inner message has no
                            // Subject header, f stays null, the exception is logged and the name
                            // stays empty.
                            if (((String)partInfo["partcontenttype"]).Trim().ToLower().CompareTo("message/rfc822") == 0 &&
                                ((String)partInfo["partfilename"]).Trim().Length == 0)
                            {
                                IMimeMessage rcvMimeMsg = MimeFactory.CreateMimeMessage(m_ctxmime);
                                data = childPart.GetData();
                                rcvMimeMsg.Load(data);
                                IMimeEntity rcvMimeBodyPart = (IMimeEntity)rcvMimeMsg;
                                h = null;
                                e = null;
                                f = null;
                                h = rcvMimeBodyPart.GetHeader("subject");
                                e = h.GetEnumerator();
                                e.Reset();
                                if (e.MoveNext())
                                {
                                    f = (IHeaderField)e.Current;
                                }
                                String subject = f.Value;
                                subject = subject.Replace('<', '_').Replace('>', '_').Replace(':', '_').Replace('/', '_').Replace('\\', '_').Replace('|', '_');
                                subject += ".eml";
                                partInfo["partfilename"] = subject;
                            }
                        }
                        catch (Exception gen1)
                        {
                            mcx.logDebugInfo("QuarInputImpl::recursiveEnumBodyParts2...Exception " + gen1);
                        }


                        h = null;
                        e = null;
                        f = null;
                        h = childPart.GetHeader("X-EC0D2A8E-5CB7-4969-9C36-46D859D137BE-PartID");
                        e = h.GetEnumerator();
                        e.Reset();
                        if (e.MoveNext())
                        {
                            f = (IHeaderField)e.Current;
                            partInfo["partid"] = f.Value;
                        }

                        // Stat with flag 1 skips the name. cbSize is stored as text, and
                        // addItemParts turns it into a UInt32.
                        tempStream = (UCOMIStream)(childPart.GetData());
                        tempStream.Stat(out state, 1);
                        tempStreamSize = state.cbSize;
                        partInfo["partcontentlength"] = tempStreamSize.ToString();
                        bodyParts.Add(partInfo);
                    }
                    else
                    {
                        mcx.logDebugInfo("QuarInputImpl::Recursing...");
                        recursiveEnumBodyParts2(childPart, ref bodyParts);
                    } 
                }
            }
            return QSSRESULT.QSS_EXT_SUCCESS;
        }

        //
        // 5.3.0 Special Action, send deletion notification to user
        //
        QSSRESULT sendDeleteNotification(IQuarManageItemBase manageItem, IQssCoreCtx qssCoreCtx, String itemId)
        {
            // Handles the 'deletenotify' action. An XML property document describing the item is
            // built and passed to the user-deletion notification template. The notification is
            // sent from the configured manager address to each SMTP recipient of the item, and the
            // item is then discarded. A failure to find the template returns QSS_EXT_UNKNOWNERR
            // before anything is sent. The item is discarded only after Submit returns.
            mcx.logDebugInfo("QuarManageItemImpl::sendDeleteNotification....");

            QSSRESULT result;
            Hashtable itemPropsHashTable;
            result = manageItem.getItemProps(itemId, out itemPropsHashTable);
            if (result != QSSRESULT.QSS_EXT_SUCCESS)
                return result;

            RemotingActivator ra = new RemotingActivator();
            if (null == confServices)
            {
                mcx.logDebugInfo("QuarManageItemImpl::sendDeleteNotification..getCS");
                confServices = (IRuleDb)ra.GetObject(typeof(IRuleDb));
                mcx.logDebugInfo("QuarManageItemImpl::sendDeleteNotification..getCS...OK");
            }
            IRule rule = confServices.Read("Rule://general/<General>");
            // MANAGEREMAIL becomes the notification's sender. A missing value makes ToString
            // throw, and the exception leaves the method.
            String manageremail = rule.GetValue("MANAGEREMAIL").ToString();


            StringBuilder strbuilder = new StringBuilder();
            strbuilder.Append("<properties>");
            // itemscanresult is fixed at 16 for this notification. The date strings use fixed
            // patterns, but month names and AM/PM markers come from the current culture.
            strbuilder.Append("<itemscanresult>16</itemscanresult>");
            DateTime dtoday = System.DateTime.Now;
            strbuilder.AppendFormat("<shortdate>{0}</shortdate>", dtoday.ToString("dd/MM/yyyy"));
            strbuilder.AppendFormat("<longdate>{0}</longdate>", dtoday.ToString("dd MMMM yyyy"));
            strbuilder.AppendFormat("<time24>{0}</time24>", dtoday.ToString("HH:mm:ss"));
            strbuilder.AppendFormat("<time12>{0}</time12>", dtoday.ToString("hh:mm:ss tt"));
            strbuilder.AppendFormat("<itemsendername>{0}</itemsendername>", EncodeStringForXML(itemPropsHashTable[PROPID_ItemSenderEmailAddress].ToString()));
            strbuilder.Append("<itemrecipients>");
            String recipients = (string)itemPropsHashTable[PROPID_ItemAddrTo];
            // A local copy of the _regx pattern, which hides the field inside this method. Its
            // matches feed both the XML recipient list and the envelope.
            Regex _regx = new Regex(@"SMTP:([^\<\>\(\)\[\]\,\;\:\s\@\""]+|\""[^\\\""]+\"")@[\-\.a-zA-Z0-9]+[\.\-a-zA-Z0-9]*;");
            MatchCollection mclist = _regx.Matches(recipients);
            for (int i = 0; i < mclist.Count; i++)
            {
                String eml = mclist[i].Value.Substring(5, mclist[i].Value.Length - 5 - 1);
                strbuilder.AppendFormat("<recipient>{0}</recipient>", EncodeStringForXML(eml));
            }
            strbuilder.Append("</itemrecipients>");
            strbuilder.AppendFormat("<itemsubject>{0}</itemsubject>", EncodeStringForXML(itemPropsHashTable[PROPID_ItemSubject].ToString()));

            //PROPID_ItemThreatReport can be of type string or byte[]
            Object oItemThreatReport = itemPropsHashTable[PROPID_ItemThreatReport];

            // The threat report is inserted as markup, not escaped; getThreatReportDS reads the
            // same property as XML. A byte array is decoded as UTF-8 first, and a missing report
            // makes ToString throw.
            if (oItemThreatReport is byte[])
            {
                strbuilder.AppendFormat("<itemthreatreport>{0}</itemthreatreport>", Encoding.UTF8.GetString((byte[])oItemThreatReport));
            }
            else
            {
                strbuilder.AppendFormat("<itemthreatreport>{0}</itemthreatreport>", oItemThreatReport.ToString());
            }

            strbuilder.Append("<itemstructure>");
            strbuilder.Append("<messageobject>");
            strbuilder.Append("<bodyparts>");

            // PROPID_ItemPartCount must unbox as int. Each index from 0 to count - 1 is looked up
            // through manageItem, and any failure stops the method before a notification is
            // created.
            int partcount = (int)itemPropsHashTable[PROPID_ItemPartCount];
            mcx.logDebugInfo("QuarManageItemImpl::sendDeleteNotification..part count" + partcount);
            for (int i = 0; i < partcount; i++)
            {
                Hashtable itemPartPropsHashTable = null;
                try
                {
                    result = manageItem.getItemPartProps(itemId, i, ref itemPartPropsHashTable);
                }
                catch (Exception x)
                {
                    mcx.logDebugError("QuarManageItemImpl::sendDeleteNotification.." + x);
                    return QSSRESULT.QSS_EXT_UNKNOWNERR;
                }
                if (result != QSSRESULT.QSS_EXT_SUCCESS)
                {
                    mcx.logDebugError("QuarManageItemImpl::sendDeleteNotification..failed to get part");
                    return result;
                }

                String filename = String.Empty;
                // The part name falls back from the display name to the content type and then to
                // 'N/A'. The content type is tried only when the display-name key exists with a
                // null value; a missing key goes straight to 'N/A'.
                if (itemPartPropsHashTable.ContainsKey(PROPNAME_PartDisplayName))
                {
                    Object oFileName = itemPartPropsHashTable[PROPNAME_PartDisplayName];

                    if (oFileName != null)
                    {
                        filename = oFileName.ToString();
                    }
                    else
                    {
                        oFileName = itemPartPropsHashTable[PROPNAME_PartContentType];

                        if (oFileName != null)
                        {
                            filename = oFileName.ToString();
                        }
                        else
                        {
                            filename = "N/A";
                        }
                    }
                }
                else
                {
                    filename = "N/A";
                }


                mcx.logDebugInfo("QuarManageItemImpl::sendDeleteNotification..filename" + filename);

                strbuilder.Append("<part>");
                // partid goes into a CDATA section instead of being escaped. The content type is
                // escaped, and a null one throws.
                strbuilder.AppendFormat("<partid><![CDATA[{0}]]></partid>", itemPartPropsHashTable["partid"].ToString());
                strbuilder.AppendFormat("<filename>{0}</filename>", EncodeStringForXML(filename));
                strbuilder.AppendFormat("<content-type>{0}</content-type>", EncodeStringForXML(itemPartPropsHashTable[PROPNAME_PartContentType].ToString()));
                strbuilder.Append("</part>");
            }
            mcx.logDebugInfo("QuarManageItemImpl::sendDeleteNotification..parts ok");

            strbuilder.Append("</bodyparts>");
            strbuilder.Append("</messageobject>");
            strbuilder.Append("</itemstructure>");
            strbuilder.Append("</properties>");

            if (null == notServices)
            {
                mcx.logDebugInfo("QuarManageItemImpl::sendDeleteNotification..notifServ");
                notServices = (INotificationServices)ra.GetObject(typeof(INotificationServices));
                mcx.logDebugInfo("QuarManageItemImpl::sendDeleteNotification..notifServ..OK");
            }
            NotificationSubsystem nots = notServices.GetNotifications();
            Int32 notificationId = 0;
            try
            {
                // The template name is the localized name for MEComplete with 'delnotifyuser'
                // appended. Any failure here returns before an envelope is built.
                notificationId = nots.CreateNotification(LANDETRO.Common.Win.Localization.LocalizationProvider.GetLocalizedTemplateName("MEComplete") + "delnotifyuser");
            }
            catch (Exception e1)
            {
			    mcx.logDebugError("QuarManageItemImpl:: " + e1);
                mcx.logDebugError("QuarManageItemImpl::sendDeleteNotification..Template not found");			
                return QSSRESULT.QSS_EXT_UNKNOWNERR;
            }
            MessageEnvelope env = new MessageEnvelope();
            env.Sender = manageremail;

            for (int i = 0; i < mclist.Count; i++)
            {

                // The same bare addresses as in the XML become the envelope recipients.
                String eml = mclist[i].Value.Substring(5, mclist[i].Value.Length - 5 - 1);
                env.AddRecipient(eml);
            }

            // The XML is passed to ResolveTemplates for this notification, then Submit sends it
            // with the envelope.
            nots.ResolveTemplates(notificationId, strbuilder.ToString());
            nots.Submit(notificationId, env);

            // This is the same retry-on-maintenance loop as in returnItemToSource. The final
            // discard result is what this method returns.
            result = manageItem.discardItem(itemId);
            while (QSSRESULT.QSS_EXT_WRITING == result)
            {
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Maintenance in progress,Waiting...");
                qssCoreCtx.ItemsDal.waitWriteClearance();
                mcx.logDebugInfo("QuarManageItemImpl::returnItemToSource,Maintenance completed,Retrying...");
                result = manageItem.discardItem(itemId);
            }

            mcx.logDebugInfo("QuarManageItemImpl::sendDeleteNotification....ok");
            return result;
        }

        //
        // 5.3.0 Simple formatting for XML/XSL
        //
        String EncodeStringForXML(String value)
        {
            // '&' is replaced first, so the ampersands of the later entities are not escaped a
            // second time: 'a<b&c' becomes 'a&lt;b&amp;c'. A null value throws
            // NullReferenceException.
            return value.Replace("&", "&amp;")
                                   .Replace("\"", "&quot;")
                                   .Replace("'", "&apos;")
                                   .Replace("<", "&lt;")
                                   .Replace(">", "&gt;");
        }

        //
        // private class for stuffing in threat parts
        //
        class SAThreatReport
        {
            /// <summary>
            /// filename is the removed part's display name, or a fixed label for item-level
            /// entries. priority is 10 for removed parts and 100 for item-level entries. message is
            /// the threat detail text.
            /// </summary>
            public String filename;
            public int priority;
            public String message;

            public SAThreatReport(String fn, int pr, String mess)
            {
                filename = fn;
                priority = pr;
                message = mess;
            }

        }


        void traverseAndRemove(IMimeEntity mimeEntity, ref Hashtable partIDsToRemove, ref ArrayList output)
        {
            // A leaf is checked against every value of its PartID header, trimmed. On a match it
            // is recorded under its content type and its ID is removed from the map. The leaf
            // itself stays in place, since removal is done through the parent's RemoveBodyPart.
            if(!mimeEntity.IsMultipart)
            {
                // just execute removal for this bodypart and return
                String mypartid = "";
                HeaderCollectionClass h = mimeEntity.GetHeader("X-EC0D2A8E-5CB7-4969-9C36-46D859D137BE-PartID");
                IEnumerator e=h.GetEnumerator();
                e.Reset();
                while(e.MoveNext())
                {
                    IHeaderField f=(IHeaderField)e.Current;
                    mypartid = f.Value.Trim();
                    if (partIDsToRemove.ContainsKey(mypartid))
                    {
                        String mimetype = mimeEntity.ContentType;
                        if (null == mimetype) { mimetype = ""; }

                        output.Add(new SAThreatReport(mimetype, 10, (String)partIDsToRemove[mypartid]));
                        partIDsToRemove.Remove(mypartid);
                        return;
                    }
                }
            }

            // Children are visited from last to first, so RemoveBodyPart(i) never shifts a child
            // still waiting to be visited. A matching child is removed whole, with any nested
            // parts, and recorded under its file name or, if that is empty, its content type. A
            // child that does not match is searched recursively.
            for (int i = mimeEntity.Children.Length - 1; i >= 0; i--)
            {
                int foundPart = -1;
                String foundPartId = "";
                IMimeEntity childEntity = mimeEntity.Children[i];

                // test if it has the part-id we're looking for
                HeaderCollectionClass h = childEntity.GetHeader("X-EC0D2A8E-5CB7-4969-9C36-46D859D137BE-PartID");
                IEnumerator e = h.GetEnumerator();
                e.Reset();
                while (e.MoveNext())
                {
                    IHeaderField f = (IHeaderField)e.Current;
                    foundPartId = f.Value.Trim();
                    if (partIDsToRemove.ContainsKey(foundPartId))
                    {
                        foundPart = i;
                        break;
                    }
                }

                if (foundPart < 0)
                {
                    traverseAndRemove(childEntity, ref partIDsToRemove, ref output);
                    continue;
                }

                String partName = childEntity.FileName;
                if (null == partName) { partName = ""; }
                if (partName == "")
                {
                    partName = childEntity.ContentType;
                }

                output.Add(new SAThreatReport(partName, 10, (String)partIDsToRemove[foundPartId]));
                partIDsToRemove.Remove(foundPartId);
                mimeEntity.RemoveBodyPart(i);
            }
        }

        //============================================================
        // 
        //    STATIC
        //
        //============================================================

        // Factory function
        public static SelraNix.ML.QSS.SrcIDPlugins.IQssSrcIDExt createQssSrcIDPlugin(System.Collections.Hashtable ht)
        {
            // The hashtable is ignored. Each call returns a new instance with its own tracer,
            // which still needs init before any MIME work.
            return new MSecSrcIDExt();
        }


    }
}
