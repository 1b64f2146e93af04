/*
 * Lays out nodes in successive rows along the shorter side of the space still empty, ending each
 * row when one more node would make the worst rectangle in it less square.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security;

namespace ChartDirector.Internal
{
    /**
     * Perform TreeMap layout based on the squarified algorithm. A row can be
     * extended only if the new worst aspect ratio doesn't become larger.
     */
    class SquarifiedLayout : TreeMapLayout
    {
        internal override void Layout(TreeMapNode[ ] nodes, double left, double top, double right, double bottom)
        {
            int start = 0;
            int end = nodes.Length;
            double total = TreeMapLayout.SumValues(nodes);
            int rowEnd;
            for (; start < end && total > 0; start = rowEnd)
            {
                double width = right - left;
                double height = bottom - top;
                // The scale makes Ratio(scale × sum², value) in FindRowEnd exactly the aspect
                // ratio of a node's rectangle. For a wide space W by H holding total T, a row of
                // sum s is W·s/T wide and a node of value v in it is H·v/s tall, so its ratio is
                // (W/H)·s²/(T·v).
                rowEnd = FindRowEnd(nodes, start, end, TreeMapLayout.Ratio(width, height) / total);
                double rowValue = TreeMapLayout.SumRange(nodes, start, rowEnd);
                // In a space at least as wide as it is tall, the row is a column at the left with
                // its nodes stacked; otherwise it is a row across the top with its nodes side by
                // side.
                if (TreeMapLayout.IsWider(width, height))
                {
                    double rowWidth = width * rowValue / total;
                    TreeMapLayout.LayoutSlice(nodes, start, rowEnd, left, top, left + rowWidth, bottom, false);
                    left += rowWidth;
                }
                else
                {
                    double rowHeight = height * rowValue / total;
                    TreeMapLayout.LayoutSlice(nodes, start, rowEnd, left, top, right, top + rowHeight, true);
                    top += rowHeight;
                }
                total -= rowValue;
            }
        }

        internal static int FindRowEnd(TreeMapNode[ ] nodes, int start, int end, double scale)
        {
            double sum = 0;
            double worst = 1e308;
            double minValue = 1e308;
            double maxValue = -1e308;

            for (int i = start; i < end; i++)
            {
                double value = nodes[i].getValue();
                // Zero values are skipped but stay in the row. Because worst starts at 1e308, the
                // first nonzero value is never rejected, so a row always holds at least one node.
                if (0 == value)
                    continue;
                sum = sum + value;
                double area = scale * sum * sum;
                minValue = Math.Min(minValue, value);
                maxValue = Math.Max(maxValue, value);

                // Only the smallest and largest values in the row can give the least square
                // rectangle, so checking those two yields the worst ratio.
                double ratio = Math.Max(TreeMapLayout.Ratio(area, minValue), TreeMapLayout.Ratio(area, maxValue));
                if (ratio > worst)
                    return i;
                worst = ratio;
            }
            return end;
        }
    }
}
