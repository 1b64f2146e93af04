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
        private RadialAxis radialAxisObj;

        // The plot area: centre, radius, background and edge.
        private int centerX;
        private int centerY;
        private int radius;
        private int plotBgColor = Chart.Transparent;
        private int plotEdgeColor = Chart.LineColor;
        private int plotEdgeWidth = 1;

        private int gridColor = 0xc0c0c0;
        private int gridWidth = 1;

        public PolarChart(int width, int height, int bgColor, int edgeColor, int raisedEffect)
            : base(width, height, bgColor, edgeColor, raisedEffect)
        {
            // Until setPlotArea, the plot area is the circle in the middle of the chart, with
            // room around it.
            centerX = of / 2;
            centerY = og / 2;
            radius = Math.Max(1, Math.Min(of, og) / 2 - 30);
            radialAxisObj = new RadialAxis(this, oh, d);
        }

        public PolarChart(int width, int height, int bgColor, int edgeColor)
            : this(width, height, bgColor, edgeColor, 0)
        {
        }

        public PolarChart(int width, int height)
            : this(width, height, Chart.BackgroundColor, Chart.Transparent, 0)
        {
        }

        /// <summary>
        /// Places the plot area at centre (x, y) with radius r, and sets its background and its
        /// edge.
        /// </summary>
        public virtual void setPlotArea(int x, int y, int r, int bgColor, int edgeColor, int edgeWidth)
        {
            centerX = x;
            centerY = y;
            radius = r;
            plotBgColor = bgColor;
            plotEdgeColor = edgeColor;
            plotEdgeWidth = edgeWidth;
        }

        public virtual void setPlotArea(int x, int y, int r)
        {
            setPlotArea(x, y, r, Chart.Transparent, Chart.LineColor, 1);
        }

        /// <summary>
        /// Sets the color and width of the circles of the grid.
        /// </summary>
        public virtual void setGridColor(int color, int width)
        {
            gridColor = color;
            gridWidth = width;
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
            RadialAxis.DrawPolarBand(oh, centerX, centerY, 0, radius, angles, plotBgColor);
            radialAxisObj.layer.DrawRadialMarks(oh, radialAxisObj, centerX, centerY, angles, false);
            double[] ticks = radialAxisObj.getTicks();
            for (int i = 0; i < ticks.Length; ++i)
            {
                int r = radialAxisObj.i(ticks[i]);
                if ((r > 0) && (r < radius) && !radialAxisObj.e(ticks[i]).HasFlag(1))
                    RadialAxis.DrawPolarLine(oh, centerX, centerY, r, angles, gridColor, gridWidth);
            }
            RadialAxis.DrawPolarLine(oh, centerX, centerY, radius, angles, plotEdgeColor, plotEdgeWidth);
            radialAxisObj.layer.DrawRadialMarks(oh, radialAxisObj, centerX, centerY, angles, true);
            radialAxisObj.LayoutAxis(oh);
        }
    }
}
