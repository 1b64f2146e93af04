/*
 * Squarified treemap layout. Each pass lets FindRowEnd choose a run of nodes, lays that run as a
 * strip along the shorter side of the remaining rectangle, then shrinks the rectangle and the
 * remaining total by the run. Nodes still left when the total reaches 0 get no bounds.
 */
namespace ChartDirector.Internal
{
    internal class SplitHelper : TreeMapLayoutBase
    {
        internal override void Layout(TreeMapNode[] nodes, double left, double top, double right, double bottom)
        {
            int start = 0;
            int count = nodes.Length;
            int rowEnd;
            for (double remaining = SumValues(nodes); ((start < count) && (remaining > 0d)); start = rowEnd)
            {
                double width = ((right - left));
                double height = ((bottom - top));
                // Dividing the aspect ratio by the remaining total scales values to the current
                // rectangle. For a 4 by 2 box with values 6 and 2, the factor is 0.25. Node 0
                // alone scores 1.5, and adding node 1 scores 8, so the row ends at index 1.
                rowEnd = FindRowEnd(nodes, start, count, (AspectRatio(width, height)/remaining));
                double rowSum = SumValues(nodes, start, rowEnd);
                if (IsWiderThanTall(width, height))
                {
                    // The strip width follows the row's share, here 4*6/8 = 3, which gives node 0
                    // a 3 by 2 cell. Cells stack vertically inside the strip.
                    double stripWidth = ((width*rowSum)/remaining);
                    LayoutRow(nodes, start, rowEnd, left, top, (left + stripWidth), bottom, false);
                    left = (left + stripWidth);
                }
                else
                {
                    double stripHeight = ((height*rowSum)/remaining);
                    LayoutRow(nodes, start, rowEnd, left, top, right, (top + stripHeight), true);
                    top = (top + stripHeight);
                }
                remaining = (remaining - rowSum);
            }
            return;
        }

        internal static int FindRowEnd(TreeMapNode[] nodes, int start, int end, double ratioFactor)
        {
            double sum = 0d;
            double bestRatio = 1E+308;
            double minValue = 1E+308;
            double maxValue = -1E+308;
            for (int i = start; i < end; i++)
            {
                double value = nodes[i].getValue();
                // Zero values are skipped and never end the row.
                if (0d != value)
                {
                    sum = (sum + value);
                    double rowArea = ((ratioFactor*sum*sum));
                    minValue = System.Math.Min(minValue, value);
                    maxValue = System.Math.Max(maxValue, value);
                    double worstRatio = System.Math.Max(AspectRatio(rowArea, minValue), AspectRatio(rowArea, maxValue));
                    if (worstRatio > bestRatio)
                    {
                        // Node i would worsen the worst ratio, so it starts the next row instead.
                        return i;
                    }
                    bestRatio = worstRatio;
                }
            }
            return end;
        }
    }
}
