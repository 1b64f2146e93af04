using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ChartDirector;
using Xunit;

namespace ChartDirector.Tests
{
    /// <summary>
    /// XY charts: contour, discrete heat map and scatter layers on linear, log and date axes, the
    /// color axis, and the rules these rest on (axis scaling and ticks, the color scale, contour
    /// interpolation) with the error paths the code checks.
    /// </summary>
    public class XYChartTests
    {
        // Plot area of the test charts: 300 x 240 pixels at (50, 20).
        private const int Left = 50;
        private const int Top = 20;
        private const int Width = 300;
        private const int Height = 240;
        private const int Bottom = Top + Height - 1;

        private static XYChart NewChart()
        {
            XYChart c = new XYChart(460, 300);
            c.setPlotArea(Left, Top, Width, Height, 0xffffff, -1, 0x000000, Chart.Transparent, Chart.Transparent);
            return c;
        }

        private static void FixScale(Axis axis, double min, double max)
        {
            axis.setLinearScale(min, max);
            axis.setRounding(false, false);
        }

        // The pixel of a value on the x and y axes of a chart laid out with FixScale.
        private static int XPixel(XYChart c, double x)
        {
            Axis a = c.xAxis();
            return Left + (int)System.Math.Round((x - a.getMinValue()) / (a.getMaxValue() - a.getMinValue()) * (Width - 1));
        }

        private static int YPixel(XYChart c, double y)
        {
            Axis a = c.yAxis();
            return Bottom - (int)System.Math.Round((y - a.getMinValue()) / (a.getMaxValue() - a.getMinValue()) * (Height - 1));
        }

        private static int Rgb(int color)
        {
            return color & 0xffffff;
        }

        private static string[] Labels(Axis axis)
        {
            return axis.getTicks().Select(t => axis.e(t).GetText()).Where(s => s != null).ToArray();
        }

        // A 11 x 11 grid over x, y = 0..10 with z = x + y, row by row.
        private static double[] Grid(out double[] x, out double[] y)
        {
            x = Enumerable.Range(0, 11).Select(i => (double)i).ToArray();
            y = x.ToArray();
            double[] z = new double[121];
            for (int row = 0; row < 11; ++row)
                for (int col = 0; col < 11; ++col)
                    z[row * 11 + col] = x[col] + y[row];
            return z;
        }

        [Fact]
        public void ContourChartFillsByColorAxisDrawsContoursAndInterpolatesZ()
        {
            XYChart c = NewChart();
            FixScale(c.xAxis(), 0, 10);
            FixScale(c.yAxis(), 0, 10);
            double[] x, y;
            double[] z = Grid(out x, out y);
            ContourLayer layer = c.addContourLayer(x, y, z);
            layer.setColorAxis(370, Top, Chart.TopLeft, Height, Chart.Right);
            layer.setContourColor(0x000000);
            DrawArea d = c.makeChart3();

            // Between the contour levels (the color axis ticks 0, 5, ..., 20) the fill is the
            // color of the interpolated z.
            int px = XPixel(c, 3.7);
            int py = YPixel(c, 3.7);
            double zAt = layer.getZAtPixel(px, py);
            double xAt = (px - Left) * 10.0 / (Width - 1);
            double yAt = (Bottom - py) * 10.0 / (Height - 1);
            Assert.Equal(xAt + yAt, zAt, 2);
            Assert.Equal(Rgb(layer.colorAxis().getColor(zAt)), Rgb(d.getPixel(px, py)));
            Assert.Equal(new double[] { 0, 5, 10, 15, 20 }, layer.colorAxis().getTicks());

            // The contour at z = 10 runs along x + y = 10 and is drawn black over the fill.
            int onLine = 0;
            for (int i = 1; i < 10; ++i)
            {
                int lx = XPixel(c, i);
                int ly = YPixel(c, 10 - i);
                for (int dy = -1; dy <= 1; ++dy)
                    if (IsDarker(d.getPixel(lx, ly + dy), layer.colorAxis().getColor(layer.getZAtPixel(lx, ly + dy)), 60))
                    {
                        ++onLine;
                        break;
                    }
            }
            Assert.True(onLine >= 8, "contour pixels found: " + onLine);

            // The color bar shows the scale: inside its border, its bottom is the color of 0 and
            // its top that of 20.
            Assert.True(Near(d.getPixel(380, Bottom - 1), layer.colorAxis().getColor(0), 16));
            Assert.True(Near(d.getPixel(380, Top + 1), layer.colorAxis().getColor(20), 16));
            Assert.False(Near(d.getPixel(380, Top + 1), layer.colorAxis().getColor(0), 16));

            // Outside the plot area there is no z.
            Assert.Equal(Chart.NoValue, layer.getZAtPixel(Left - 5, py));
        }

