// Stand-in for Telerik r.a.d.window's WindowManagerDesigner (commercial, not to be had): the
// design-time designer RadWindowManager names; it offers the manager's smart-tag list.
using System.ComponentModel.Design;
using System.Web.UI.Design;

namespace Telerik.WebControls.Design
{
	public class WindowManagerDesigner : ControlDesigner
	{
		public override DesignerActionListCollection ActionLists
		{
			get
			{
				DesignerActionListCollection lists = new DesignerActionListCollection();
				lists.Add(new RadWindowActionList(this));
				return lists;
			}
		}
	}
}
