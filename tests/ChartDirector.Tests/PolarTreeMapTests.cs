using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ChartDirector;
using Xunit;

namespace ChartDirector.Tests
{
    /// <summary>
    /// The polar chart's radial axis, and tree maps laid out by each layout method, with the
    /// rules they rest on: the defaults of unset node settings, the start corner, swapping, the
    /// aspect ratio, sorting and the label fields.
    /// </summary>
    public class PolarTreeMapTests
    {
        private static int Rgb(int color)
        {
            return color & 0xffffff;
        }

        // Whether each channel of a color is within 32 of another (circles are anti-aliased).
        private static bool Near(int color, int other)
        {
            for (int shift = 0; shift <= 16; shift += 8)
                if (System.Math.Abs(((color >> shift) & 0xff) - ((other >> shift) & 0xff)) > 32)
                    return false;
            return true;
        }

        private static bool HasColor(DrawArea d, int x1, int y1, int x2, int y2, int color)
        {
            for (int x = x1; x <= x2; ++x)
                for (int y = y1; y <= y2; ++y)
                    if (Near(d.getPixel(x, y), color))
                        return true;
            return false;
        }

        [Fact]
        public void PolarChartDrawsTheRadialAxisWithLabelsGridAndMark()
        {
            PolarChart c = new PolarChart(400, 400);
            c.setPlotArea(200, 200, 150);
            RadialAxis axis = c.radialAxis();
            axis.setLinearScale(0, 100);
            axis.addMark(75, 0xff0000, "Limit");
            DrawArea d = c.makeChart3();

            // 150 pixels hold 5 ticks of 30 pixels: 0 to 100 in steps of 20.
            double[] ticks = axis.getTicks();
            Assert.Equal(new[] { "0", "20", "40", "60", "80", "100" }, ticks.Select(t => axis.e(t).GetText()).ToArray());

            // Each label is centred on the axis, which runs straight up from the centre, in a box
            // with a black edge; the label at 80 is left out, as the mark's label covers it.
            foreach (double t in ticks)
            {
                ChartDirector.Internal.TextBoxImpl2 box = axis.e(t).GetTextBox();
                if (t == 80)
                {
                    Assert.Null(box);
                    continue;
                }
                Assert.NotNull(box);
                int y = 200 - axis.i(t);
                Assert.Equal(200, box.getLeftX() + box.getWidth() / 2);
                Assert.Equal(y, box.getTopY() + box.getHeight() / 2);
                Assert.Equal(0x000000, Rgb(d.getPixel(box.getLeftX(), y)));
            }
            Assert.Equal(30, axis.i(20));

            // A gray grid circle at each tick inside the edge, the black edge at 150 pixels, and
            // the mark: a red circle at 75 with its red label on the axis.
            Assert.True(Near(d.getPixel(200 + 60, 200), 0xc0c0c0));
            Assert.True(Near(d.getPixel(200, 200 + 120), 0xc0c0c0));
            Assert.True(Near(d.getPixel(200 - 150, 200), 0x000000));
            int markRadius = axis.i(75);
            Assert.True(Near(d.getPixel(200 - markRadius, 200), 0xff0000));
            Assert.Equal(0xffffff, Rgb(d.getPixel(200 - markRadius - 3, 200)));
            Assert.True(HasColor(d, 185, 200 - markRadius - 4, 215, 200 - markRadius + 4, 0xff0000));
        }

        private static readonly double[][] GroupValues =
        {
            new double[] { 8, 3, 3, 3, 3, 2, 1 },
            new double[] { 6, 3, 2, 1 },
            new double[] { 4, 2 }
        };

        private static readonly int[] GroupColors = { 0x3366cc, 0xdc3912, 0x109618 };

        // Three groups of leaves in a 400 x 300 plot area at (10, 10).
        private static TreeMapChart TwoLevels()
        {
            TreeMapChart c = new TreeMapChart(420, 320);
            TreeMapNode root = c.getRootNode();
            root.setPos(10, 10, 400, 300);
            root.setData(null, new[] { "A", "B", "C" }, GroupColors);
            for (int i = 0; i < GroupValues.Length; ++i)
                root.getNode(i).setData(GroupValues[i]);
            return c;
        }

        private static int Area(TreeMapNode n)
        {
            return n.getWidth() * n.getHeight();
        }

