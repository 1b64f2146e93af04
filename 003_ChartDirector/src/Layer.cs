using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// A layer of an XYChart: x data shared by its data sets, the data sets with their y values,
    /// data labels and image map settings. The chart hands it on in turns: init when it is added,
    /// getReducedX/getReducedY while the axes are scaled, layoutChart once the scales are fixed,
    /// then paint and postPaint, and onGetHTMLImageMap for the image map. Positions are in pixels
    /// of the chart: x runs from t to t + v, y from u (top) to u + w (bottom).
    /// </summary>
    public abstract class Layer
    {
        private const double NoValue = 1.7E+308;

        /// <summary>
        /// The layer id given by the chart.
        /// </summary>
        internal int p;

        internal XYChart chart;

        /// <summary>
        /// The chart's DrawArea.
        /// </summary>
        internal DrawArea r;

        /// <summary>
        /// The chart's formatter for numbers and dates.
        /// </summary>
        internal ValueFormatter s;

        // The plot area: left, top, and width and height less one.
        internal int t;
        internal int u;
        internal int v;
        internal int w;

        /// <summary>
        /// Whether x and y are swapped (x vertical).
        /// </summary>
        internal bool z;

        /// <summary>
        /// The x values, or null to use the item indexes.
        /// </summary>
        internal double[] al;

        internal int raisedEffect;

        private List<DataSet> dataSets = new List<DataSet>();

        private TextBoxImpl2 dataLabelStyle;

        internal Layer()
        {
        }

        /// <summary>
        /// The number of data sets.
        /// </summary>
        internal int ak
        {
            get { return dataSets.Count; }
        }

        internal virtual void init(int layerId, XYChart c, DrawArea d, ValueFormatter f)
        {
            p = layerId;
            chart = c;
            r = d;
            s = f;
        }

        /////////////////////////////////////////////////////////////////////////
        // Data
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Sets the x values of the layer.
        /// </summary>
        public virtual void setXData(double[] xData)
        {
            al = filterData(xData);
        }

        /// <summary>
        /// Adds a data set of y values.
        /// </summary>
        public virtual DataSet addDataSet(double[] data, int color, string name)
        {
            DataSet ds = new DataSet(filterData(data), (color == -1) ? Chart.DataColor + dataSets.Count : color, name);
            dataSets.Add(ds);
            return ds;
        }

        public virtual DataSet addDataSet(double[] data)
        {
            return addDataSet(data, -1, null);
        }

        internal DataSet getDataSet(int i)
        {
            return ((i >= 0) && (i < dataSets.Count)) ? dataSets[i] : null;
        }

        /// <summary>
        /// A copy of the data with values that are not numbers made NoValue.
        /// </summary>
        internal double[] filterData(double[] data)
        {
            return (data == null) ? null : ChartMath.c((double[])data.Clone(), NoValue);
        }

        internal double getXValue(int i)
        {
            if (al == null)
                return i;
            return ((i >= 0) && (i < al.Length)) ? al[i] : NoValue;
        }

        internal double getYValue(int ds, int i)
        {
            DataSet d = getDataSet(ds);
            return ((d == null) || (i < 0) || (i >= ChartMath.a(d._y))) ? NoValue : d._y[i];
        }

        /// <summary>
        /// The number of items: the length of the longest data set.
        /// </summary>
        internal int ItemCount()
        {
            int n = 0;
            foreach (DataSet d in dataSets)
                n = Math.Max(n, ChartMath.a(d._y));
            return n;
        }

        /////////////////////////////////////////////////////////////////////////
        // Axes and coordinates
        /////////////////////////////////////////////////////////////////////////

        internal Axis getYAxis(int useYAxis)
        {
            return (useYAxis == 1) ? chart.yAxis2() : chart.yAxis();
        }

        internal Axis getYAxis(Axis a)
        {
            return a;
        }

        internal double getExactXCoor(double x)
        {
            return t + chart.xAxis().g(x);
        }

        internal double getExactYCoor(double y, int useYAxis)
        {
            return u + w - getYAxis(useYAxis).g(y);
        }

        internal int getXCoor(double x)
        {
            return ChartHelpers.ClampToInt(getExactXCoor(x));
        }

        internal int getYCoor(double y, int useYAxis)
        {
            return ChartHelpers.ClampToInt(getExactYCoor(y, useYAxis));
        }

        /// <summary>
        /// The x value at an x pixel.
        /// </summary>
        internal double b(double px)
        {
            return chart.xAxis().d(px - t);
        }

        /// <summary>
        /// The y value at a y pixel on the given y axis.
        /// </summary>
        internal double a(double py, int useYAxis)
        {
            return getYAxis(useYAxis).d(u + w - py);
        }

        /// <summary>
        /// Folds min or max values into a running result: the chart scales its axes this way.
        /// </summary>
        internal class ReductionContext
        {
            private bool findMax;

            internal ReductionContext(bool findMax)
            {
                this.findMax = findMax;
            }

            /// <summary>
            /// The smallest (or largest) of current and the limits; NoValue counts as nothing.
            /// </summary>
            internal double reduce(double[] limits, double current)
            {
                if (limits == null)
                    return current;
                foreach (double x in limits)
                {
                    if ((x == NoValue) || double.IsNaN(x))
                        continue;
                    if ((current == NoValue) || (findMax ? x > current : x < current))
                        current = x;
                }
                return current;
            }
        }

        /// <summary>
        /// The range of the x values (the item indexes without x data).
        /// </summary>
        internal virtual double getReducedX(ReductionContext f)
        {
            if (al != null)
                return f.reduce(al, NoValue);
            int n = ItemCount();
            return (n == 0) ? NoValue : f.reduce(new double[] { 0, n - 1 }, NoValue);
        }

        /// <summary>
        /// The range of the y values of the data sets on axis a.
        /// </summary>
        internal virtual double getReducedY(Axis a, ReductionContext f)
        {
            double result = NoValue;
            foreach (DataSet d in dataSets)
                if (getYAxis(d.useYAxis) == a)
                    result = f.reduce(d._y, result);
            return result;
        }

        /////////////////////////////////////////////////////////////////////////
        // Layout and paint
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Takes the plot area from the chart; the axes are scaled by now.
        /// </summary>
        internal virtual void layoutChart()
        {
            PlotArea pa = chart.getPlotArea();
            t = pa.getLeftX();
            u = pa.getTopY();
            v = pa.getWidth() - 1;
            w = pa.getHeight() - 1;
        }

        internal virtual void paint()
        {
        }

        internal virtual void postPaint()
        {
        }

        /////////////////////////////////////////////////////////////////////////
        // Data labels
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Shows a label at each data item with this template, for example "{value|2}".
        /// </summary>
        public virtual void setDataLabelFormat(string formatString)
        {
            if (dataLabelStyle == null)
            {
                dataLabelStyle = new TextBoxImpl2(r);
                dataLabelStyle.setAlignment(Chart.Center);
            }
            dataLabelStyle.setText(formatString);
        }

        internal bool hasDataLabel(int dataSet)
        {
            return dataLabelStyle != null;
        }

        /// <summary>
        /// The label style of an item.
        /// </summary>
        internal TextBoxImpl2 dataLabel(int dataSet, int item)
        {
            return dataLabelStyle;
        }

        internal virtual string getDefaultDataLabel()
        {
            return "{value}";
        }

        /// <summary>
        /// Draws the data label of item (xi, yi) with value v at (x, y).
        /// </summary>
        internal void drawTextLabel(int xi, int yi, double value, TextBoxImpl2 style, int x, int y, int alignment)
        {
            string format = style.getText();
            TextBoxImpl2 label = style.Clone();
            label.setText(formatAttr(ChartMath.yq(format) ? getDefaultDataLabel() : format, xi, yi, value, 0));
            label.setOrigin(x, y, alignment);
            label.paint(r);
        }

        /////////////////////////////////////////////////////////////////////////
        // Templates and image maps
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Fills the fields of a template for item (xi, yi) with value v. mode is the escaping of
        /// TextTemplate (1 HTML, 2 URL).
        /// </summary>
        internal string formatAttr(string template, int xi, int yi, double value, int mode)
        {
            if (template == null)
                return null;
            TextTemplate p = new TextTemplate(template, mode);
            string attr;
            while ((attr = p.ReadDirective()) != null)
                formatAttr(p, attr, xi, yi, value);
            return p.SubstituteValues(s);
        }

        /// <summary>
        /// Replaces one field: xi is the item and yi the data set.
        /// </summary>
        internal virtual void formatAttr(TextTemplate p, string attr, int xi, int yi, double value)
        {
            if (attr.Equals("x"))
                p.ReplaceCurrent(s.Format(p.CurrentValue(), getXValue(xi)));
            else if (attr.Equals("value") || attr.Equals("y"))
                p.ReplaceCurrent(s.Format(p.CurrentValue(), value));
            else
                formatDataSetAttr(p, attr, yi, xi);
        }

        /// <summary>
        /// Replaces the fields about the data set and the item; others are left as they are.
        /// </summary>
        internal void formatDataSetAttr(TextTemplate p, string attr, int dataSet, int item)
        {
            DataSet d = getDataSet(dataSet);
            if (attr.Equals("dataSetName"))
                p.ReplaceCurrent((d == null) ? "" : d.name);
            else if (attr.Equals("dataSet"))
                p.ReplaceCurrent(s.Format(p.CurrentValue(), dataSet));
            else if (attr.Equals("dataItem"))
                p.ReplaceCurrent(s.Format(p.CurrentValue(), item));
            else if (attr.Equals("layerId"))
                p.ReplaceCurrent(s.Format(p.CurrentValue(), this.p));
        }

        /// <summary>
        /// Whether the layer has image map settings of its own; no layer sets any, so the chart's
        /// getHTMLImageMap settings stand.
        /// </summary>
        internal bool hasCustomImageMap()
        {
            return false;
        }

        internal virtual string getDefaultQueryString()
        {
            return "dataSet={dataSet}&x={x}&value={value}";
        }

        /// <summary>
        /// The image map of this layer.
        /// </summary>
        internal string GetHTMLImageMap(string url, string queryFormat, string extraAttr, int offsetX, int offsetY)
        {
            if ((url != null) && url.Equals("{disable}"))
                return null;
            string query = ChartHelpers.ReplaceDefaultPlaceholder(queryFormat, getDefaultQueryString());
            return onGetHTMLImageMap(ChartHelpers.AppendQuery(url, query), extraAttr ?? "", offsetX, offsetY);
        }

        /// <summary>
        /// An area for each item that has one (getImageMap).
        /// </summary>
        internal virtual string onGetHTMLImageMap(string url, string extraAttr, int offsetX, int offsetY)
        {
            StringBuilder buffer = new StringBuilder();
            for (int ds = 0; ds < dataSets.Count; ++ds)
            {
                double[] data = dataSets[ds]._y;
                for (int i = 0; i < ChartMath.a(data); ++i)
                {
                    int[] area = getImageMap(ds, i);
                    if ((area != null) && (data[i] != NoValue))
                        ChartHelpers.AppendAreaElement(buffer, area, offsetX, offsetY, formatAttr(url, i, ds, data[i], 2),
                            formatAttr(extraAttr, i, ds, data[i], 1));
                }
            }
            return buffer.ToString();
        }

        /// <summary>
        /// The area of an item in the image map, or null.
        /// </summary>
        internal virtual int[] getImageMap(int dataSet, int dataItem)
        {
            return null;
        }

        /// <summary>
        /// Fills the query of a dynamic map area of this layer at (x, y): -1 when the id is not
        /// this layer's.
        /// </summary>
        internal virtual int getDynaMap(int id, Hashtable queryDict, double x, double y)
        {
            return -1;
        }

        internal virtual void JSONize(JsonWriter writer, string options)
        {
            writer.BeginObject().WriteIntProperty("id", p).EndObject();
        }
    }
}
