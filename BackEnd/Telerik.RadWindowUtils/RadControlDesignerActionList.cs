/*
 * Builds the designer smart-tag panel for the control. It has a "Learning" group of method items
 * that open online pages, plus a search text box and a Search item. Each Open method shows the
 * wait cursor, runs its matching callback through ControlDesigner.InvokeTransactedChange on the
 * component, and restores the cursor in a finally block. Each callback hands a page address built
 * from productName to Process.Start and returns true. Text typed into the panel is kept in
 * searchString through SearchString, and OpenSearchCallback escapes it into the search query.
 */
#region using
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.ComponentModel.Design;
using System.Web.UI.Design;
using System.Drawing.Design;
using Telerik.RadWindowUtils;
#endregion

namespace Telerik.RadWindowUtils
{
	/// <summary>
	/// Customize actions displayed in the SmartTags panel
	/// </summary>
	internal class RadControlDesignerActionList : DesignerActionList 
	{
		private ControlDesigner parent;

		/// <summary>
		/// Inserted into the item labels and into the page addresses opened by the callbacks.
		/// </summary>
		private string productName="window"; 

		/// <summary>
		/// Backing store for SearchString; it starts empty, so a search with no input sends an
		/// empty query.
		/// </summary>
		internal string searchString = "";
        
      /// <summary>
      /// Sets up the action list.
      /// </summary>
      /// <param name="parent">The parent.</param>
		public RadControlDesignerActionList(ControlDesigner parent)
			: base(parent.Component) 
		{   
				this.parent=parent;				
		}

		public override  DesignerActionItemCollection GetSortedActionItems()
		{
			// Every item names the "Learning" category, so all of them appear in one group under
			// the headers added here.
			DesignerActionItemCollection returnCollection = new DesignerActionItemCollection();
			
			returnCollection.Add(new DesignerActionHeaderItem("Learning center:", "Learning"));
			// The member name string must match a method of this class exactly, because the
			// designer finds the method by that name when the item is clicked; renaming a method
			// without renaming the string breaks the item.
			returnCollection.Add(new DesignerActionMethodItem(this, "OpenOnlineExamples", 
                                String.Format("Online r.a.d.{0} examples", productName), 
                                "Learning", 
                                "Open on-line examples"));
			returnCollection.Add(new DesignerActionMethodItem(this, "OpenHelp", 
                                String.Format("Online r.a.d.{0} help", productName), 
                                "Learning", 
                                "Open on-line help"));
			returnCollection.Add(new DesignerActionMethodItem(this, "OpenCL", 
                                String.Format("Online r.a.d.{0} Code Library projects", productName), 
                                "Learning", 
                                "Open on-line Code Library projects"));
			returnCollection.Add(new DesignerActionMethodItem(this, "OpenKB", 
                                String.Format("Online r.a.d.{0} KB articles", productName), 
                                "Learning", 
                                "Open on-line KB articles"));

			returnCollection.Add(new DesignerActionHeaderItem("Search www.control-suite.example for:", "Learning"));
			// Bound by name to the SearchString property, which gives the panel an editable text
			// box whose value OpenSearch later reads.
			returnCollection.Add(new DesignerActionPropertyItem("SearchString", "", "Learning",""));
			returnCollection.Add(new DesignerActionMethodItem(this, "OpenSearch", "Search", "Learning", 
                                "Open on-line telerik search"));
			returnCollection.Add(new DesignerActionMethodItem(this, "OpenSupportCenter", 
                                "Go to online telerik support center", "Learning", 
                                "Go to on-line telerik support center"));

			return returnCollection;
		}

		/// <summary>
		/// Appends each item of the source in order after whatever the target already holds; the
		/// same item objects are added, so both collections refer to them.
		/// </summary>
		public virtual void CopyActionItemsTo(DesignerActionItemCollection sourceCollection, DesignerActionItemCollection targetCollection)
		{
			foreach (DesignerActionItem actionItem in sourceCollection)
			{
				targetCollection.Add(actionItem);
			}
		}

		protected virtual void OpenOnlineExamples()
		{
			Cursor oldCursor = Cursor.Current;

			try
			{
				Cursor.Current = Cursors.WaitCursor;
				
				// Runs the callback inside a designer transaction named after the action; a
				// callback that returns true lets the transaction complete.
				ControlDesigner.InvokeTransactedChange(Component, 
					new TransactedChangeCallback(OpenOnlineExamplesCallback), 
					null, 
					"OpenOnlineExamples");
			}
			finally 
			{
				// Restored in finally so the cursor does not stay busy when the callback or the
				// transaction throws.
				Cursor.Current = oldCursor;
			}
		}
		protected virtual void OpenHelp()
		{
			Cursor oldCursor = Cursor.Current;
			
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				

				ControlDesigner.InvokeTransactedChange(Component, new 
					TransactedChangeCallback(OpenHelpCallback), 
					null, 
					"OpenHelp");
			}
			finally 
			{
				Cursor.Current = oldCursor;
			}
		   
		}
		