        // The children of a node cover its rectangle without overlapping, each with an area in
        // proportion to its value.
        private static void AssertTiles(TreeMapNode parent)
        {
            List<TreeMapNode> children = Enumerable.Range(0, parent.getNodeCount()).Select(parent.getNode).ToList();
            foreach (TreeMapNode n in children)
            {
                Assert.True(n.getLeftX() >= parent.getLeftX() && n.getRightX() <= parent.getRightX(), n.ToString());
                Assert.True(n.getTopY() >= parent.getTopY() && n.getBottomY() <= parent.getBottomY(), n.ToString());
                double share = n.getValue() / parent.getValue() * Area(parent);
                Assert.True(System.Math.Abs(Area(n) - share) <= n.getWidth() + n.getHeight() + 1, n + " share " + share);
                foreach (TreeMapNode o in children)
                    if (o != n)
                        Assert.False(n.getLeftX() < o.getRightX() && o.getLeftX() < n.getRightX()
                            && n.getTopY() < o.getBottomY() && o.getTopY() < n.getBottomY(), n + " overlaps " + o);
            }
            Assert.Equal(Area(parent), children.Sum(Area));
        }

        [Fact]
        public void TreeMapOfTwoLevelsTilesEachParentByEveryLayoutMethod()
        {
            int[] methods =
            {
                Chart.TreeMapSquarify, Chart.TreeMapStrip, Chart.TreeMapStripByAverage, Chart.TreeMapBinaryByCount,
                Chart.TreeMapBinaryByValue, Chart.TreeMapSliceAndDice, Chart.TreeMapSliceAndDiceAlternate
            };
            HashSet<string> layouts = new HashSet<string>();
            foreach (int method in methods)
            {
                TreeMapChart c = TwoLevels();
                TreeMapNode root = c.getRootNode();
                root.setLayoutMethod(method);
                for (int i = 0; i < root.getNodeCount(); ++i)
                    root.getNode(i).setLayoutMethod(method);
                DrawArea d = c.makeChart3();

                AssertTiles(root);
                string leaves = "";
                for (int i = 0; i < root.getNodeCount(); ++i)
                {
                    TreeMapNode group = root.getNode(i);
                    AssertTiles(group);
                    for (int j = 0; j < group.getNodeCount(); ++j)
                    {
                        // Each leaf is filled with the color of its group, the color left unset
                        // on the leaves.
                        TreeMapNode leaf = group.getNode(j);
                        Assert.Equal(GroupColors[i], Rgb(d.getPixel(leaf.getLeftX() + 1, leaf.getTopY() + 1)));
                        leaves += leaf.getLeftX() + "," + leaf.getTopY() + "," + leaf.getRightX() + "," + leaf.getBottomY() + " ";
                    }
                }
                layouts.Add(leaves);
            }
            // Each method lays the leaves out in its own way.
            Assert.Equal(methods.Length, layouts.Count);
        }

        // A tree map of the values in a plot area of the given size at (10, 10).
        private static TreeMapChart Flat(int width, int height, params double[] values)
        {
            TreeMapChart c = new TreeMapChart(width + 20, height + 20);
            c.getRootNode().setPos(10, 10, width, height);
            c.getRootNode().setData(values);
            return c;
        }

        private static string Rect(TreeMapNode n)
        {
            return n.getLeftX() + "," + n.getTopY() + "," + n.getRightX() + "," + n.getBottomY();
        }

        private static string[] Rects(TreeMapChart c)
        {
            c.layout();
            TreeMapNode root = c.getRootNode();
            return Enumerable.Range(0, root.getNodeCount()).Select(i => Rect(root.getNode(i))).ToArray();
        }

        [Fact]
        public void UnsetNodeSettingsTakeTheDefaults()
        {
            // Unset everywhere: squarified, each first-level node in the data color of its
            // position, with black edges.
            TreeMapChart plain = Flat(400, 300, 3, 2, 1);
            DrawArea d = plain.makeChart3();
            Assert.Equal(new[] { "10,10,210,310", "210,10,410,210", "210,210,410,310" }, Rects(plain));
            Assert.Equal(0x3366cc, Rgb(d.getPixel(100, 100)));
            Assert.Equal(0xdc3912, Rgb(d.getPixel(300, 100)));
            Assert.Equal(0x000000, Rgb(d.getPixel(210, 100)));
        }

