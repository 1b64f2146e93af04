using ChartDirector;
using ChartDirector.Internal;
using Xunit;

namespace ChartDirector.Tests
{
    /// <summary>
    /// 3-D charts: a surface from grid data (lit, shaded, colored by its color axis, with
    /// contours) and its values at points and pixels, a surface interpolated from scattered
    /// points, a 3-D scatter chart with a legend entry per group, and the rules these rest on
    /// (the projection of the box, the lighting of the surface).
    /// </summary>
    public class ThreeDTests
    {
        // z = sin(x) * cos(y) on a 21 x 21 grid over -3 .. 3.
        private static double F(double x, double y)
        {
            return System.Math.Sin(x) * System.Math.Cos(y);
        }

        private static SurfaceChart GridSurface()
        {
            double[] x = new double[21];
            double[] y = new double[21];
            for (int i = 0; i < 21; ++i)
                x[i] = y[i] = -3 + i * 0.3;
            double[] z = new double[21 * 21];
            for (int row = 0; row < 21; ++row)
                for (int col = 0; col < 21; ++col)
                    z[row * 21 + col] = F(x[col], y[row]);
            SurfaceChart c = new SurfaceChart(500, 400);
            c.setPlotRegion(220, 200, 240, 240, 160);
            c.setViewAngle(40, 30);
            c.setData(x, y, z);
            c.zAxis().setLinearScale(-1, 1);
            return c;
        }

        // Where a data point (x, y, z) of a laid-out 3-D chart is on the image.
        private static int[] Pixel(ThreeDChart c, double x, double y, double z)
        {
            Vector3 p = c.ad.ProjectPoint(new Vector3(c.xAxis().g(x), c.zAxis().g(z), c.t - c.yAxis().g(y)));
            return new int[] { (int)System.Math.Round(c.ad.ScaleToScreenX(p.xd)), (int)System.Math.Round(c.ad.ScaleToScreenY(p.xe)) };
        }

        private static bool Near(int color, int expected, int tolerance)
        {
            for (int shift = 0; shift <= 16; shift += 8)
                if (System.Math.Abs(((color >> shift) & 0xff) - ((expected >> shift) & 0xff)) > tolerance)
                    return false;
            return true;
        }

        [Fact]
        public void SurfaceFromGridIsColoredByItsColorAxisWithContoursAndGivesItsValues()
        {
            SurfaceChart c = GridSurface();
            c.setLighting(0.6, 0.4, 0.5, 8);
            c.setShadingMode(0);
            c.setContourColor(0x000000);
            ColorAxis colorAxis = c.setColorAxis(450, 80, Chart.TopLeft, 240, Chart.Right);
            DrawArea d = c.makeChart3();

            // At a grid point the surface has the data value; halfway along a grid line, the mean
            // of its two ends.
            double[] v = c.getValuesAtPoint(0.3, 0.6);
            Assert.Equal(0.3, v[0]);
            Assert.Equal(0.6, v[1]);
            Assert.Equal(F(0.3, 0.6), v[2], 9);
            Assert.Equal(v[2], v[3]);
            Assert.Equal((F(0.3, 0.6) + F(0.6, 0.6)) / 2, c.getValuesAtPoint(0.45, 0.6)[2], 9);
            Assert.Null(c.getValuesAtPoint(5, 0));

            // The pixel where a grid point near the front is drawn gives back its x, y and z.
            int[] p = Pixel(c, 0.3, -2.4, F(0.3, -2.4));
            double[] atPixel = c.getValuesAtPixel(p[0], p[1]);
            Assert.Equal(0.3, atPixel[0], 1);
            Assert.Equal(-2.4, atPixel[1], 1);
            Assert.Equal(F(atPixel[0], atPixel[1]), atPixel[2], 1);
            Assert.Null(c.getValuesAtPixel(5, 5));

            // The color axis follows the z axis, and the surface there has the hue of its value
            // (lit, so not exactly its color): the bluish green of -0.22, with no red.
            Assert.Equal(-1, colorAxis.getMinValue());
            Assert.Equal(1, colorAxis.getMaxValue());
            int color = d.getPixel(p[0], p[1]);
            int expected = colorAxis.getColor(F(0.3, -2.4));
            Assert.True(((expected >> 8) & 0xff) > (expected & 0xff) + 60 && (expected >> 16) == 0);
            Assert.True(((color >> 16) & 0xff) < 40 && ((color >> 8) & 0xff) > (color & 0xff) + 40,
                color.ToString("x") + " for " + expected.ToString("x"));

            // The contour at z = 0 runs along y = -pi / 2, in front of the hills: black (or nearly)
            // next to its points.
            int onContour = 0;
            for (double x = -2.5; x <= 2.5; x += 0.5)
            {
                int[] q = Pixel(c, x, -System.Math.PI / 2, 0);
                bool dark = false;
                for (int dx = -1; dx <= 1 && !dark; ++dx)
                    for (int dy = -1; dy <= 1 && !dark; ++dy)
                        dark = Near(d.getPixel(q[0] + dx, q[1] + dy), 0x000000, 90);
                if (dark)
                    ++onContour;
            }
            Assert.True(onContour >= 9, "contour points: " + onContour);

            // The color bar: the color of -1 at its bottom, of 1 at its top.
            Assert.True(Near(d.getPixel(460, 80 + 238), colorAxis.getColor(-1), 16));
            Assert.True(Near(d.getPixel(460, 81), colorAxis.getColor(1), 16));
        }

