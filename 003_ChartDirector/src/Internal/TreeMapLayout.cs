/*
 * Shared base for the tree map layouts that follow. Each subclass implements Layout to give every
 * node a rectangle inside the given bounds. They all rely on the static helpers here for sums,
 * aspect ratios, and filling a rectangle with one strip of nodes in proportion to their values.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security;

namespace ChartDirector.Internal
{
    /// <summary>
    /// Abstract base class for all tree map layout classes.
    /// </summary>
    abstract class TreeMapLayout
    {
        internal int Level;

        internal abstract void Layout(TreeMapNode[ ] nodes, double left, double top, double right, double bottom);

        internal void SetLevel(int level)
        {
            this.Level = level;
        }

        internal static bool IsWider(double width, double height)
        {
            return Math.Abs(width) >= Math.Abs(height);
        }

        internal static double Ratio(double first, double second)
        {
            first = Math.Abs(first);
            second = Math.Abs(second);
            // The result is the larger magnitude divided by the smaller, so it is at least 1 and
            // the order of the arguments does not matter: Ratio(2, 8) and Ratio(-8, 2) both give
            // 4.
            return !(first >= second) ? (second / first) : (first / second);
        }

        /// <summary>
        /// Calculates the total value of all items.
        /// </summary>
        /// <param name="nodes">An array of items to calculate the sum.</param>
        /// <returns>The sum of all values.</returns>
        internal static double SumValues(TreeMapNode[ ] nodes)
        {
            return SumRange(nodes, 0, nodes.Length);
        }

        internal static double SumRange(TreeMapNode[ ] nodes, int start, int end)
        {
            double sum = 0;
            for (int i = start; i < end; i++)
                sum += nodes[i].getValue();
            return sum;
        }

        internal static void LayoutSlice(TreeMapNode[ ] nodes, int start, int end, double left, double top, double right, double bottom, bool horizontal)
        {
            double total = SumRange(nodes, start, end);
            // Nodes in a range whose values sum to zero or less get no rectangle here.
            if (total <= 0)
                return;

            // When horizontal is true, the nodes sit side by side from left to right, each
            // spanning the full height; otherwise they stack from top to bottom across the full
            // width.
            if (horizontal)
            {
                double scale = (right - left) / total;
                for (int i = start; i < end; i++)
                {
                    // The last node is snapped to the far edge so rounding leaves no gap; for
                    // values 1 and 3 across 0 to 100, scale is 25 and the cuts fall at 25 and 100.
                    double x = (i == end - 1) ? right : left + nodes[i].getValue() * scale;
                    nodes[i].SetBounds(left, top, x, bottom);
                    left = x;
                }
            }
            else
            {
                double scale = (bottom - top) / total;
                for (int i = start; i < end; i++)
                {
                    double y = (i == end - 1) ? bottom : top + nodes[i].getValue() * scale;
                    nodes[i].SetBounds(left, top, right, y);
                    top = y;
                }
            }
        }
    }
}
