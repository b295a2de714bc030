using System;
using System.Collections;
using System.Diagnostics;
using System.DirectoryServices;
using Microsoft.Web.Administration;

namespace MSecUIMode
{
    public class IIS
    {
        /// <summary>
        /// All members are static; the constructor has no work to do.
        /// </summary>
        public IIS()
        {
        }

        internal static bool UpdateAccessSSLFlags(int websitenum, string virtualdir, out Exception exc)
        {
            // The out parameter starts as null so that every return, including success, leaves it
            // assigned.
            exc = null;
            if (GetIISVersion() < 7)
            {
                try
                {
                    DirectoryEntry child = new DirectoryEntry("IIS://localhost/W3SVC/" + websitenum.ToString() + "/Root/" + virtualdir);
                    // Only the first value of AccessSSLFlags is replaced, and nothing is written
                    // until CommitChanges.
                    child.Properties["AccessSSLFlags"][0] = "0";
                    child.CommitChanges();
                    return true;
                }
                catch (Exception)
                {
                    // This branch drops the exception, so a failure here returns false with exc
                    // still null.
                    return false;
                }
            }
            //IIS 7
            else
            {
                try
                {
                    ServerManager mgr = new ServerManager();
                    Configuration config = mgr.GetApplicationHostConfiguration();
                    // site stays empty when no site has the id, and the location path then becomes
                    // "/" + virtualdir.
                    string site = "";
                    foreach (Site site1 in mgr.Sites)
                    {
                        if (site1.Id == websitenum)
                        {
                            site = site1.Name;
                            break;
                        }
                    }

                    // The access section is opened for a location path such as "Site A/mail", so
                    // the sslFlags change is made for that directory rather than for the whole
                    // site.
                    ConfigurationSection authSection = config.GetSection("system.webServer/security/access", site + "/" + virtualdir);
                    authSection.SetAttributeValue("sslFlags", "None");
                    // CommitChanges writes the edited applicationHost configuration; without it
                    // the SetAttributeValue change is lost.
                    mgr.CommitChanges();
                    return true;
                }
                catch (Exception exc1)
                {
                    exc = exc1;
                    return false;
                }
            }
        }

        private static int GetIISVersion()
        {
            int iVersion = 0;
            RegistryValues rv = new RegistryValues();
            // TryParse leaves 0 when the string is null or not a whole number, so every caller
            // then takes the metabase branch.
            int.TryParse(rv.IISVersion, out iVersion);
            return iVersion;
        }

        internal static bool DeleteVirtualDirectory(int websitenum, string virtualdir, out Exception exc)
        {
            exc = null;
            if (GetIISVersion() < 7)
            {
                try
                {
                    DirectoryEntry entry = new DirectoryEntry("IIS://localhost/W3SVC/" + websitenum.ToString() + "/Root/" + virtualdir);
                    string sname = entry.Name;
                    // DeleteTree removes the entry together with everything under it; if it throws
                    // for any reason, the catch below tries again by removing the entry from its
                    // parent's Children, and only that second failure is returned in exc.
                    entry.DeleteTree();
                    return true;
                }
                catch
                {
                    try
                    {
                        DirectoryEntry entry = new DirectoryEntry("IIS://localhost/W3SVC/" + websitenum.ToString() + "/Root/" + virtualdir);
                        string sname = entry.Name;
                        entry.Parent.Children.Remove(entry);
                        return true;
                    }
                    catch (Exception exc1)
                    {
                        exc = exc1;
                        return false;
                    }
                }
            }
            else
            {
                try
                {
                    ServerManager manager = new ServerManager();
                    // Every site whose Id matches is handled; if none matches, nothing is removed,
                    // yet the commit still runs and the method returns true.
                    foreach (Site iisSite in manager.Sites)
                    {
                        if (iisSite.Id == websitenum)
                        {
                            Application application = iisSite.Applications["/" + virtualdir];
                            iisSite.Applications.Remove(application);
                            // RemoveLocationPath drops the location entry for siteName/virtualdir,
                            // the same path under which CreateVirtualDirectory writes its
                            // authentication settings.
                            Configuration config = manager.GetApplicationHostConfiguration();

                            //Path from site root
                            config.RemoveLocationPath(iisSite.Name + "/" + virtualdir);
                        }
                    }

                    // One commit writes both the application removal and the location removal.
                    manager.CommitChanges();
                    return true;
                }
                catch(Exception exc1)
                {
                    exc = exc1;
                    return false;
                }
            }
        }

