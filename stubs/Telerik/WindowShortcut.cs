// Stand-in for Telerik r.a.d.window's WindowShortcut and WindowShortcutCollection (commercial,
// not to be had): keyboard shortcuts of the manager, given to its client object as a JS array.
using System;
using System.Collections;
using System.Text;
using System.Web;

namespace Telerik.WebControls
{
	public class WindowShortcut
	{
		private string _command;
		private string _keys;

		public WindowShortcut(string command, string keys)
		{
			_command = command;
			_keys = keys;
		}

		public override string ToString()
		{
			return "[\"" + HttpUtility.JavaScriptStringEncode(_command) + "\", \"" + HttpUtility.JavaScriptStringEncode(_keys) + "\"]";
		}
	}

	public class WindowShortcutCollection : CollectionBase
	{
		public WindowShortcutCollection()
		{
		}

		public int Add(WindowShortcut shortcut)
		{
			return List.Add(shortcut);
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("[");
			for (int i = 0; i < List.Count; i++)
				sb.Append(i == 0 ? "" : ", ").Append(List[i].ToString());
			return sb.Append("]").ToString();
		}
	}
}