        [Fact]
        public void SortingStartCornerSwapAndAspectShapeTheLayout()
        {
            // Slices side by side: sorted by value descending unless set otherwise.
            TreeMapChart c = Flat(400, 300, 1, 3, 2);
            c.getRootNode().setLayoutMethod(Chart.TreeMapSliceAndDice);
            Assert.Equal(new[] { "343,10,410,310", "10,10,210,310", "210,10,343,310" }, Rects(c));

            c = Flat(400, 300, 1, 3, 2);
            c.getRootNode().setLayoutMethod(Chart.TreeMapSliceAndDice);
            c.getRootNode().setSorting(0);
            Assert.Equal(new[] { "10,10,77,310", "77,10,277,310", "277,10,410,310" }, Rects(c));

            c = Flat(400, 300, 1, 3, 2);
            c.getRootNode().setLayoutMethod(Chart.TreeMapSliceAndDice);
            c.getRootNode().setSorting(1);
            Assert.Equal(new[] { "10,10,77,310", "210,10,410,310", "77,10,210,310" }, Rects(c));

            // From the bottom right corner, the largest slice is at the right.
            c = Flat(400, 300, 1, 3, 2);
            c.getRootNode().setLayoutMethod(Chart.TreeMapSliceAndDice, Chart.BottomRight);
            Assert.Equal(new[] { "10,10,77,310", "210,10,410,310", "77,10,210,310" }, Rects(c));

            // Swapped, the slices are stacked.
            c = Flat(400, 300, 1, 3, 2);
            c.getRootNode().setLayoutMethod(Chart.TreeMapSliceAndDice, Chart.TopLeft, true);
            Assert.Equal(new[] { "10,260,410,310", "10,10,410,160", "10,160,410,260" }, Rects(c));

            // Four equal values make a 2 x 2 grid; aiming at 3 : 1 they make four strips of
            // 400 x 75.
            c = Flat(400, 300, 1, 1, 1, 1);
            Assert.Equal(new[] { "10,10,210,160", "10,160,210,310", "210,10,410,160", "210,160,410,310" }, Rects(c));
            c = Flat(400, 300, 1, 1, 1, 1);
            c.getRootNode().setLayoutAspectRatio(3);
            Assert.Equal(new[] { "10,10,410,85", "10,85,410,160", "10,160,410,235", "10,235,410,310" }, Rects(c));

            // In 400 x 100 they are four squares, or with the multiplier 1 four cells of the
            // node's own shape.
            c = Flat(400, 100, 1, 1, 1, 1);
            Assert.Equal(new[] { "10,10,110,110", "110,10,210,110", "210,10,310,110", "310,10,410,110" }, Rects(c));
            c = Flat(400, 100, 1, 1, 1, 1);
            c.getRootNode().setLayoutAspectMultiplier(1);
            Assert.Equal(new[] { "10,10,210,60", "10,60,210,110", "210,10,410,60", "210,60,410,110" }, Rects(c));
        }

        [Fact]
        public void LabelsFillTheirFieldsAndSitInTheirNodes()
        {
            TreeMapChart c = Flat(400, 300);
            TreeMapNode root = c.getRootNode();
            root.setData(new double[] { 3, 1 }, new[] { "A", "B" });
            root.addExtraField(new[] { "x", "y" });
            root.addExtraField(new[] { 1.5, 2.26 });
            root.setLayoutMethod(Chart.TreeMapSliceAndDice);
            for (int i = 0; i < root.getNodeCount(); ++i)
                root.getNode(i).setLabelFormat("{label}:{value}:{field0}:{field1|1}", "Arial", 10, 0x000000, Chart.Center);
            XDocument doc;
            using (XmlReader reader = XmlReader.Create(new MemoryStream(c.makeChart3().outSVG2()),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                doc = XDocument.Load(reader);

            // A is 0..300 and B 300..400 wide: each label is centred in its node.
            XNamespace svg = "http://www.w3.org/2000/svg";
            List<XElement> texts = doc.Descendants(svg + "text").ToList();
            XElement a = Assert.Single(texts, t => t.Value == "A:3:x:1.5");
            XElement b = Assert.Single(texts, t => t.Value == "B:1:y:2.3");
            Assert.InRange(double.Parse((string)a.Attribute("x"), System.Globalization.CultureInfo.InvariantCulture), 60, 260);
            Assert.InRange(double.Parse((string)b.Attribute("x"), System.Globalization.CultureInfo.InvariantCulture), 310, 410);
        }
    }
}
