/*
 * Runs a set of pass/fail tests against a ChartDirector Windows Forms chart viewer and viewport
 * control placed in a real, shown form. Each test builds a Fixture, feeds it synthetic mouse and
 * wheel events through small subclasses that call the controls' protected handlers, and then calls
 * Pump so painting and held view port changes get through. It then checks view port fractions,
 * axis ranges, image pixels or hot spot event fields. Run counts the outcomes in two static
 * counters, and Main turns the failure count into the exit code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ChartDirector;

namespace WinForms.Tests
{
    /// <summary>
    /// The Windows Forms viewer driven by Windows Forms mouse events, in a shown window (run under
    /// Xvfb). Prints "N passed, N failed"; the exit code is the number of failures.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Shared by all tests and changed only in Run; together they count every test that was
        /// run.
        /// </summary>
        private static int passed;
        private static int failed;

        /// <summary>
        /// Windows Forms expects its UI thread to be a single-threaded apartment, and every control
        /// here is made on this thread.
        /// </summary>
        [STAThread]
        private static int Main()
        {
            // Each test makes and disposes its own Fixture and form, so no view port state carries
            // over; a failing test does not stop the later ones.
            Run("the viewer shows the chart image", ViewerShowsChartImage);
            Run("a drag in scroll mode moves the view port by the dragged amount", DragScrollsViewPort);
            Run("the wheel zooms around the pointer", WheelZooms);
            Run("a click on a hot spot raises ClickHotSpot with the area's fields", ClickHotSpotHasAreaFields);
            Run("the zoom cursors load from the embedded resources", ZoomCursorLoads);
            Run("dragging the viewport control's window moves the viewer's view port", ViewPortControlDragMoves);
            Run("dragging the viewport's border resizes it", ViewPortControlBorderResizes);
            Run("dragging outside the viewport selects the new view port", ViewPortControlSelects);
            Run("a click in the viewport control centers the view port", ViewPortControlClickCenters);
            Run("the viewer runs without WPF", NoWpfLoaded);
            Console.WriteLine(passed + " passed, " + failed + " failed");
            // Zero failures gives exit code 0.
            return failed;
        }

        private static void Run(string name, Action test)
        {
            try
            {
                // Any exception counts as a failure, including those from Check and Near, and the
                // whole exception text with its stack is printed.
                test();
                ++passed;
                Console.WriteLine("PASS " + name);
            }
            catch (Exception e)
            {
                ++failed;
                Console.WriteLine("FAIL " + name + ": " + e);
            }
        }

        private static void Check(bool condition, string what)
        {
            if (!condition)
                throw new Exception(what);
        }

        private static void Near(double expected, double actual, string what)
        {
            // An absolute tolerance of 1e-9 lets fractions such as 0.44 that come out of floating
            // arithmetic still match.
            if (Math.Abs(expected - actual) > 1e-9)
                throw new Exception(what + ": expected " + expected + ", got " + actual);
        }

        // The chart: 640 x 350 with the plot area at (55, 20), 560 x 280; the x axis is synced with
        // the full range 0 .. 364 of the view port.
        private const int PlotLeft = 55;
        private const int PlotTop = 20;
        private const int PlotWidth = 560;
        private const int PlotHeight = 280;
        // The viewport control's chart: 640 x 100 with the plot area at (55, 5), 560 x 70.
        private const int OverviewTop = 5;

        /// <summary>
        /// A window with a viewer and a viewport control, redrawing the chart and its image map as the
        /// view port changes.
        /// </summary>
        private sealed class Fixture : IDisposable
        {
            internal readonly Form Form = new Form();
            internal readonly TestViewer Viewer = new TestViewer();
            internal readonly TestViewPortControl ViewPortControl = new TestViewPortControl();
            /// <summary>
            /// Days are 0 .. 364, so a view port fraction times 364 gives a day; the full width of
            /// 1 spans 364 days.
            /// </summary>
            internal readonly double[] Days = new double[365];
            internal readonly double[] Values = new double[365];
            internal readonly List<WinHotSpotEventArgs> Clicks = new List<WinHotSpotEventArgs>();

            internal Fixture()
            {
                for (int i = 0; i < Days.Length; ++i)
                {
                    Days[i] = i;
                    // The values stay within 10 .. 90, inside the fixed y scale 0 .. 100, and are
                    // rounded to at most one decimal.
                    Values[i] = Math.Round(50 + 30 * Math.Sin(i * 0.05) + 10 * Math.Sin(i * 0.37), 1);
                }
                Form.ClientSize = new Size(660, 500);
                // The form sits at the screen origin, so the viewer and the cursor position that
                // the wheel test sets over it are on screen.
                Form.StartPosition = FormStartPosition.Manual;
                Form.Location = new Point(0, 0);
                Viewer.Location = new Point(10, 10);
                Viewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
                // With the full range 0 .. 364, left 0.4 and width 0.2 show days 145.6 .. 218.4.
                Viewer.setFullRange("x", 0, Days.Length - 1);
                Viewer.ViewPortLeft = 0.4;
                Viewer.ViewPortWidth = 0.2;
                // The handler is attached before updateViewPort, so the first update already draws
                // the chart and its image map.
                Viewer.ViewPortChanged += OnViewPortChanged;
                Viewer.ClickHotSpot += (sender, e) => Clicks.Add(e);
                ViewPortControl.Location = new Point(10, 370);
                ViewPortControl.Viewer = Viewer;
                Form.Controls.Add(Viewer);
                Form.Controls.Add(ViewPortControl);
                // The form is shown before the charts are set, so the first image is painted into
                // a visible window.
                Form.Show();
                ViewPortControl.Chart = DrawOverview();
                // Asks for both a new chart and a new image map, which OnViewPortChanged supplies;
                // Pump then lets it paint.
                Viewer.updateViewPort(true, true);
                Pump();
            }

            private void OnViewPortChanged(object sender, WinViewPortEventArgs e)
            {
                // The chart must be redrawn first, because the image map is built from
                // Viewer.Chart.
                if (e.NeedUpdateChart)
                    Viewer.Chart = DrawChart();
                // Every area gets the path "clickable" and a title from the day and value; the
                // click test reads these back as hot spot fields.
                if (e.NeedUpdateImageMap)
                    Viewer.ImageMap = Viewer.Chart.getHTMLImageMap("clickable", "", "title='day {x}: {value}'");
            }

            private XYChart DrawChart()
            {
                XYChart c = new XYChart(640, 350);
                c.setPlotArea(PlotLeft, PlotTop, PlotWidth, PlotHeight, 0xffffff, -1, 0x000000, Chart.Transparent, Chart.Transparent);
                c.yAxis().setLinearScale(0, 100);
                // The x axis then spans only the visible part of the full range, for example 145.6
                // .. 218.4 at the start.
                Viewer.syncLinearAxisWithViewPort("x", c.xAxis());
                // Floor and ceiling widen the visible range outward to whole days, clamped to 0 ..
                // 364; 145.6 .. 218.4 gives days 145 .. 219, 75 points.
                int first = Math.Max(0, (int)Math.Floor(Viewer.getValueAtViewPort("x", Viewer.ViewPortLeft)));
                int last = Math.Min(Days.Length - 1, (int)Math.Ceiling(Viewer.getValueAtViewPort("x", Viewer.ViewPortLeft + Viewer.ViewPortWidth)));
                double[] x = new double[last - first + 1];
                double[] y = new double[x.Length];
                Array.Copy(Days, first, x, 0, x.Length);
                Array.Copy(Values, first, y, 0, y.Length);
                // 7 pixel circles filled with 0x3366cc, the colour the image test looks for.
                c.addScatterLayer(x, y, "Value", Chart.CircleSymbol, 7, 0x3366cc, 0x000000);
                return c;
            }

            private XYChart DrawOverview()
            {
                XYChart c = new XYChart(640, 100);
                // Same plot left and width as the main chart, so pixel 55 + 560 × f stands for
                // fraction f of the full range.
                c.setPlotArea(PlotLeft, OverviewTop, PlotWidth, 70, 0xffffff, -1, 0x000000, Chart.Transparent, Chart.Transparent);
                c.xAxis().setLinearScale(0, Days.Length - 1);
                // No rounding keeps the axis ends at exactly 0 and 364, so the tests' pixel
                // arithmetic holds.
                c.xAxis().setRounding(false, false);
                c.yAxis().setLinearScale(0, 100);
                c.addScatterLayer(Days, Values, "Value", Chart.CircleSymbol, 1, 0x3366cc, 0x3366cc);
                return c;
            }

            internal XYChart ViewerChart
            {
                // The cast holds because DrawChart always returns an XYChart.
                get { return (XYChart)Viewer.Chart; }
            }

            public void Dispose()
            {
                Form.Close();
                Form.Dispose();
                // Handles messages left by closing the form before the next fixture is made.
                Pump();
            }
        }

        /// <summary>
        /// Exposes the protected mouse handlers so tests can drive the viewer without real input.
        /// </summary>
        internal sealed class TestViewer : WinChartViewer
        {
            internal void Down(int x, int y)
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            }

            internal void Move(int x, int y, MouseButtons button)
            {
                OnMouseMove(new MouseEventArgs(button, 0, x, y, 0));
            }

            // Windows Forms raises Click before MouseUp.
            internal void Up(int x, int y, bool click)
            {
                // With click false, the press and release act as the end of a drag with no Click.
                if (click)
                    OnClick(EventArgs.Empty);
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            }

            internal void Wheel(int x, int y, int delta)
            {
                // A delta of 120 is one wheel notch; positive zooms in, negative zooms out in
                // these tests.
                OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, x, y, delta));
            }
        }

        internal sealed class TestViewPortControl : WinViewPortControl
        {
            /// <summary>
            /// A move is only sent when the point changes, so equal points give a plain press and
            /// release, treated as a click.
            /// </summary>
            internal void Drag(int x1, int y1, int x2, int y2)
            {
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x1, y1, 0));
                if ((x1 != x2) || (y1 != y2))
                    OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x2, y2, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x2, y2, 0));
            }
        }

        // Lets the window paint and the viewer's hold timer (20 ms) deliver held view port changes.
        private static void Pump()
        {
            // Ten rounds of about 15 ms give roughly 150 ms, several times the 20 ms hold timer;
            // the last DoEvents handles messages posted during the final sleep.
            for (int i = 0; i < 10; ++i)
            {
                Application.DoEvents();
                Thread.Sleep(15);
            }
            Application.DoEvents();
        }

        private static void ViewerShowsChartImage()
        {
            using (Fixture f = new Fixture())
            {
                Bitmap image = (Bitmap)f.Viewer.Image;
                Check(image != null, "the viewer has no image");
                // The viewer takes the size of the 640 x 350 chart image.
                Check((image.Width == 640) && (image.Height == 350), "image size " + image.Size);
                Check(f.Viewer.Size == new Size(640, 350), "viewer size " + f.Viewer.Size);
                // The plot area's background, a data point of the view port (day 146 + 4 = 150 is
                // 4 / 72.8 of the plot width in) and the licence mark along the bottom.
                Check(image.GetPixel(PlotLeft + 5, PlotTop + 5).ToArgb() == Color.White.ToArgb(), "plot background " + image.GetPixel(PlotLeft + 5, PlotTop + 5));
                // Traced: (150 − 145.6) / 72.8 × 560 ≈ 33.8, rounded to 34, so x = 89; y is the
                // value's share of the 0 .. 100 scale, measured down from the top of the plot.
                int x = PlotLeft + (int)Math.Round((150 - 0.4 * 364) / (0.2 * 364) * PlotWidth);
                int y = PlotTop + (int)Math.Round((1 - f.Values[150] / 100) * PlotHeight);
                Check(image.GetPixel(x, y).ToArgb() == Color.FromArgb(0x33, 0x66, 0xcc).ToArgb(), "no data point at " + x + "," + y + ": " + image.GetPixel(x, y));
                Check(image.GetPixel(2, 348).ToArgb() == Color.FromArgb(0xff, 0xff, 0).ToArgb(), "licence mark " + image.GetPixel(2, 348));
            }
        }

        private static void DragScrollsViewPort()
        {
            using (Fixture f = new Fixture())
            {
                // A view port of half the height, so that a vertical move could show: the default
                // scroll direction is horizontal only.
                f.Viewer.ViewPortTop = 0.25;
                // The drag moves 112 pixels left (300 to 188) and 40 down, with a step at 250;
                // moving the pointer left moves the view port right: 0.4 + 112 / 560 × 0.2 = 0.44.
                f.Viewer.ViewPortHeight = 0.5;
                f.Viewer.Down(300, 150);
                f.Viewer.Move(250, 170, MouseButtons.Left);
                f.Viewer.Move(188, 190, MouseButtons.Left);
                f.Viewer.Up(188, 190, false);
                Pump();
                // 112 pixels of the 560 pixel plot area are 0.2 of the view port's width 0.2.
                Near(0.44, f.Viewer.ViewPortLeft, "ViewPortLeft");
                Near(0.25, f.Viewer.ViewPortTop, "ViewPortTop");
                // The axis follows the view port: 0.44 × 364 = 160.16 to 0.64 × 364 = 232.96.
                Near(0.44 * 364, f.ViewerChart.xAxis().getMinValue(), "x axis minimum");
                Near(0.64 * 364, f.ViewerChart.xAxis().getMaxValue(), "x axis maximum");
            }
        }

        private static void WheelZooms()
        {
            using (Fixture f = new Fixture())
            {
                // One notch in divides the width by 1.25: 0.2 / 1.25 = 0.16, and around the centre
                // 0.5 the left becomes 0.5 − 0.08 = 0.42; one notch out restores 0.2 and 0.4.
                f.Viewer.MouseWheelZoomRatio = 1.25;
                // The viewer zooms around the mouse pointer: put it at the middle of the plot area.
                int x = PlotLeft + PlotWidth / 2;
                int y = PlotTop + PlotHeight / 2;
                // The real cursor is also moved to the same point, and the events are pumped,
                // before the wheel events are sent.
                Cursor.Position = f.Viewer.PointToScreen(new Point(x, y));
                Pump();
                f.Viewer.Wheel(x, y, 120);
                Pump();
                Near(0.16, f.Viewer.ViewPortWidth, "ViewPortWidth after zooming in");
                Near(0.42, f.Viewer.ViewPortLeft, "ViewPortLeft after zooming in");
                Near(0.42 * 364, f.ViewerChart.xAxis().getMinValue(), "x axis minimum");
                f.Viewer.Wheel(x, y, -120);
                Pump();
                Near(0.2, f.Viewer.ViewPortWidth, "ViewPortWidth after zooming out");
                Near(0.4, f.Viewer.ViewPortLeft, "ViewPortLeft after zooming out");
                // Zooming out stops at the zoom-out limit.
                f.Viewer.ZoomOutWidthLimit = 0.22;
                f.Viewer.Wheel(x, y, -120);
                Pump();
                Near(0.22, f.Viewer.ViewPortWidth, "ViewPortWidth at the zoom-out limit");
            }
        }

        private static void ClickHotSpotHasAreaFields()
        {
            using (Fixture f = new Fixture())
            {
                // The area of day 160 in the chart's image map.
                Match m = Regex.Match(f.Viewer.ImageMap, "coords=\"(\\d+),(\\d+),(\\d+),(\\d+)\"[^>]*x=160&");
                if (!m.Success)
                    m = Regex.Match(f.Viewer.ImageMap, "coords='(\\d+),(\\d+),(\\d+),(\\d+)'[^>]*x=160&");
                Check(m.Success, "no area for day 160 in " + f.Viewer.ImageMap);
                // The click goes to the centre of that area.
                int x = (int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[3].Value)) / 2;
                int y = (int.Parse(m.Groups[2].Value) + int.Parse(m.Groups[4].Value)) / 2;
                // A move with no button comes before the press, as real input would, at the same
                // point.
                f.Viewer.Move(x, y, MouseButtons.None);
                f.Viewer.Down(x, y);
                f.Viewer.Up(x, y, true);
                Pump();
                // Exactly one ClickHotSpot event is expected for the press, Click and release.
                Check(f.Clicks.Count == 1, f.Clicks.Count + " ClickHotSpot events");
                WinHotSpotEventArgs e = f.Clicks[0];
                // Invariant culture text is compared with the value field taken from the image
                // map.
                string value = f.Values[160].ToString(CultureInfo.InvariantCulture);
                Check(e["path"] == "clickable", "path " + e["path"]);
                Check(e["x"] == "160", "x " + e["x"]);
                Check(e["value"] == value, "value " + e["value"] + ", expected " + value);
                Check(e["title"] == "day 160: " + value, "title " + e["title"]);
                Check((e.X == x) && (e.Y == y), "event position " + e.X + "," + e.Y);
            }
        }

        private static void ZoomCursorLoads()
        {
            using (Fixture f = new Fixture())
            {
                // In zoom-in mode the cursor is expected to be unset until the first move over the
                // viewer.
                f.Viewer.MouseUsage = WinChartMouseUsage.ZoomIn;
                Check(f.Viewer.ZoomInCursor == null, "zoom in cursor set before use");
                f.Viewer.Move(300, 150, MouseButtons.None);
                Check(f.Viewer.ZoomInCursor != null, "zoomin.cur not loaded");
                Check(f.Viewer.Cursor == f.Viewer.ZoomInCursor, "the zoom in cursor is not shown");
            }
        }

        // The viewport control's plot area is 560 pixels for the full range; the view port is
        // 0.4 .. 0.6 of it: pixels 279 .. 391.
        private static void ViewPortControlDragMoves()
        {
            using (Fixture f = new Fixture())
            {
                // The control takes the size of the 640 x 100 overview chart.
                Check(f.ViewPortControl.Size == new Size(640, 100), "viewport control size " + f.ViewPortControl.Size);
                // The press at 335 lies inside the window 279 .. 391 (55 + 0.4 × 560, 55 + 0.6 ×
                // 560); 56 pixels right is 0.1 of the full range, so the left goes to 0.5 and the
                // width is unchanged.
                f.ViewPortControl.Drag(335, 40, 391, 40);
                Pump();
                Near(0.5, f.Viewer.ViewPortLeft, "ViewPortLeft");
                Near(0.2, f.Viewer.ViewPortWidth, "ViewPortWidth");
                Near(0.5 * 364, f.ViewerChart.xAxis().getMinValue(), "x axis minimum");
            }
        }

        private static void ViewPortControlBorderResizes()
        {
            using (Fixture f = new Fixture())
            {
                // The press lands on the right border at 391; 56 pixels right moves the right edge
                // to 0.7 while the left stays at 0.4, so the width is 0.3 and the axis maximum is
                // 0.7 × 364 = 254.8.
                f.ViewPortControl.Drag(391, 40, 447, 40);
                Pump();
                Near(0.4, f.Viewer.ViewPortLeft, "ViewPortLeft");
                Near(0.3, f.Viewer.ViewPortWidth, "ViewPortWidth");
                Near(0.7 * 364, f.ViewerChart.xAxis().getMaxValue(), "x axis maximum");
            }
        }

        private static void ViewPortControlSelects()
        {
            using (Fixture f = new Fixture())
            {
                // The press at 475 is outside the window, so a new range is selected: (475 − 55) /
                // 560 = 0.75 to (531 − 55) / 560 = 0.85; the vertical span of the drag leaves top
                // 0 and height 1.
                f.ViewPortControl.Drag(475, 10, 531, 60);
                Pump();
                Near(420.0 / 560, f.Viewer.ViewPortLeft, "ViewPortLeft");
                Near(0.1, f.Viewer.ViewPortWidth, "ViewPortWidth");
                Near(0, f.Viewer.ViewPortTop, "ViewPortTop");
                Near(1, f.Viewer.ViewPortHeight, "ViewPortHeight");
            }
        }

        private static void ViewPortControlClickCenters()
        {
            using (Fixture f = new Fixture())
            {
                // A click at 167 is fraction (167 − 55) / 560 = 0.2; centring the 0.2 wide view
                // port there gives left 0.1.
                f.ViewPortControl.Drag(167, 40, 167, 40);
                Pump();
                Near(0.1, f.Viewer.ViewPortLeft, "ViewPortLeft");
                Near(0.2, f.Viewer.ViewPortWidth, "ViewPortWidth");
            }
        }

        private static void NoWpfLoaded()
        {
            // PresentationCore is a WPF assembly; this runs last, after the other tests have
            // loaded everything they use.
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                Check(a.GetName().Name != "PresentationCore", "PresentationCore was loaded");
        }
    }
}
