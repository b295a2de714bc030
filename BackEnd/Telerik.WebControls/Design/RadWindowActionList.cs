using System.ComponentModel.Design;
using System.Web.UI.Design;
using Telerik.RadWindowUtils;

namespace Telerik.WebControls.Design
{
	/// <summary>
	/// The smart tag action list of the window manager designer
	/// </summary>
	/// 
	internal class RadWindowActionList : RadControlDesignerActionList
	{		
		
		// A private field for storing a reference to the parent designer.
		private WindowManagerDesigner _designer;

		// The constructor.
		public RadWindowActionList(WindowManagerDesigner designer)
			: base(designer) 
		{     
			// Keep a reference to the designer.
			_designer = designer;

		}

        /// <summary>
        /// Return the action items that represent the list
        /// </summary>
        /// <returns></returns>
		public override  DesignerActionItemCollection GetSortedActionItems()
		{
			DesignerActionItemCollection returnCollection = new DesignerActionItemCollection();



			this.CopyActionItemsTo(base.GetSortedActionItems(), returnCollection);
			
			return returnCollection;
		}
	
	}
}
