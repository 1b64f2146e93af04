using System;
using System.Drawing;
using System.Windows.Forms;
using ChartDirector;

namespace WinFormsExample
{
    /// <summary>
    /// A window with a year of daily values: the chart viewer shows a part of them, the viewport
    /// control below shows all of them with the part in view. Drag the chart to scroll, turn the
    /// mouse wheel to zoom, drag or resize the viewport; a point shows its value as a tool tip and
    /// a click on it is written in the status line.
    /// </summary>
    internal class MainForm : Form
    {
        private readonly double[] days = new double[365];
        private readonly double[] values = new double[365];
        private readonly WinChartViewer viewer = new WinChartViewer();
        private readonly WinViewPortControl viewPortControl = new WinViewPortControl();
        private readonly Label status = new Label();

        internal MainForm()
        {
            for (int i = 0; i < days.Length; ++i)
            {
                days[i] = i;
                values[i] = Math.Round(50 + 30 * Math.Sin(i * 0.05) + 10 * Math.Sin(i * 0.37), 1);
            }

            Text = "Chart viewer";
            ClientSize = new Size(660, 500);
            viewer.Location = new Point(10, 10);
            viewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
            viewer.MouseWheelZoomRatio = 1.25;
            viewer.ZoomInWidthLimit = 0.05;
            viewer.setFullRange("x", 0, days.Length - 1);
            viewer.ViewPortWidth = 0.2;
            viewer.ViewPortChanged += OnViewPortChanged;
            viewer.ClickHotSpot += OnClickHotSpot;
            viewPortControl.Location = new Point(10, 370);
            viewPortControl.Viewer = viewer;
            status.Location = new Point(10, 475);
            status.Size = new Size(640, 20);
            status.Text = "Drag the chart to scroll, turn the wheel to zoom, click a point.";
            Controls.Add(viewer);
            Controls.Add(viewPortControl);
            Controls.Add(status);

            viewPortControl.Chart = DrawOverview();
            viewer.updateViewPort(true, true);
        }

        private void OnViewPortChanged(object sender, WinViewPortEventArgs e)
        {
            if (e.NeedUpdateChart)
                viewer.Chart = DrawChart();
            if (e.NeedUpdateImageMap)
                viewer.ImageMap = viewer.Chart.getHTMLImageMap("clickable", "", "title='day {x}: {value}'");
        }

        private void OnClickHotSpot(object sender, WinHotSpotEventArgs e)
        {
            status.Text = "Clicked day " + e["x"] + ": " + e["value"];
        }

        // The points in the view port.
        private XYChart DrawChart()
        {
            XYChart c = new XYChart(640, 350);
            c.setPlotArea(55, 20, 560, 280, 0xffffff, -1, 0x000000, 0xdddddd, 0xdddddd);
            c.xAxis().setTitle("Day");
            c.yAxis().setTitle("Value");
            c.yAxis().setLinearScale(0, 100);
            viewer.syncLinearAxisWithViewPort("x", c.xAxis());

            int first = Math.Max(0, (int)Math.Floor(viewer.getValueAtViewPort("x", viewer.ViewPortLeft)));
            int last = Math.Min(days.Length - 1, (int)Math.Ceiling(viewer.getValueAtViewPort("x", viewer.ViewPortLeft + viewer.ViewPortWidth)));
            double[] x = new double[last - first + 1];
            double[] y = new double[x.Length];
            Array.Copy(days, first, x, 0, x.Length);
            Array.Copy(values, first, y, 0, y.Length);
            c.addScatterLayer(x, y, "Value", Chart.CircleSymbol, 7, 0x3366cc, 0x000000);
            return c;
        }

        // All the points, for the viewport control.
        private XYChart DrawOverview()
        {
            XYChart c = new XYChart(640, 100);
            c.setPlotArea(55, 5, 560, 70, 0xffffff, -1, 0x000000, Chart.Transparent, Chart.Transparent);
            c.xAxis().setLinearScale(0, days.Length - 1);
            c.xAxis().setRounding(false, false);
            c.yAxis().setLinearScale(0, 100);
            c.yAxis().setLabelStyle().setFontColor(Chart.Transparent);
            c.addScatterLayer(days, values, "Value", Chart.CircleSymbol, 3, 0x3366cc, 0x3366cc);
            return c;
        }

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