        /// <summary>
        /// Creates the directory as an application that runs scripts and uses integrated Windows
        /// authentication only. AuthFlags 4 turns on only that method, per the bit list below; on
        /// IIS 7 Windows authentication is turned on and anonymous authentication off.
        /// </summary>
        internal static bool CreateVirtualDirectory(int websitenum, string virtualdir, string physicalpath, out Exception exc)
        {
            exc = null;
            if (GetIISVersion() < 7)
            {
                try
                {
                    // Children.Add creates the IIsWebVirtualDir entry in memory; its properties
                    // are filled in below and nothing reaches the metabase until CommitChanges.
                    DirectoryEntry vroot = new DirectoryEntry("IIS://localhost/W3SVC/" + websitenum + "/Root");
                    DirectoryEntry newchild = vroot.Children.Add(virtualdir, "IIsWebVirtualDir");
                    newchild.Properties["Path"][0] = physicalpath;
                    newchild.Properties["AccessScript"][0] = true;
                    newchild.Properties["AppFriendlyName"][0] = virtualdir;
                    // AppRoot points at the entry's own metabase path, e.g. /LM/W3SVC/1/Root/mail
                    // for site 1 and directory mail.
                    newchild.Properties["AppRoot"][0] = "/LM/W3SVC/" + websitenum + "/Root/" + virtualdir;
                    newchild.Properties["AuthFlags"][0] = 4;
                    //1 anonymous
                    //2 basic
                    //4 Microsoft Windows integrated authentication
                    //0x10 Microsoft Passport authentication
                    newchild.CommitChanges();
                    return true;
                }
                catch (Exception exc1)
                {
                    exc = exc1;
                    return false;
                }
            }
            else
            {
                try
                {
                    ServerManager mgr = new ServerManager();
                    // This is the same id-to-name scan as in UpdateAccessSSLFlags; Sites is then
                    // indexed by that name.
                    string site = "";
                    foreach (Site site1 in mgr.Sites)
                    {
                        if (site1.Id == websitenum)
                        {
                            site = site1.Name;
                            break;
                        }
                    }

                    mgr.Sites[site].Applications.Add("/" + virtualdir, physicalpath);
                    // The application is placed in the pool named MailSecurityPool; this file
                    // never creates that pool.
                    mgr.Sites[site].Applications["/" + virtualdir].ApplicationPoolName = "MailSecurityPool";
                    // The first CommitChanges writes the new application, so the location path exists
                    // before the auth section is looked up for it. A committed manager is read
                    // only, so the auth sections are edited through a new one.
                    mgr.CommitChanges();
                    mgr = new ServerManager();
                    Configuration config = mgr.GetApplicationHostConfiguration();
                    // The location site + "/" + virtualdir is the same path DeleteVirtualDirectory
                    // later removes, so these authentication settings go away with the directory.
                    ConfigurationSection authSection = config.GetSection("system.webServer/security/authentication/windowsAuthentication", site + "/" + virtualdir);
                    authSection.SetAttributeValue("enabled", true);
 
                    authSection = config.GetSection("system.webServer/security/authentication/anonymousAuthentication", site + "/" + virtualdir);
                    authSection.SetAttributeValue("enabled", false);
                    mgr.CommitChanges();
                    return true;
                }
                catch (Exception exc1)
                {
                    exc = exc1;
                    return false;
                }
            }
        }

        internal static string GetWebsiteName(int websitenum)
        {
            if (GetIISVersion() < 7)
            {
                DirectoryEntry iniSite;
                iniSite = new DirectoryEntry("IIS://localhost/W3SVC/" + websitenum);

                // ServerComment holds the site's display name in the metabase; nothing is caught,
                // so a missing site or property reaches the caller as an exception.
                return iniSite.Properties["ServerComment"].Value.ToString();
            }
            else
            {
                ServerManager mgr = new ServerManager();

                foreach (Site site1 in mgr.Sites)
                {
                    if (site1.Id == websitenum)
                    {
                        return site1.Name;
                    }
                }
                // null is returned only on the ServerManager branch, when no site has the id.
                return null;
            }
        }

