using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// A mark on an axis: a line across the plot area at a value, a tick on the axis and a label.
    /// The label is drawn on the axis like a tick label unless setAlignment puts it inside the
    /// plot area. On a color axis a mark is a contour at its value.
    /// </summary>
    public class Mark : TextBoxImpl2
    {
        private const int Transparent = unchecked((int)0xff000000);

        private Axis axis;

        /// <summary>
        /// The value the mark is at.
        /// </summary>
        internal double pt;

        /// <summary>
        /// The color of the line.
        /// </summary>
        internal int pu = Chart.LineColor;

        /// <summary>
        /// The color of the tick on the axis.
        /// </summary>
        internal int pv = Chart.LineColor;

        /// <summary>
        /// The width of the line and the tick.
        /// </summary>
        internal int e = 1;

        /// <summary>
        /// Drawn in front of the layers (true) or behind them.
        /// </summary>
        internal bool f = true;

        /// <summary>
        /// The label is drawn on the axis, like a tick label (true), or in the plot area at its
        /// alignment (false).
        /// </summary>
        internal bool g = true;

        internal Mark(DrawArea d, Axis axis) : base(d)
        {
            this.axis = axis;
            setFontColor(Chart.LineColor);
            // Until setAlignment is called the label is placed like a tick label.
            base.setAlignment(-1);
        }

        /// <summary>
        /// Sets the value of the mark.
        /// </summary>
        public virtual void setValue(double value)
        {
            pt = value;
        }

        /// <summary>
        /// Sets the colors of the line (and the tick) and the label text. -1 for the text color
        /// means the line color.
        /// </summary>
        public virtual void setMarkColor(int lineColor, int textColor)
        {
            pu = lineColor;
            setFontColor((textColor == -1) ? lineColor : textColor);
            pv = lineColor;
        }

        public virtual void setMarkColor(int lineColor)
        {
            setMarkColor(lineColor, -1);
        }

        /// <summary>
        /// Sets the width of the line.
        /// </summary>
        public virtual void setLineWidth(int w)
        {
            e = w;
        }

        /// <summary>
        /// Sets where the label is drawn in the plot area, which takes it off the axis.
        /// </summary>
        public override void setAlignment(int alignment)
        {
            base.setAlignment(alignment);
            g = false;
        }

        /// <summary>
        /// The mark has a label to draw.
        /// </summary>
        internal bool b()
        {
            return !j();
        }

        /// <summary>
        /// The mark has a line to draw.
        /// </summary>
        internal bool c()
        {
            return (pu != Transparent) && (e > 0);
        }

        /// <summary>
        /// The mark is within the range of its axis.
        /// </summary>
        internal bool d()
        {
            return (axis == null) || axis.j(pt);
        }
    }
}
