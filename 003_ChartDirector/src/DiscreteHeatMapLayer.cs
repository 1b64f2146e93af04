using System;
using System.Text;

using ChartDirector.Internal;



namespace ChartDirector
{
    /// <summary>
    /// A heat map is a table where a color scale is used to represent the numbers inside. A typical use is 
    /// visualizing the correlation matrix of several variables. Another use is for weather map, where the 
    /// numbers represent the weather conditions (rain, snow, hail) at the various regions.
    /// <para>Note that this layer assumes the x and y values to be discrete, rather than continuous - ie. each
    /// x and y value has a discrete meaning. For example, when plotting a correlation matrix, the x and y 
    /// values are the variables. When plotting a weather map, the x and y values are typically geographic 
    /// locations such as cities. In scenarios that the data is continuous x-y scatter that happens to present 
    /// in the form of a heat map, please use the ContourLayer.</para></summary>
    public class DiscreteHeatMapLayer : Layer
    {
        private Int32[] xCoor;
        private Int32[] yCoor;

        private Double[] data;

        private Int32[] colorData;
        private Int32 cellGap = -1;

        private Boolean directColoring;
        private ColorAxis colorAxisObj;

        internal override void init(Int32 layerId, XYChart c, DrawArea d, ValueFormatter f)
        {
            base.init(layerId, c, d, f);
            colorAxisObj = new ColorAxis(c, d, f);
        }

        internal void SetCellValues(Double[] v)
        {
            data = filterData(v);
        }

        internal override Double getReducedX(Layer.ReductionContext f)
        {
            Double result = base.getReducedX(f);

            DataSet dataSet = getDataSet(0);
            if (dataSet == null || chart.xAxis().getScaleType() == 1) {
                return result;
            }
            Double[] yData = dataSet._y;
            Double[] layerXData = al;

            if ((ArrayUtil.floatSize(layerXData) <= 0) || (ArrayUtil.floatSize(yData) <= 0) || ((ArrayUtil.floatSize(layerXData) - 1) * (ArrayUtil.floatSize(yData) - 1) >= ArrayUtil.floatSize(data))) {
                return result;
            }

            // Calculate left edge - limit for reduction is (3/2 * start_point - end_point / 2)
            Double leftEdge = (layerXData.Length == 1) ? layerXData[0] - 0.5 : (3 * layerXData[0] - layerXData[1]) / 2;

            // Calculate right edge - limit for reduction is (3/2 * end_point - start_point / 2) 
            Double rightEdge = (layerXData.Length == 1) ? layerXData[0] + 0.5 : (3 * layerXData[layerXData.Length - 1] - layerXData[layerXData.Length - 2]) / 2;

            return f.reduce(new Double[] {leftEdge, rightEdge }, result);
        }
        
        internal override Double getReducedY(Axis a, Layer.ReductionContext f)
        {
            Double result = base.getReducedY(a, f);

            DataSet dataSet = getDataSet(0);

            if ((dataSet == null) || ((Object)getYAxis(dataSet.useYAxis) != (Object)getYAxis(a)) || (a.getScaleType() == 1)) {
                return result;
            }
            Double[] yData = dataSet._y;
            Double[] layerXData = al;
            if ((ArrayUtil.floatSize(layerXData) <= 0) || (ArrayUtil.floatSize(yData) <= 0) || ((ArrayUtil.floatSize(layerXData) - 1) * (ArrayUtil.floatSize(yData) - 1) >= ArrayUtil.floatSize(data))) {
                return result;
            }

            // Calculate left edge - limit for reduction is (3/2 * start_point - end_point / 2)
            Double leftEdge = (yData.Length == 1) ? yData[0] - 0.5 : (3 * yData[0] - yData[1]) / 2;

            // Calculate right edge - limit for reduction is (3/2 * end_point - start_point / 2) 
            Double rightEdge = (yData.Length == 1) ? yData[0] + 0.5 : (3 * yData[yData.Length - 1] - yData[yData.Length - 2]) / 2;

            return f.reduce(new Double[] {leftEdge, rightEdge }, result);
        }

        /// <summary>
        /// Specify to use direct colouring instead of colour axis for colouring.
        /// </summary>
        /// <param name="b">Whether to use direct colouring. If true, direct colouring is used. If false, the
        /// colour axis is used to map the data to colours.
        /// </param>
        public virtual void setDirectColoring(Boolean b)
        {
            directColoring = b;
        }

