/*
 * Lays out a tree map by cutting the space in two along its longer side and recursing on each part
 * until every range holds one node. The groups are chosen either by count or, when balanced, so
 * that the two value sums come as close to equal as possible. Each side's area is in proportion to
 * its group's value sum.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security;

namespace ChartDirector.Internal
{
    /**
     * Perform TreeMap layout by recursively splitting the items into two
     * groups, either by count or by value.
     */
    class BinaryLayout : TreeMapLayout
    {
        private bool balanced;

        internal BinaryLayout(bool balanced) : base()
        {
            this.balanced = balanced;
        }

        internal override void Layout(TreeMapNode[ ] nodes, double left, double top, double right, double bottom)
        {
            this.LayoutRange(nodes, 0, nodes.Length, left, top, right, bottom);
        }

        private void LayoutRange(TreeMapNode[ ] nodes, int start, int end, double left, double top, double right, double bottom)
        {
            if (start >= end)
                return;

            if (start == end - 1)
            {
                nodes[start].SetBounds(left, top, right, bottom);
                return;
            }

            // A split by count puts the extra node first, so nodes 0 to 5 split into groups of
            // three and two.
            int split = (start + end + 1) / 2;
            double total = TreeMapLayout.SumRange(nodes, start, end);
            if (this.balanced && total > 0)
            {
                double half = total / 2; // Split the value in half
                double accumulated = 0;
                split = start;
                for (; split < end - 1; ++split)
                {
                    double value = nodes[split].getValue();
                    if ((accumulated += value) >= half)
                    {
                        // Before this node was added, the first group fell short of half by half +
                        // value - accumulated, and with the node it overshoots by accumulated -
                        // half. The node joins the first group when the overshoot is smaller.
                        // Example: values 1, 4, 5 (half 5) give the groups {1, 4} and {5}.
                        if (half + value - accumulated > accumulated - half)
                            ++split;
                        break;
                    }
                }
                // The loop stops before the last node, and this step moves past an empty first
                // group, so both groups always hold at least one node.
                if (split == start)
                    split = split + 1;
            }

            double fraction = total == 0 ? (double)(split - start) / (end - start) : TreeMapLayout.SumRange(nodes, start, split) / total;
            double width = right - left;
            double height = bottom - top;

            // Split along the longer side
            if (TreeMapLayout.IsWider(width, height))
            {
                this.LayoutRange(nodes, start, split, left, top, left + width * fraction, bottom);
                this.LayoutRange(nodes, split, end, left + width * fraction, top, right, bottom);
            }
            else
            {
                this.LayoutRange(nodes, start, split, left, top, right, top + height * fraction);
                this.LayoutRange(nodes, split, end, left, top + height * fraction, right, bottom);
            }
        }
    }
}