        [Fact]
        public void ContourLabelsAreDrawnAlongTheContours()
        {
            XYChart labelled = NewChart();
            FixScale(labelled.xAxis(), 0, 10);
            FixScale(labelled.yAxis(), 0, 10);
            double[] gx, gy;
            double[] gz = Grid(out gx, out gy);
            ContourLayer labelledLayer = labelled.addContourLayer(gx, gy, gz);
            labelledLayer.setContourLabelStyle("bold", 10, 0xff00ff);
            DrawArea d = labelled.makeChart3();

            int labelPixels = 0;
            for (int px = Left; px < Left + Width; ++px)
                for (int py = Top; py < Top + Height; ++py)
                    if (Near(d.getPixel(px, py), 0xff00ff, 64))
                        ++labelPixels;
            Assert.True(labelPixels > 20, "label pixels: " + labelPixels);
        }

        [Fact]
        public void DiscreteHeatMapColorsCellsFromColorAxisAndLabelsThem()
        {
            XYChart c = NewChart();
            double[] data = { 1, 2, 3, 4, 5, 6 };
            DiscreteHeatMapLayer layer = c.addDiscreteHeatMapLayer(data, 3);
            layer.setDataLabelFormat("{z}");
            DrawArea d = c.makeChart3();

            // The x axis covers the cells -0.5 .. 2.5 and the y axis -0.5 .. 1.5.
            Assert.True(c.xAxis().getMinValue() <= -0.5 && c.xAxis().getMaxValue() >= 2.5);
            Assert.True(c.yAxis().getMinValue() <= -0.5 && c.yAxis().getMaxValue() >= 1.5);

            for (int i = 0; i < data.Length; ++i)
            {
                // Near the corner of each cell (away from its label) the color is that of its value.
                int px = XPixel(c, i % 3 - 0.4);
                int py = YPixel(c, i / 3 - 0.4);
                Assert.Equal(Rgb(layer.colorAxis().getColor(data[i])), Rgb(d.getPixel(px, py)));

                // The label, in black, is at the centre of the cell.
                int cx = XPixel(c, i % 3);
                int cy = YPixel(c, i / 3);
                bool dark = false;
                for (int dx = -6; dx <= 6 && !dark; ++dx)
                    for (int dy = -6; dy <= 6 && !dark; ++dy)
                        dark = Near(d.getPixel(cx + dx, cy + dy), 0x000000, 64);
                Assert.True(dark, "no label in cell " + i);
            }

            // Each cell is an area of the image map, with its x, y and z in the query.
            string map = c.getHTMLImageMap("cell.aspx", null, null);
            Assert.Equal(6, Regex.Matches(map, "<area ").Count);
            Assert.Contains("href=\"cell.aspx?x=2&y=1&z=6\"", map);
            Assert.Contains("href=\"cell.aspx?x=0&y=0&z=1\"", map);
            // The cell of x = 2 in the second row is data item 5.
            Assert.Contains("href=\"cell.aspx?i=5&z=6\"", c.getHTMLImageMap("cell.aspx", "i={dataItem}&z={z}", null));
        }

