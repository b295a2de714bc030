// Stand-in for Telerik r.a.d.window's WindowCollection (commercial, not to be had): the
// manager's <Windows>; each window added becomes a child control of the manager so it renders.
using System;
using System.Collections;

namespace Telerik.WebControls
{
	public class WindowCollection : CollectionBase
	{
		private RadWindowManager _owner;

		public WindowCollection(RadWindowManager owner)
		{
			_owner = owner;
		}

		public RadWindow this[int index]
		{
			get { return (RadWindow)List[index]; }
		}

		public int Add(RadWindow window)
		{
			return List.Add(window);
		}

		protected override void OnInsertComplete(int index, object value)
		{
			_owner.Controls.Add((RadWindow)value);
		}
	}
}
