/*
 * Static helpers for the current HTTP request: the application path with a trailing slash, a
 * depth-first search for a control by ID, and the bare file name of the executing page. The
 * private constructor prevents instances.
 */
using System;
using System.Web;
using System.Web.UI;

namespace LANDETRO.Common.Web.FEViews
{
    public class WebUtils
    {
        private WebUtils()
        {
        }

        public static string AppContextPath
        {
            get
            {
                string contextPath = HttpContext.Current.Request.ApplicationPath;
                // For a root application, ApplicationPath is "/" and stays unchanged, while "/app"
                // becomes "/app/".
                if (!contextPath.EndsWith("/"))
                {
                    contextPath += "/";
                }

                return contextPath;
            }
        }

        /// <summary>
        /// Each child is tested and then its whole subtree is searched before moving to the next
        /// sibling, so the first match in document order wins; the result is null when nothing
        /// matches.
        /// </summary>
        public static Control FindControl(Control parentControl, string controlName)
        {
            Control ctrl = null;

            foreach (Control cnt in parentControl.Controls)
            {
                if (cnt.ID == controlName)
                {
                    ctrl = cnt;
                    break;
                }

                ctrl = FindControl(cnt, controlName);

                if (ctrl != null)
                {
                    break;
                }
            }
            return ctrl;
        }

        public static string CurrentPageName
        {
            get
            {
                string pageName = HttpContext.Current.Request.CurrentExecutionFilePath;

                // Anything from the first '?' onward is cut off before the file name is taken.
                int idx = pageName.IndexOf("?");

                if (idx > -1)
                {
                    pageName = pageName.Substring(0, idx);
                }

                // Get Length of script name
                int idxRight = pageName.Length;

                // Look for last IE path specifier as the default.
                idx = pageName.LastIndexOf("/");

                // Get rid of path
                pageName = pageName.Substring(idx + 1, idxRight - idx - 1);

                // For "/app/sub/page.aspx" the last slash is at index 8, so Substring(9, 9) gives
                // "page.aspx"; with no slash, LastIndexOf gives -1 and the whole string is kept.
                return pageName;
            }
        }
    }
}
