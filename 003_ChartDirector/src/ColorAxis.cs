using System;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// An axis that maps values to colors, drawn as a color bar with the axis along one side.
    /// The colors run through a gradient from the low end of the scale to the high end
    /// (InterpolatedScale); values below or above the scale take the end colors.
    /// </summary>
    public class ColorAxis : Axis
    {
        private const int Transparent = unchecked((int)0xff000000);

        /// <summary>
        /// The gradient from the low end to the high end of the scale.
        /// </summary>
        private static readonly int[] Gradient = new int[] { 0x0000ff, 0x00ffff, 0x00ff00, 0xffff00, 0xff0000 };

        /// <summary>
        /// The thickness of the color bar.
        /// </summary>
        private const int BarWidth = 20;

        private InterpolatedScale colorScale;

        // The position of the color bar: the point (x, y) is the point of the bar named by
        // alignment. The bar is BarWidth thick and the axis length long.
        private int x;
        private int y;
        private int alignment = Chart.TopLeft;

        // The axis whose scale the colors follow (the z axis of a 3-D chart), or null.
        private Axis syncedAxis;

        internal ColorAxis(BaseChart c, DrawArea d, ValueFormatter f) : base(c, d, f)
        {
            // The scale starts and ends at the data (or the nearest ticks), with no margins.
            setAutoScale(0, 0, 0);
            setOrientation(Chart.Right);
        }

        /// <summary>
        /// Places the color bar: (x, y) is its point named by alignment.
        /// </summary>
        public virtual void setAxisPos(int x, int y, int alignment)
        {
            this.x = x;
            this.y = y;
            this.alignment = alignment;
        }

        /// <summary>
        /// Sets the length of the color bar in pixels.
        /// </summary>
        public virtual void setLength(int length)
        {
            // The axis runs from the first pixel of the bar to its last.
            SetLength(length - 1);
        }

        /// <summary>
        /// Sets the side of the bar the labels are on: Chart.Left or Right for an upright bar,
        /// Chart.Top or Bottom for a level one.
        /// </summary>
        internal void setOrientation(int orientation)
        {
            layer.SetOrientation(orientation);
        }

        internal override int ab()
        {
            return BarWidth;
        }

        /// <summary>
        /// Makes the color axis take the scale of another axis, or its own scale again (null).
        /// </summary>
        public virtual void syncAxis(Axis axis)
        {
            syncedAxis = axis;
        }

        /// <summary>
        /// Commits the scale and the colors along it.
        /// </summary>
        internal override void aj()
        {
            if (syncedAxis != null)
            {
                // The range of the axis it follows, not moved out to its own ticks.
                if (syncedAxis.getScaleType() == LogScale)
                    setLogScale(syncedAxis.getMinValue(), syncedAxis.getMaxValue());
                else
                    setLinearScale(syncedAxis.getMinValue(), syncedAxis.getMaxValue());
                setRounding(false, false);
            }
            base.aj();
            colorScale = new InterpolatedScale(new double[] { getMinValue(), getMaxValue() }, Gradient, true, -1, -1,
                getScaleType() == LogScale);
        }

        private InterpolatedScale GetScale()
        {
            if (colorScale == null)
                aj();
            return colorScale;
        }

        /// <summary>
        /// The color of a value.
        /// </summary>
        public virtual int getColor(double z)
        {
            return GetScale().Lookup(z);
        }

        /// <summary>
        /// The levels of the gradient's colors along the scale, one per color from the low end to
        /// the high end.
        /// </summary>
        internal double[] l()
        {
            double min = getMinValue();
            double max = getMaxValue();
            bool log = (getScaleType() == LogScale) && (min > 0) && (max > 0);
            double[] levels = new double[Gradient.Length];
            for (int k = 0; k < levels.Length; ++k)
            {
                double ratio = (double)k / (levels.Length - 1);
                levels[k] = log ? min * Math.Pow(max / min, ratio) : min + (max - min) * ratio;
            }
            return levels;
        }

        /// <summary>
        /// Whether the colors blend from level to level (rather than change in steps at the
        /// levels); they do.
        /// </summary>
        internal bool m()
        {
            return true;
        }

        /// <summary>
        /// Writes the color of each value into pixels, skipping NoValue. With swap the values are
        /// rows of rowLength and are written column by column.
        /// </summary>
        internal void translateColor(int[] pixels, double[] z, int rowLength, bool swap)
        {
            GetScale().MapValues(pixels, z, rowLength, swap);
        }

        /// <summary>
        /// Draws the color bar and its axis.
        /// </summary>
        internal void paint()
        {
            int length = ah();
            if (length <= 0)
                return;
            bool upright = af();
            int w = upright ? BarWidth : length + 1;
            int h = upright ? length + 1 : BarWidth;
            int left = x - DrawArea.AlignOffsetX(w, alignment);
            int top = y - DrawArea.AlignOffsetY(h, alignment);
            int right = left + w - 1;
            int bottom = top + h - 1;

            // One color per pixel along the bar: the value at that position.
            int[] pixels = new int[w * h];
            for (int k = 0; k <= length; ++k)
            {
                int color = getColor(d(k));
                for (int m = 0; m < BarWidth; ++m)
                {
                    if (upright)
                        pixels[(length - k) * w + m] = color;
                    else
                        pixels[m * w + k] = color;
                }
            }
            drawArea.DrawPixelRow(pixels, w, left, top);
            drawArea.rect(left, top, right, bottom, Chart.LineColor, Transparent);

            switch (aa())
            {
                case Chart.Left:
                    layer.SetBase(left, bottom, 0);
                    break;
                case Chart.Top:
                    layer.SetBase(left, top, 0);
                    break;
                case Chart.Bottom:
                    layer.SetBase(left, bottom, 0);
                    break;
                default:
                    layer.SetBase(right, bottom, 0);
                    break;
            }
            LayoutAxis(drawArea);
        }
    }
}
