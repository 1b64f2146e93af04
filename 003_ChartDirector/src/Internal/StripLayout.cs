/*
 * Stacks nodes in full-width strips from top to bottom, each strip as tall as its share of the
 * total value, with its nodes side by side inside it. The end of each strip is chosen either by
 * the squarified rule shared with SquarifiedLayout or by the average aspect ratio of the strip's
 * nodes. Before the last strip is placed, it is compared with the strip before it, and the two are
 * merged when that gives squarer rectangles.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security;

namespace ChartDirector.Internal
{
    /// <summary>
    /// Perform TreeMap layout in horizontal strips. The last two strips are
    /// merged if that gives rectangles with a better aspect ratio.
    /// </summary>
    class StripLayout : TreeMapLayout
    {
        /// <summary>
        /// Whether to use the squarified row breaking or the average ratio.
        /// </summary>
        private bool useSquarify = true;

        /// <summary>
        /// Internal constructor.
        /// </summary>
        /// <param name="useSquarify"></param>
        internal StripLayout(bool useSquarify)
        {
            this.useSquarify = useSquarify;
        }

        internal override void Layout(TreeMapNode[ ] nodes, double left, double top, double right, double bottom)
        {
            int start = 0;
            int end = nodes.Length;

            // The height per unit value
            double heightPerValue = (bottom - top) / TreeMapLayout.SumRange(nodes, start, end);

            // The height per unit value relative to the width
            double scale = heightPerValue / (right - left);
            // nextEnd holds a strip end found while looking ahead, so the next pass reuses it
            // instead of searching again; -1 means there is none.
            int nextEnd = -1;
            int rowEnd;
            for (; start < end; start = rowEnd)
            {
                // scale makes Ratio(scale × sum², value) the aspect ratio of a node in a strip: a
                // strip of sum s is heightPerValue·s tall and a node of value v in it is width·v/s
                // wide, so height over width is scale·s²/v.
                rowEnd = (nextEnd != -1) ? nextEnd : this.FindRowEnd(nodes, start, end, scale);
                double rowValue = TreeMapLayout.SumRange(nodes, start, rowEnd);
                if (rowEnd < end)
                {
                    // The look-ahead only matters when the following strip would run to the end,
                    // that is, when the current strip is the second to last. The two strips are
                    // merged when the merged cost is below the average of their separate costs.
                    // For example, costs 3 and 5 against a merged cost of 3.5 are merged, since 8
                    // > 7, while a merged cost of 4.5 is not.
                    if ((nextEnd = this.FindRowEnd(nodes, rowEnd, end, scale)) >= end)
                    {
                        double firstCost = this.RowCost(nodes, start, rowEnd, scale);
                        double secondCost = this.RowCost(nodes, rowEnd, nextEnd, scale);
                        double mergedCost = this.RowCost(nodes, start, nextEnd, scale);
                        if (firstCost + secondCost > mergedCost + mergedCost)
                        {
                            rowValue += TreeMapLayout.SumRange(nodes, rowEnd, nextEnd);
                            rowEnd = nextEnd;
                            // After a merge the strip reaches the end, so the loop finishes on
                            // this pass.
                            nextEnd = -1;
                        }
                    }
                }
                // Strip heights add up to the full height, because each is heightPerValue times
                // its share of the total.
                double rowBottom = top + heightPerValue * rowValue;
                TreeMapLayout.LayoutSlice(nodes, start, rowEnd, left, top, right, rowBottom, true);
                top = rowBottom;
            }
        }

        private int FindRowEnd(TreeMapNode[ ] nodes, int start, int end, double scale)
        {
            return (!this.useSquarify) ? this.FindRowEndByAverage(nodes, start, end, scale) : SquarifiedLayout.FindRowEnd(nodes, start, end, scale);
        }

        private int FindRowEndByAverage(TreeMapNode[ ] nodes, int start, int end, double scale)
        {
            double sum = 0;
            double cost = 1e308;

            for (int i = start; i < end; ++i)
            {
                double value = nodes[i].getValue();
                // This works like SquarifiedLayout.FindRowEnd but uses the mean aspect ratio of
                // the strip's positive nodes. Zero values are passed over, and since cost starts
                // at 1e308 the first nonzero node is always accepted.
                if (0 == value) continue;
                sum = sum + value;
                double area = scale * sum * sum;
                double newCost = this.AverageRatio(nodes, start, i + 1, area);
                if (newCost > cost)
                    return i;
                cost = newCost;
            }
            return end;
        }

        private double AverageRatio(TreeMapNode[ ] nodes, int start, int end, double area)
        {
            double sum = 0;
            int count = 0;
            for (int i = start; i < end; i++)
            {
                double value = nodes[i].getValue();
                if (value > 0)
                {
                    sum = sum + TreeMapLayout.Ratio(area, value);
                    count++;
                }
            }
            // A range with no positive values counts as ratio 1. Example: area 4 with values 1 and
            // 4 gives ratios 4 and 1, which average 2.5.
            return (count <= 0) ? 1 : (sum / count);
        }

        private double RowCost(TreeMapNode[ ] nodes, int start, int end, double scale)
        {
            return (this.useSquarify) ? this.WorstRatio(nodes, start, end, scale) : this.AverageRowRatio(nodes, start, end, scale);
        }

        private double WorstRatio(TreeMapNode[ ] nodes, int start, int end, double scale)
        {
            double sum = 0;
            double minValue = 1e308;
            double maxValue = -1e308;
            for (int i = start; i < end; i++)
            {
                double value = nodes[i].getValue();
                if (0 != value)
                {
                    minValue = Math.Min(minValue, value);
                    maxValue = Math.Max(maxValue, value);
                    sum += value;
                }
            }
            // A strip whose values are all zero counts as perfectly square.
            if (0 == sum)
                return 1;
            double area = scale * sum * sum;
            return Math.Max(TreeMapLayout.Ratio(area, minValue), TreeMapLayout.Ratio(area, maxValue));
        }

        private double AverageRowRatio(TreeMapNode[ ] nodes, int start, int end, double scale)
        {
            double sum = TreeMapLayout.SumRange(nodes, start, end);
            return this.AverageRatio(nodes, start, end, scale * sum * sum);
        }
    }
}