        /// <summary>
        /// Specify to use direct colouring instead of colour axis for colouring.
        /// </summary>
        public virtual void setDirectColoring()
        {
            setDirectColoring(true);
        }

        /// <summary>
        /// Set a gap between adjacent cells in pixels. By default, there is not gap between cells.
        /// </summary>
        public virtual void setCellGap(Int32 gap)
        {
            cellGap = gap;
        }

        /// <summary>
        /// Set the color axis at the specified position.
        /// </summary>
        public virtual ColorAxis setColorAxis(Int32 x, Int32 y, Int32 alignment, Int32 length, Int32 orientation)
        {
            ColorAxis ret = colorAxis();
            ret.setAxisPos(x, y, alignment);
            ret.setLength(length);
            ret.setOrientation(orientation);
            return ret;
        }

        /// <summary>
        /// Gets the color axis object.
        /// </summary> 
        public virtual ColorAxis colorAxis()
        {
            return colorAxisObj;
        }

        internal override void layoutChart()
        {
            base.layoutChart();

            if (!directColoring) {
                Double maxV = ArrayMath.max(data);
                Double minV = ArrayMath.min(data);
                colorAxis().a(minV, maxV);
                colorAxis().aj();
            }
        }

        internal override void paint()
        {
            DataSet dataSet = getDataSet(0);
            Double[] yData = (dataSet == null) ? null : dataSet._y;
            Double[] xData = al;
            if ((ArrayUtil.floatSize(data) <= 0) || (ArrayUtil.floatSize(xData) <= 0) || (ArrayUtil.floatSize(yData) <= 0)) {
                return;
            }

            if ((ArrayUtil.floatSize(xData) - 1) * (ArrayUtil.floatSize(yData) - 1) < data.Length) {
                // case: discrete x-axis and y-axis

                // Compute array of x-coors around cell boundaries. The cell boundaries are between the data 
                // item points.
                xCoor = new Int32[xData.Length + 1];
                if (xCoor.Length == 2) {
                    xCoor[0] = getXCoor(xData[0] - 0.5);
                    xCoor[1] = getXCoor(xData[0] + 0.5);
                } else {
                    xCoor[0] = getXCoor((3 * xData[0] - xData[1]) / 2);
                    for (Int32 i = 1; i < xCoor.Length - 1; ++i) {
                        xCoor[i] = getXCoor((xData[i - 1] + xData[i]) / 2);
                    }
                    xCoor[xCoor.Length - 1] = getXCoor((3 * xData[xCoor.Length - 2] - xData[xCoor.Length - 3]) / 2);
                }

                // Compute array of y-coors around cell boundaries. The cell boundaries are between the data 
                // item points.
                yCoor = new Int32[yData.Length + 1];
                if (yCoor.Length == 2) {
                    yCoor[0] = getYCoor(yData[0] - 0.5, dataSet.useYAxis);
                    yCoor[1] = getYCoor(yData[0] + 0.5, dataSet.useYAxis);
                } else {
                    yCoor[0] = getYCoor((3 * yData[0] - yData[1]) / 2, dataSet.useYAxis);
                    for (Int32 i = 1; i < yCoor.Length - 1; ++i) {
                        yCoor[i] = getYCoor((yData[i - 1] + yData[i]) / 2, dataSet.useYAxis);
                    }
                    yCoor[yCoor.Length - 1] = getYCoor((3 * yData[yCoor.Length - 2] - yData[yCoor.Length - 3]) / 2, dataSet.useYAxis);
                }
            } else {
                // case: continuous x-axis and y-axis

                // Compute array of x-coors around cell boundaries. The cell boundaries are at the data item 
                // x-coordinates.
                xCoor = new Int32[xData.Length];
                for (Int32 i = 0; i < xCoor.Length; ++i) {
                    xCoor[i] = getXCoor(xData[i]);
                }

                // Compute array of y-coors around cell boundaries. The cell boundaries are at the data item 
                // y-coordinates.
                yCoor = new Int32[yData.Length];
                for (Int32 i = 0; i < yCoor.Length; ++i) {
                    yCoor[i] = getYCoor(yData[i], dataSet.useYAxis);
                }
            }
            colorData = new Int32[data.Length];
            ArrayUtil.fill(colorData, -16777216);
            if (directColoring) {
                for (Int32 i = 0; i < colorData.Length; ++i)
                    colorData[i] = (data[i] != Chart.NoValue) ? ArrayUtil.getRGBColor(data[i]) : -16777216;
            } else {
                colorAxis().translateColor(colorData, data, xCoor.Length - 1, false);
            }

            Int32 borderColor = dataSet.borderColor;
            Int32 effect = raisedEffect;
            Int32[] dLeft = new Int32[4];
            for (Int32 yi = 1; yi < yCoor.Length; ++yi)
                for (Int32 dNo = (xCoor.Length - 1) * (yi - 1), xi = 1; (xi < xCoor.Length) && (dNo < data.Length); ++xi, ++dNo)
                    if (data[dNo] != Chart.NoValue) {
                        getRect(dLeft, xi - 1, yi - 1);
                        Int32 color = colorData[dNo];
                        r.SetPaletteColor(color, unchecked((Int32)0xffff0007));
                        r.rect(dLeft[0], dLeft[1], dLeft[2], dLeft[3], borderColor, color, effect);
                    }

            drawTextLayer();
        }

