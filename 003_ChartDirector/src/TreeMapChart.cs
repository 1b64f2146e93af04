using System;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// A tree map: the root node covers the plot area (TreeMapNode.setPos on the root, the whole
    /// chart by default), and the children of each node share its rectangle in proportion to their
    /// values, level by level (the root is level 0), each node with its label.
    /// A node's settings lay out its children (setLayoutMethod with Chart.TreeMapSquarify ...,
    /// the corner to start from as Chart.TopLeft, TopRight, BottomLeft or BottomRight, and whether
    /// to swap x and y; setLayoutAspectRatio or setLayoutAspectMultiplier; setSorting: 1 by value
    /// ascending, -1 descending, 0 in data order) and draw the node itself (setColors,
    /// setLabelFormat). Where a node leaves a setting unset, the layout is squarified from the top
    /// left, unswapped and sorted descending, and the node is filled with the color of its parent
    /// (at the first level with the data color of its position), with a LineColor edge and no
    /// label.
    /// </summary>
    public class TreeMapChart : BaseChart
    {
        private const double NoValue = 1.7E+308;
        private const int Unset = -2147483647;

        private TreeMapNode root;

        public TreeMapChart(int width, int height)
            : base(width, height, Chart.BackgroundColor, Chart.Transparent, 0)
        {
            root = new TreeMapNode(null, NoValue, null, -1);
            root.setPos(0, 0, of - 1, og - 1);
        }

        public virtual TreeMapNode getRootNode()
        {
            return root;
        }

        /////////////////////////////////////////////////////////////////////////
        // Layout
        /////////////////////////////////////////////////////////////////////////

        internal override void onLayoutContents()
        {
            LayoutChildren(root, 0);
        }

        private static TreeMapLayout CreateLayout(int method, int level)
        {
            switch (method)
            {
                case Chart.TreeMapStrip:
                    return new StripLayout(true);
                case Chart.TreeMapStripByAverage:
                    return new StripLayout(false);
                case Chart.TreeMapBinaryByCount:
                    return new BinaryLayout(false);
                case Chart.TreeMapBinaryByValue:
                    return new BinaryLayout(true);
                case Chart.TreeMapSliceAndDice:
                    return new SliceAndDiceLayout(level, false);
                case Chart.TreeMapSliceAndDiceAlternate:
                    return new SliceAndDiceLayout(level, true);
                default:
                    return new SquarifiedLayout();
            }
        }

        /// <summary>
        /// Sorts the children of a node (level 0 is the root) and lays them out in its rectangle,
        /// then their children in theirs.
        /// </summary>
        private void LayoutChildren(TreeMapNode node, int level)
        {
            TreeMapNode[] nodes = node.GetChildArray();
            if (nodes == null)
                return;
            for (int i = 0; i < nodes.Length; ++i)
                nodes[i].SetOrder(i);
            int sortMode = (node.sortMode != -2) ? node.sortMode : -1;
            // Nodes of the same value stay in data order.
            if (sortMode != 0)
                Array.Sort(nodes, (x, y) => (x.getValue() == y.getValue()) ? x.CompareTo(y) : Math.Sign(sortMode) * x.CompareTo(y));
            node.childArray = nodes;

            // The layouts fill from (left, top) towards (right, bottom), so the corner to start
            // from is given by swapping the sides.
            double left = Math.Min(node.GetLeft(), node.GetRight());
            double right = Math.Max(node.GetLeft(), node.GetRight());
            double top = Math.Min(node.GetTop(), node.GetBottom());
            double bottom = Math.Max(node.GetTop(), node.GetBottom());
            double width = right - left;
            double height = bottom - top;
            int direction = ((node.layoutDirection != 0) && (node.layoutDirection != -1)) ? node.layoutDirection : Chart.TopLeft;
            if ((direction == Chart.TopRight) || (direction == Chart.BottomRight))
            {
                double x = left;
                left = right;
                right = x;
            }
            if ((direction == Chart.BottomLeft) || (direction == Chart.BottomRight))
            {
                double y = top;
                top = bottom;
                bottom = y;
            }

            // With an aspect ratio the layout runs on a space 1 / ratio as wide, so that its
            // square nodes come out ratio times as wide as tall; a multiplier is relative to the
            // shape of the node.
            double aspect = (node.aspectRatio != NoValue) ? node.aspectRatio : 0;
            double ratio = (aspect < 0) ? -aspect * width / height : aspect;
            if (!(ratio > 0) || double.IsInfinity(ratio))
                ratio = 1;
            right = left + (right - left) / ratio;

            TreeMapLayout layout = CreateLayout((node.layoutMethod != 0) ? node.layoutMethod : Chart.TreeMapSquarify, level);
            layout.SetLevel(level);
            bool swap = node.layoutSwap == 1;
            for (int i = 0; i < nodes.Length; ++i)
                nodes[i].SetBounds(left, top, left, top);
            if (swap)
                layout.Layout(nodes, top, left, bottom, right);
            else
                layout.Layout(nodes, left, top, right, bottom);

            foreach (TreeMapNode child in nodes)
            {
                double l = swap ? child.GetTop() : child.GetLeft();
                double t = swap ? child.GetLeft() : child.GetTop();
                double r = swap ? child.GetBottom() : child.GetRight();
                double b = swap ? child.GetRight() : child.GetBottom();
                child.SetBounds(left + (l - left) * ratio, t, left + (r - left) * ratio, b);
                LayoutChildren(child, level + 1);
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // Paint
        /////////////////////////////////////////////////////////////////////////

        internal override void onPaintContents(int origin)
        {
            // The boxes of all levels first, children on their parents, then the labels.
            PaintBoxes(root, root.fillColor);
            PaintLabels(root);
        }

        private static bool IsEmpty(TreeMapNode node)
        {
            return (node.getWidth() <= 0) || (node.getHeight() <= 0);
        }

        private void PaintBoxes(TreeMapNode parent, int parentFill)
        {
            if (parent.childArray == null)
                return;
            foreach (TreeMapNode node in parent.childArray)
            {
                if (IsEmpty(node))
                    continue;
                int fillColor = (node.fillColor != -1) ? node.fillColor : (parentFill == -1) ? Chart.DataColor + node.order : parentFill;
                int edgeColor = (node.edgeColor != -1) ? node.edgeColor : Chart.LineColor;
                int raisedEffect = (node.raisedEffect != Unset) ? node.raisedEffect : 0;
                oh.rect(node.getLeftX(), node.getTopY(), node.getRightX(), node.getBottomY(), edgeColor, fillColor, raisedEffect);
                PaintBoxes(node, fillColor);
                // The edge of a node goes round its children too.
                if (node.childArray != null)
                    oh.rect(node.getLeftX(), node.getTopY(), node.getRightX(), node.getBottomY(), edgeColor, Chart.Transparent);
            }
        }

        private void PaintLabels(TreeMapNode parent)
        {
            if (parent.childArray == null)
                return;
            foreach (TreeMapNode node in parent.childArray)
            {
                LabelTextBox format = node.labelFormat;
                if ((format != null) && !IsEmpty(node))
                {
                    // The label wraps at the width of its node, sits in it by its alignment and
                    // is cut off at its edges.
                    LabelTextBox label = (LabelTextBox)format.Clone();
                    label.setText(FormatLabel(format.getText(), node));
                    label.HorizontalMaxWidth = node.getWidth();
                    label.VerticalMaxWidth = node.getHeight();
                    int alignment = (label.p() == -1) ? Chart.TopLeft : label.p();
                    label.setOrigin(node.getLeftX() + DrawArea.AlignOffsetX(node.getWidth(), alignment),
                        node.getTopY() + DrawArea.AlignOffsetY(node.getHeight(), alignment), alignment);
                    oh.setClipRect(node.getLeftX(), node.getTopY(), node.getRightX(), node.getBottomY());
                    label.paint(oh);
                    oh.setClipRect(0, 0, of - 1, og - 1);
                }
                PaintLabels(node);
            }
        }

        /// <summary>
        /// Fills {label}, {value} and {fieldN} (the N-th extra field of the parent, at the node's
        /// position in the parent's data).
        /// </summary>
        private string FormatLabel(string format, TreeMapNode node)
        {
            if (format == null)
                return null;
            TextTemplate p = new TextTemplate(format, 0);
            string attr;
            while ((attr = p.ReadDirective()) != null)
            {
                int field;
                if (attr.Equals("label"))
                    p.ReplaceCurrent(node.getLabel());
                else if (attr.Equals("value"))
                    p.ReplaceCurrent(d.Format(p.CurrentValue(), node.getValue()));
                else if ((field = ChartHelpers.ParseSuffixNumber(attr, "field")) >= 0)
                {
                    object value = (node.parent.extraFields == null) ? null : node.parent.extraFields.GetValue(field, node.order);
                    p.ReplaceCurrent((value is double) ? d.Format(p.CurrentValue(), (double)value) : (string)value);
                }
            }
            return p.SubstituteValues(d);
        }
    }
}