        [Fact]
        public void ScatterChartDrawsASymbolAtEachPoint()
        {
            XYChart c = NewChart();
            FixScale(c.xAxis(), 0, 10);
            FixScale(c.yAxis(), 0, 100);
            double[] x = { 2, 5, 8 };
            double[] y = { 20, 70, 40 };
            c.addScatterLayer(x, y, "points", Chart.SquareSymbol, 9, 0xff0000, 0x0000ff);
            DrawArea d = c.makeChart3();

            for (int i = 0; i < x.Length; ++i)
            {
                int px = XPixel(c, x[i]);
                int py = YPixel(c, y[i]);
                Assert.Equal(0xff0000, Rgb(d.getPixel(px, py)));
                Assert.Equal(0xffffff, Rgb(d.getPixel(px + 8, py)));
            }

            string map = c.getHTMLImageMap("p.aspx", null, null);
            Assert.Equal(3, Regex.Matches(map, "<area ").Count);
            Assert.Contains("href=\"p.aspx?dataSet=0&x=5&value=70\"", map);
        }

        [Fact]
        public void ImageMapStripsMarkupFromFieldsUnlessNoescapeCdmlIsGiven()
        {
            XYChart c = NewChart();
            c.addScatterLayer(new double[] { 5 }, new double[] { 50 }, "<*b*>points", Chart.SquareSymbol, 9, 0xff0000, 0x0000ff);
            c.makeChart3();

            Assert.Contains("title='points'", c.getHTMLImageMap("", "", "title='{dataSetName}'"));
            Assert.Contains("title='<*b*&#62;points'", c.getHTMLImageMap("", "", "title='{noescape_cdml}{dataSetName}'"));
        }

        [Fact]
        public void AxesDrawLinearLogAndDateScalesWithTitleAndMark()
        {
            XYChart c = NewChart();
            c.addScatterLayer(new double[] { 0, 1 }, new double[] { 3, 47 }, "", Chart.SquareSymbol, 5, -1, -1);
            c.yAxis().setTitle("Value");
            Mark mark = c.yAxis().addMark(25, 0xff0000, "Limit");
            c.yAxis2().setLogScale(1, 1000);
            c.yAxis2().setTitle("Log");
            c.xAxis2().setDateScale(Chart.CTime(new System.DateTime(2024, 1, 1)), Chart.CTime(new System.DateTime(2025, 1, 1)));
            c.xAxis2().setTitle("Date");
            DrawArea d = c.makeChart3();

            // Linear: data 3 .. 47 with 10% margins is 0 .. 52.5, rounded to ticks of 10.
            Assert.Equal(0, c.yAxis().getMinValue());
            Assert.Equal(60, c.yAxis().getMaxValue());
            Assert.Equal(new[] { "0", "10", "20", "30", "40", "50", "60" }, Labels(c.yAxis()));

            // Log: a tick at each decade, labelled, with minor ticks at 2 and 5.
            Assert.Equal(new[] { "1", "10", "100", "1000" }, Labels(c.yAxis2()));
            Assert.Contains(c.yAxis2().getTicks(), t => System.Math.Abs(t - 50) < 1e-9);

            // Date: a year in 90-day steps lands on quarters.
            Assert.Equal(new[] { "Jan 2024", "Apr 2024", "Jul 2024", "Oct 2024", "Jan 2025" }, Labels(c.xAxis2()));

            // The mark is a red line across the plot area at 25.
            int y25 = Bottom - c.yAxis().i(25);
            Assert.Equal(0xff0000, Rgb(d.getPixel(Left + Width / 2, y25)));

            // The titles are drawn: dark pixels left of the y axis labels and right of the
            // y2 labels.
            Assert.True(HasDark(d, 0, Top, 14, Bottom), "no y title");
            Assert.True(HasDark(d, Left + Width + 30, Top, 459, Bottom), "no y2 title");
        }

        // Whether each channel of a color is within tolerance of another.
        private static bool Near(int color, int other, int tolerance)
        {
            for (int shift = 0; shift <= 16; shift += 8)
                if (System.Math.Abs(((color >> shift) & 0xff) - ((other >> shift) & 0xff)) > tolerance)
                    return false;
            return true;
        }

        // Whether a color is darker than another by more than amount in some channel and lighter
        // in none.
        private static bool IsDarker(int color, int other, int amount)
        {
            bool darker = false;
            for (int shift = 0; shift <= 16; shift += 8)
            {
                int diff = ((other >> shift) & 0xff) - ((color >> shift) & 0xff);
                if (diff < -8)
                    return false;
                darker |= diff > amount;
            }
            return darker;
        }