        [Fact]
        public void AmbientLightScalesTheColorOfTheSurface()
        {
            int[] colors = new int[2];
            double[] ambient = { 1, 0.5 };
            int expected = 0;
            for (int i = 0; i < 2; ++i)
            {
                SurfaceChart c = GridSurface();
                // Ambient light only: the brightness is the ambient intensity everywhere.
                c.setLighting(ambient[i], 0, 0, 1);
                DrawArea d = c.makeChart3();
                int[] p = Pixel(c, 1.2, 0.3, F(1.2, 0.3));
                colors[i] = d.getPixel(p[0], p[1]);
                expected = c.colorAxis().getColor(c.getValuesAtPixel(p[0], p[1])[2]);
            }
            Assert.True(Near(colors[0], expected, 12), colors[0].ToString("x") + " for " + expected.ToString("x"));
            int half = ((expected >> 17) & 0x7f) << 16 | ((expected >> 9) & 0x7f) << 8 | ((expected >> 1) & 0x7f);
            Assert.True(Near(colors[1], half, 12), colors[1].ToString("x") + " for " + half.ToString("x"));
        }

        [Fact]
        public void GridWithUnsortedXIsSortedWithItsColumns()
        {
            // x given as 0, 2, 1 with z = x * x + 10 * y: the columns are put in order of x, with
            // their z, so between x = 0 and 1 the surface runs from the first column to the third.
            double[] x = { 0, 2, 1 };
            double[] y = { 0, 1 };
            double[] z = { 0, 4, 1, 10, 14, 11 };
            SurfaceChart c = new SurfaceChart(400, 300);
            c.setData(x, y, z);
            c.makeChart3();
            Assert.Equal(0.5, c.getValuesAtPoint(0.5, 0)[2], 9);
            Assert.Equal(12.5, c.getValuesAtPoint(1.5, 1)[2], 9);
            Assert.Equal(14, c.getValuesAtPoint(2, 1)[2], 9);
        }

        [Fact]
        public void SurfaceFromScatteredPointsIsInterpolatedIntoAGrid()
        {
            System.Random random = new System.Random(3);
            double[] x = new double[120];
            double[] y = new double[120];
            double[] z = new double[120];
            for (int i = 0; i < x.Length; ++i)
            {
                x[i] = random.NextDouble() * 6 - 3;
                y[i] = random.NextDouble() * 6 - 3;
                z[i] = x[i] * x[i] - y[i];
            }
            SurfaceChart c = new SurfaceChart(500, 400);
            c.setPlotRegion(220, 200, 240, 240, 160);
            c.setData(x, y, z);
            c.setInterpolation(40, 40);
            DrawArea d = c.makeChart3();

            // Away from the edge of the points, the surface passes close to each point.
            int inside = 0;
            for (int i = 0; i < x.Length; ++i)
            {
                if (System.Math.Abs(x[i]) > 2 || System.Math.Abs(y[i]) > 2)
                    continue;
                ++inside;
                double[] v = c.getValuesAtPoint(x[i], y[i]);
                Assert.True(System.Math.Abs(z[i] - v[2]) < 0.3, "at " + x[i] + ", " + y[i] + ": " + v[2] + " for " + z[i]);
            }
            Assert.True(inside > 30);

            // The grid is drawn: where a point is, there is surface, not background.
            int[] p = Pixel(c, 0, 0, c.getValuesAtPoint(0, 0)[2]);
            Assert.False(Near(d.getPixel(p[0], p[1]), 0xffffff, 8));
        }

