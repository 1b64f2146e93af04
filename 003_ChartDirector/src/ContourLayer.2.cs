using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ChartDirector
{
    /// <summary>
    /// A ContourLayer represents a contour layer drawn using the chart's Z-axis data.
    /// </summary>
    public class ContourLayer : Layer
    {
        // Z bound value meaning "use the data limit"
        private const double AutoZBound = -1.7e-100;

        // Marker for a grid position that has no valid coordinate
        private const int NullCoor = -2147483647;

        //
        // Init the layer
        //
        internal override void init(int layerId, XYChart c, DrawArea d, ChartDirector.Internal.ChartRenderer chartMetrics)
        {
            base.init(layerId, c, d, chartMetrics);
            colorAxis_ = new ColorAxis(c, d, chartMetrics);

            dynamicLayerId_ = (int)ChartDirector.Internal.ArrayUtil.a();
        }

        //
        // Public methods
        //

        /// <summary>
        /// Sets the Z-data to create the contour. You may specify the Z-values as an array matching the 
        /// X and Y array used in the chart.
        /// </summary>
        /// <param name="zData">The Z-Data for the contour.</param>
        public virtual void setZData(double[] zData)
        {
            data = c(zData);
        }

        /// <summary>
        /// Sets the lower and upper limits for the Z-axis, which will be used to color the Z-axis.
        /// If not given, the upper and lower limits are determined by the Z-axis data.
        /// </summary>
        /// <param name="minZ">The lower limit of the Z-axis. If this is the only parameter specified, the upper limit is determined by the Z-axis data.</param>
        /// <param name="maxZ">The upper limit of the Z-axis.</param>
        public virtual void setZBounds(double minZ, double maxZ)
        {
            minZ_ = minZ;
            maxZ_ = maxZ;
            if ((minZ_ != Chart.NoValue) && (maxZ_ != Chart.NoValue) && (minZ_ != AutoZBound) && (maxZ_ != AutoZBound) && (maxZ_ < minZ_))
            {
                ChartDirector.Internal.ArrayUtil.a(ref minZ_, ref maxZ_); 
            }
        }


        /// <summary>
        /// Overloaded method.
        /// </summary>
        public virtual void setZBounds(double minZ)
        {
            setZBounds(minZ, AutoZBound);
        }

        /// <summary>
        /// Overloaded method.
        /// </summary>
        public virtual void setZBounds()
        {
            setZBounds(AutoZBound, AutoZBound);
        }

        /// <summary>
        /// Sets whether smooth color gradient should be used to fill the contour areas.
        /// </summary>
        /// <param name="b">true to use smooth color gradient, false to use solid color for each area.</param>
        public virtual void setSmoothInterpolation(bool b)
        {
            smooth_ = b;
        }

        /// <summary>
        /// Draw the contour lines in the specified color.
        /// </summary>
        /// <param name="contourColor">The color used to draw the contour lines.
        /// Set to Chart.Transparent (0xff000000) to hide the contour lines.</param>
        /// <param name="minorContourColor">The color used to draw sub-ordinate contour lines.</param> 
        public virtual void setContourColor(int contourColor, int minorContourColor)
        {
            if (minorContourColor == -1)
                minorContourColor = contourColor;

            if (contourColor != -1)
                contourColor_ = contourColor;

            if (minorContourColor != -1)
                minorContourColor_ = minorContourColor;
        }


        /// <summary>
        /// Overloaded method.
        /// </summary>
        public virtual void setContourColor(int contourColor)
        {
            setContourColor(contourColor, -1);
        }

        /// <summary>
        /// Draw the contour lines in the specified width in pixels.
        /// </summary>
        /// <param name="contourWidth">The line width (in pixels) used to draw 
        /// the contour lines.</param>
        /// <param name="minorContourWidth">The line width (in pixels) used to 
        /// draw sub-ordinate contour lines.</param>
        public virtual void setContourWidth(int contourWidth, int minorContourWidth)
        {
            if (minorContourWidth == -1)
                minorContourWidth = contourWidth;

            if (contourWidth >= 0)
                contourWidth_ = contourWidth;

            if (minorContourWidth >= 0)
                minorContourWidth_ = minorContourWidth;
        }


        /// <summary>
        /// Overloaded method.
        /// </summary>
        public virtual void setContourWidth(int contourWidth)
        {
            setContourWidth(contourWidth, -1);
        }

        /// <summary>
        /// Whether the contour lines need to be drawn accurately at the specific Z values.
        /// </summary>
        /// <param name="contour">Whether the contour lines are drawn at the specified Z values.</param>
        /// <param name="markContour">Whether the color scale marks are drawn at the specified Z values.</param>
        public virtual void setExactContour(bool contour, bool markContour)
        {
            exactContour_ = contour;
            exactColorScaleMark_ = markContour;
        }


        /// <summary>
        /// Overloaded method.
        /// </summary>
        public virtual void setExactContour(bool contour)
        {
            setExactContour(contour, contour);
        }

        /// <summary>
        /// Overloaded method.
        /// </summary>
        public virtual void setExactContour()
        {
            setExactContour(true, true);
        }

        //
        // Get the mutable label text box
        //
        private TextBoxImpl2 getActiveContourLabelText()
        {
            if (activeContourLabelText_ == null)
            {
                activeContourLabelText_ = new TextBoxImpl2(base.r);
                activeContourLabelText_.setMargin(1);
                activeContourLabelText_.setAlignment(5);
                activeContourLabelText_.setCompactMode(ChartDirector.Internal.Alignment.d);
            }

            return activeContourLabelText_;
        }

        /// <summary>
        /// Sets the Contour label format and font.
        /// </summary>
        /// <param name="formatString">Format string</param>
        public virtual void setContourLabelFormat(string formatString)
        {
            getActiveContourLabelText().setText(formatString);
        }

        /// <summary>
        /// Sets the contour label style.
        /// </summary>
        /// <param name="font">Font name</param>
        /// <param name="fontSize">Font size in points</param>
        /// <param name="fontColor">Font color</param>
        /// <returns>A TextBox object representing the mark format.</returns>
        public virtual TextBox setContourLabelStyle(string font, double fontSize, int fontColor)
        {
            TextBoxImpl2 ret = getActiveContourLabelText();
            ret.setFontStyle(font);
            ret.setFontSize(fontSize);
            ret.setFontColor(fontColor);
            return ret;
        }


        /// <summary>
        /// Overloaded method.
        /// </summary>
        public virtual TextBox setContourLabelStyle(string font, double fontSize)
        {
            return setContourLabelStyle(font, fontSize, unchecked((int)0xffff0002));
        }

        /// <summary>
        /// Overloaded method.
        /// </summary>
        public virtual TextBox setContourLabelStyle(string font)
        {
            return setContourLabelStyle(font, 8, unchecked((int)0xffff0002));
        }

        /// <summary>
        /// Overloaded method.
        /// </summary>
        public virtual TextBox setContourLabelStyle()
        {
            return setContourLabelStyle("normal", 8, unchecked((int)0xffff0002));
        }

        /// <summary>
        /// Adds a custom contour to the layer. You may call this
        /// method multiple times to add multiple custom contours.
        /// </summary>
        /// <param name="z">The Z data value for the contour.</param>
        /// <param name="contourColor">The color of the contour line</param>
        /// <param name="contourWidth">The width of the contour line</param>
        /// <param name="contourLabel">The label of the contour line</param>
        /// <param name="font">Font name.</param>
        /// <param name="fontSize">Font size in points</param>
        /// <param name="fontColor">Font color</param>
        /// <returns>A Mark object representing the contour.</returns>
        public virtual Mark addCustomContour(double z, int contourColor, int contourWidth,
            string contourLabel, string font, double fontSize, int fontColor)
        {
            Mark m = new Mark(base.r, colorAxis());
            m.setMargin(1);
            m.setAlignment(5);
            m.setCompactMode(ChartDirector.Internal.Alignment.d);
            m.setValue(z);
            m.setMarkColor(contourColor, fontColor);
            m.setLineWidth(contourWidth);
            m.setText(contourLabel);
            m.setFontStyle(font);
            m.setFontSize(fontSize);
            customContourList.Add(m);

            return m;
        }


        /// <summary>
        /// Overloaded method.
        /// </summary>
        public virtual Mark addCustomContour(double z, int contourColor, int contourWidth,
            string contourLabel, string font, int fontSize)
        {
            return addCustomContour(z, contourColor, contourWidth, contourLabel, font, fontSize,
                unchecked((int)0xffff0002));
        }

        /// <summary>
        /// Overloaded method.
        /// </summary>
        public virtual Mark addCustomContour(double z, int contourColor, int contourWidth,
            string contourLabel, string font)
        {
            return addCustomContour(z, contourColor, contourWidth, contourLabel, font, 8, unchecked((int)0xffff0002));
        }

        /// <summary>
        /// Overloaded method.
        /// </summary>
        public virtual Mark addCustomContour(double z, int contourColor, int contourWidth,
            string contourLabel)
        {
            return addCustomContour(z, contourColor, contourWidth, contourLabel, "normal", 8,
                unchecked((int)0xffff0002));
        }

        /// <summary>
        /// Sets the anti-clutter threshold for rectilinear contour labelling method, or the
        /// minimum contour length for iso-line labelling method.
        /// </summary>
        /// <param name="labelSpacing">The minimum spacing in pixels between contour labels to 
        /// prevent crowding.</param>
        /// <param name="minContourLen">The minimum contour length for a contour to be labelled.</param>
        public virtual void setContourLabelSpacing(int labelSpacing, int minContourLen)
        {
            labelSpacing_ = labelSpacing;
            minContourLen_ = minContourLen;
        }

        //
        // Get the Z value of a data point
        //
        private double getZ(int xIndex, int yIndex)
        {
            return gridData[xIndex + yIndex * (v + 1)];
        }

        //
        // Determine if a point is within the plot area.
        //
        private bool isWithinChart(double xIndex, double yIndex)
        {
            return ChartDirector.Internal.ArrayUtil.b(0d, xIndex, (double)v) && ChartDirector.Internal.ArrayUtil.b(0d, yIndex, (double)w) && ChartDirector.Internal.ArrayUtil.a((Array)gridData) > 0;
        }

        /// <summary>
        /// Gets the Z value of a pixel in the contour plot area.
        /// </summary>
        /// <param name="pixelX">The x coordinate of the pixel.</param>
        /// <param name="pixelY">The y coordinate of the pixel.</param>
        /// <returns>
        /// The Z value of the given pixel, or Chart.NoValue if the coordinates are outside
        /// the grid.
        /// </returns>
        public virtual double getZAtPixel(int pixelX, int pixelY)
        {
            // Offset to top left corner of plot area.
            pixelX -= t;
            pixelY -= u;

            if (!isWithinChart(pixelX, pixelY))
                return Chart.NoValue;
            else
                return getZ(pixelX, pixelY);
        }

        /// <summary>
        /// Gets the cross-section of the Z-data on a given line on the plot area.
        /// </summary>
        /// <param name="x0">The x coordinate of the starting point of the line.</param>
        /// <param name="y0">The y coordinate of the starting point of the line.</param>
        /// <param name="x1">The x coordinate of the ending point of the line.</param>
        /// <param name="y1">The y coordinate of the ending point of the line.</param>
        /// <returns>The cross-section as an array of Z-values.</returns>
        public virtual double[] getCrossSection(int x0, int y0, int x1, int y1)
        {
            bool swapXY = Math.Abs(y0 - y1) > Math.Abs(x0 - x1);
            if (swapXY)
            {
                ChartDirector.Internal.ArrayUtil.a(ref x0, ref y0);
                ChartDirector.Internal.ArrayUtil.a(ref x1, ref y1);
            }

            double[] ret = new double[Math.Abs(x1 - x0) + 1];
            double deltaX = ChartDirector.Internal.ArrayUtil.d((double)(x1 - x0));

            double deltaY = (deltaX != 0) ? deltaX * (y1 - y0) / (x1 - x0) : 0;
            double xIndex = x0;
            double yIndex = y0;

            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = swapXY ? getZAtPixel(yIndex, xIndex) : getZAtPixel(xIndex, yIndex);
                xIndex += deltaX;
                yIndex += deltaY;
            }

            return ret;
        }

        /// <summary>
        /// Gets the Z value of a given data point on the chart.
        /// </summary>
        /// <param name="x">The x axis value of the data point.</param>
        /// <param name="y">The y axis value of the data point.</param>
        /// <returns>The Z axis value of the given data point.</returns>
        public virtual double getZAtValue(double x, double y)
        {
            return getZAtPixel(getExactXCoor(x), getExactYCoor(y, c(getDataSet(0).i)));
        }

        //
        // Get the z value of a point given the pixel x, y location
        //
        private double getZAtPixel(double pixelX, double pixelY)
        {
            // Offset to top left corner of plot area.
            pixelX -= t;
            pixelY -= u;

            if (!isWithinChart(pixelX, pixelY))
            {
                // Might be a little bit outside the chart due to rounding
                if ((pixelX < 0) && (pixelX >= -0.001))
                    pixelX = 0;
                else if ((pixelX > v) && (pixelX <= v + 0.001))
                    pixelX = v;

                if ((pixelY < 0) && (pixelY >= -0.001))
                    pixelY = 0;
                else if ((pixelY > w) && (pixelY <= w + 0.001))
                    pixelY = w;

                // Still outside the chart?
                if (!isWithinChart(pixelX, pixelY))
                    return Chart.NoValue;
            }

            //  i   i+1
            // (0, 0) (1, 0)  j
            // (0, 1) (1, 1)  j+1
            int i = (int)Math.Floor(pixelX);
            int j = (int)Math.Floor(pixelY);

            double left = pixelX - i;
            double bottom = pixelY - j;

            double pointI = getZ(i, j);

            // Handle the break cases first as they are likely to comprise a majority of the pixels
            if ((left == 0) && (bottom == 0))
                return pointI;

            double pointI1 = (i >= v) ? Chart.NoValue : getZ(i + 1, j);
            double pointJ1 = (j >= w) ? Chart.NoValue : getZ(i, j + 1);
            double pointI1J1 = (i >= v) || (j >= w) ? Chart.NoValue :
                getZ(i + 1, j + 1);

            //
            // Get the non-Chart.NoValue points, with their respective relative offsets.
            //
            int[] offsetArray = { 0, 1, 2, 3 };
            double[] pointArray = { pointI, pointI1, pointJ1, pointI1J1 };

            int nonNullPQ = 0;
            for (int noNullPQ = 0; noNullPQ < pointArray.Length; ++noNullPQ)
            {
                if (pointArray[noNullPQ] != Chart.NoValue)
                {
                    pointArray[nonNullPQ] = pointArray[noNullPQ];
                    offsetArray[nonNullPQ++] = offsetArray[noNullPQ];
                }
            }

            if (nonNullPQ == 4)
            {
                //
                // Bilinear interpolation when all four corners are valid
                //
                return (left * bottom * (pointI - pointJ1 - pointI1 + pointI1J1)) + (left * (pointI1 - pointI)) +
                    (bottom * (pointJ1 - pointI)) + pointI;
            }

            if (nonNullPQ == 3)
            {
                //
                // Triangular interpolation when one corner is Chart.NoValue
                //
                double y0 = offsetArray[0] % 2;
                double x0 = offsetArray[0] / 2;
                double y1 = offsetArray[1] % 2;
                double x1 = offsetArray[1] / 2;
                double y2 = offsetArray[2] % 2;
                double x2 = offsetArray[2] / 2;

                double det = (x1 - x2) * (y0 - y2) + (y2 - y1) * (x0 - x2);
                double f0 = ((x1 - x2) * (left - y2) + (y2 - y1) * (bottom - x2)) / det;
                double f1 = ((x2 - x0) * (left - y2) + (y0 - y2) * (bottom - x2)) / det;
                double f2 = 1 - f0 - f1;

                return (f0 < 0) || (f1 < 0) || (f2 < 0) ? Chart.NoValue :
                    (f0 * pointArray[0]) + (f1 * pointArray[1]) + (f2 * pointArray[2]);
            }

            if (nonNullPQ == 2)
            {
                //
                // Linearly interpolate between 2 points
                //
                if ((offsetArray[0] == 0) && (offsetArray[1] == 1) && (bottom == 0))
                    return pointArray[0] * (1 - left) + pointArray[1] * left;
                else if ((offsetArray[0] == 0) && (offsetArray[1] == 2) && (left == 0))
                    return pointArray[0] * (1 - bottom) + pointArray[1] * bottom;
            }
            else if ((nonNullPQ == 1) && (left == 0) && (bottom == 0))
                return pointArray[0];

            //
            // Otherwise return unknown
            //
            return Chart.NoValue;
        }

        /// <summary>
        /// Configures the color axis for the contour layer.
        /// </summary>
        /// <param name="x">The x position of the color axis.</param>
        /// <param name="y">The y position of the color axis.</param>
        /// <param name="alignment">The alignment of the color axis.</param>
        /// <param name="length">The pixel length of the color axis.</param>
        /// <param name="orientation">The orientation of the color axis.</param>
        /// <returns>A ColorAxis object representing the color axis.</returns>
        public virtual ColorAxis setColorAxis(int x, int y, int alignment, int length, int orientation)
        {
            ColorAxis ret = colorAxis();
            ret.setAxisPos(x, y, alignment);
            ret.setLength(length);
            ret.a(orientation);
            return ret;
        }

        /// <summary>
        /// Gets the color axis used by the contour layer.
        /// </summary>
        /// <returns>A ColorAxis object representing the color axis.</returns>
        public virtual ColorAxis colorAxis()
        {
            return colorAxis_;
        }

        //
        // Compute the layout of this layer. Note that the project XY coordinates of the datapoints
        // are only available after initialization and after the axis scaling is set.
        //
        internal override void layoutChart()
        {
            base.layoutChart();

            //
            // Compute the contourGrid based on the zData and x/yData
            //
            computeContourGrid();

            //
            // Obtain the min/max z
            //
            dataMax_ = ArrayMath.c(gridData);
            dataMin_ = ArrayMath.b(gridData);

            //
            // Handle minZ and maxZ
            //
            bool gridDataIsConstant = false;

            if (dataMax_ >= dataMin_)
            {
                double z0 = 1.69e308;
                double z1 = -1.69e308;
                if (maxZ_ != Chart.NoValue)
                    z0 = (maxZ_ == AutoZBound) ? ArrayMath.c(data) : Math.Max(-1.69e308, maxZ_);

                if (minZ_ != Chart.NoValue)
                    z1 = (minZ_ == AutoZBound) ? ArrayMath.b(data) : Math.Min(1.69e308, minZ_);

                if (z0 < z1)
                {
                    if (maxZ_ == AutoZBound)
                        z0 = z1;
                    else
                        z1 = z0;
                }

                if ((dataMax_ > z0) || (dataMin_ < z1))
                {
                    //
                    // Clip the data at z0 and z1
                    //
                    for (int i = 0; i < gridData.Length; ++i)
                    {
                        double z = gridData[i];
                        if (z != Chart.NoValue)
                        {
                            if (z > z0)
                                gridData[i] = z0;
                            else if (z < z1)
                                gridData[i] = z1;
                        }
                    }

                    dataMax_ = ChartDirector.Internal.ArrayUtil.c(z1, dataMax_, z0);
                    dataMin_ = ChartDirector.Internal.ArrayUtil.c(z1, dataMin_, z0);

                    if (gridDataIsConstant = (dataMin_ == dataMax_))
                        colorAxis().a(z1, z0);
                }
            }

            //
            // Otherwise the color axis range is the data range.
            //
            if (!gridDataIsConstant)
                colorAxis().a(dataMin_, dataMax_);

            // Note: we need to call autoScale now for the color axis because it must be autoScaled before we
            // can get its labels.
            colorAxis().ac();
        }

        //
        // Compute the smooth contour grid based on the true (x, y, z) data and the grid size
        // specified
        //
        private void computeContourGrid()
        {
            DataSet ds = getDataSet(0);
            if (ds == null)
                return;
            double[] yData = ds.e;

            //
            // Handle the error conditions where the layer is not possible to draw
            //
            if ((ChartDirector.Internal.ArrayUtil.a((Array)yData) == 0) || (ChartDirector.Internal.ArrayUtil.a((Array)data) == 0))
                return;

            // Sanitize the x, y and z data arrays
            ChartDirector.Internal.GeometryUtil.a(ref al, ref yData, ref data);        

            //
            // Project the data points into grid points
            //
            gridData = new double[(v + 1) * (w + 1)];
            ChartDirector.Internal.ArrayUtil.a(gridData, Chart.NoValue);

            //
            // If the x and y values cannot form a full grid with the z values, the data are
            // treated as scattered points. Otherwise they are treated as a grid.
            //
            if ((long)ChartDirector.Internal.ArrayUtil.a((Array)al) * (long)yData.Length > data.Length)
            {
                //
                // Scattered points
                //
                int nPoints = Math.Min(al.Length, Math.Min(yData.Length, data.Length));

                int[] dataX = new int[nPoints];
                int[] dataY = new int[nPoints];
                double[] dataZ = new double[nPoints];

                int k = 0;
                for (int i = 0; i < nPoints; ++i)
                {
                    if ((al[i] != Chart.NoValue) && (yData[i] != Chart.NoValue) && (data[i] != Chart.NoValue))
                    {
                        dataX[k] = (int)Math.Round(16d * (getExactXCoor(al[i]) - t));
                        dataY[k] = (int)Math.Round(16d * (getExactYCoor(yData[i], ds.i) - u));
                        dataZ[k] = data[i];
                        ++k;
                    }
                }

                ChartDirector.Internal.ScatteredPointGridder linearInterpolate = new ChartDirector.Internal.ScatteredPointGridder(dataX, dataY, k);
                linearInterpolate.a(dataZ, gridData, v + 1, 16, smooth_);
            }
            else
            {
                //
                // Grid data
                //
                bool xyUniformGrid = (ChartDirector.Internal.ArrayUtil.a((Array)al) == 0); // No x data, use the x index
                int xGridSize = xyUniformGrid ? data.Length / yData.Length : al.Length;
                int yGridSize = (xGridSize == 0) ? 0 : Math.Min(yData.Length, data.Length / xGridSize);

                if ((xGridSize == 0) || (yGridSize == 0))
                    return;

                int[] xSnap = new int[xGridSize];
                int[] ySnap = new int[yGridSize];
                bool needLinearInterpolate = false;

                for (int xIndex = 0; xIndex < xGridSize; ++xIndex)
                {
                    double val = xyUniformGrid ? xIndex : al[xIndex];
                    if (val != Chart.NoValue)
                        xSnap[xIndex] = (int)Math.Round(16d * (getExactXCoor(val) - t));
                    else
                    {
                        needLinearInterpolate = true;
                        xSnap[xIndex] = NullCoor;
                    }
                }

                for (int yIndex = 0; yIndex < yGridSize; ++yIndex)
                    if (yData[yIndex] != Chart.NoValue)
                        ySnap[yIndex] = (int)Math.Round(16d * (getExactYCoor(yData[yIndex], ds.i) - u));
                    else
                    {
                        needLinearInterpolate = true;
                        ySnap[yIndex] = NullCoor;
                    }

                int totalGridSize = xGridSize * yGridSize;
                if (!needLinearInterpolate)
                    for (int j = 0; j < totalGridSize; ++j)
                        if (data[j] == Chart.NoValue)
                        {
                            needLinearInterpolate = true;
                            break;
                        }

                //
                // For arbitrary X or Y axis (not uniformly spaced), or for grid with null values, we need to
                // use linear interpolation to determine the grid points.
                //
                if (needLinearInterpolate || !isAscending(al) || !isAscending(yData))
                {
                    int[] xList = new int[totalGridSize];
                    int[] yList = new int[totalGridSize];
                    double[] zList = new double[totalGridSize];
                    int pointCount = 0;

                    for (int j = 0; j < yGridSize; ++j)
                    {
                        if (ySnap[j] != NullCoor)
                        {
                            int tmp = j * xGridSize;
                            for (int i = 0; i < xGridSize; ++i)
                                if ((xSnap[i] != NullCoor) && (data[tmp + i] != Chart.NoValue))
                                {
                                    xList[pointCount] = xSnap[i];
                                    yList[pointCount] = ySnap[j];
                                    zList[pointCount++] = data[tmp + i];
                                }
                        }
                    }

                    ChartDirector.Internal.ScatteredPointGridder linearInterpolate = new ChartDirector.Internal.ScatteredPointGridder(xList, yList, pointCount);
                    linearInterpolate.a(zList, gridData, v + 1, 16, smooth_);
                }
                else
                {
                    //
                    // The axis and the data grid are all fully ascending and there is no null data, so we use the simpler
                    // ordered dual linear interpolation method (which is much faster)
                    //
                    ChartDirector.Internal.TriangleGridder dualLinearInterpolate = new ChartDirector.Internal.TriangleGridder();
                    dualLinearInterpolate.a(xSnap, ySnap, data, gridData, v + 1, 16, smooth_);
                }
            }
        }

        //
        // Determine if the contour layer is drawable
        //
        private bool isDrawable()
        {
            return (ak > 0) && (ChartDirector.Internal.ArrayUtil.a((Array)data) != 0) && (ChartDirector.Internal.ArrayUtil.a((Array)gridData) != 0);
        }

        //
        // Draw the contours
        //
        internal override void paint()
        {
            if (!isDrawable())
                return;

            DataSet ds = getDataSet(0);

            //
            // Draw the contour layer
            //
            ColorAxis cax = colorAxis();

            int[] color = new int[gridData.Length];

            ChartDirector.Internal.ArrayUtil.a(color, unchecked((int)0xff000000));

            cax.a(color, gridData, v + 1, z);

            base.r.DrawPixelRow(color, (z ? w : v) + 1, z ? u : t, z ? t : u);

            //
            // Draw the contours on top of the contour layer
            //
            drawContours();
        }

        //
        // Post draw activity
        //
        internal override void postPaint()
        {
            //
            // Draw the colorAxis
            //
            colorAxis().g();
        }

        //
        // Contour layer is not image mappable
        //
        internal override int[] getImageMap(int dataSet, int dataItem)
        {
            return null;
        }

        private bool isAscending(double[] a)
        {
            if ((a == null) || (a.Length < 2))
                return true;

            bool increasing = a[0] <= a[a.Length - 1];
            for (int i = 1; i < a.Length; ++i)
            {
                if (increasing)
                {
                    if (a[i - 1] > a[i])
                        return false;
                }
                else
                {
                    if (a[i - 1] < a[i])
                        return false;
                }
            }

            return true;
        }

        //
        // Draw the contours
        //
        private void drawContours()
        {
            //
            // Determine what contours need to be drawn. Major marks of the color axis and custom
            // contours within the Z range are drawn using their own styles. The other contours are
            // drawn using contourColor and contourWidth, or minorContourColor and minorContourWidth.
            //
            ColorAxis cAxis = colorAxis();

            Dictionary<double, int> majorIndicator = new Dictionary<double, int>();
            bool drawMajorContour = (contourColor_ != -16777216) && (contourWidth_ > 0) ||
                (minorContourColor_ != -16777216) && (minorContourWidth_ > 0);

            //
            // Major marks
            //
            for (int i = 0; cAxis.b(i) != null; ++i)
            {
                Mark m = cAxis.b(i);
                if (m.c() && ChartDirector.Internal.ArrayUtil.a(dataMin_, m.pt, dataMax_))
                {
                    drawMajorContour = true;
                    majorIndicator[m.pt] = 1;
                }
            }

            //
            // Custom Contours
            //
            for (int i = 0; i < customContourList.Count; ++i)
            {
                Mark m = customContourList[i];
                if (m.c() && ChartDirector.Internal.ArrayUtil.a(dataMin_, m.pt, dataMax_))
                {
                    drawMajorContour = true;
                    majorIndicator[m.pt] = 2;
                }
            }

            if (drawMajorContour)
            {
                ChartDirector.Internal.ContourLayer smoothWalk = new ChartDirector.Internal.ContourLayer(gridData, v + 1);

                //
                // Clip Region
                //
                int[] oldClip = base.r.GetClipRect();
                if (z)
                    base.r.setClipRect(System.Math.Max(oldClip[0], u),
                        System.Math.Max(oldClip[1], t), System.Math.Min(oldClip[2], u + w - 1),
                        System.Math.Min(oldClip[3], t + v - 1));
                else
                    base.r.setClipRect(System.Math.Max(oldClip[0], t), System.Math.Max(oldClip[1], u),
                        System.Math.Min(oldClip[2], t + v - 1), System.Math.Min(oldClip[3], u + w - 1));

                object[] contours = cAxis.aj();
                double[] contourValues = (double[])(contours[0]);
                bool[] contourStyles = (bool[])(contours[1]);
                double maxVal = (contourValues.Length == 0) ? Chart.NoValue : contourValues[contourValues.Length - 1];

                //
                // The contour label is used only if it has a visible font color.
                //
                TextBoxImpl2 mutableContourLabel = activeContourLabelText_;
                if ((mutableContourLabel == null) || (mutableContourLabel.q() == -16777216))
                    mutableContourLabel = null;

                DrawMajorContourProlog(majorIndicator, smoothWalk, false, maxVal);
                ChartDirector.Internal.FormatTarget formatter = new ChartDirector.Internal.FormatTarget("", 0);

                for (int i = 0; i < contourValues.Length; ++i)
                {
                    double contourValue = contourValues[i];
                    bool isMinorTick = contourStyles[i];
                    int contourColor = isMinorTick ? minorContourColor_ : contourColor_;
                    int contourWidth = isMinorTick ? minorContourWidth_ : contourWidth_;

                    if (!majorIndicator.ContainsKey(contourValue) && (contourColor != Chart.Transparent) && (contourWidth > 0))
                    {
                        base.r.e(colorAxis().getColor(contourValue), unchecked((int)0xffff0007));

                        int labelPos = exactContour_ ? 0 : (contourValue == maxVal) ? -1 : 1;

                        smoothWalk.TraceLevel(contourValue, Math.Max(1E-300, Math.Abs(contourValue) / 1E15), labelPos);

                        if (mutableContourLabel == null)
                            smoothWalk.a(base.r, t, u, contourColor, contourWidth, 0.33, z, false);
                        else
                        {
                            TextBoxImpl2 contourLabel = (TextBoxImpl2)mutableContourLabel.makeCopy();
                            string s1 = contourLabel.getText();
                            if (ChartDirector.Internal.ArrayUtil.b(s1))
                                s1 = "{label}";
                            formatter.a(s1, 0);

                            contourLabel.setText(formatContourLabel(formatter, contourValue));

                            smoothWalk.DrawContours(base.r, t, u, v, w, z, contourColor, contourWidth, 0.33,
                                contourLabel, labelSpacing_, minContourLen_);
                        }
                    }
                }

                DrawMajorContourProlog(majorIndicator, smoothWalk, true, maxVal);

                //
                // Resume original clip region
                //
                base.r.setClipRect(oldClip[0], oldClip[1], oldClip[2], oldClip[3]);
            }
        }

        //
        // Helper function for drawContours that draws the color axis marks and the custom contours
        //
        private void DrawMajorContourProlog(Dictionary<double, int> majorIndicator, ChartDirector.Internal.ContourLayer smoothWalk, bool
            markMode, double maxVal)
        {
            //
            // First the ColorAxis major marks
            //
            for (int i = 0; colorAxis_.b(i) != null; ++i)
            {
                Mark m = colorAxis_.b(i);
                double zValue = m.pt;

                if ((ChartDirector.Internal.ArrayUtil.a<double, int>(majorIndicator, zValue, 0) == 1) && (m.f == markMode))
                {
                    //
                    // Need to draw tick
                    //
                    base.r.e(colorAxis_.getColor(zValue), unchecked((int)0xffff0007));

                    int labelPos = exactColorScaleMark_ ? 0 : (zValue == maxVal) ? -1 : 1;
                    smoothWalk.TraceLevel(zValue, Math.Max(1E-300, Math.Abs(zValue) / 1E15), labelPos);
                    smoothWalk.a(base.r, t, u, m.pu, m.e, 0.33, z, false);
                }
            }

            //
            // Custom contours
            //
            for (int i = 0; i < customContourList.Count; ++i)
            {
                Mark m = customContourList[i];

                double zValue = m.pt;
                if ((ChartDirector.Internal.ArrayUtil.a<double, int>(majorIndicator, zValue, 0) == 2) && (m.f == markMode))
                {
                    //
                    // Need to draw tick
                    //
                    base.r.e(colorAxis_.getColor(zValue), unchecked((int)0xffff0007));

                    int labelPos = exactContour_ ? 0 : (zValue == maxVal) ? -1 : 1;
                    smoothWalk.TraceLevel(zValue, Math.Max(1E-300, Math.Abs(zValue) / 1E15), labelPos);

                    if (!m.b())
                        smoothWalk.a(base.r, t, u, m.pu, m.e, 0.33, z, false);
                    else
                        smoothWalk.DrawContours(base.r, t, u, v, w, z, m.pu,
                            m.e, 0.33, m.makeCopy(), labelSpacing_, minContourLen_);
                }
            }
        }

        //
        // Format the contour labels
        //
        private string formatContourLabel(ChartDirector.Internal.FormatTarget formatter, double zValue)
        {
            string token;
            while ((token = formatter.b()) != null)
            {
                if (token.Equals("label"))
                    formatter.a(colorAxis().getLabel(zValue));
                else if (token.Equals("value") || token.Equals("z"))
                    formatter.a(base.s.b(formatter.c(), zValue));
            }

            return formatter.a(base.s);
        }

        //
        // Format the X-axis, Y-axis and Z-axis
        //
        private string formatContourLabel(ChartDirector.Internal.FormatTarget formatter, double xValue, double yValue, double zValue)
        {
            string token;
            while ((token = formatter.b()) != null)
            {
                if (token.Equals("x"))
                    formatter.a(base.s.b(formatter.c(), xValue));
                else if (token.Equals("y"))
                    formatter.a(base.s.b(formatter.c(), yValue));
                else if (token.Equals("z"))
                    formatter.a(base.s.b(formatter.c(), zValue));
            }

            return formatter.a(base.s);
        }

        //
        // Generate the HTML image map for this layer
        //
        internal override string onGetHTMLImageMap(string url, string extraAttr, int offsetX, int offsetY)
        {
            if (!isDrawable())
                return null;

            if (!hasCustomImageMap() && !extraAttr.Contains("{z"))
                return null;

            int[] rect = { 0, 0, v, w };
            StringBuilder s = new StringBuilder();
            ChartDirector.Internal.GeometryUtil.a(s, rect, offsetX + t, offsetY + u, url, "dynamic='" + dynamicLayerId_ + "' " + extraAttr);

            return s.ToString();
        }

        //
        // Dynamic images - Get the Z value from x, y
        //
        internal override string getDefaultQueryString()
        {
            return "x={x}&y={y}&z={z}";
        }

        //
        // Dynamic images - Get the Z value from x, y
        //
        internal override int getDynaMap(int id, Hashtable queryStr, double x, double y)
        {
            //
            // The request is not for this layer.
            //
            if (id != dynamicLayerId_)
                return -1;

            // 
            // Take the z value as the returned value for display
            //
            double z = getZAtPixel(x, y);
            if (Chart.NoValue == z)
                return 0;
            else
            {
                //
                // Compute the tooltip using the (x, y, z) values
                //
                x = b(x);
                y = a(y, getDataSet(0).getUseYAxis());

                List<object> repls = new List<object>(queryStr.Count * 2);
                ChartDirector.Internal.FormatTarget formatter = new ChartDirector.Internal.FormatTarget("", 0);
                foreach (DictionaryEntry de in queryStr)
                {
                    string fmt = (string)de.Value;
                    if (!(ChartDirector.Internal.ArrayUtil.b(fmt) || (fmt.IndexOf('{') < 0)))
                    {
                        repls.Add(de.Key);
                        formatter.a(fmt, 0);
                        repls.Add(formatContourLabel(formatter, x, y, z));
                    }
                }

                for (int i = 0; i < repls.Count; i += 2)
                    queryStr[repls[i]] = repls[i + 1];

                return 1;
            }
        }

        internal override void JSONize(ChartDirector.Internal.JsonWriter b, string options)
        {
            if (options != null && options.IndexOf("nozmap") != -1)
                return;

            b.g().a("id", base.p);

            if (isDrawable())
            {
                // Integer scale of the z range
                int cMultiplier = 20000;
                // Value used for missing data
                int cOffset = 1048575; // 0xfffff

                double zMax = ArrayMath.c(gridData);
                double zMin = ArrayMath.b(gridData);
                // Scale factor from z values to integers
                double cMultiplierDouble = cMultiplier / (zMax - zMin);

                int gridWidth1 = (v + 1);
                int gridHeight1 = (w + 1);

                // Convert the z values to integers
                int[] baseZ = new int[gridData.Length];
                for (int i = 0; i < gridData.Length; ++i)
                {
                    double t = gridData[i];
                    if (t == Chart.NoValue)
                        baseZ[i] = cOffset;
                    else
                        baseZ[i] = ChartDirector.Internal.ArrayUtil.f(cMultiplierDouble * (t - zMin));
                }

                // Take the second difference along each row
                for (int yIndex = gridHeight1 - 1; yIndex >= 0; --yIndex)
                {
                    int baseIndex = yIndex * gridWidth1;
                    int upperIndex = baseIndex + gridWidth1 - 1;
                    for (int xIndex = upperIndex; xIndex > baseIndex; --xIndex)
                        baseZ[xIndex] -= baseZ[xIndex - 1];
                    for (int xIndex = upperIndex; xIndex > baseIndex; --xIndex)
                        baseZ[xIndex] -= baseZ[xIndex - 1];
                }

                b.a("zMapId", dynamicLayerId_);
                b.a("yAxis", base.q.getPlotArea().c(getDataSet(0).getUseYAxis()));
                b.d("zMap").g();
                b.a("w", gridWidth1).a("h", gridHeight1).a("m", 1 / cMultiplierDouble).a("c", zMin).a("n", cOffset);
                System.IO.MemoryStream bstream = new System.IO.MemoryStream(gridWidth1 * gridHeight1 * 2);
                saveAsPNG(baseZ, gridWidth1, gridHeight1, bstream, 5);
                b.a("map", Convert.ToBase64String(bstream.GetBuffer(), 0, (int)bstream.Length));
                b.h();
            }

            b.h();
        }

        //
        // Save an RGB image as a PNG.
        //
        private void saveAsPNG(int[] data, int width, int height, System.IO.Stream output, int filter)
        {
            ChartDirector.Internal.PngWriter writer = new ChartDirector.Internal.PngWriter(output);
            writer.WriteHeader(width, height, 8, 2, false);
            writer.WritePixelArgb(data, filter);
            writer.WriteEnd();
        }

        // The Z data
        private double[] data;

        // The Z values projected onto the plot area grid
        private double[] gridData;

        private ColorAxis colorAxis_;

        //
        // Range of the gridded z values
        //
        private double dataMax_ = -1.5e308;
        private double dataMin_ = 1.5e308;

        private double maxZ_ = Chart.NoValue;
        private double minZ_ = Chart.NoValue;

        private bool smooth_ = true;
        private int contourColor_ = int.MinValue;
        private int contourWidth_ = 1;
        private int minorContourColor_ = int.MinValue;
        private int minorContourWidth_ = 1;

        // If true, contours would be drawn at the exact contour level, as opposed to contours on the
        // fence of pixels with data value across/above contour level.
        private bool exactContour_ = false;

        // If true, color axis mark contours would be drawn at the exact contour level, as opposed to 
        // contours on the fence of pixels with data value across/above contour level.
        private bool exactColorScaleMark_ = false;
        private TextBoxImpl2 activeContourLabelText_;
        private int labelSpacing_ = 300;
        private int minContourLen_ = -1;


        // List of custom contours
        private List<Mark> customContourList = new List<Mark>();

        // A dynamic layer ID.
        private int dynamicLayerId_ = -2147483647;
    }
}
