/*
 * Shared helpers for treemap layouts. A subclass implements Layout, using SumValues for totals,
 * AspectRatio to score cell shapes and LayoutRow to split one strip among a run of nodes by value.
 * LayoutOrder starts at 0 and is set through SetLayoutOrder.
 */
namespace ChartDirector.Internal
{
    internal abstract class TreeMapLayoutBase
    {
        internal void SetLayoutOrder(int order)
        {
            LayoutOrder = order;
        }

        internal static bool IsWiderThanTall(double width, double height)
        {
            // Taking absolute values lets reversed bounds compare by size, and equal sides count
            // as wider.
            return (System.Math.Abs(width) >= System.Math.Abs(height));
        }

        internal static double AspectRatio(double width, double height)
        {
            width = System.Math.Abs(width);
            height = System.Math.Abs(height);
            // The result is at least 1 for non-zero sides, so 2 by 8 gives 4. A zero side gives
            // infinity, and two zero sides give NaN.
            if (width >= height)
            {
                return (width/height);
            }
            return (height/width);
        }

        internal static double SumValues(TreeMapNode[] nodes)
        {
            return SumValues(nodes, 0, nodes.Length);
        }

        internal static double SumValues(TreeMapNode[] nodes, int start, int end)
        {
            double total = 0d;
            // end is exclusive, so an empty range sums to 0.
            for (int i = start; i < end; i++)
            {
                total = (total + nodes[i].getValue());
            }
            return total;
        }

        internal static void LayoutRow(TreeMapNode[] nodes, int start, int end, double left,
            double top, double right, double bottom, bool horizontal)
        {
            double total = SumValues(nodes, start, end);
            // A run whose values total 0 or less is given no bounds at all.
            if (total <= 0d)
            {
                return;
            }
            if (horizontal)
            {
                double unitWidth = ((right - left)/total);
                for (int i = start; i < end; i++)
                {
                    // The last cell snaps to right so rounding leaves no gap. For example, values
                    // 1 and 3 across 0 to 8 give cells from 0 to 2 and from 2 to 8.
                    double nextLeft = ((i == (end - 1)) ? right : (left + (nodes[i].getValue()*unitWidth)));
                    nodes[i].SetBounds(left, top, nextLeft, bottom);
                    left = nextLeft;
                }
                return;
            }
            double unitHeight = ((bottom - top)/total);
            for (int j = start; j < end; j++)
            {
                double nextTop = ((j == (end - 1)) ? bottom : (top + (nodes[j].getValue()*unitHeight)));
                nodes[j].SetBounds(left, top, right, nextTop);
                top = nextTop;
            }
        }

        protected TreeMapLayoutBase()
        {
            LayoutOrder = 0;
        }

        internal abstract void Layout(TreeMapNode[] nodes, double left, double top, double right, double bottom);

        #region 字段

        internal int LayoutOrder;

        #endregion
    }
}