		protected virtual void OpenKB()
		{
			Cursor oldCursor = Cursor.Current;
			
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				

				ControlDesigner.InvokeTransactedChange(Component, new 
					TransactedChangeCallback(OpenKBCallback), null, 
					"OpenKB");
			}
			finally 
			{
				Cursor.Current = oldCursor;
			}
		}
		protected virtual void OpenCL()
		{
			Cursor oldCursor = Cursor.Current;
			
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				

				ControlDesigner.InvokeTransactedChange(Component, new 
					TransactedChangeCallback(OpenCLCallback),
					null, 
					"OpenCL");
			}
			finally 
			{
				Cursor.Current = oldCursor;
			}
		}
		/// <summary>
		/// Returns the stored text unless it equals the empty string, in which case an empty string
		/// is returned.
		/// </summary>
		public virtual string  SearchString
		{
			get 
			{
                if (this.searchString != String.Empty)
                {
                    return this.searchString;
                }

				 return "";
			}
			set 
			{
				// The wait cursor is shown and restored at once; the assignment sits in finally,
				// so it still runs if the cursor change throws.
				Cursor oldCursor = Cursor.Current;
				
				try
				{
					Cursor.Current = Cursors.WaitCursor;
					

				}
				finally 
				{
					Cursor.Current = oldCursor;
					this.searchString = value;
				}
			}
		}
		protected virtual void OpenSearch()
		{
			Cursor oldCursor = Cursor.Current;
			
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				

				ControlDesigner.InvokeTransactedChange(Component, 
					new TransactedChangeCallback(OpenSearchCallback), 
					null, 
					"OpenSearch");
			}
			finally 
			{
				Cursor.Current = oldCursor;
			}
		}
		protected virtual void OpenSupportCenter()
		{
			Cursor oldCursor = Cursor.Current;
			
			try
			{
				Cursor.Current = Cursors.WaitCursor;
				

				ControlDesigner.InvokeTransactedChange(Component, 
					new TransactedChangeCallback(OpenSupportCenterCallback), 
					null, 
					"OpenSupportCenter");
			}
			finally 
			{
				Cursor.Current = oldCursor;
			}
		}

		/// <summary>
		/// Always reports true and ignores assignments, so the designer may show the panel on its
		/// own.
		/// </summary>
		public override bool AutoShow
		{
			get { return true; }
			set {  }
		}

		/// <summary>
		/// Each callback ignores its context argument and always returns true after starting the
		/// address.
		/// </summary>
		protected virtual bool OpenOnlineExamplesCallback(object context)
		{
			System.Diagnostics.Process.Start(string.Format("http://www.control-suite.example/r.a.d.{0}/",productName));
			return true;
		}

		protected virtual bool OpenHelpCallback(object context)
		{
			System.Diagnostics.Process.Start(string.Format("http://www.control-suite.example/help/aspnet/{0}/ ",productName));
			return true;
		}

		protected virtual bool OpenKBCallback(object context)
		{
			System.Diagnostics.Process.Start(string.Format("http://www.control-suite.example/support/aspnet/kb/{0}/",productName));
			return true;
		}
		
		protected virtual bool OpenCLCallback(object context)
		{
			System.Diagnostics.Process.Start(string.Format("http://www.control-suite.example/community/aspnet/code-library/{0}/",productName));
			return true;
		}

		protected virtual bool OpenSearchCallback(object context)
		{
			// Uri.EscapeDataString percent-encodes the search text, so "modal window" is sent as
			// "modal%20window"; a null value is sent as an empty query.
			System.Diagnostics.Process.Start(string.Format("http://search.control-suite.example/search?q={0}&btnG.x=0&btnG.y=0&btnG=Search&filter=0&output=xml_no_dtd&sort=date%3AD%3AL%3Ad1&client=telerik&oe=UTF-8&ie=UTF-8&proxystylesheet=telerik",Uri.EscapeDataString(this.SearchString ?? "")));
			return true;
		}

		protected virtual bool OpenSupportCenterCallback(object context)
		{
			System.Diagnostics.Process.Start("http://www.control-suite.example/support/");
			return true;
		}
	}
}