        private void drawTextLayer()
        {
            if (!hasDataLabel(0)) {
                return;
            }

            Int32[] rect = new Int32[4];
            for (Int32 yi = 1; yi < yCoor.Length; ++yi) {
                for (Int32 dNo = (xCoor.Length - 1) * (yi - 1), xi = 1; (xi < xCoor.Length) && (dNo < data.Length); ++xi, ++dNo) {
                    if (data[dNo] != Chart.NoValue) {
                        TextBoxImpl2 txt = dataLabel(0, dNo);
                        if (txt != null) {
                            getRect(rect, xi - 1, yi - 1);
                            Int32 labelX, labelY;
                            switch (txt.p()) {
                                case Chart.Left:
                                case Chart.TopLeft:
                                case Chart.BottomLeft:
                                    labelX = System.Math.Min(rect[0], rect[2]);
                                    break;
                                case Chart.Right:
                                case Chart.TopRight:
                                case Chart.BottomRight:
                                    labelX = System.Math.Max(rect[0], rect[2]);
                                    break;
                                default:
                                    labelX = (rect[0] + rect[2]) / 2;
                                    break;
                            }

                            switch (txt.p()) {
                                case Chart.BottomLeft:
                                case Chart.Bottom:
                                case Chart.BottomRight:
                                    labelY = System.Math.Max(rect[1], rect[3]);
                                    break;
                                case Chart.TopLeft:
                                case Chart.Top:
                                case Chart.TopRight:
                                    labelY = System.Math.Min(rect[1], rect[3]);
                                    break;
                                default:
                                    labelY = (rect[1] + rect[3]) / 2;
                                    break;
                            }

                            r.SetPaletteColor(colorData[dNo], unchecked((Int32)0xffff0007));

                            drawTextLabel(xi - 1, yi - 1, data[dNo], txt, labelX, labelY, txt.p());
                        }
                    }
                }
            }
        }

        internal override void postPaint()
        {
            colorAxis().paint();
        }

        internal override Int32[] getImageMap(Int32 xIndex, Int32 yIndex)
        {
            Int32 maxX = ArrayUtil.floatSize(xCoor) - 1;
            Int32 maxY = ArrayUtil.floatSize(yCoor) - 1;
            if ((xIndex >= 0) && (xIndex < maxX) && (yIndex >= 0) && (yIndex < maxY) && (ArrayUtil.floatGet(data, yIndex * maxX + xIndex, Chart.NoValue) != Chart.NoValue))
                return getRect(new Int32[4], xIndex, yIndex);
            else
                return null;
        }

        private Int32[] getRect(Int32[] v, Int32 xIndex, Int32 yIndex)
        {
            Int32 left = xCoor[xIndex];
            Int32 top = yCoor[yIndex];
            Int32 right = xCoor[xIndex + 1];
            Int32 bottom = yCoor[yIndex + 1];

            if (cellGap != -1) {
                Int32 half = (cellGap + 1) / 2;
                Int32 dx = ArrayUtil.sign(right - left);
                Int32 dy = ArrayUtil.sign(bottom - top);
                left += half * dx;
                right -= (cellGap + 1 - half) * dx;
                top += half * dy;
                bottom -= (cellGap + 1 - half) * dy;
            }

            v[0] = left;
            v[1] = top;
            v[2] = right;
            v[3] = bottom;
            return z ? ChartHelpers.SwapCoordPairs(v) : v;
        }