        private static bool HasDark(DrawArea d, int x1, int y1, int x2, int y2)
        {
            for (int x = x1; x <= x2; ++x)
                for (int y = y1; y <= y2; ++y)
                    if ((Rgb(d.getPixel(x, y)) & 0x808080) == 0)
                        return true;
            return false;
        }

        [Fact]
        public void AutoScaleStartsAtZeroWithinZeroAffinity()
        {
            foreach (double low in new double[] { 40, 90 })
            {
                XYChart c = NewChart();
                c.addScatterLayer(new double[] { 0, 1 }, new double[] { low, 100 }, "", Chart.SquareSymbol, 5, -1, -1);
                c.yAxis().setAutoScale(0, 0, 0.5);
                c.layout();
                // 40 is within half of 100, so the scale starts at 0; 90 is not.
                Assert.Equal(low == 40 ? 0 : 90, c.yAxis().getMinValue());
                Assert.Equal(100, c.yAxis().getMaxValue());
            }
        }

        [Fact]
        public void TickStepGrowsAsTheAxisGetsShorter()
        {
            XYChart tall = NewChart();
            XYChart small = new XYChart(200, 150);
            small.setPlotArea(40, 20, 100, 100, Chart.Transparent, -1, Chart.Transparent, Chart.Transparent, Chart.Transparent);
            foreach (XYChart c in new[] { tall, small })
            {
                c.yAxis().setLinearScale(0, 100);
                c.layout();
            }
            // 240 pixels hold 7 ticks of 30 pixels, 100 pixels 3: 100 / 7 rounds to 20, 100 / 3 to 50.
            Assert.Equal(new[] { "0", "20", "40", "60", "80", "100" }, Labels(tall.yAxis()));
            Assert.Equal(new[] { "0", "50", "100" }, Labels(small.yAxis()));
        }

        [Fact]
        public void ColorScaleMapsTheRangeOntoTheGradient()
        {
            XYChart c = NewChart();
            ContourLayer layer = c.addContourLayer(new double[] { 0, 1 }, new double[] { 0, 1 }, new double[] { 0, 50, 50, 100 });
            c.layout();
            ColorAxis axis = layer.colorAxis();
            Assert.Equal(0, axis.getMinValue());
            Assert.Equal(100, axis.getMaxValue());
            // Blue at the low end, green in the middle, red at the high end, and the end colors
            // beyond the range.
            Assert.Equal(0x0000ff, Rgb(axis.getColor(0)));
            Assert.Equal(0x00ff00, Rgb(axis.getColor(50)));
            Assert.Equal(0xff0000, Rgb(axis.getColor(100)));
            Assert.Equal(0x0000ff, Rgb(axis.getColor(-10)));
            Assert.Equal(0xff0000, Rgb(axis.getColor(1000)));
            // A quarter of the way up is the second gradient color, cyan.
            Assert.True(Near(axis.getColor(25), 0x00ffff, 8), axis.getColor(25).ToString("x"));
        }

        [Fact]
        public void ScatteredPointsAreTriangulatedAndInterpolatedLinearly()
        {
            XYChart c = NewChart();
            FixScale(c.xAxis(), 0, 10);
            FixScale(c.yAxis(), 0, 10);
            double[] x = { 1, 9, 5, 2, 8, 5 };
            double[] y = { 1, 2, 9, 7, 8, 4 };
            double[] z = x.Select((v, i) => 2 * v + 3 * y[i]).ToArray();
            ContourLayer layer = c.addContourLayer(x, y, z);
            layer.setSmoothInterpolation(false);
            c.makeChart3();

            // Inside the hull of the points the surface is the plane through them.
            Assert.Equal(2 * 5 + 3 * 5, layer.getZAtValue(5, 5), 1);
            Assert.Equal(2 * 4 + 3 * 3, layer.getZAtValue(4, 3), 1);
            // Outside the hull there is no z.
            Assert.Equal(Chart.NoValue, layer.getZAtValue(0.2, 9.8));
        }

