using System;
using System.Configuration;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using SelraNix.ML;
using LANDETRO.UserLookups;
using LANDETRO.MimeCOM;
using MEC;

namespace SelraNix.ML.QAS.Plugins
{
    /// <summary>
    /// Plugin that reroutes items to the recipients exempted from the infringed rules
    /// </summary>
    public class RAPlugin : IPlugin
    {
        /// <summary>
        /// Plugin category
        /// </summary>
        private const string _cat = "RAPlugin";

        /// <summary>
        /// Host instance
        /// </summary>
        private IHost _host;

        /// <summary>
        /// Configuration sercvice interface
        /// </summary>
        private CS.ConfigurationService _cfg;

        /// <summary>
        /// Lock object guarding the enumeration of rule users
        /// </summary>
        private object _usersLock = new object();

        /// <summary>
        /// Defines active directory ul
        /// </summary>
        private Guid guidADCache = new Guid("77ef7107-5e98-4541-b398-5b5de0d6119c");

        /// <summary>
        /// USN that signifies the last version of the configuration processed
        /// </summary>
        private int _iUSN = -1;

        /// <summary>
        /// Local domains
        /// </summary>
        private Hashtable _hashLocalDomains = new Hashtable();

        /// <summary>
        /// Key that points to the registry location
        /// </summary>
        private string _sRegistryPath;

        /// <summary>
        /// Source ID - source hash
        /// </summary>
        private Hashtable _hashDS = new Hashtable();

        /// <summary>
        /// Source ID - ul guid
        /// </summary>
        private Hashtable _hashGuids = new Hashtable();
        private int m_ctxmime = 0;

        /// <summary>
        /// Initializes the plugin inteface
        /// </summary>
        /// <param name="Host">The host</param>
        /// <returns>always true</returns>
        public bool Init(IHost Host)
        {
            Trace.WriteLine("Init: >>", _cat);

            // Save host interface
            _host = Host;

            // Create configuration service instance
            _cfg = SelraNix.ML.CS.ConfigurationService.CreateInstance();

            // Extract registry path
            try
            {
                string sProductPath = ConfigurationSettings.AppSettings["ProductPath"];
                IniFile ini = new IniFile(System.IO.Path.Combine(sProductPath, "registrykey.ini"));
                ini.Section = "registrykey";
                _sRegistryPath = ini.GetStrVal("usekey", "");
                LANDETRO.MimeCOM.Library.InitW(System.IO.Path.Combine(sProductPath, "temp"), out m_ctxmime);
                Trace.WriteLine("Init: registry path: " + _sRegistryPath, _cat);
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("ERROR: Init: failed to extract registry path[{0}]", e.Message), _cat);
            }

            Trace.WriteLine("Init: <<", _cat);
            return true;
        }