        internal override void formatAttr(TextTemplate p, String attr, Int32 xi, Int32 yi, Double v)
        {
            Int32 dataItem = yi * (xCoor.Length - 1) + xi;
	        if (attr.Equals("z") || attr.Equals("value")) {
                p.ReplaceCurrent(s.Format(p.CurrentValue(), v));
            } else if (attr.Equals("x")) {
                p.ReplaceCurrent(s.Format(p.CurrentValue(), getXValue(xi)));
            } else if (attr.Equals("y")) {
                p.ReplaceCurrent(s.Format(p.CurrentValue(), getYValue(0, yi)));
            } else if (attr.Equals("x2")) {
                p.ReplaceCurrent(s.Format(p.CurrentValue(), getXValue(xi + 1)));
            } else if (attr.Equals("xMid")) {
                p.ReplaceCurrent(s.Format(p.CurrentValue(), (getXValue(xi) + getXValue(xi + 1)) / 2));
            } else if (attr.Equals("xIndex")) {
                p.ReplaceCurrent(s.Format(p.CurrentValue(), xi));
            } else if (attr.Equals("y2")) {
                p.ReplaceCurrent(s.Format(p.CurrentValue(), getYValue(0, yi + 1)));
            } else if (attr.Equals("yMid")) {
                p.ReplaceCurrent(s.Format(p.CurrentValue(), (getYValue(0, yi) + getYValue(0, yi + 1)) / 2));
            } else if (attr.Equals("yIndex")) {
                p.ReplaceCurrent(s.Format(p.CurrentValue(), yi));
            } else if (attr.Equals("zIndex") || attr.Equals("dataItem")) {
                p.ReplaceCurrent(s.Format(p.CurrentValue(), dataItem));
            } else if (attr.Equals("xLabel") || attr.Equals("x2Label")) {
                Axis xAxis = (attr[1] == 'L') ? chart.xAxis() : chart.xAxis2();
                String s = xAxis.b(p.CurrentValue(), getXValue(xi));
                if (s == null)
                    s = xAxis.b(p.CurrentValue(), (getXValue(xi) + getXValue(xi + 1)) / 2);
                p.ReplaceCurrent(s);
            } else if (attr.Equals("yLabel") || attr.Equals("y2Label")) {
                Axis yAxis = (attr[1] == 'L') ? chart.yAxis() : chart.yAxis2();
                String s = yAxis.b(p.CurrentValue(), getYValue(0, yi));
                if (s == null)
                    s = yAxis.b(p.CurrentValue(), (getYValue(0, yi) + getYValue(0, yi + 1)) / 2);
                p.ReplaceCurrent(s);
            } else
                formatDataSetAttr(p, attr, 0, dataItem);
        }

        internal override String getDefaultQueryString()
        {
            return "x={x}&y={y}&z={z}";
        }

        internal override String getDefaultDataLabel()
        {
            return "{z}";
        }

        internal override String onGetHTMLImageMap(String url, String extraAttr, Int32 offsetX, Int32 offsetY)
        {
            if (ArrayUtil.floatSize(xCoor) <= 0) {
                return "";
            }

            StringBuilder buffer = new StringBuilder();
            Int32[] xCoords = new Int32[4];
            for (Int32 yi = 1; yi < yCoor.Length; ++yi) {
                for (Int32 dNo = (xCoor.Length - 1) * (yi - 1), xi = 1; (xi < xCoor.Length) && (dNo < data.Length); ++xi, ++dNo) {
                    Double v = data[dNo];
                    if (v != Chart.NoValue) {
                        ChartHelpers.AppendAreaElement(buffer, getRect(xCoords, xi - 1, yi - 1), offsetX, offsetY, formatAttr(url, xi - 1, yi - 1, v, 2), formatAttr(extraAttr, xi - 1, yi - 1, v, 1));
                    }
                }
            }
            return buffer.ToString();
        }
    } // DiscreteHeatMapLayer
} // ChartDirector
