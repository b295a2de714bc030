/*
 * Builds an XML list of quarantine search-folder nodes from a remote quarantine store.
 * generateNodes connects through .NET remoting and reads the filter definitions and the list of
 * filter ids. It skips the four built-in filters and writes one Node element for each remaining
 * filter into the supplied document, repeating the caller's settings in each node. Any exception
 * is only written to the trace and never rethrown.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Web;

namespace SelraNix.NodeProvider
{
    public class QSSSearchFolders
    {
        public SelraNix.ML.QSS.IQuarantineStore QSSserverClass;
	
        public QSSSearchFolders()
        {

        }

        /// <summary>
        /// Matches the four built-in filter ids case-sensitively, so "Today" returns false.
        /// </summary>
        private bool isDefaultFilter(string filterId)
        {
            switch (filterId)
            {
                case "allitems":
                    return true;
                case "today":
                    return true;
                case "thisweek":
                    return true;
                case "yesterday":
                    return true;
            }

            return false;
        }


        public void generateNodes(ref XmlDocument xd, string qssRemotingURI, string editFilter, string lstylesheet, string stylesheet,string ConfigURI)
        {
			try 
			{
				System.Diagnostics.Trace.WriteLine("Starting invoked method...","qsssearchfolders");
				System.Diagnostics.Trace.WriteLine("Connecting to remote QSS on " + qssRemotingURI,"qsssearchfolders");
				// Activator.GetObject only builds a proxy, so an unreachable server surfaces at
				// the first remote call below and lands in the catch.
				QSSserverClass = (SelraNix.ML.QSS.IQuarantineStore)Activator.GetObject(typeof(SelraNix.ML.QSS.IQuarantineStore), qssRemotingURI);
				System.Diagnostics.Trace.WriteLine("QSSserverClass created ok.","qsssearchfolders");
				System.Diagnostics.Trace.WriteLine("Enumerating folders from QSS..","qsssearchfolders");
				SelraNix.ML.QSS.IQuarFilterManager filterManager = QSSserverClass.getQuarFilterManager();
				System.Collections.Hashtable filters = new System.Collections.Hashtable();

				filterManager.getFilterDefList(ref filters);
			
				System.Collections.ArrayList filterIds = null;
				// The id list sets the node order, while the definition table is looked up by id.
				filterManager.getFilterIdList(ref filterIds);

				string nodes ="<filterCollection>";
			
				if (filterIds != null && filters != null)
				{
					for(int i = 0;i < filterIds.Count; i++)
					{
						
						// An id with no matching definition is skipped rather than failing the
						// cast.
						if(filters[filterIds[i]] != null)
						{
							SelraNix.ML.QSS.IQuarFilterDef def = (SelraNix.ML.QSS.IQuarFilterDef)filters[filterIds[i]];

							// Only user-defined filters become nodes.
							if(!this.isDefaultFilter(def.FilterId))
							{
								// Display name is HTML-encoded twice because LoadXml decodes one
								// layer; the attribute value then still holds entity text such as
								// "&amp;" for a literal "&", which the console decodes on display.
								nodes = nodes + "<Node Image=\"tree_quarantine_folders.gif\" Name=\"" + System.Web.HttpUtility.HtmlEncode(System.Web.HttpUtility.HtmlEncode(def.FilterDisplayName))+ "\" Subfolder=\"MailSecurity\" Page=\"quarantine.aspx?folderID=" + System.Web.HttpUtility.HtmlEncode(def.FilterId) + "\" ContextMenuName=\"\">\t\t"
									+ "<editFilter>" + System.Web.HttpUtility.HtmlEncode(editFilter) + "</editFilter>\t\t"
									+ "<lstylesheet>" + System.Web.HttpUtility.HtmlEncode(lstylesheet) + "</lstylesheet>\t\t"
									+ "<stylesheet>" + System.Web.HttpUtility.HtmlEncode(stylesheet) + "</stylesheet>\t"
									+ "   \t\t<RemotingURI>" + System.Web.HttpUtility.HtmlEncode(qssRemotingURI) + "</RemotingURI>   "
									+ "  \t<ConfigURI>" + System.Web.HttpUtility.HtmlEncode(ConfigURI) + "</ConfigURI></Node>";
							}
						}
					}
				}

				nodes = nodes + "</filterCollection>";

				// The settings and filter ids are encoded once, so LoadXml gives them back as they
				// are.
				xd.LoadXml(nodes);
				// With no custom filters, the root still loads as an empty filterCollection and
				// the count is 0.
				System.Diagnostics.Trace.WriteLine("XD has childnode count of :: " + xd.ChildNodes[0].ChildNodes.Count.ToString(),"qsssearchfolders");
			} 
			catch(Exception err) 
			{
				// Callers get no error signal, and xd may not have been loaded.
				System.Diagnostics.Trace.WriteLine("Error :: "+ err.Message,"qsssearchfolders");
			}
        }
    }
}
