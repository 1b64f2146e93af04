using System;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// A table of text boxes, such as a table of labels under an axis. Each column and row has a
    /// style box; a fixed width on a column style (or a fixed height on a row style) sets the
    /// size of that column (row), otherwise it is as wide (high) as its widest (highest) cell.
    /// AxisLayer lays out and paints an axis's table; no axis has one yet (Axis.getLabelTable).
    /// </summary>
    internal class CDMLTable
    {
        private TextBoxImpl2[,] cells;
        private TextBoxImpl2[] colStyles;
        private TextBoxImpl2[] rowStyles;
        private int[] colWidths;
        private int[] rowHeights;
        private int left;
        private int top;

        internal CDMLTable(DrawArea d, int cols, int rows)
        {
            cells = new TextBoxImpl2[cols, rows];
            colStyles = new TextBoxImpl2[cols];
            rowStyles = new TextBoxImpl2[rows];
            for (int i = 0; i < cols; ++i)
                colStyles[i] = new TextBoxImpl2(d);
            for (int j = 0; j < rows; ++j)
                rowStyles[j] = new TextBoxImpl2(d);
            for (int i = 0; i < cols; ++i)
                for (int j = 0; j < rows; ++j)
                    cells[i, j] = new TextBoxImpl2(d);
            colWidths = new int[cols];
            rowHeights = new int[rows];
        }

        public int getColCount()
        {
            return colStyles.Length;
        }

        public int getRowCount()
        {
            return rowStyles.Length;
        }

        public TextBox getColStyle(int col)
        {
            return colStyles[col];
        }

        public TextBox getRowStyle(int row)
        {
            return rowStyles[row];
        }

        public TextBox getCell(int col, int row)
        {
            return cells[col, row];
        }

        /// <summary>
        /// Works out the column widths and row heights from the styles and the cells.
        /// </summary>
        internal void layout()
        {
            for (int i = 0; i < colWidths.Length; ++i)
            {
                int w = colStyles[i].t();
                if (w <= 0)
                    for (int j = 0; j < rowHeights.Length; ++j)
                        w = Math.Max(w, cells[i, j].getWidth());
                colWidths[i] = w;
            }
            for (int j = 0; j < rowHeights.Length; ++j)
            {
                int h = rowStyles[j].getHeight();
                for (int i = 0; i < colWidths.Length; ++i)
                    h = Math.Max(h, cells[i, j].getHeight());
                rowHeights[j] = h;
            }
        }

        public int getColWidth(int col)
        {
            return colWidths[col];
        }

        public int getRowHeight(int row)
        {
            return rowHeights[row];
        }

        public int getWidth()
        {
            int w = 0;
            foreach (int cw in colWidths)
                w += cw;
            return w;
        }

        public int getHeight()
        {
            int h = 0;
            foreach (int rh in rowHeights)
                h += rh;
            return h;
        }

        /// <summary>
        /// Puts the top left corner of the table at (x, y).
        /// </summary>
        internal void e(int x, int y)
        {
            left = x;
            top = y;
        }

        /// <summary>
        /// Paints each cell centred in its grid slot, which also places the cell for image maps.
        /// </summary>
        internal void paint(DrawArea d)
        {
            int y = top;
            for (int j = 0; j < rowHeights.Length; ++j)
            {
                int x = left;
                for (int i = 0; i < colWidths.Length; ++i)
                {
                    TextBoxImpl2 cell = cells[i, j];
                    cell.setOrigin(x + colWidths[i] / 2, y + rowHeights[j] / 2, Chart.Center);
                    cell.paint(d);
                    x += colWidths[i];
                }
                y += rowHeights[j];
            }
        }
    }
}
