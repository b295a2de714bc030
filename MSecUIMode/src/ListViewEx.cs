using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace MSecUIMode
{
	/// <summary>
	/// A ListView that hosts controls in its cells (details view): each embedded control is a child of
	/// the list view and is kept over its sub-item cell when the list is painted, resized or scrolled.
	/// </summary>
	public class ListViewEx : ListView
	{
		private class EmbeddedControl
		{
			public Control Control;
			public int Column;
			public int Row;
		}

		private ArrayList _embeddedControls = new ArrayList();

		public ListViewEx()
		{
		}

		public void AddEmbeddedControl(Control c, int col, int row)
		{
			if (c == null)
				throw new ArgumentNullException("c");
			if (col >= Columns.Count || row >= Items.Count)
				throw new ArgumentOutOfRangeException();

			EmbeddedControl ec = new EmbeddedControl();
			ec.Control = c;
			ec.Column = col;
			ec.Row = row;
			_embeddedControls.Add(ec);

			this.Controls.Add(c);
			c.BringToFront();
			PlaceControl(ec);
		}

		public Control GetEmbeddedControl(int col, int row)
		{
			foreach (EmbeddedControl ec in _embeddedControls)
				if (ec.Row == row && ec.Column == col)
					return ec.Control;
			return null;
		}

		protected Rectangle GetSubItemBounds(ListViewItem item, int col)
		{
			Rectangle row = item.GetBounds(ItemBoundsPortion.Entire);
			int left = row.Left;
			for (int i = 0; i < col; i++)
				left += Columns[i].Width;
			return new Rectangle(left, row.Top, Columns[col].Width, row.Height);
		}

		private void PlaceControl(EmbeddedControl ec)
		{
			if (View != View.Details || ec.Row >= Items.Count)
			{
				ec.Control.Visible = false;
				return;
			}
			Rectangle rc = GetSubItemBounds(Items[ec.Row], ec.Column);
			// hidden while the cell is scrolled under the header or out of the list
			ec.Control.Visible = rc.Top >= (HeaderStyle == ColumnHeaderStyle.None ? 0 : rc.Height) && rc.Bottom <= ClientRectangle.Bottom;
			ec.Control.Bounds = rc;
		}

		private void PlaceControls()
		{
			foreach (EmbeddedControl ec in _embeddedControls)
				PlaceControl(ec);
		}

		protected override void OnColumnWidthChanged(ColumnWidthChangedEventArgs e)
		{
			base.OnColumnWidthChanged(e);
			PlaceControls();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			PlaceControls();
		}

		protected override void WndProc(ref Message m)
		{
			// WM_PAINT: the rows may have moved (scrolling, items added)
			if (m.Msg == 0x000F)
				PlaceControls();
			base.WndProc(ref m);
		}
	}
}
