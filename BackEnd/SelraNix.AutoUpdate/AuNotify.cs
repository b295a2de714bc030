/*
 * Sends a notification message to the administrator at the end of an auto-update run, choosing a
 * message template from the license state and the final download and update states held in the
 * shared parameter table. The plugin host calls Init, DoWork and Uninit, and DoWork hands the
 * table to Notify. Notify first handles license-expiry warnings, then sends a license-expired
 * message and stops if the license has run out, and otherwise maps the final states to at most one
 * template. Each expiry warning is sent once per component, tracked by flag values in the
 * registry. _notify builds the placeholder values and submits the chosen template.
 */
using System;
using System.Diagnostics;
using System.Collections;
using LANDETRO.Common.AutoUpdate.Base;
using SelraNix.ML.NS;

namespace SelraNix.AutoUpdate
{
    /// <summary>
    /// Auto-Update plugin for notification handling
    /// </summary>
    public class AuNotify : IAUPlugin
    {
        /// <summary>
        /// Category passed to every Trace.WriteLine call so that this plugin's trace output can be
        /// filtered.
        /// </summary>
        private const string CATEGORY = "AutoUpdate";
        public struct AUNOTIFYPROPERTY
        {
            /// <summary>
            /// Notify copies download or update error text into the caller's parm table under this
            /// key, and _notify reads it back to fill the [UPDATERERROR] placeholder.
            /// </summary>
            public const string UPDATERERRORMESSAGE = "AUNOTIFY_UPDATERERRORMESSAGE";
        }
        public AuNotify()
        {
            Trace.WriteLine("AuNotify::AuNotify()", CATEGORY);
        }
        /// <summary>
        /// No setup is done, so Init always reports success.
        /// </summary>
        public bool Init()
        {
            Trace.WriteLine("AuNotify::Init()", CATEGORY);
            return true;
        }
        /// <summary>
        /// The aucore context is not used; every input comes from parm.
        /// </summary>
        public void DoWork(Hashtable parm, IAUCoreContext aucore)
        {
            Trace.WriteLine("AuNotify::DoWork()", CATEGORY);
            Notify(parm);
        }
        public void Uninit()
        {
            Trace.WriteLine("AuNotify::Uninit()", CATEGORY);
        }

        /// <summary>
        /// Reads a flag from the licsvc subkey under the suite registry root in LocalMachine. A
        /// missing value counts as not sent, and any nonzero int counts as sent. The value name is
        /// a template prefix plus the component id, for example "auate-eval" followed by the id.
        /// </summary>
        private bool is_gp_sent(Hashtable parm, string val)
        {
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey((string)parm[AUPROPERTY.MSECPROPERTY_SUITEREGISTRYROOT] + @"\licsvc"))
            {
                object o = k.GetValue(val);
                if (o == null) return false;
                return ((int)o != 0);
            }
        }

