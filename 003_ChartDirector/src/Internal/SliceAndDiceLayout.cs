/*
 * Lays out one level of a tree map either as a single run of slices or by switching the cut
 * direction after every item. The level passed to the constructor picks the starting direction, so
 * even and odd levels of a nested tree map cut their rectangles opposite ways.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security;

namespace ChartDirector.Internal
{
    /// <summary>
    /// Perform TreeMap layout based on the slice and dice algorithm.
    /// </summary>
    class SliceAndDiceLayout : TreeMapLayout
    {
        /// <summary>
        /// True if the layout is for an even level.
        /// </summary>
        private bool evenLevel;

        /// <summary>
        /// If the slicing direction alternates between the items.
        /// </summary>
        private bool alternate;

        /// <summary>
        /// Create an instance of the SliceAndDice algorithm.
        /// </summary>
        /// <param name="level">The current level.</param>
        /// <param name="alternate">If the slicing direction alternates between the items.</param>
        internal SliceAndDiceLayout(int level, bool alternate) : base()
        {
            // Only the parity of the level is kept, so level 2 and level 4 lay out the same way.
            this.evenLevel = (level % 2 == 0);
            this.alternate = alternate;
        }

        /// <summary>
        /// Perform layout to a set of items.
        /// </summary>
        /// <param name="nodes">The set of items.</param>
        /// <param name="left">The left position.</param>
        /// <param name="top">The top position.</param>
        /// <param name="right">The right position.</param>
        /// <param name="bottom">The bottom position.</param>
        internal override void Layout(TreeMapNode[ ] nodes, double left, double top, double right, double bottom)
        {
            // Without alternation, an even level puts all nodes side by side from left to right
            // and an odd level stacks them from top to bottom.
            if (!this.alternate)
                TreeMapLayout.LayoutSlice(nodes, 0, nodes.Length, left, top, right, bottom, this.evenLevel);
            else
                this.SliceNodes(nodes, left, top, right, bottom);
        }

        /// <summary>
        /// The layout algorithm.
        /// </summary>
        public void SliceNodes(TreeMapNode[ ] nodes, double left, double top, double right, double bottom)
        {
            // Each node takes its share of the space still free, measured against the value not
            // yet placed, and then the cut direction flips. Example on a 100 by 100 square at an
            // even level with values 2, 1, 1: the first node gets the top 50 rows, the second the
            // left half of the rest, and the third the remaining 50 by 50 corner. Once the
            // remaining value reaches zero, later nodes get no rectangle.
            double remaining = TreeMapLayout.SumValues(nodes);
            bool vertical = this.evenLevel;
            for (int i = 0; i < nodes.Length && remaining > 0; i++)
            {
                double value = nodes[i].getValue();
                if (vertical)
                {
                    double height = (bottom - top) * value / remaining;
                    nodes[i].SetBounds(left, top, right, top + height);
                    top += height;
                }
                else
                {
                    double width = (right - left) * value / remaining;
                    nodes[i].SetBounds(left, top, left + width, bottom);
                    left += width;
                }
                remaining -= value;
                vertical = !vertical;
            }
        }
    }
}
