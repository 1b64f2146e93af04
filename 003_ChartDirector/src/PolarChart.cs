using System;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// A polar chart: a round plot area with a circle of the grid at each major tick of its radial
    /// axis, and the radial axis from the centre straight up to the edge, with its labels and
    /// marks (a mark is a circle at its value).
    /// </summary>
    public class PolarChart : BaseChart
    {
        // The color of the circles of the grid.
        private const int GridColor = 0xc0c0c0;

        private RadialAxis radialAxisObj;

        // The plot area: centre and radius.
        private int centerX;
        private int centerY;
        private int radius;

        public PolarChart(int width, int height)
            : base(width, height, Chart.BackgroundColor, Chart.Transparent, 0)
        {
            // Until setPlotArea, the plot area is the circle in the middle of the chart, with
            // room around it.
            centerX = of / 2;
            centerY = og / 2;
            radius = Math.Max(1, Math.Min(of, og) / 2 - 30);
            radialAxisObj = new RadialAxis(this, oh, d);
        }

        /// <summary>
        /// Places the plot area at centre (x, y) with radius r.
        /// </summary>
        public virtual void setPlotArea(int x, int y, int r)
        {
            centerX = x;
            centerY = y;
            radius = r;
        }

        public virtual RadialAxis radialAxis()
        {
            return radialAxisObj;
        }

        internal override void onLayoutContents()
        {
            radialAxisObj.layer.SetBase(centerX, centerY, 0);
            radialAxisObj.SetLength(radius);
            radialAxisObj.aj();
        }

        internal override void onPaintContents(int origin)
        {
            // No angles: the grid is made of circles.
            double[] angles = null;
            radialAxisObj.layer.DrawRadialMarks(oh, radialAxisObj, centerX, centerY, angles, false);
            double[] ticks = radialAxisObj.getTicks();
            for (int i = 0; i < ticks.Length; ++i)
            {
                int r = radialAxisObj.i(ticks[i]);
                if ((r > 0) && (r < radius) && !radialAxisObj.e(ticks[i]).HasFlag(1))
                    RadialAxis.DrawPolarLine(oh, centerX, centerY, r, angles, GridColor, 1);
            }
            RadialAxis.DrawPolarLine(oh, centerX, centerY, radius, angles, Chart.LineColor, 1);
            radialAxisObj.layer.DrawRadialMarks(oh, radialAxisObj, centerX, centerY, angles, true);
            radialAxisObj.LayoutAxis(oh);
        }
    }
}