        [Fact]
        public void ScatterChartDrawsEachGroupWithItsSymbolDropLinesAndLegendEntry()
        {
            ThreeDScatterChart c = new ThreeDScatterChart(500, 400);
            c.setPlotRegion(260, 220, 240, 240, 160);
            c.setViewAngle(20, 30);
            LegendBox legend = c.addLegend(10, 10);
            int[] colors = { 0xff0000, 0x00a000, 0x0000ff };
            double[][] xs = { new double[] { 1, 2 }, new double[] { 5, 6 }, new double[] { 8, 9 } };
            double[][] ys = { new double[] { 9, 8 }, new double[] { 5, 2 }, new double[] { 1, 3 } };
            double[][] zs = { new double[] { 10, 30 }, new double[] { 50, 70 }, new double[] { 90, 60 } };
            string[] names = { "Alpha", "Beta", "Gamma" };
            for (int g = 0; g < 3; ++g)
                c.addScatterGroup(xs[g], ys[g], zs[g], names[g], Chart.SquareSymbol, 9, colors[g], colors[g]).setDropLine(0x808080);
            DrawArea d = c.makeChart3();

            for (int g = 0; g < 3; ++g)
                for (int i = 0; i < 2; ++i)
                {
                    // The symbol at the point, and the drop line under it, halfway to the floor.
                    int[] p = Pixel(c, xs[g][i], ys[g][i], zs[g][i]);
                    Assert.Equal(colors[g], d.getPixel(p[0], p[1]) & 0xffffff);
                    int[] floor = Pixel(c, xs[g][i], ys[g][i], c.zAxis().getMinValue());
                    int mx = (p[0] + floor[0]) / 2;
                    int my = (p[1] + floor[1]) / 2;
                    bool line = false;
                    for (int dx = -1; dx <= 1 && !line; ++dx)
                    {
                        // Gray, and dark enough that the line covers most of the pixel
                        int pixel = d.getPixel(mx + dx, my) & 0xffffff;
                        line = (pixel == (pixel & 0xff) * 0x010101) && (pixel & 0xff) < 0xc0;
                    }
                    Assert.True(line, "no drop line under point " + i + " of group " + g);
                }

            // The legend has an entry per group, one under another, each with the group's symbol.
            Assert.True(legend.getHeight() > 30);
            int lastRow = -1;
            for (int g = 0; g < 3; ++g)
            {
                int row = -1;
                for (int y = legend.getTopY(); y < legend.getTopY() + legend.getHeight() && row < 0; ++y)
                    for (int x = legend.getLeftX(); x < legend.getLeftX() + 20 && row < 0; ++x)
                        if ((d.getPixel(x, y) & 0xffffff) == colors[g])
                            row = y;
                Assert.True(row > lastRow, "legend entry of group " + g + " at " + row);
                lastRow = row;
            }
        }

        [Fact]
        public void APolygonSymbolWithTheDefaultFillTakesTheGroupsDataColor()
        {
            ThreeDScatterChart c = new ThreeDScatterChart(500, 400);
            c.setPlotRegion(260, 220, 240, 240, 160);
            c.addScatterGroup(new double[] { 5 }, new double[] { 5 }, new double[] { 50 }, "", Chart.SquareSymbol, 9, -1, -1)
                .setDataSymbol(new int[] { -500, 0, 500, 0, 500, 1000, -500, 1000 }, 15);
            DrawArea d = c.makeChart3();

            int[] p = Pixel(c, 5, 5, 50);
            Assert.Equal(d.getARGBColor(Chart.DataColor) & 0xffffff, d.getPixel(p[0], p[1]) & 0xffffff);
        }

        [Fact]
        public void BoxIsProjectedFromTheViewAngleWithPerspective()
        {
            ThreeDScatterChart c = new ThreeDScatterChart(400, 300);
            c.setPlotRegion(200, 150, 100, 100, 100);

            // Seen from the front (elevation 0, rotation 0): the center of the box is at the
            // given point, and the front face, 50 pixels nearer the eye (at 300 pixels, three
            // times the largest side), is enlarged 300 / 250 times.
            c.setViewAngle(0, 0);
            c.layout();
            Vector3 center = c.ad.ProjectPoint(new Vector3(50, 50, 50));
            Assert.Equal(200, c.ad.ScaleToScreenX(center.xd), 9);
            Assert.Equal(150, c.ad.ScaleToScreenY(center.xe), 9);
            Vector3 frontCorner = c.ad.ProjectPoint(new Vector3(0, 0, 100));
            Assert.Equal(200 - 60, c.ad.ScaleToScreenX(frontCorner.xd), 9);
            Assert.Equal(150 + 60, c.ad.ScaleToScreenY(frontCorner.xe), 9);

            // Seen from above (elevation 90): the front edge of the floor is at the bottom, the
            // top of the box nearer the eye than its floor.
            ThreeDScatterChart top = new ThreeDScatterChart(400, 300);
            top.setPlotRegion(200, 150, 100, 100, 100);
            top.setViewAngle(90, 0);
            top.layout();
            Vector3 front = top.ad.ProjectPoint(new Vector3(50, 0, 100));
            Vector3 back = top.ad.ProjectPoint(new Vector3(50, 0, 0));
            Assert.True(top.ad.ScaleToScreenY(front.xe) > 150 && top.ad.ScaleToScreenY(back.xe) < 150);
            Assert.True(top.ad.ProjectPoint(new Vector3(50, 100, 50)).xf > top.ad.ProjectPoint(new Vector3(50, 0, 50)).xf);
        }
    }
}