        [Fact]
        public void GridWithAMissingZFallsBackToTriangulation()
        {
            XYChart c = NewChart();
            FixScale(c.xAxis(), 0, 10);
            FixScale(c.yAxis(), 0, 10);
            double[] x, y;
            double[] z = Grid(out x, out y);
            z[60] = Chart.NoValue;
            ContourLayer layer = c.addContourLayer(x, y, z);
            layer.setSmoothInterpolation(false);
            c.makeChart3();
            Assert.Equal(3 + 4, layer.getZAtValue(3, 4), 1);
            Assert.Equal(8.5 + 1.5, layer.getZAtValue(8.5, 1.5), 1);
        }

        [Fact]
        public void ArraysOfDifferentLengthsUseThePointsTheyShare()
        {
            // Scatter: x has 4 values and y 3, so 3 points are drawn.
            XYChart c = NewChart();
            FixScale(c.xAxis(), 0, 10);
            FixScale(c.yAxis(), 0, 10);
            c.addScatterLayer(new double[] { 1, 2, 3, 4 }, new double[] { 5, 5, 5 }, "", Chart.SquareSymbol, 5, 0xff0000, -1);
            c.makeChart3();
            Assert.Equal(3, Regex.Matches(c.getHTMLImageMap("u", null, null), "<area ").Count);

            // Contour: z is shorter than x and y, so only the first 4 points are triangulated;
            // the fifth point (far off the plane) does not bend the surface.
            XYChart c2 = NewChart();
            FixScale(c2.xAxis(), 0, 10);
            FixScale(c2.yAxis(), 0, 10);
            ContourLayer layer = c2.addContourLayer(new double[] { 1, 9, 9, 1, 5 }, new double[] { 1, 1, 9, 9, 5 },
                new double[] { 2, 10, 18, 10 });
            layer.setSmoothInterpolation(false);
            c2.makeChart3();
            Assert.Equal(10, layer.getZAtValue(5, 5), 1);

            // Grid data without x values and fewer z values than y values make no row.
            XYChart c3 = NewChart();
            ContourLayer noRow = c3.addContourLayer(new double[0], new double[] { 0, 1, 2 }, new double[] { 5, 6 });
            c3.makeChart3();
            Assert.Equal(Chart.NoValue, noRow.getZAtPixel(Left + 10, Top + 10));
        }

        // The contour tracer, with the chains it traced as pairs of end points.
        private class Tracer : ChartDirector.Internal.ContourLayer
        {
            internal Tracer(double[] data, int rowLength) : base(data, rowLength)
            {
            }

            internal string[] Ends()
            {
                return chains.Select(chain => string.Join("-", new[] { Point(chain.FirstPoint()), Point(chain.LastPoint()) }.OrderBy(p => p)))
                    .OrderBy(s => s).ToArray();
            }

            // AddEdge packs x * 16 in the high and y * 16 in the low 32 bits.
            private static string Point(long key)
            {
                return (key >> 32) / 16.0 + "," + (int)key / 16.0;
            }
        }

        [Fact]
        public void ASaddleCellJoinsAdjacentEdgesOnTheSideOfItsCentre()
        {
            // Corners 1 and 2 on one diagonal, 0 and 0 on the other: the centre, 0.75, is above
            // the level 0.5, so each line cuts off one low corner and the two do not cross.
            Tracer tracer = new Tracer(new double[] { 1, 0, 0, 2 }, 2);
            tracer.TraceLevel(0.5, 0, 0);
            Assert.Equal(new[] { "0,0.5-0.25,1", "0.5,0-1,0.25" }, tracer.Ends());
        }

        [Fact]
        public void NoDataGivesNoZNoCellsAndADefaultScale()
        {
            XYChart c = NewChart();
            ContourLayer contour = c.addContourLayer(new double[0], new double[0], new double[0]);
            DiscreteHeatMapLayer heat = c.addDiscreteHeatMapLayer(new double[0], 3);
            DrawArea d = c.makeChart3();
            Assert.NotNull(d);
            Assert.Equal(Chart.NoValue, contour.getZAtPixel(Left + 10, Top + 10));
            Assert.Equal("", c.getHTMLImageMap("u", null, null));
            Assert.Equal(0, c.yAxis().getMinValue());
            Assert.True(c.yAxis().getMaxValue() >= 100);
            Assert.Equal(0xffffff, Rgb(d.getPixel(Left + 10, Top + 10)));
        }
    }
}
