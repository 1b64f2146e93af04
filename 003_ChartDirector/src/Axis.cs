using System;
using System.Collections.Generic;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// An axis of a chart. It turns data values into positions along the axis and back, picks its
    /// range and ticks (automatically from the data given by the chart, or within limits set by
    /// setLinearScale, setLogScale or setDateScale), labels the major ticks, and carries a title
    /// and marks. The scale is worked out by AxisScaler and the tick generators, and the axis is
    /// drawn by an AxisLayer.
    /// </summary>
    public class Axis
    {
        private const double NoValue = 1.7E+308;

        // Scale types as getScaleType reports them.
        internal const int LinearScale = 0;
        internal const int LogScale = 1;
        internal const int DateScale = 2;

        /// <summary>
        /// The chart the axis belongs to.
        /// </summary>
        internal BaseChart jx;

        internal DrawArea drawArea;
        internal ValueFormatter formatter;

        /// <summary>
        /// Draws the axis: its line, ticks, labels, title and marks.
        /// </summary>
        internal AxisLayer layer;

        private int scaleType = LinearScale;

        // Limits from setLinearScale, setLogScale or setDateScale; NoValue when the scale is automatic.
        private double lowerLimit = NoValue;
        private double upperLimit = NoValue;

        // The range of the data, given by the chart or the layer before the scale is committed.
        private double dataMin = NoValue;
        private double dataMax = NoValue;

        // setAutoScale: top and bottom margins and zero affinity; NoValue keeps the scaler default.
        private double topExtension = NoValue;
        private double bottomExtension = NoValue;
        private double zeroAffinity = NoValue;

        // setRounding: -1 unset, 0 no, 1 yes.
        private int roundLower = -1;
        private int roundUpper = -1;

        // The committed scale.
        private double minValue;
        private double maxValue;
        private AxisScale scale = new AxisScale();
        private double[] ticks = new double[0];
        private double[] majorTicks = new double[0];
        private Dictionary<double, TextSpec> tickInfo = new Dictionary<double, TextSpec>();

        // Geometry: the length in pixels from the start of the axis to its end.
        private int length;

        internal Axis(BaseChart c, DrawArea d, ValueFormatter f)
        {
            jx = c;
            drawArea = d;
            formatter = f;
            layer = new AxisLayer(d);
        }

        /////////////////////////////////////////////////////////////////////////
        // Scale settings
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Uses a linear scale from lowerLimit to upperLimit. The ticks are chosen automatically,
        /// and the ends may move out to the nearest ticks unless setRounding(false, false).
        /// </summary>
        public virtual void setLinearScale(double lowerLimit, double upperLimit)
        {
            SetScale(LinearScale, lowerLimit, upperLimit);
        }

        /// <summary>
        /// Uses a logarithmic scale from lowerLimit to upperLimit.
        /// </summary>
        public virtual void setLogScale(double lowerLimit, double upperLimit)
        {
            SetScale(LogScale, lowerLimit, upperLimit);
        }

        /// <summary>
        /// Uses a date/time scale from lowerLimit to upperLimit (chart times, see Chart.CTime), with
        /// ticks on calendar boundaries.
        /// </summary>
        public virtual void setDateScale(double lowerLimit, double upperLimit)
        {
            SetScale(DateScale, lowerLimit, upperLimit);
        }

        private void SetScale(int type, double lower, double upper)
        {
            scaleType = type;
            lowerLimit = lower;
            upperLimit = upper;
        }

        /// <summary>
        /// Sets whether the lower and upper ends of the scale may be extended to the nearest tick.
        /// </summary>
        public virtual void setRounding(bool roundMin, bool roundMax)
        {
            roundLower = roundMin ? 1 : 0;
            roundUpper = roundMax ? 1 : 0;
        }

        /// <summary>
        /// Sets the margins of the automatic scale as shares of the axis above and below the data,
        /// and how close to zero the data must come for the scale to start at zero (0 to 1).
        /// </summary>
        public virtual void setAutoScale(double topExtension, double bottomExtension, double zeroAffinity)
        {
            this.topExtension = topExtension;
            this.bottomExtension = bottomExtension;
            this.zeroAffinity = zeroAffinity;
        }

        public virtual double getMinValue()
        {
            return minValue;
        }

        public virtual double getMaxValue()
        {
            return maxValue;
        }

        internal int getScaleType()
        {
            return scaleType;
        }

        /////////////////////////////////////////////////////////////////////////
        // Labels, title and marks
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Sets the distance in pixels between the ticks and the labels.
        /// </summary>
        public virtual void setLabelGap(int d)
        {
            layer.SetLabelGap(d);
        }

        /// <summary>
        /// The style of the labels.
        /// </summary>
        public virtual TextBox setLabelStyle()
        {
            return layer.GetLabelBox();
        }

        /// <summary>
        /// Sets the title of the axis.
        /// </summary>
        public virtual TextBox setTitle(string text)
        {
            return layer.ConfigureAxisLabel(text, "bold", 8, Chart.TextColor);
        }

        /// <summary>
        /// Adds a mark at a value: a line across the plot area and a label on the axis.
        /// </summary>
        public virtual Mark addMark(double value, int lineColor, string text, string font, double fontSize)
        {
            return layer.AddMark(drawArea, this, value, lineColor, text, font, fontSize);
        }

        public virtual Mark addMark(double value, int lineColor, string text)
        {
            return addMark(value, lineColor, text, "normal", 8);
        }

        /// <summary>
        /// The i-th mark, or null past the last one.
        /// </summary>
        internal Mark b(int i)
        {
            return layer.GetMark(i);
        }

        /////////////////////////////////////////////////////////////////////////
        // Committing the scale
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Gives the range of the data the automatic scale must cover.
        /// </summary>
        internal void a(double min, double max)
        {
            dataMin = min;
            dataMax = max;
        }

        /// <summary>
        /// Sets the length of the axis in pixels.
        /// </summary>
        internal void SetLength(int length)
        {
            this.length = Math.Max(0, length);
        }

        /// <summary>
        /// Commits the scale: picks the range and the ticks, and labels the major ticks.
        /// </summary>
        internal virtual void aj()
        {
            bool hasLimits = (lowerLimit != NoValue) && (upperLimit != NoValue);
            double min = hasLimits ? lowerLimit : dataMin;
            double max = hasLimits ? upperLimit : dataMax;
            if ((min == NoValue) || (max == NoValue))
            {
                // No data: the scale is worked out from an empty range.
                min = max = (scaleType == LogScale) ? 1 : 0;
            }

            AxisScaler scaler = new AxisScaler();
            scaler.SetAxisMode((scaleType == LogScale) ? 3 : (scaleType == DateScale) ? 2 : 0);
            if (hasLimits)
                scaler.SetMarginDefaults(0, 0, 0);
            else
                scaler.SetMargins(topExtension, bottomExtension, zeroAffinity);
            scaler.SetDefaults(true, true);
            if (roundLower != -1)
                scaler.SetOverrides(roundLower == 1, roundUpper == 1);

            // About one major tick per 30 pixels, more where the labels need it; the labels of
            // a horizontal axis need more room than those stacked along a vertical one.
            int spacing = Math.Max(30, layer.GetLabelMaxExtent());
            int count = (length > 0) ? Math.Max(1, length / spacing) : 5;
            AxisScaler.AxisRange range = scaler.ComputeRange(min, max, count, (scaleType == LogScale) ? 5 : 1);
            minValue = range.Min;
            maxValue = range.Max;
            if (scaleType == LogScale)
                scale.SetLogRange(minValue, maxValue);
            else
                scale.SetLinearRange(minValue, maxValue);

            majorTicks = scaler.GetMajorTicks() ?? new double[0];
            double[] minorTicks = scaler.GetMinorTicks() ?? new double[0];
            tickInfo = new Dictionary<double, TextSpec>();
            List<double> all = new List<double>();
            string autoFormat = AutoLabelFormat();
            foreach (double v in majorTicks)
            {
                if (tickInfo.ContainsKey(v))
                    continue;
                TextSpec info = new TextSpec(v, 0);
                info.SetText(EscapeLabel(FormatLabel(v, autoFormat)));
                tickInfo[v] = info;
                all.Add(v);
            }
            foreach (double v in minorTicks)
            {
                if (tickInfo.ContainsKey(v))
                    continue;
                tickInfo[v] = new TextSpec(v, 1);
                all.Add(v);
            }
            all.Sort();
            ticks = all.ToArray();
        }

        /// <summary>
        /// A leading '-' or '~' in a label marks a minor or hidden tick (TextSpec.SetText), so a
        /// label that starts with one, such as a negative number, is escaped.
        /// </summary>
        private static string EscapeLabel(string label)
        {
            if (!ChartMath.yq(label) && ((label[0] == '-') || (label[0] == '~')))
                return "\\" + label;
            return label;
        }

        /// <summary>
        /// The number or date format for the labels: as many decimals as the
        /// major ticks need, or a date format that fits the tick step.
        /// </summary>
        private string AutoLabelFormat()
        {
            if (scaleType == DateScale)
            {
                double step = (majorTicks.Length > 1) ? majorTicks[1] - majorTicks[0] : (maxValue - minValue);
                if (step >= 360 * 86400.0)
                    return "yyyy";
                if (step >= 28 * 86400.0)
                    return "mmm yyyy";
                if (step >= 86400)
                    return "mmm dd";
                if (step >= 60)
                    return "hh:nn";
                return "hh:nn:ss";
            }
            if (scaleType == LogScale)
                return null;
            int decimals = 0;
            foreach (double v in majorTicks)
                decimals = Math.Max(decimals, DecimalsOf(v));
            return decimals.ToString();
        }

        /// <summary>
        /// The number of decimals that shows v exactly, up to 10.
        /// </summary>
        private static int DecimalsOf(double v)
        {
            for (int d = 0; d < 10; ++d)
            {
                double scaled = v * Math.Pow(10, d);
                if (Math.Abs(scaled - Math.Round(scaled)) <= 1e-7 * Math.Max(1, Math.Abs(scaled)))
                    return d;
            }
            return 10;
        }

        private string FormatLabel(double v, string autoFormat)
        {
            return formatter.Format((autoFormat == null) ? DecimalsOf(v).ToString() : autoFormat, v);
        }

        /////////////////////////////////////////////////////////////////////////
        // Values and positions
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// The position of a value along the axis in pixels from its start.
        /// </summary>
        internal double g(double v)
        {
            return scale.ToPosition(v) * length;
        }

        /// <summary>
        /// The position of a value along the axis, rounded to a pixel.
        /// </summary>
        internal int i(double v)
        {
            return ChartHelpers.ClampToInt(g(v));
        }

        /// <summary>
        /// The value at a position along the axis.
        /// </summary>
        internal double d(double pos)
        {
            if (length <= 0)
                return minValue;
            return scale.ToValue(pos / length);
        }

        /// <summary>
        /// Whether a value lies within the scale.
        /// </summary>
        internal bool j(double v)
        {
            double lo = Math.Min(minValue, maxValue);
            double hi = Math.Max(minValue, maxValue);
            double tolerance = (hi - lo) * 1E-07;
            return (v >= lo - tolerance) && (v <= hi + tolerance);
        }

        /// <summary>
        /// The tick at a value, with its label and flags.
        /// </summary>
        internal TextSpec e(double tick)
        {
            TextSpec info;
            if (!tickInfo.TryGetValue(tick, out info))
            {
                // Not a tick: no tick line and no label.
                info = new TextSpec(tick, 6);
                tickInfo[tick] = info;
            }
            return info;
        }

        /// <summary>
        /// All ticks, major and minor, in ascending order.
        /// </summary>
        internal double[] getTicks()
        {
            return ticks;
        }

        /// <summary>
        /// The levels of the ticks and whether each is minor: {double[] levels, bool[] minor}.
        /// </summary>
        internal object[] ai()
        {
            bool[] minor = new bool[ticks.Length];
            for (int k = 0; k < ticks.Length; ++k)
                minor[k] = e(ticks[k]).HasFlag(1);
            return new object[] { ticks, minor };
        }

        /// <summary>
        /// The first tick.
        /// </summary>
        internal double ad()
        {
            return (majorTicks.Length > 0) ? majorTicks[0] : NoValue;
        }

        /// <summary>
        /// The length of the axis in pixels.
        /// </summary>
        internal int ah()
        {
            return length;
        }

        /// <summary>
        /// Whether the axis runs from its high end; it never does.
        /// </summary>
        internal bool w()
        {
            return false;
        }

        /// <summary>
        /// Whether the axis is vertical on the chart.
        /// </summary>
        internal bool af()
        {
            return layer.IsHorizontal();
        }

        /// <summary>
        /// The side of the axis its labels are on (Chart.Bottom, Left, Top or Right).
        /// </summary>
        internal int aa()
        {
            return layer.GetOrientation();
        }

        /// <summary>
        /// The thickness of the axis in pixels.
        /// </summary>
        internal virtual int ab()
        {
            return layer.GetLineWidth();
        }

        /// <summary>
        /// How far the labels are moved along the axis, in values; they are not moved.
        /// </summary>
        internal double p()
        {
            return 0;
        }

        /// <summary>
        /// How far the ticks are moved along the axis, in values; they are not moved.
        /// </summary>
        internal double t()
        {
            return 0;
        }

        /// <summary>
        /// The table of labels in place of the tick labels; the axis has none.
        /// </summary>
        internal CDMLTable getLabelTable()
        {
            return null;
        }

        /// <summary>
        /// The label at a value.
        /// </summary>
        internal string getLabel(double v)
        {
            TextSpec info;
            if (tickInfo.TryGetValue(v, out info) && (info.GetText() != null))
                return info.GetText();
            return FormatLabel(v, AutoLabelFormat());
        }

        /// <summary>
        /// The label of the tick at a value in the given format, or null when there is no
        /// labelled tick at that value.
        /// </summary>
        internal string b(string format, double v)
        {
            TextSpec info;
            if (!tickInfo.TryGetValue(v, out info) || (info.GetText() == null))
                return null;
            return ChartMath.yq(format) ? info.GetText() : formatter.Format(format, v);
        }

        /// <summary>
        /// Fills the {value} and {label} fields of an image map template for the label at v.
        /// </summary>
        internal string a(string format, double v, int mode)
        {
            if (format == null)
                return null;
            TextTemplate template = new TextTemplate(format, mode);
            string token;
            while ((token = template.ReadDirective()) != null)
            {
                if (token.Equals("value"))
                    template.ReplaceCurrent(formatter.Format(template.CurrentValue(), v));
                else if (token.Equals("label"))
                    template.ReplaceCurrent(getLabel(v));
            }
            return template.SubstituteValues(formatter);
        }

        /// <summary>
        /// Lays the axis out (area null) or draws it, and returns how far it reaches from its
        /// origin.
        /// </summary>
        internal Bounds LayoutAxis(DrawArea area)
        {
            return layer.LayoutAxis(this, area);
        }
    }
}
