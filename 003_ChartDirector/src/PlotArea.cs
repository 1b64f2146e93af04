using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// The plot area of an XYChart: the rectangle the layers draw in, with its background, its
    /// border and the grid lines at the major ticks of the x and y axes.
    /// </summary>
    public class PlotArea
    {
        private const int Transparent = unchecked((int)0xff000000);

        private XYChart chart;
        private int left;
        private int top;
        private int width;
        private int height;
        private int bgColor = Transparent;
        private int altBgColor = -1;
        private int edgeColor = Transparent;
        private int hGridColor = Transparent;
        private int vGridColor = Transparent;

        internal PlotArea(XYChart c)
        {
            chart = c;
        }

        internal void SetRect(int x, int y, int w, int h)
        {
            left = x;
            top = y;
            width = System.Math.Max(1, w);
            height = System.Math.Max(1, h);
        }

        /// <summary>
        /// Sets the background, the color of every other band between the horizontal grid lines
        /// (-1 for none) and the border.
        /// </summary>
        internal void setBackground(int color, int altBgColor, int edgeColor)
        {
            bgColor = color;
            this.altBgColor = altBgColor;
            this.edgeColor = edgeColor;
        }

        /// <summary>
        /// Sets the colors of the horizontal and vertical grid lines.
        /// </summary>
        internal void setGridColor(int hGridColor, int vGridColor)
        {
            this.hGridColor = hGridColor;
            this.vGridColor = vGridColor;
        }

        public virtual int getLeftX()
        {
            return left;
        }

        public virtual int getTopY()
        {
            return top;
        }

        public virtual int getWidth()
        {
            return width;
        }

        public virtual int getHeight()
        {
            return height;
        }

        /// <summary>
        /// The index of a data set's y axis among the chart's y axes.
        /// </summary>
        internal int c(int useYAxis)
        {
            return (useYAxis == 1) ? 1 : 0;
        }

        /// <summary>
        /// Paints the background, the alternate bands and the grid lines.
        /// </summary>
        internal void PaintBackground(DrawArea d)
        {
            int right = left + width - 1;
            int bottom = top + height - 1;
            if (bgColor != Transparent)
                d.rect(left, top, right, bottom, bgColor, bgColor);

            Axis yAxis = chart.yAxis();
            double[] yTicks = MajorTicks(yAxis);
            if ((altBgColor != -1) && (altBgColor != Transparent))
            {
                for (int k = 1; k < yTicks.Length; k += 2)
                {
                    int y1 = bottom - yAxis.i(yTicks[k - 1]);
                    int y2 = bottom - yAxis.i(yTicks[k]);
                    d.rect(left, System.Math.Min(y1, y2), right, System.Math.Max(y1, y2), altBgColor, altBgColor);
                }
            }
            if (hGridColor != Transparent)
                foreach (double v in yTicks)
                    d.hline(left, right, bottom - yAxis.i(v), hGridColor);

            Axis xAxis = chart.xAxis();
            if (vGridColor != Transparent)
                foreach (double v in MajorTicks(xAxis))
                    d.vline(top, bottom, left + xAxis.i(v), vGridColor);
        }

        /// <summary>
        /// Paints the border.
        /// </summary>
        internal void PaintBorder(DrawArea d)
        {
            if (edgeColor != Transparent)
                d.rect(left, top, left + width - 1, top + height - 1, edgeColor, Transparent);
        }

        private static double[] MajorTicks(Axis axis)
        {
            System.Collections.Generic.List<double> majors = new System.Collections.Generic.List<double>();
            foreach (double v in axis.getTicks())
                if (!axis.e(v).HasFlag(1))
                    majors.Add(v);
            return majors.ToArray();
        }
    }
}