        /// <summary>
        /// Opens the key writable and stores 1, so is_gp_sent reports the warning as already sent
        /// on later runs.
        /// </summary>
        private void set_gp_flag(Hashtable parm, string val)
        {
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey((string)parm[AUPROPERTY.MSECPROPERTY_SUITEREGISTRYROOT] + @"\licsvc", true))
            {
                k.SetValue(val, 1);
            }
        }

        /// <summary>
        /// Stores 0 instead of deleting the value, which is_gp_sent also reads as not sent, so the
        /// warning can fire again in a later expiry period.
        /// </summary>
        private void clear_gp_flag(Hashtable parm, string val)
        {
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey((string)parm[AUPROPERTY.MSECPROPERTY_SUITEREGISTRYROOT] + @"\licsvc", true))
            {
                k.SetValue(val, 0);
            }
        }

        /// <summary>
        /// Expiry warnings are handled first, then the expired-license check, then the download and
        /// update states. An expired license returns early, so only one of the later messages can
        /// be sent.
        /// </summary>
        private void Notify(Hashtable parm)
        {
            Trace.WriteLine("AuNotify::Notify()", CATEGORY);

            // only notify if explicitly asked for...
            if (!(bool)parm[AUPROPERTY.MSECPROPERTY_NOTIFYNEEDED]) return;

            // Evaluation licenses are warned at 5 days left or fewer, other licenses at 15. For
            // example, an evaluation at 7 days sends nothing. At 5 days it mails and sets the
            // flag, and at 4 or 3 days the set flag suppresses another mail.
            if ((bool)parm[AUPROPERTY.MSECPROPERTY_LICENSEEVALUATION] == true)
            {    // evaluation
                if ((bool)parm[AUPROPERTY.MSECPROPERTY_ABOUTTOEXPIRE] == true)
                {
                    if ((int)parm[AUPROPERTY.MSECPROPERTY_UPDATEDAYSLEFT] <= 5 && !is_gp_sent(parm, "auate-eval" + (string)parm[AUPROPERTY.MSECPROPERTY_COMPONENTID]))
                    {
                        // The flag is set only when _notify returns true, so a warning that failed
                        // to send is retried on the next run.
                        if (_notify(parm, "auate-eval"))
                            set_gp_flag(parm, "auate-eval" + (string)parm[AUPROPERTY.MSECPROPERTY_COMPONENTID]);
                    }
                }
                else
                    clear_gp_flag(parm, "auate-eval" + (string)parm[AUPROPERTY.MSECPROPERTY_COMPONENTID]);
            }
            else
            {    // full version / nfr
                if ((bool)parm[AUPROPERTY.MSECPROPERTY_ABOUTTOEXPIRE] == true)
                {
                    if ((int)parm[AUPROPERTY.MSECPROPERTY_UPDATEDAYSLEFT] <= 15 && !is_gp_sent(parm, "auate-noneval" + (string)parm[AUPROPERTY.MSECPROPERTY_COMPONENTID]))
                    {
                        if (_notify(parm, "auate-noneval"))
                            set_gp_flag(parm, "auate-noneval" + (string)parm[AUPROPERTY.MSECPROPERTY_COMPONENTID]);
                    }
                }
                else
                    clear_gp_flag(parm, "auate-noneval" + (string)parm[AUPROPERTY.MSECPROPERTY_COMPONENTID]);
            }

            // This check comes after the warning block, so a warning can still be sent in the same
            // run. An expired license then suppresses every download and update message.
            if ((bool)parm[AUPROPERTY.MSECPROPERTY_LICENSEEVALUATION] == true)
            {    // evaluation
                if ((bool)parm[AUPROPERTY.MSECPROPERTY_LICENSEEVALUATIONEXPIRED] == true)
                {
                    NofifyLicenseExpired(parm);
                    return;
                }
            }
            else
            {    // full version / nfr
                if ((bool)parm[AUPROPERTY.MSECPROPERTY_LICENSEAVEXPIRED] == true)
                {
                    NofifyLicenseExpired(parm);
                    return;
                }
            }

            // Download failure states are tested before the update state, so a download error is
            // reported even if an update state is also set.
            if ((DOWNLOADFINALSTATE)parm[AUPROPERTY.DOWNLOADFINALSTATE] == DOWNLOADFINALSTATE.DATABASESNOTFOUND
                || (DOWNLOADFINALSTATE)parm[AUPROPERTY.DOWNLOADFINALSTATE] == DOWNLOADFINALSTATE.HEADERFILENOTFOUND
                || (DOWNLOADFINALSTATE)parm[AUPROPERTY.DOWNLOADFINALSTATE] == DOWNLOADFINALSTATE.PROTOCOLERROR
                || (DOWNLOADFINALSTATE)parm[AUPROPERTY.DOWNLOADFINALSTATE] == DOWNLOADFINALSTATE.VALIDATIONERROR
                || (DOWNLOADFINALSTATE)parm[AUPROPERTY.DOWNLOADFINALSTATE] == DOWNLOADFINALSTATE.PROXYERROR
                || (DOWNLOADFINALSTATE)parm[AUPROPERTY.DOWNLOADFINALSTATE] == DOWNLOADFINALSTATE.PROXYAUTHERROR
                || (DOWNLOADFINALSTATE)parm[AUPROPERTY.DOWNLOADFINALSTATE] == DOWNLOADFINALSTATE.FILEERROR)
            {
                // Copies the download error text so that _notify can put it into [UPDATERERROR].
                if (parm[AUPROPERTY.DOWNLOADFINALSTATEERROR] != null)
                    parm[AUNOTIFYPROPERTY.UPDATERERRORMESSAGE] = parm[AUPROPERTY.DOWNLOADFINALSTATEERROR];

                _notify(parm, "auerrordownload");
            }
            else if ((DOWNLOADFINALSTATE)parm[AUPROPERTY.DOWNLOADFINALSTATE] == DOWNLOADFINALSTATE.UPDATED
                && (UPDATEFINALSTATE)parm[AUPROPERTY.UPDATEFINALSTATE] == UPDATEFINALSTATE.UPDATED)
            {
                // A successful update is mailed only when success notifications are enabled;
                // otherwise the run is only traced.
                if ((bool)parm[AUPROPERTY.MSECPROPERTY_NOTIFYONSUCCESS] == true)
                {
                    string erpLevel = string.Empty;
                    // A present, non-empty ERP level selects the ERP variant of the template; a
                    // missing key leaves erpLevel empty.
                    if (parm.ContainsKey("http://schemas.landetro.com/selranix/repository/erplevel"))
                    {
                        Trace.WriteLine("ERP level detected: http://schemas.landetro.com/selranix/repository/erplevel");
                        erpLevel = parm["http://schemas.landetro.com/selranix/repository/erplevel"].ToString();
                    }

                    if (!string.IsNullOrEmpty(erpLevel))
                        _notify(parm, "auupdatederp");
                    else
                        _notify(parm, "auupdated");
                }
                else
                {
                    Trace.WriteLine("Update successful notifications disabled", CATEGORY);
                }
            }
            else if ((DOWNLOADFINALSTATE)parm[AUPROPERTY.DOWNLOADFINALSTATE] == DOWNLOADFINALSTATE.NEWDATABASEAVAILABLE
                && (bool)parm[AUPROPERTY.CHECKUPDATES] == true)
            {
                // Available new files are reported only when the run was checking for updates.
                _notify(parm, "aunewfilesavail");
            }
            else if ((UPDATEFINALSTATE)parm[AUPROPERTY.UPDATEFINALSTATE] == UPDATEFINALSTATE.UPDATEERROR)
            {
                // Copies the update error text for [UPDATERERROR], then picks the ERP or plain
                // error template in the same way as the success branch.
                if (parm[AUPROPERTY.UPDATEFINALSTATEERROR] != null)
                    parm[AUNOTIFYPROPERTY.UPDATERERRORMESSAGE] = parm[AUPROPERTY.UPDATEFINALSTATEERROR];

                string erpLevel = string.Empty;
                if (parm.ContainsKey("http://schemas.landetro.com/selranix/repository/erplevel"))
                {
                    Trace.WriteLine("ERP level detected: http://schemas.landetro.com/selranix/repository/erplevel");
                    erpLevel = parm["http://schemas.landetro.com/selranix/repository/erplevel"].ToString();
                }
                if (!string.IsNullOrEmpty(erpLevel))
                    _notify(parm, "auerrorupdateerp");
                else
                    _notify(parm, "auerrorupdate");
            }
        }

        /// <summary>
        /// An expired-license message is sent only when the license engine is enabled. The
        /// evaluation flag picks between the evaluation and non-evaluation templates.
        /// </summary>
        private void NofifyLicenseExpired(Hashtable parm)
        {
            Trace.WriteLine("NofifyLicenseExpired()", CATEGORY);

            if ((bool)parm[AUPROPERTY.MSECPROPERTY_LICENSEENGINEENABLED] == true)
            {
                if ((bool)parm[AUPROPERTY.MSECPROPERTY_LICENSEEVALUATION] == true)
                    _notify(parm, "auerrorlicense-eval");
                else
                    _notify(parm, "auerrorlicense-noneval");
            }
            else
            {
                Trace.WriteLine("Not sending notification", CATEGORY);
            }
        }

        /// <summary>
        /// Returns true only when the template was created, resolved and submitted. Any exception
        /// is traced and yields false, which callers use to decide whether to set a warning flag.
        /// </summary>
        private bool _notify(Hashtable parm, string strTemplate)
        {
            Trace.WriteLine("Template: " + strTemplate, CATEGORY);

            Hashtable notparm = new Hashtable();
            notparm["[ENGINE]"] = (string)parm[AUPROPERTY.MSECPROPERTY_DISPLAYNAME];
            notparm["[SALES]"] = (string)parm[AUPROPERTY.MSECPROPERTY_SALESEMAIL];
            notparm["[DATETIMESTAMP]"] = DateTime.Now.ToString();
            // The days-left and ERP-level placeholders are added only when their keys exist in
            // parm.
            if (parm.Contains(AUPROPERTY.MSECPROPERTY_UPDATEDAYSLEFT))
                notparm["[LICDAYSLEFT]"] = (int)parm[AUPROPERTY.MSECPROPERTY_UPDATEDAYSLEFT];
            if (parm.Contains("http://schemas.landetro.com/selranix/repository/erplevel"))
                notparm["[ERPLEVEL]"] = (int)parm["http://schemas.landetro.com/selranix/repository/erplevel"];
            notparm["[PRODUCTNAMESHORT]"] = (string)parm[AUPROPERTY.MSECPROPERTY_PRODUCTSHORTNAME];

            try
            {
                // If the machine name cannot be read, "<unknown>" is used so the placeholder still
                // resolves.
                notparm["[SERVERNAME]"] = System.Environment.MachineName;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error: Failed to get local machine name: " + ex.Message, CATEGORY);
                notparm["[SERVERNAME]"] = "<unknown>";
            }

            // An empty string is used when there is no error text, so the [UPDATERERROR]
            // placeholder resolves to nothing.
            if (parm[AUNOTIFYPROPERTY.UPDATERERRORMESSAGE] != null)
                notparm["[UPDATERERROR]"] = (string)parm[AUNOTIFYPROPERTY.UPDATERERRORMESSAGE];
            else
                notparm["[UPDATERERROR]"] = "";


            try
            {
                // The template name is appended to a fixed template base, for example "auupdated"
                // or "auerrorlicense-eval".
                NotificationObject notification = new NotificationObject("http://templates.landetro.com/selranix/" + strTemplate);
                try
                {
                    try
                    {
                        // The administrator address is used as both sender and recipient.
                        MessageEnvelope env = new MessageEnvelope();
                        env.Sender = (string)parm[AUPROPERTY.ADMINISTRATOREMAIL];
                        env.AddRecipient((string)parm[AUPROPERTY.ADMINISTRATOREMAIL]);
                        // Placeholders must be resolved before Submit sends the message.
                        notification.ResolveTemplates(notparm);
                        notification.Submit(env);
                        return true;
                    }
                    catch (Exception e2)
                    {
                        Trace.WriteLine("error: _notify exception: " + e2.Message, CATEGORY);
                    }
                }
                finally
                {
                    // The notification is disposed whether Submit succeeded or threw; the finally
                    // block also runs after the inner return true.
                    if (notification != null)
                        notification.Dispose();
                }
            }
            catch (Exception e)
            {
                // The outer catch mainly covers failure to construct the NotificationObject; send
                // errors are already caught by the inner handler.
                Trace.WriteLine("Failed to create notification object: " + e.Message, CATEGORY);
            }
            return false;
        }
    }
}
