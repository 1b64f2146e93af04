using System;
using ChartDirector;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace WebViewerExample.Pages
{
    //
    // The chart page. The same request handler answers the page itself, the chart viewer's
    // partial-update requests (cdPartialUpdate, with the viewer's state) and its image requests
    // (cdDirectStream): each draws the chart for the view port in the viewer's state.
    //
    public class IndexModel : PageModel
    {
        public RazorChartViewer Viewer { get; private set; }

        public IActionResult OnGet()
        {
            Viewer = new RazorChartViewer(HttpContext, "chart1");

            // The first request has no viewer state: the x axis starts with its full range in view.
            if (Viewer.GetCustomAttr("x_min") == null)
            {
                Viewer.setFullRange("x", 0, 99);
                Viewer.ZoomInWidthLimit = 0.05;
            }

            XYChart c = CreateChart();
            Viewer.syncLinearAxisWithViewPort("x", c.xAxis());
            Viewer.Image = c.makeWebImage();
            Viewer.ImageMap = c.getHTMLImageMap("", "", "title='x = {x}: {value}'");

            if (RazorChartViewer.IsStreamRequest(Request))
            {
                byte[] image = Viewer.StreamChart();
                return File(image, Response.ContentType);
            }
            if (RazorChartViewer.IsPartialUpdateRequest(Request))
            {
                return Content(Viewer.PartialUpdateChart(), "text/html");
            }
            return Page();
        }

        // 100 points of a wave over x = 0 .. 99.
        private static XYChart CreateChart()
        {
            double[] x = new double[100];
            double[] y = new double[100];
            for (int i = 0; i < 100; ++i)
            {
                x[i] = i;
                y[i] = 50 + 30 * Math.Sin(i * 0.15) + 10 * Math.Cos(i * 0.7);
            }

            XYChart c = new XYChart(640, 400);
            c.setPlotArea(60, 30, 550, 320, 0xffffff, -1, 0x000000, 0xdddddd, 0xdddddd);
            c.xAxis().setTitle("Sample");
            c.yAxis().setTitle("Level");
            c.yAxis().setLinearScale(0, 100);
            c.addScatterLayer(x, y, "Wave", Chart.CircleSymbol, 7, 0x3366cc, 0x000000);
            return c;
        }
    }
}