        /// <summary>
        /// Reports whether virtualdir is taken, ignoring the case where it is the directory's own
        /// current name and site (oldvirtualdir/oldsite). On ServerManager it returns true when no
        /// site has the id.
        /// </summary>
        internal static bool VirtualDirExists(int websitenum, string virtualdir, string oldvirtualdir, int oldsite)
        {
            if (GetIISVersion() < 7)
            {
                DirectoryEntry vroot = new DirectoryEntry("IIS://localhost/W3SVC/" + websitenum + "/Root");
                // Names are compared with ==, which is case-sensitive. Example: keeping the same
                // name and site (virtualdir "mail", oldvirtualdir "mail", oldsite 1, websitenum 1)
                // skips the match and returns false, while asking for "mail" on site 2 when site 2
                // has it, with oldsite 1, returns true.
                foreach(DirectoryEntry dirs in vroot.Children)
                {
                    if (dirs.Name == virtualdir)
                    {
                        if (virtualdir != oldvirtualdir || oldsite != websitenum)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            //iis 7
            else
            {
                ServerManager mgr = new ServerManager();
                foreach (Site site in mgr.Sites)
                {
                    if (site.Id == websitenum)
                    {
                        // If the name or site changed and an application already has it, break out
                        // of the loop to reach return true; otherwise the name is free.
                        if ((virtualdir != oldvirtualdir || oldsite != websitenum) &&
                            site.Applications["/" + virtualdir] != null)
                            break;
                        return false;
                    }
                }

                return true;
            }
        }

        internal static ArrayList EnumWebSites()
        {
            // Each item added is a string[3]: [0] the site's id or metabase entry name, [1] its
            // name, [2] a URL built from a binding.
            ArrayList alSites = new ArrayList();

            if (GetIISVersion() < 7)
            {
                try
                {

                    DirectoryEntry iis;
                    iis = new DirectoryEntry("IIS://localhost/W3SVC");
                    Trace.WriteLine("Connected to W3SVC.", "SwitchBoard");

                    foreach (DirectoryEntry instance in iis.Children)
                    {
                        // Only IIsWebServer children are treated as sites; other entries under
                        // W3SVC are skipped.
                        if (instance.SchemaClassName == "IIsWebServer")
                        {
                            Trace.WriteLine("IisWebServer " + instance.Name, "SwitchBoard");
                            Trace.WriteLine(instance.Name + " bindings = " + instance.Properties["ServerBindings"].Count, "SwitchBoard");
                            // One item is added per ServerBinding with a non-empty port, so a site
                            // with two such bindings appears twice; on the ServerManager branch
                            // each site appears once.
                            foreach (string str in instance.Properties["ServerBindings"])
                            {
                                string[] inst = new string[3];
                                inst[0] = instance.Name;
                                Trace.WriteLine(((PropertyValueCollection)instance.Properties["ServerBindings"]).Value.ToString(), "SwitchBoard");

                                string[] Bindings = str.Split(":".ToCharArray());
                                Trace.WriteLine("Bindings length =" + Bindings.Length, "SwitchBoard");
                                Trace.WriteLine("Port = " + Bindings[1], "SwitchBoard");
                                if (Bindings[1] != "")
                                {
                                    inst[1] = instance.Properties["ServerComment"].Value.ToString();
                                    if (Bindings[2] != "")
                                    {
                                        inst[2] = "http://" + Bindings[2] + ":" + Bindings[1];
                                    }
                                    else
                                    {
                                        if (Bindings[0] == "")
                                        {
                                            inst[2] = "http://" + Environment.MachineName + ":" + Bindings[1];
                                        }
                                        else
                                        {
                                            inst[2] = "http://" + Bindings[0] + ":" + Bindings[1];
                                        }
                                    }
                                    Trace.WriteLine("Found website " + inst[2], "SwitchBoard");
                                    alSites.Add(inst);
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Errors on this branch are only traced, and the sites gathered before the
                    // failure are still returned.
                    Trace.WriteLine(exc.Message, "SwitchBoard");
                }
            }
            //iis 7
            else
            {
                ServerManager mgr = new ServerManager();
                foreach (Site site in mgr.Sites)
                {
                    // inst[2] stays null when a site has no http or https binding.
                    string[] inst = new string[3];
                    inst[0] = site.Id.ToString();
                    inst[1] = site.Name;
                    for (int i = 0; i < site.Bindings.Count; i++)
                    {
                        if (site.Bindings[i].Protocol == "http" || site.Bindings[i].Protocol == "https")
                        {
                            Microsoft.Web.Administration.Binding bind = site.Bindings[i];
                            string[] strB = bind.BindingInformation.Split(":".ToCharArray());
                            if (strB[0].Equals("*"))
                            {
                                strB[0] = Environment.MachineName;
                            }
                            inst[2] = bind.Protocol + "://" + strB[0] + ":" + strB[1];
                            break;
                        }
                    }

                    alSites.Add(inst);
                }
            }

            return alSites;
        }
    }
}