        /// <summary>
        /// Starts processing an item
        /// </summary>
        /// <param name="Item">Item to process</param>
        /// <param name="infringedRules">List of item's infringed rules</param>
        /// <param name="flags">Plugin flags to forward to the next plugin in the chain</param>
        /// <returns></returns>
        public bool ProcessItem(SelraNix.ML.Item item, Hashtable infringedRules, ref PluginFlags flags)
        {
            Trace.WriteLine("Process: >>", _cat);
            try
            {
                CS.IRule rootRule = null;
                CS.IRuleValueList domainList = null;
                try
                {
                    // retrieve information from the config and determine if someone was updated in the meantime
                    int iUSN = (int)_cfg.GetDBValue(CS.Constants.ContSecDBValues.CONTSECDBVALUES_USN);
                    // The configuration is reread only when its USN differs from the one last
                    // loaded, and -1 forces a reread on every item. _iUSN is updated only after
                    // the domains load without error, so a failed load is retried on the next
                    // item.
                    if (iUSN == -1 || iUSN != _iUSN)
                    {
                        Trace.WriteLine("Process: reading database settings...", _cat);

                        // Read root rule
                        rootRule = _cfg.Read("Rule://general/<General>");

                        // Now protect the access to the hashtables
                        lock (_hashLocalDomains)
                        {
                            // first out with the old
                            _hashLocalDomains.Clear();

                            Trace.WriteLine("Process: reloading local domains...", _cat);

                            // Query localdomains and save it
                            try
                            {
                                domainList = rootRule.GetValueEx("LOCALDOMAIN");
                                for (int i = 0; i < domainList.Count; i++)
                                {
                                    string str = domainList.GetValue("LOCALDOMAIN", i).ToString();
                                    _hashLocalDomains[str.ToLower()] = true;
                                }
                            }
                            catch (COMException e)
                            {
                                Trace.WriteLine(String.Format("ERROR: Process: failed to reload localdomains[{0}, {1}]", e.ErrorCode, e.Message), _cat);
                                throw;
                            }

                            Trace.WriteLine("Process: reloading local domains...ok", _cat);
                        }

                        _iUSN = iUSN;
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(String.Format("ERROR: exception while reading configuration[{0}]", e.Message), _cat);
                    throw;
                }
                finally
                {
                    // Both COM objects are closed whether the reload succeeded, failed or was
                    // skipped. They stay null when no reload was needed.
                    if (domainList != null)
                        domainList.Close();
                    if (rootRule != null)
                        rootRule.Close();
                }

                Trace.WriteLine("Process: checking infringed rules...", _cat);

                // go through the rules and determine what we can verify
                bool bHasBlockRules = false; // by virtue of having non-empty exclusion lists
                ArrayList arrRules = new ArrayList();
                // A single rule with BLOCK set turns on the resubmission of the raw content
                // further down. Rules without it still take part in the recipient split.
                foreach (CS.IRule rule in infringedRules.Values)
                {
                    // first figure out if this rule has a block
                    if ((bool)rule.GetValue("BLOCK"))
                        bHasBlockRules = true;

                    // now see what we need to block
                    CS.IEnumUsers users = rule.EnumUsers();
                    bool bHasExclusions = false;

                    // check if we have a enumuser interface to pick exclusions from
                    if (users != null)
                    {
                        // Only one user needs to be seen to know the list is not empty, so the
                        // loop breaks on the first MoveNext. Reset runs first so the check does
                        // not depend on where an earlier pass left the shared enumerator.
                        lock (_usersLock)
                        {
                            users.Reset();
                            while (users.MoveNext())
                            {
                                bHasExclusions = true;
                                break;
                            }
                        }
                    }

                    // An EXCLUDE rule with no users ends processing of the whole item, not just
                    // this rule. The item goes on unchanged with all its recipients.
                    if (!bHasExclusions && (bool)rule.GetValue("EXCLUDE"))
                    {
                        // there's an exclusion list but it's empty -> skip this rule
                        Trace.WriteLine(String.Format("Process: rule with emtpy exclusion is found[{0}]", rule.GetValue("RECORDID")), _cat);
                        return true;
                    }

                    // enough with paranoia, we can handle this rule now
                    Trace.WriteLine(String.Format("Process: adding rule[{0}] for checking", rule.GetValue("RECORDID")), _cat);
                    arrRules.Add(rule);
                }

                // if there're no rules at all - we should exit the method, more or less because we don't know what to do
                if (arrRules.Count == 0)
                {
                    Trace.WriteLine("Process: no rules to check were found", _cat);
                    return true;
                }

                // build the address string based on the To and CC header fields
                // since those shouldn't contain group objects it ought to work
                StringBuilder sbAddresses = new StringBuilder();
                // The To and CC strings are joined with a single separator, and one trailing ';'
                // is removed. For example, To "a@x;b@x" and CC "c@y;" give "a@x;b@x;c@y". An empty
                // To leaves the string starting directly with the CC value.
                sbAddresses.Append(item.Properties[ItemSchema.PROPID_ItemAddrTo]);
                if (sbAddresses.Length > 0 && sbAddresses[sbAddresses.Length - 1] != ';')
                    sbAddresses.Append(';');
                sbAddresses.Append(item.Properties[ItemSchema.PROPID_ItemAddrCc]);
                // remove the last ';' if any
                if (sbAddresses.Length > 0 && sbAddresses[sbAddresses.Length - 1] == ';')
                    sbAddresses.Remove(sbAddresses.Length - 1, 1);

                // extract sender's address
                string sSender = (string)item.Properties[ItemSchema.PROPID_ItemSenderEmailAddress];
                if (sSender == null)
                    sSender = string.Empty;
                // The sender takes part in the checks only when the address is local. A non-local
                // sender is blanked, so the sender check below is skipped.
                if (sSender.Length > 0)
                {
                    sSender = ExtractAddress(sSender).ToLower();
                    if (!IsLocal(sSender))
                    {
                        // enough with sender - we don't wanna cc it
                        sSender = string.Empty;
                    }
                }

                Trace.WriteLine("Process: extracting item recipients... ", _cat);

                // split the addresses for easier processing
                string[] arrItemRecipients = sbAddresses.ToString().Split(';');

                // create a working buffer for the recipient calculations
                sbAddresses = new StringBuilder();

                // Make sure we have an ArrayList to hold the addresses processed
                // 1st arraylist for all the local addresses it will hold, 2nd
                // for the remaining ones
                ArrayList arrItemLocalRecipients = new ArrayList();
                ArrayList arrItemExternalRecipients = new ArrayList();

                // separate addresses and resolve Exchange ones
                foreach (string s in arrItemRecipients)
                {
                    string sSmtp = ExtractAddress(s).ToLower();

                    // check if this user is local and add to the right list
                    if (IsLocal(sSmtp))
                        arrItemLocalRecipients.Add(sSmtp);
                    else
                        arrItemExternalRecipients.Add(sSmtp);
                }

                Trace.WriteLine(String.Format("Process: extracted {0} item recipients", arrItemLocalRecipients.Count), _cat);

                // enumerate users of each rule and contruct an array list out of them
                ArrayList arrUserLists = new ArrayList();
                // arrUserLists is filled in the same order as arrRules, so index j in both refers
                // to the same rule. The sender and recipient loops depend on that pairing.
                foreach (CS.IRule rule in arrRules)
                {
                    CS.IEnumUsers users = rule.EnumUsers();
                    ArrayList arrUsers = new ArrayList();

                    // resolve each rule user to its SMTP addresses
                    lock (_usersLock)
                    {
                        users.Reset();
                        while (users.MoveNext())
                        {
                            string sUserID = users.CurrentUser;
                            // A user the directory cannot resolve adds no addresses. For an
                            // EXCLUDE rule that user can then never be matched, and for an include
                            // rule the user can never be matched as included.
                            ArrayList arrLookupUsers = LookupUser(item, sUserID);
                            if (arrLookupUsers != null && arrLookupUsers.Count > 0)
                            {
                                foreach (string lu in arrLookupUsers)
                                {
                                    Trace.WriteLine(String.Format("Process: resolved user [{0}]", lu), _cat);
                                    arrUsers.Add(lu);
                                }
                            }
                            else
                            {
                                Trace.WriteLine(String.Format("Process: user with id[{0}] was not found in the users directory", sUserID), _cat);
                            }
                        }
                    }

                    arrUserLists.Add(arrUsers);
                }

                // we now have to check if our sender is verified and drop him if needed
                bool bSenderInList = false;
                if (sSender.Length > 0)
                {
                    Trace.WriteLine("Process: starting sender check...", _cat);
                    // iCount counts the rules the sender is exempt from. An EXCLUDE rule exempts
                    // addresses that are on its list, and an include rule exempts addresses that
                    // are not on it.
                    int iCount = 0;
                    for (int j = 0; j < arrUserLists.Count; j++)
                    {
                        CS.IRule curRule = (CS.IRule)arrRules[j];
                        if ((bool)curRule.GetValue("EXCLUDE"))
                        {
                            // this is a reverse filter
                            foreach (string s in (ArrayList)arrUserLists[j])
                            {
                                if (s == sSender)
                                {
                                    Trace.WriteLine(String.Format("Process: sender [{0}] was excluded", sSender), _cat);
                                    iCount++;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // normal filter
                            bool bExempt = true;
                            foreach (string s in (ArrayList)arrUserLists[j])
                            {
                                if (s == sSender)
                                {
                                    Trace.WriteLine(String.Format("Process: sender [{0}] was included", sSender), _cat);
                                    bExempt = false;
                                    break;
                                }
                            }

                            // if we didn't find an include and we know it's min = 1
                            // means we CAN verify the user, we should exempt him
                            if (bExempt)
                                iCount++;
                        }
                    }

                    // If even one rule applies to the sender, the whole item is left unchanged.
                    // For example, with 3 rules and the sender exempt from 2, iCount is 2, not 3,
                    // so processing stops.
                    if (iCount != arrUserLists.Count)
                        bSenderInList = true;
                }

                if (bSenderInList)
                {
                    Trace.WriteLine("Process: a rule applies to sender, exiting...", _cat);
                    return true;
                }

                Trace.WriteLine("Process: starting recipient check...", _cat);

                // we now have to build a new address list by figuring out
                // the verified recipients and removing them from the original CC
                ArrayList arrApprovedRecipients = new ArrayList();
                // Only local recipients are checked. External ones were split off earlier and
                // always go with the exempt copy.
                foreach (string s in arrItemLocalRecipients)
                {
                    int iVerified = 0;

                    // iterate through each rule to verify this recipient
                    for (int j = 0; j < arrUserLists.Count; j++)
                    {
                        CS.IRule curRule = (CS.IRule)arrRules[j];
                        if ((bool)curRule.GetValue("EXCLUDE"))
                        {
                            // this is a reverse filter
                            foreach (string s1 in (ArrayList)arrUserLists[j])
                            {
                                if (s1 == s)
                                {
                                    Trace.WriteLine(String.Format("Process: user [{0}] was excluded", s), _cat);
                                    iVerified++;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // normal filter
                            bool bExempt = true;
                            foreach (string s1 in (ArrayList)arrUserLists[j])
                            {
                                if (s1 == s)
                                {
                                    Trace.WriteLine(String.Format("Process: user [{0}] was included", s), _cat);
                                    bExempt = false;
                                    break;
                                }
                            }

                            // if we didn't find an include and we know it's min = 1
                            // means we CAN verify the user, we should exempt him
                            if (bExempt)
                                iVerified++;
                        }
                    }

                    // A recipient is approved only when exempt from every rule. For example, with
                    // 2 rules and iVerified 1, the address stays on the item as "SMTP:addr;".
                    if (iVerified == arrUserLists.Count)
                    {
                        // add user to the approved recipients list
                        arrApprovedRecipients.Add(s);
                    }
                    else
                    {
                        // remaining user, add to new addr list
                        sbAddresses.AppendFormat("SMTP:{0};", s);
                    }
                }

                // cut our loss if we don't have anyone left to deal with
                if (arrApprovedRecipients.Count == 0 && arrItemExternalRecipients.Count == 0)
                {
                    Trace.WriteLine("Process: none of the item's recipients is excluded", _cat);
                    return true;
                }

                // next we have to submit the item with the new envelope if it has a block
                if (bHasBlockRules)
                {
                    Trace.WriteLine("Process: submitting raw content...", _cat);

                    string sRawFile = (string)item.Properties[ItemSchema.PROPID_ItemRawDataFile];
                    if (sRawFile == null || sRawFile.Length == 0)
                    {
                        Trace.WriteLine("Process: raw data was not supplied", _cat);
                        return true;
                    }

                    // The raw data file name is resolved under ProductPath\MiddleQueue. A missing
                    // file ends processing with the item unchanged.
                    sRawFile = Path.Combine(ConfigurationSettings.AppSettings["ProductPath"], Path.Combine("MiddleQueue", sRawFile));
                    if (!File.Exists(sRawFile))
                    {
                        Trace.WriteLine(String.Format("Process: raw data[{0}] does not exist", sRawFile), _cat);
                        return true;
                    }

                    try
                    {
                        // Reads are done in 256 KB chunks. A short read writes only its valid
                        // bytes through a trimmed copy, while a full read writes the whole buffer.
                        byte[] buffer = new byte[256 * 1024]; //256 K
                        using (SelraNix.ML.NS.MessageObject pln = new SelraNix.ML.NS.MessageObject())
                        {
                            // Items whose source class id is "20" take the TNEF branch. That
                            // branch copies only the child MIME entity whose stream-alias header
                            // equals "STMORIGINAL".
                            if (item.Properties[ItemSchema.PROPID_ItemSourceClassId].ToString().Equals("20"))
                            {
                                // Check for the added TNEF stream.
                                Trace.WriteLine("Processing TNEF Message", _cat);

                                // Create MimeMessage
                                LANDETRO.MimeCOM.IMimeMessage msg = LANDETRO.MimeCOM.Library.CreateMimeMessage(m_ctxmime);

                                // Open File
                                using (FileStream srcStream = new FileStream(sRawFile, FileMode.Open, FileAccess.Read))
                                {
                                    srcStream.Position = 0;
                                    srcStream.Flush();

                                    // Create an IStream from our input stream
                                    using (ManagedIStream mi = new ManagedIStream(srcStream))
                                    {
                                        msg.Load(mi);

                                        LANDETRO.MimeCOM.IMimeEntity EntityTop = (LANDETRO.MimeCOM.IMimeEntity)msg;

                                        // Retrieve both the original as well as the new mime stream. 
                                        foreach (LANDETRO.MimeCOM.IMimeEntity IEChild in EntityTop.Children)
                                        {
                                            // Check for X-Header which indicates modified stream 
                                            LANDETRO.MimeCOM.HeaderCollectionClass NHeaders = IEChild.GetHeader("X-F59A22D6-4907-42c7-8767-AAA06BE277A5-StreamAlias");
                                            System.Collections.IEnumerator enumNH = NHeaders.GetEnumerator();
                                            while (enumNH.MoveNext())
                                            {
                                                LANDETRO.MimeCOM.IHeaderField NHeaderField = (LANDETRO.MimeCOM.IHeaderField)enumNH.Current;

                                                // Stream to be used. 
                                                if (NHeaderField.Value.Equals("STMORIGINAL"))
                                                {
                                                    // pnsize receives the count of bytes read by the COM
                                                    // Read call. A count of 0 ends the loop.
                                                    IntPtr pnsize = Marshal.AllocHGlobal(IntPtr.Size);
                                                    System.Runtime.InteropServices.UCOMIStream dataStream = (System.Runtime.InteropServices.UCOMIStream)IEChild.GetData();
                                                    while (true)
                                                    {
                                                        int iBytesRead = 0;
                                                        dataStream.Read(buffer, buffer.Length, pnsize);
                                                        iBytesRead = System.Runtime.InteropServices.Marshal.ReadInt32(pnsize);

                                                        if (iBytesRead == 0)
                                                        {
                                                            break;
                                                        }
                                                        else if (iBytesRead < buffer.Length)
                                                        {
                                                            byte[] tBuffer = new byte[iBytesRead];
                                                            System.Array.Copy(buffer, 0, tBuffer, 0, iBytesRead);
                                                            pln.Write(tBuffer);
                                                        }
                                                        else
                                                        {
                                                            pln.Write(buffer);
                                                        }
                                                    }
                                                    // Free our memory
                                                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pnsize);
                                                    if (Marshal.IsComObject(dataStream)) System.Runtime.InteropServices.Marshal.ReleaseComObject(dataStream);
                                                    // Breaking here leaves the header loop after the
                                                    // original stream is copied. The release calls below
                                                    // run only for headers that did not match.
                                                    break;
                                                    // End Original Stream Processing
                                                }

                                                if (Marshal.IsComObject(NHeaders)) System.Runtime.InteropServices.Marshal.ReleaseComObject(NHeaders);
                                                if (Marshal.IsComObject(IEChild)) System.Runtime.InteropServices.Marshal.ReleaseComObject(IEChild);
                                            } // End process X-header to determine stream to be used. 
                                        }
                                        if (Marshal.IsComObject(EntityTop)) System.Runtime.InteropServices.Marshal.ReleaseComObject(EntityTop);
                                        if (Marshal.IsComObject(msg)) System.Runtime.InteropServices.Marshal.ReleaseComObject(msg);
                                    } // Using Managed IStream
                                } // Using FileStream handler

                                // Done Processing TNEF Message
                            }
                            else
                            {
                                // Standard Mime stream processing.
                                Trace.WriteLine("Processing Mime Message", _cat);
                                using (FileStream fs = new FileStream(sRawFile, FileMode.Open, FileAccess.Read))
                                {
                                    while (true)
                                    {
                                        int n = fs.Read(buffer, 0, buffer.Length);
                                        if (n == 0)
                                            break;
                                        else if (n < buffer.Length)
                                        {
                                            byte[] tBuffer = new byte[n];
                                            Array.Copy(buffer, 0, tBuffer, 0, n);
                                            pln.Write(tBuffer);
                                        }
                                        else
                                            pln.Write(buffer);
                                    }
                                }
                            }

                            // Finish Up Processing
                            pln.Flush();
                            // preserve the ID and set a new one - the message is two separate ones
                            string sOldID = pln["Message-ID"];
                            // The copy gets a new Message-ID so it and the item that stays behind
                            // are separate messages. The former ID is kept in X-OldMsgId.
                            pln["X-OldMsgId"] = sOldID;
                            pln["Message-ID"] = Guid.NewGuid().ToString() + "@mailsecurity";

                            // construct envelope
                            SelraNix.ML.NS.MessageEnvelope env = new SelraNix.ML.NS.MessageEnvelope();
                            // The envelope sender is the raw sender property, not the lower-cased
                            // local form, so a non-local sender is kept here. Recipients are the
                            // approved local and all external addresses.
                            env.Sender = (string)item.Properties[ItemSchema.PROPID_ItemSenderEmailAddress];
                            foreach (string s in arrApprovedRecipients)
                            {
                                env.AddRecipient(s);
                            }
                            foreach (string s in arrItemExternalRecipients)
                            {
                                env.AddRecipient(s);
                            }

                            // route message
                            pln.Submit(env);
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(String.Format("ERROR: Process: failed to create message[{0}]", e.Message), _cat);
                        return true;
                    }

                    Trace.WriteLine("Process: message was routed", _cat);
                }
                else
                {
                    Trace.WriteLine("Process: raw content submission is not necessary", _cat);
                }

                // now if we still have addresses to process, we should return
                // only if nobody will have to process this content
                if (sbAddresses.Length == 0)
                {
                    Trace.WriteLine("Process: no more recipients left, stopping processing chain", _cat);
                    flags |= PluginFlags.ppfStopNoReset;
                }

                // save the ready item
                item.Properties[ItemSchema.PROPID_ItemAddrTo] = sbAddresses.ToString();
                item.Properties[ItemSchema.PROPID_ItemAddrCc] = null;
            }
            finally
            {
                Trace.WriteLine("Process: <<", _cat);
            }
            return true;
        }

        /// <summary>
        /// Cleans up the plugin interface
        /// </summary>
        /// <returns>always true</returns>
        public bool Uninit()
        {
            Trace.WriteLine("Uninit: >>", _cat);

            // clear the _cfg var
            _cfg = null;

            // release all data sources
            foreach (IGFIDB ul in _hashDS.Values)
            {
                try
                {
                    ul.Close();
                }
                catch (Exception e)
                {
                    Trace.WriteLine(String.Format("ERROR: Uninit: failed to close ul[{0}]", e.Message), _cat);
                }
            }
            try
            {
                // This releases the MIME context created in Init. If Init failed before InitW,
                // m_ctxmime is still 0.
                LANDETRO.MimeCOM.Library.Uninit(m_ctxmime);
            }
            catch (Exception oEX)
            {
                Trace.WriteLine("Error: Uninit: Failed to Uninit MimeCom Library " + oEX.Message, _cat);
            }

            Trace.WriteLine("Uninit: <<", _cat);
            return true;
        }

        /// <summary>
        /// Verifies if a user belongs to the local domain(s)
        /// </summary>
        /// <param name="sUser">User address</param>
        /// <returns>True if user is local, false otherwise</returns>
        private bool IsLocal(string sUser)
        {
            int iPos = sUser.IndexOf('@');
            if (iPos == -1)
                return false;

            // extract the domain part
            string sDomain = sUser.Substring(iPos + 1);
            lock (_hashLocalDomains)
                return _hashLocalDomains.ContainsKey(sDomain.ToLower());
        }

        /// <summary>
        /// Extracts a user's address from an old-school LDAP address
        /// </summary>
        /// <param name="sAddress">LDAP address</param>
        /// <returns>User's primary SMTP address upon success</returns>
        /// <remarks>Failure to resolve a particular address is NOT
        /// considered a reason to throw an exception, which will lead
        /// to the recepient's message being discarded because her/his rule(s) failed an evaluation!!
        /// </remarks>
        private string ExtractAddress(string sAddress)
        {
            bool bOldSchool = false;

            // perform some basic cleanup
            // remove any spaces around the address
            sAddress = sAddress.Trim();
            string sLower = sAddress.ToLower();

            // check for smtp address
            if (sLower.StartsWith("smtp:"))
            {
                return sAddress.Substring(5);
            }
            else if (sLower.StartsWith("ex:"))
            {
                sLower = sAddress.Substring(3);
                bOldSchool = true;
            }
            else if (sLower.StartsWith("[ex:"))
            {
                // odd address but may work if we remove the []s
                sLower = sAddress.Substring(4, sAddress.Length - 5);
                bOldSchool = true;
            }
            else
            {
                return sAddress;
            }

            // we have an old-style address - need to resolve it
            string sResolved = sLower;
            if (bOldSchool)
            {
                try
                {
                    // An unresolved user or a failed lookup returns the stripped legacy address
                    // itself rather than throwing, so one bad address does not fail the whole
                    // item.
                    IGFIUserLocator ul = (IGFIUserLocator)_host.QueryForService(Services.DirectoryService);
                    IGFIUser u = ul.FindUser(SearchTypeEnum.SimpleSearch, sLower);
                    if (u == null)
                    {
                        // we could not resolve this user - return the original mail
                        // and let the MTA deal with this
                        Trace.WriteLine(String.Format("WARNING: Could not resolve user[{0}]", sLower), _cat);
                    }
                    else
                    {
                        u.Open();

                        // first
                        try
                        {
                            // The fallback order is mail, then displayName, then cn. If cn also
                            // fails, the stripped legacy address is returned.
                            sResolved = u.GetProp("mail").ToString();
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine(String.Format("ERROR: failed to retrieve mail for[{0}] with error[{1}]", sLower, e.Message), _cat);
                            sResolved = string.Empty;
                        }

                        // second
                        if (sResolved == string.Empty)
                        {
                            try
                            {
                                sResolved = u.GetProp("displayName").ToString();
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine(String.Format("ERROR: failed to retrieve displayName for[{0}] with error[{1}]", sLower, e.Message), _cat);
                                sResolved = string.Empty;
                            }
                        }

                        // third
                        if (sResolved == string.Empty)
                        {
                            try
                            {
                                sResolved = u.GetProp("cn").ToString();
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine(String.Format("ERROR: failed to retrieve cn for[{0}] with error[{1}]", sLower, e.Message), _cat);
                                sResolved = sLower;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(String.Format("ERROR: failed to resolve Exchange address[{0}] with error[{1}]", sLower, e.Message), _cat);
                }
            }

            return sResolved;
        }

        /// <summary>
        /// Performs userlookup for address expansion
        /// </summary>
        /// <param name="item">item being processed</param>
        /// <param name="sUserID">The userlookup</param>
        /// <returns>An array of SMTP addresses on success</returns>
        private ArrayList LookupUser(SelraNix.ML.Item item, string sUserID)
        {
            try
            {
                // Extract source id
                uint iSrcID = (uint)item.Properties[ItemSchema.PROPID_ItemSourceId];

                // Retrieve IDataSource
                IGFIUserLocator ul = null;
                Guid guidUl = Guid.Empty;
                // Locators are cached per source id, and the lock covers only the hashtable reads
                // and writes. Directory creation and lookup run outside it.
                lock (_hashDS)
                {
                    if (_hashDS.ContainsKey(iSrcID))
                    {
                        ul = (IGFIUserLocator)_hashDS[iSrcID];
                        guidUl = (Guid)_hashGuids[iSrcID];
                    }
                }

                // create the source if we don't have it
                if (ul == null)
                {
                    Trace.WriteLine(String.Format("LookupUser: locator for source[{0}] is not yet loaded", iSrcID), _cat);

                    // Now instantiate the source manager and load the rules
                    LANDETRORegistry reg = new LANDETRORegistry(_sRegistryPath);
                    string sKey = String.Format("sources\\{0}", iSrcID);
                    // The registry value under sources\<id> holds the locator's CLSID as a GUID
                    // string. An empty value means the source has no user lookup, and null is
                    // returned.
                    string sDSName = reg.GetStringVal(sKey, "ul");

                    if (sDSName == null || sDSName.Length == 0)
                    {
                        Trace.WriteLine("LookupUser: this source does not support userlookups", _cat);
                        return null;
                    }

                    Trace.WriteLine(String.Format("LookupUser: creating ul[{0}]...", sDSName), _cat);
                    guidUl = new Guid(sDSName);
                    // Create the IGFIDB
                    try
                    {
                        Type t = ComActivation.GetTypeFromCLSID(guidUl);
                        IGFIDB ds = (IGFIDB)Activator.CreateInstance(t);

                        // Determine if there is a config string
                        string sConfig = reg.GetStringVal(sKey, "connectionstring");

                        // The source is opened with the optional connection string from the same
                        // registry key. Only a successfully opened source is cached.
                        ds.Open(0, sConfig);

                        ul = (IGFIUserLocator)ds;
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(String.Format("ERROR: LookupUser: failed to create/initialize ul instance[{0}]", e.Message), _cat);
                        return null;
                    }

                    // we need to cache the source
                    lock (_hashDS)
                    {
                        _hashDS[iSrcID] = ul;
                        _hashGuids[iSrcID] = guidUl;
                    }
                }

                // perform the lookup
                Trace.WriteLine("LookupUser: performing lookup...", _cat);
                try
                {
                    // users from external sources are looked up as simple
                    // users since they don't have x.500 auxilliary objects
                    // attached to them
                    IGFIUser user = ul.FindUser(SearchTypeEnum.ExtLookup, sUserID);

                    // open the user reference for work
                    user.Open();

                    ArrayList arrRetVal = new ArrayList();

                    // see if this UL is AD and yield 
                    if (guidUl == guidADCache)
                    {
                        // this is active directory - see if we have a proxyAdddresses
                        // attribute
                        object oAddresses = null;
                        try
                        {
                            oAddresses = user.GetProp("proxyAddresses");
                        }
                        catch
                        {
                            // proxyAddresses were not found in the AD - probably
                            // this is a not recently migrated directory, exit
                            // with the value of the mail attribute
                            Trace.WriteLine(String.Format("LookupUser: no proxy addresses were found, using mail"), _cat);
                            string sMail1 = ((string)user.GetProp("mail")).ToLower();
                            Trace.WriteLine(String.Format("LookupUser: result[{0}]", sMail1), _cat);
                            arrRetVal.Add(sMail1);
                            return arrRetVal;
                        }

                        // now see if it's a string or an array
                        if (oAddresses is string)
                        {
                            // we've got an SMTP string and we have to extract it
                            string sResultLocal = oAddresses.ToString().ToLower();
                            if (sResultLocal.StartsWith("smtp:"))
                            {
                                sResultLocal = sResultLocal.Substring(5);
                                Trace.WriteLine(String.Format("LookupUser: AD result[{0}]", sResultLocal), _cat);
                                arrRetVal.Add(sResultLocal);
                            }
                        }
                        else
                        {
                            // this is a array - see if there's an smtp address there
                            object[] addrs = (object[])oAddresses;
                            foreach (string s in addrs)
                            {
                                string sAddr = s.ToLower();
                                if (sAddr.StartsWith("smtp:"))
                                {
                                    sAddr = sAddr.Substring(5);
                                    Trace.WriteLine(String.Format("LookupUser: multiple result[{0}]", sAddr), _cat);
                                    arrRetVal.Add(sAddr);
                                }
                            }
                            if (arrRetVal.Count == 0)
                            {
                                Trace.WriteLine(String.Format("LookupUser: no proxy addresses were found, using mail"), _cat);
                                string sMail1 = ((string)user.GetProp("mail")).ToLower();
                                Trace.WriteLine(String.Format("LookupUser: result[{0}]", sMail1), _cat);
                                arrRetVal.Add(sMail1);
                                return arrRetVal;
                            }
                        }
                    }
                    else
                    {
                        // just get the mail attribute
                        string sMail = ((string)user.GetProp("mail")).ToLower();
                        Trace.WriteLine(String.Format("LookupUser: SMTP result[{0}]", sMail), _cat);
                        arrRetVal.Add(sMail);
                    }

                    return arrRetVal;
                }
                catch (Exception e)
                {
                    // Any lookup failure returns null, which callers treat the same as a user that
                    // was not found.
                    Trace.WriteLine(String.Format("ERROR: LookupUser: failed to lookup the user[{0}], err[{1}]", sUserID, e.Message), _cat);
                }
            }

            catch (Exception e)
            {
                Trace.WriteLine(String.Format("ERROR: LookupUser: failed to lookup user[{0}]", e.Message), _cat);
            }
            return null;
        }
    }
}
