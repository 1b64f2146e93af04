using System;
using System.Collections.Generic;
using System.Text;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// A chart with x and y axes and a plot area, on which layers draw their data: contour,
    /// discrete heat map and scatter layers. The x axis is at the bottom and the y axis at the
    /// left; xAxis2 (top) and yAxis2 (right) are drawn when they have a title or marks.
    /// </summary>
    public class XYChart : BaseChart
    {
        private const double NoValue = 1.7E+308;

        private PlotArea plotArea;
        private Axis xAxisObj;
        private Axis yAxisObj;
        private Axis xAxis2Obj;
        private Axis yAxis2Obj;
        private List<Layer> layers = new List<Layer>();
        private int dataSetCount;

        public XYChart(int width, int height)
            : base(width, height, Chart.BackgroundColor, Chart.Transparent, 0)
        {
            plotArea = new PlotArea(this);
            // Until setPlotArea, the plot area leaves room for the axes at the left and bottom.
            plotArea.SetRect(50, 20, of - 80, og - 60);
            xAxisObj = new Axis(this, oh, d);
            yAxisObj = new Axis(this, oh, d);
            xAxis2Obj = new Axis(this, oh, d);
            yAxis2Obj = new Axis(this, oh, d);
            xAxisObj.layer.SetOrientation(Chart.Bottom);
            yAxisObj.layer.SetOrientation(Chart.Left);
            xAxis2Obj.layer.SetOrientation(Chart.Top);
            yAxis2Obj.layer.SetOrientation(Chart.Right);
        }

        /////////////////////////////////////////////////////////////////////////
        // Plot area and axes
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Places the plot area and sets its background, border and grid colors.
        /// </summary>
        public virtual PlotArea setPlotArea(int x, int y, int width, int height, int bgColor, int altBgColor,
            int edgeColor, int hGridColor, int vGridColor)
        {
            plotArea.SetRect(x, y, width, height);
            plotArea.setBackground(bgColor, altBgColor, edgeColor);
            plotArea.setGridColor(hGridColor, vGridColor);
            return plotArea;
        }

        public virtual PlotArea getPlotArea()
        {
            return plotArea;
        }

        public virtual Axis xAxis()
        {
            return xAxisObj;
        }

        public virtual Axis yAxis()
        {
            return yAxisObj;
        }

        public virtual Axis xAxis2()
        {
            return xAxis2Obj;
        }

        public virtual Axis yAxis2()
        {
            return yAxis2Obj;
        }

        /////////////////////////////////////////////////////////////////////////
        // Layers
        /////////////////////////////////////////////////////////////////////////

        private T AddLayer<T>(T layer) where T : Layer
        {
            layer.init(layers.Count, this, oh, d);
            layers.Add(layer);
            return layer;
        }

        /// <summary>
        /// Adds a contour layer. The z values are either on a grid (one per x and y pair, row by
        /// row) or at scattered points (x, y and z of the same length).
        /// </summary>
        public virtual ContourLayer addContourLayer(double[] xData, double[] yData, double[] zData)
        {
            ContourLayer layer = AddLayer(new ContourLayer());
            layer.setXData(xData);
            layer.addDataSet(yData);
            layer.setZData(zData);
            return layer;
        }

        /// <summary>
        /// Adds a discrete heat map: data holds the cells row by row, xCount cells in a row. The
        /// cells sit at x = 0, 1, ... and y = 0, 1, ...
        /// </summary>
        public virtual DiscreteHeatMapLayer addDiscreteHeatMapLayer(double[] data, int xCount)
        {
            DiscreteHeatMapLayer layer = AddLayer(new DiscreteHeatMapLayer());
            int n = ChartMath.a(data);
            if ((xCount > 0) && (n > 0))
            {
                double[] xData = new double[xCount];
                for (int i = 0; i < xCount; ++i)
                    xData[i] = i;
                double[] yData = new double[(n + xCount - 1) / xCount];
                for (int i = 0; i < yData.Length; ++i)
                    yData[i] = i;
                layer.setXData(xData);
                layer.addDataSet(yData);
            }
            layer.SetCellValues(data);
            return layer;
        }

        /// <summary>
        /// Adds a scatter layer: a symbol at each (x, y). -1 colors take the next data color and
        /// the line color.
        /// </summary>
        public virtual ScatterLayer addScatterLayer(double[] xData, double[] yData, string name, int symbol, int symbolSize,
            int fillColor, int edgeColor)
        {
            ScatterLayer layer = AddLayer(new ScatterLayer());
            layer.setXData(xData);
            int color = (fillColor == -1) ? Chart.DataColor + dataSetCount : fillColor;
            ++dataSetCount;
            layer.addDataSet(yData, color, name).setDataSymbol(symbol, symbolSize, color, edgeColor);
            return layer;
        }

        /////////////////////////////////////////////////////////////////////////
        // Layout and paint
        /////////////////////////////////////////////////////////////////////////

        internal override void onLayoutContents()
        {
            int left = plotArea.getLeftX();
            int top = plotArea.getTopY();
            int right = left + plotArea.getWidth() - 1;
            int bottom = top + plotArea.getHeight() - 1;
            xAxisObj.layer.SetBase(left, bottom, 0);
            xAxis2Obj.layer.SetBase(left, top, 0);
            yAxisObj.layer.SetBase(left, bottom, 0);
            yAxis2Obj.layer.SetBase(right, bottom, 0);
            xAxisObj.SetLength(right - left);
            xAxis2Obj.SetLength(right - left);
            yAxisObj.SetLength(bottom - top);
            yAxis2Obj.SetLength(bottom - top);

            // The axes cover the data of the layers: each layer gives its range.
            Layer.ReductionContext minContext = new Layer.ReductionContext(false);
            Layer.ReductionContext maxContext = new Layer.ReductionContext(true);
            double xMin = NoValue;
            double xMax = NoValue;
            foreach (Layer layer in layers)
            {
                xMin = minContext.reduce(new double[] { layer.getReducedX(minContext) }, xMin);
                xMax = maxContext.reduce(new double[] { layer.getReducedX(maxContext) }, xMax);
            }
            xAxisObj.a(xMin, xMax);
            xAxis2Obj.a(xMin, xMax);
            foreach (Axis axis in new Axis[] { yAxisObj, yAxis2Obj })
            {
                double yMin = NoValue;
                double yMax = NoValue;
                foreach (Layer layer in layers)
                {
                    yMin = minContext.reduce(new double[] { layer.getReducedY(axis, minContext) }, yMin);
                    yMax = maxContext.reduce(new double[] { layer.getReducedY(axis, maxContext) }, yMax);
                }
                axis.a(yMin, yMax);
            }
            xAxisObj.aj();
            xAxis2Obj.aj();
            yAxisObj.aj();
            yAxis2Obj.aj();

            foreach (Layer layer in layers)
                layer.layoutChart();

            // The legend has an entry for each named data set, in the order they were added.
            LegendBox legend = getLegend();
            if (legend != null)
            {
                int order = 0;
                foreach (Layer layer in layers)
                    for (int i = 0; i < layer.ak; ++i)
                    {
                        DataSet ds = layer.getDataSet(i);
                        if (!ChartMath.yq(ds.name))
                            legend.a(order++, new LabelTemplate(ds.name), ds.color, 0, null);
                    }
            }
        }

        internal override void onPaintContents(int origin)
        {
            int left = plotArea.getLeftX();
            int top = plotArea.getTopY();
            int width = plotArea.getWidth();
            int height = plotArea.getHeight();
            int bottom = top + height - 1;

            plotArea.PaintBackground(oh);
            DrawMarks(left, bottom, width, height, false);

            // The layers draw inside the plot area.
            oh.setClipRect(left, top, left + width - 1, bottom);
            foreach (Layer layer in layers)
                layer.paint();
            oh.setClipRect(0, 0, of - 1, og - 1);

            DrawMarks(left, bottom, width, height, true);
            plotArea.PaintBorder(oh);

            xAxisObj.LayoutAxis(oh);
            yAxisObj.LayoutAxis(oh);
            if (xAxis2Obj.layer.HasVisibleContent())
                xAxis2Obj.LayoutAxis(oh);
            if (yAxis2Obj.layer.HasVisibleContent())
                yAxis2Obj.LayoutAxis(oh);

            foreach (Layer layer in layers)
                layer.postPaint();
        }

        /// <summary>
        /// Draws the mark lines of the axes across the plot area, those in front or behind.
        /// </summary>
        private void DrawMarks(int left, int bottom, int width, int height, bool inFront)
        {
            foreach (Axis axis in new Axis[] { yAxisObj, yAxis2Obj })
                axis.layer.DrawMarksHorizontal(oh, axis, left, bottom, width - 1, 0, 0, inFront, false);
            foreach (Axis axis in new Axis[] { xAxisObj, xAxis2Obj })
                axis.layer.DrawMarksVertical(oh, axis, left, bottom, height - 1, 0, 0, inFront, false);
        }

        internal override string onGetHTMLImageMap(string url, string queryFormat, string extraAttr, int offsetX, int offsetY)
        {
            // Layers drawn later lie on top, so their areas come first.
            StringBuilder buffer = new StringBuilder();
            for (int i = layers.Count - 1; i >= 0; --i)
                buffer.Append(layers[i].GetHTMLImageMap(url, queryFormat, extraAttr, offsetX, offsetY));
            return buffer.ToString();
        }

        internal override object getProperty(int id)
        {
            switch (id)
            {
                case 514:
                    return plotArea.getTopY() + plotArea.getHeight();
                case 516:
                    return plotArea.getLeftX();
                case 518:
                    return plotArea.getLeftX() + plotArea.getWidth();
                case 520:
                    return plotArea.getTopY();
                default:
                    return base.getProperty(id);
            }
        }
    }
}
