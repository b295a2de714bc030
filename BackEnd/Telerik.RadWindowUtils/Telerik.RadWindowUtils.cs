/*
 * Helpers for reading query-string values and turning ~/ paths into application URLs, plus a
 * builder that walks a virtual folder tree on disk and returns the virtual paths of its JavaScript
 * files. The builder maps each virtual folder to a physical one with HttpServerUtility.MapPath,
 * lists its .js files in name order, then recurses into subfolders, turning every physical path
 * back into a virtual one by prefixing the virtual folder.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing.Design;
using System.Web.UI.Design;
using System.ComponentModel.Design;
using System.Collections;
namespace Telerik.RadWindowUtils
{
	#region class Utility
	internal class Utility
	{
		public static string GetObjectFromQueryString(HttpRequest Request, string objectName)
		{
			return GetObjectFromQueryString(Request, objectName, null);
		}

		public static string GetObjectFromQueryString(HttpRequest Request, string objectName, string DefaultValue)
		{
			// Missing and empty parameters both yield DefaultValue, which is null for the
			// two-argument overload.
			if (Request.QueryString[objectName] == null || Request.QueryString[objectName] == string.Empty)
			{
				return DefaultValue;
			}
			else
			{
				return Request.QueryString[objectName];
			}
		}
		
        public static string VerifyTrailingSlash(string Path)
        {
            {
                // Only a forward slash is checked; a null path throws.
                if (!Path.EndsWith("/"))
                {
                    Path += "/";
                }
                return Path;
            }
        }

		internal static string FixPath(string path)
		{
			// e.g. ~/scripts with application /app becomes /app/scripts; paths not starting with
			// ~/, or any path when there is no request, are returned unchanged.
			if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Request != null && path.StartsWith("~/"))
			{
				path = VerifyTrailingSlash(System.Web.HttpContext.Current.Request.ApplicationPath) + path.Substring(2);
			}
			return path;
		}
	}

	#endregion
}
namespace Telerik.RadWindowUtils
{
    /// <summary>
    /// Collects the include JavaScript files.
    /// </summary>
    public class IncludeScriptsBuilder
    {
        private string _dir;
        private HttpServerUtility _server;
        private string[] _excludePaths = new string[0];
        private bool _recursive = true;
        private bool _excludeRootPath = true;
        private string _rootPath = "";

        /// <summary>
        /// Creates new IncludeScriptsBuilder.
        /// </summary>
        /// <param name="server">The server utility.</param>
        /// <param name="dir">The start folder.</param>
        /// <param name="excludePaths">Paths to exclude.</param>
        /// <param name="recursive">Recursive.</param>
        /// <param name="excludeRootPath">Should root path be excluded.</param>
        public IncludeScriptsBuilder(HttpServerUtility server, string dir, string[] excludePaths, bool recursive, bool excludeRootPath)
        {
            _dir = dir;
            _server = server;
            _excludePaths = excludePaths;
            _recursive = recursive;
            _excludeRootPath = excludeRootPath;
            // Prefix stripped from results when excludeRootPath is set; null becomes empty, which
            // leaves paths unchanged.
            _rootPath = (dir != "" && dir != null) ? dir : "";
        }

        /// <summary>
        /// Gets all JavaScript files.
        /// </summary>
        public ArrayList GetJavaScriptFiles()
        {
            ArrayList _coll = new ArrayList();
            GetJavaScriptFilesRecursive(_dir, _coll);
            return _coll;
        }

        private void GetJavaScriptFilesRecursive(string dir, ArrayList alScripts)
        {
            // The trailing slash is removed so GetFileName returns the folder name and exclude
            // paths are compared without it.
            if (dir.EndsWith("/") || dir.EndsWith("\\"))
			{
				dir = dir.Substring(0, dir.Length - 1);
			}
            // Folders whose name starts with an underscore are skipped along with all their
            // contents.
            if (System.IO.Path.GetFileName(dir).StartsWith("_"))
            {
                return;
            }
			if (_excludePaths != null && _excludePaths.Length > 0)
			{
				foreach (string excludePath in _excludePaths)
				{
					// Exact, case-sensitive match against the folder path without its trailing
					// slash.
					if (dir.Equals(excludePath))
					{
						return;
					}
				}
			}
			
			string basePath = _server.MapPath(dir);
            if (System.IO.Directory.Exists(basePath))
            {
                //Add js files from the current folder-----------------------
                string[] files = System.IO.Directory.GetFiles(basePath, "*.js");
                // Sorting fixes the order: a folder's files come first in name order, then each
                // subfolder in name order.
                Array.Sort(files);
                for (int i = 0; i < files.Length; i++)
                {
                    string filePath = FixPath(files[i], dir, basePath);
                    // e.g. root /js/ turns /js/a.js into a.js, while root /js gives /a.js.
                    if (_excludeRootPath && filePath.StartsWith(_rootPath))
                    {
                        filePath = filePath.Substring(_rootPath.Length);
                    }
                    alScripts.Add(filePath);
                }
                //traverse recursively the subfolders-----------
                string[] dirs = System.IO.Directory.GetDirectories(basePath);
                Array.Sort(dirs);
                // With recursive false the loop stops before the first subfolder.
                for (int i = 0; i < dirs.Length && _recursive; i++)
                {
                    GetJavaScriptFilesRecursive(FixPath(dirs[i], dir, basePath), alScripts);
                }
            }
        }
		
		private string FixPath(string path, string dir, string dirPath)
		{
			// Replaces the physical folder prefix and its separator with the virtual folder: dir
			// /js, folder C:\site\js and file C:\site\js\a.js give /js/a.js.
			return Telerik.RadWindowUtils.Utility.VerifyTrailingSlash(dir) + path.Substring(dirPath.Length + 1);
		}
    }


}
