/*
 * Lays out child controls in a grid of rows and columns whose cells may span extra rows or
 * columns. Callers add CellRecords that name each control's anchor cell. PerformLayout first lays
 * out the children, then sizes each row and column to its largest non-spanning control. It then
 * grows the rows and columns under spanning controls that do not fit, places each control by its
 * alignment, and sets the parent's client size to the total. Controls keep their own sizes; only
 * their positions change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GUISystem
{
	public class TableLM : LayoutManager
	{
		/// <summary>
		/// rowspan and colspan count the extra rows or columns beyond the anchor cell, so 0 means a
		/// single cell.
		/// </summary>
		public class CellRecord
		{
			public Control control;
			public int row;
			public int col;
			public int rowspan;
			public int colspan;
			public Alignment horizAlign;
			public Alignment vertAlign;

			public CellRecord init (
				Control control,
				int row,
				int col,
				int rowspan,
				int colspan,
				Alignment horizAlign,
				Alignment vertAlign
				)
			{
				this.control = control;
				this.row = row;
				this.col = col;
				this.rowspan = rowspan;
				this.colspan = colspan;
				this.horizAlign = horizAlign;
				this.vertAlign = vertAlign;
				return this;
			}
			public CellRecord (Control control, int row, int col)
			{
				init (control, row, col, 0, 0, Alignment.Min, Alignment.Min);
			}
			public CellRecord (
				Control control,
				int row,
				int col,
				Alignment horizAlign,
				Alignment vertAlign
				)
			{
				init (control, row, col, 0, 0, horizAlign, vertAlign);
			}
			public CellRecord (Control control, int row, int col, int colspan)
			{
				init (control, row, col, 0, colspan, Alignment.Min, Alignment.Min);
			}
			public CellRecord (Control control)
			{
				// Row and column start at -1 here; addToEndOfRow or addToEndOfCol fills in one of
				// them.
				init (control, -1, -1, 0, 0, Alignment.Min, Alignment.Min);
			}
			public CellRecord ()
			{
			}
		}

		public enum Alignment
		{
			Min,
			Max,
			Center,
		}

		public Control parentControl;
		public List<CellRecord> records;
		public int paddingX;
		public int paddingY;
		public int paddingExternalX;
		public int paddingExternalY;

		public TableLM (Control parentControl, int paddingX, int paddingY)
		{
			this.parentControl = parentControl;
			// Registers itself as the parent's layout manager; external padding starts at 0.
			parentControl.LayoutManager = this;
			this.records = new List<CellRecord> ();
			this.paddingX = paddingX;
			this.paddingY = paddingY;
		}

		public int getRowLength (int row)
		{
			// Returns the highest column index used in the row, or -1 when the row is empty, so
			// addToEndOfRow puts a first child at column 0; spans are not counted.
			int maxCol = -1;
			foreach (CellRecord rec in this.records) {
				if (rec.row == row && rec.col > maxCol)
					maxCol = rec.col;
			}
			return maxCol;
		}
		public int getColLength (int col)
		{
			int maxRow = -1;
			foreach (CellRecord rec in this.records) {
				if (rec.col == col && rec.row > maxRow)
					maxRow = rec.row;
			}
			return maxRow;
		}
		public Point getExtent ()
		{
			int maxRow = -1, maxCol = -1;
			foreach (CellRecord rec in this.records) {
				if (rec.col + rec.colspan > maxCol) maxCol = rec.col + rec.colspan;
				if (rec.row + rec.rowspan > maxRow) maxRow = rec.row + rec.rowspan;
			}

			// Counts spans and turns the highest indices into sizes. A record at row 1, col 2 with
			// colspan 1 gives (4, 2); no records give (0, 0).
			return new Point (maxCol + 1, maxRow + 1);
		}
		public void addChild (CellRecord child)
		{
			this.records.Add (child);
			child.control.Parent = this.parentControl;
		}
		public void addToEndOfRow (CellRecord child)
		{
			child.col = getRowLength (child.row) + 1;
			addChild (child);
		}
		public void addToEndOfCol (CellRecord child)
		{
			child.row = getColLength (child.col) + 1;
			addChild (child);
		}

		public CellRecord[,] getRecordArray ()
		{
			Point extent = getExtent ();
			// Indexed [row, col]. Only each record's anchor cell is filled, so cells covered by a
			// span stay null, and two records with the same anchor throw.
			CellRecord[,] recArray = new CellRecord[extent.Y, extent.X];

			foreach (CellRecord rec in this.records) {
				if (recArray[rec.row, rec.col] != null) {
					throw new Exception ("Two controls in the same position");
				}
				recArray[rec.row, rec.col] = rec;
			}

			return recArray;
		}

		/// <summary>
		/// Shared by all instances and cleared at the start of each layout, so no new lists are
		/// allocated.
		/// </summary>
		private static List<int> s_rowSizesList = new List<int> ();
		private static List<int> s_colSizesList = new List<int> ();

		int getRowspannedHeight (CellRecord[,] recArray, List<int> rowSizes, int row, int col)
		{
			int height = 0;
			// Sums the anchor row and the rowspan rows below it; the padding between those rows is
			// not included.
			for (int i = 0; i <= recArray[row, col].rowspan; ++i)
				height += rowSizes[row + i];
			return height;
		}
		int getColspannedWidth (CellRecord[,] recArray, List<int> colSizes, int row, int col)
		{
			int width = 0;
			for (int i = 0; i <= recArray[row, col].colspan; ++i)
				width += colSizes[col + i];
			return width;
		}

		public override void PerformLayout (Control associatedControl)
		{
			if (associatedControl != this.parentControl) {
				throw new Exception ("Seek not my help, if you are not my parent");
			}

			// Children are laid out first so their Bounds sizes are final before rows and columns
			// are measured.
			associatedControl.PerformLayoutOnChildren ();

			s_rowSizesList.Clear ();
			s_colSizesList.Clear ();

			List<int> rowSizes = s_rowSizesList;
			List<int> colSizes = s_colSizesList;

			CellRecord[,] recArray = getRecordArray ();
			int rows = recArray.GetUpperBound (0) + 1;
			int cols = recArray.GetUpperBound (1) + 1;

			for (int r = 0; r < rows; r++) {
				for (int c = 0; c < cols; c++) {
					if (recArray[r, c] == null) {
						// Empty cells get blank records so the later loops only need to test for a
						// null control.
						recArray[r, c] = new CellRecord ();
					}
				}
			}

			for (int r = 0; r < rows; r++) {
				int rowHeight = 0;
				for (int c = 0; c < cols; c++) {
					if (recArray[r, c].control != null && recArray[r, c].rowspan == 0 &&
						recArray[r, c].control.Bounds.Height > rowHeight) {
						rowHeight = recArray[r, c].control.Bounds.Height;
					}
				}
				// Only non-spanning controls set a row's height; a row with none stays 0.
				rowSizes.Add (rowHeight);
			}

			// do the rowspanned stuff
			for (int r = 0; r < rows; r++) {
				for (int c = 0; c < cols; c++) {
					if (recArray[r, c].control != null && recArray[r, c].rowspan > 0) {
						int rowspannedHeight = getRowspannedHeight (recArray, rowSizes, r, c);

						// do we have to correct row heights?
						if (rowspannedHeight < recArray[r, c].control.Bounds.Height) {
							int heightDifference = (recArray[r, c].control.Bounds.Height - rowspannedHeight) /
								(recArray[r, c].rowspan + 1);
							// The shortfall is split evenly over the spanned rows, plus one to
							// cover truncation. A 50-high control over two 10-high rows gives
							// 30/2+1 = 16, so both rows become 26. Growth from earlier spans
							// counts toward later ones.
							++heightDifference;

							for (int i = 0; i <= recArray[r, c].rowspan; ++i)
								rowSizes[r + i] += heightDifference;
						}
					}
				}
			}

			for (int c = 0; c < cols; c++) {
				int colWidth = 0;
				for (int r = 0; r < rows; r++) {
					if (recArray[r, c].control != null && recArray[r, c].colspan == 0 &&
						recArray[r, c].control.Bounds.Width > colWidth) {
						colWidth = recArray[r, c].control.Bounds.Width;
					}
				}
				colSizes.Add (colWidth);
			}

			// do the colspanned stuff
			for (int c = 0; c < cols; c++) {
				for (int r = 0; r < rows; r++) {
					if (recArray[r, c].control != null && recArray[r, c].colspan > 0) {
						int colspannedWidth = getColspannedWidth (recArray, colSizes, r, c);

						// do we have to correct col widths?
						if (colspannedWidth < recArray[r, c].control.Bounds.Width) {
							int widthDifference = (recArray[r, c].control.Bounds.Width - colspannedWidth) /
								(recArray[r, c].colspan + 1);
							++widthDifference;

							for (int i = 0; i <= recArray[r, c].colspan; ++i)
								colSizes[c + i] += widthDifference;
						}
					}
				}
			}

			int y = this.paddingExternalY;
			int x = this.paddingExternalX;

			for (int r = 0; r < rows; r++) {
				x = this.paddingExternalX;
				for (int c = 0; c < cols; c++) {
					if (recArray[r, c].control != null) {
						Rectangle bounds =
							new Rectangle (0, 0, recArray[r, c].control.Bounds.Width, recArray[r, c].control.Bounds.Height);

						// calculate the entire width/height of colspanned/rowspanned cells
						int colspWidth = getColspannedWidth (recArray, colSizes, r, c);
						int rowspHeight = getRowspannedHeight (recArray, rowSizes, r, c);

						// do horizontal alignment
						switch (recArray[r, c].horizAlign) {
							case Alignment.Min:
								bounds.X = x;
								// Setting Y here gives top alignment, which the vertical switch
								// keeps for Alignment.Min.
								bounds.Y = y;
								break;
							case Alignment.Max:
								bounds.X = x + colspWidth - recArray[r, c].control.Bounds.Width;
								bounds.Y = y;
								break;
							case Alignment.Center:
								// Centred within the spanned width; a 40-wide control in 100
								// pixels of columns sits 30 pixels in.
								bounds.X = x + (colspWidth - recArray[r, c].control.Bounds.Width) / 2;
								bounds.Y = y;
								break;
						}
						//do vertical alignment
						switch (recArray[r, c].vertAlign) {
							case Alignment.Max:
								bounds.Y = y + rowspHeight - recArray[r, c].control.Bounds.Height;
								break;
							case Alignment.Center:
								bounds.Y = y + (rowspHeight - recArray[r, c].control.Bounds.Height) / 2;
								break;
						}

						recArray[r, c].control.Bounds = bounds;
					}
					// Advances by the column width even when the cell is empty or covered by a
					// span, so columns stay aligned across rows.
					x += colSizes[c] + this.paddingX;
				}
				y += rowSizes[r] + this.paddingY;
			}

			// x and y end with one trailing padding. Removing it and adding the external padding
			// gives the right and bottom margin. Example: external padding 2, columns 50 and 60
			// and padding 5 end with x = 122, giving a width of 119.
			associatedControl.ClientSize =
				new Size (x - this.paddingX + this.paddingExternalX, y - this.paddingY + this.paddingExternalY);
		}
	}
}
