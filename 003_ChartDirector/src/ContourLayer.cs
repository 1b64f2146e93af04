/*
 * Builds a contour chart layer that turns z data into zMap, one interpolated z-value per pixel of
 * the plot area, and then paints and queries that map. During layoutChart, ComputeZMap picks one
 * of two paths: a DelaunayMesh for scattered or irregular points, or a CurveInterpolator for a
 * clean monotonic grid. The z range of zMap is then clipped to the configured bounds and handed to
 * the ColorAxis. paint colors every pixel through the axis and traces regular, minor and custom
 * contour levels over the result. The setter methods only store options that layout and paint read
 * later. getZAtPixel, getCrossSection, getZAtValue, getDynaMap and JSONize all read the same zMap,
 * so they only give values after layoutChart has run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// A ContourLayer is a XY chart data layer for drawing contour charts.
    /// The Z-values are given at (x, y) points, either on a grid or scattered,
    /// and are interpolated to every pixel of the plot area.
    /// </summary>
    public class ContourLayer : Layer
    {
        /// <summary>
        /// Starting value of majorColor and minorColor; setContourColor replaces it only with
        /// colors other than -1.
        /// </summary>
        private const int INT_MIN = unchecked((int)0x80000000);
        /// <summary>
        /// Marks a missing value in the data arrays, in zMap and in lookup results; every test uses
        /// exact equality, so only this exact double counts as missing.
        /// </summary>
        private const double NoValue = 1.7e+308;
        /// <summary>
        /// When stored in minZBound or maxZBound, layoutChart takes that bound from the extremes of
        /// zValues; this differs from NoValue, which means no clipping on that side.
        /// </summary>
        private const double AutoBound = -1.7e-100;
        /// <summary>
        /// Stands for a grid x or y position whose data value is NoValue in ComputeZMap; it is also
        /// the dynamicMapId until init assigns a real id.
        /// </summary>
        private const int SkipCoordinate = -2147483647;
        /// <summary>
        /// The pixel color array is filled with this before the color axis writes to it; a contour
        /// color or label style color equal to it suppresses that drawing in DrawContours.
        /// </summary>
        private const int Transparent = unchecked((int)0xff000000);

        // Z data
        private double[] zValues;                   // the z data for the contour layer.
        /// <summary>
        /// Holds NoValue (no upper clip), AutoBound (clip at the largest value in zValues) or an
        /// explicit value; layoutChart turns these into the clip range applied to zMap.
        /// </summary>
        private double maxZBound = NoValue;         // the max z-value for the contours
        private double minZBound = NoValue;         // the min z-value for the contours
        /// <summary>
        /// Starts with max below min, so the range is empty until layoutChart sets both from zMap;
        /// DrawContours tests mark levels against this pair.
        /// </summary>
        private double maxZValue = -1.5e+308;       // the max z-value for the color axis colors
        private double minZValue = 1.5e+308;        // the min z-value for the color axis colors

        // Interpolation
        private bool smoothInterpolation = true;

        // Color Axis
        private ColorAxis contourColorAxis;

        // Contour color and width
        private int majorColor = INT_MIN;
        /// <summary>
        /// Contours whose width is zero or less are skipped by DrawContours, as are those whose
        /// color equals Transparent.
        /// </summary>
        private int majorWidth = 1;
        private int minorColor = INT_MIN;
        private int minorWidth = 1;

        // Contour label style
        private int contourLabelSpacing = 300;
        /// <summary>
        /// Passed unchanged, together with contourLabelSpacing, to DrawContourLabels for every
        /// labelled contour.
        /// </summary>
        private int minContourLength = -1;
        /// <summary>
        /// Created lazily by GetContourLabelStyle and never created otherwise; DrawContours reads
        /// the field directly, so regular contours get labels only after one of the label setters
        /// has run.
        /// </summary>
        private TextBoxImpl2 contourLabelStyle;
        /// <summary>
        /// Filled only by addCustomContour, in call order; duplicates at one level are kept and all
        /// of them are drawn.
        /// </summary>
        private List<Mark> customContours = new List<Mark>();

        // The interpolated Z-value at every pixel of the plot area.
        private double[] zMap;

        // Whether to use exact contour positions at data values
        private bool exactContour;
        /// <summary>
        /// exactContour steers regular contours and those from addCustomContour, while
        /// exactMarkContour steers marks from the color axis; true makes TraceLevel receive
        /// position 0.
        /// </summary>
        private bool exactMarkContour;

        // Z-map parameters
        private int dynamicMapId = SkipCoordinate;

        // The triangulation of the data points, if any
        private DelaunayMesh mesh;

        /// <summary>
        /// Backing fields for the drawEdges and convexHull properties, which paint reads only when
        /// a DelaunayMesh was built.
        /// </summary>
        private bool showEdges = false;
        private bool showConvexHull = false;
        /// <summary>
        /// Takes effect only when above zero; the default -1 keeps ComputeZMap from calling Refine
        /// and makes it pass -1 to Interpolate.
        /// </summary>
        private double alpha = -1;
        /// <summary>
        /// Decides how ComputeZMap uses a positive alpha: true calls Refine on the mesh, false
        /// passes the ratio to Interpolate instead.
        /// </summary>
        private bool useConcaveHull;

        /// <summary>
        /// Set whether edges should be drawn.
        /// </summary>
        public bool drawEdges
        {
            get { return showEdges; }
            set { showEdges = value; }
        }

        /// <summary>
        /// Set whether the convex hull contour should be drawn.
        /// </summary>
        public bool convexHull
        {
            get { return showConvexHull; }
            set { showConvexHull = value; }
        }

        /// <summary>
        /// Set parameters for the alpha-shape algorithm.
        /// </summary>
        public double alphaRatio
        {
            // Read by ComputeZMap, so a change applies at the next layout.
            get { return alpha; }
            set { alpha = value; }
        }

        /// <summary>
        /// Use concave hull for the alpha-shape algorithm.
        /// </summary>
        public bool concavehull
        {
            get { return useConcaveHull; }
            set { useConcaveHull = value; }
        }

        /// <summary>
        /// The base layer must be initialized first; the color axis is then built from the same
        /// chart, draw area and formatter, and dynamicMapId gets the id that onGetHTMLImageMap
        /// writes and getDynaMap later matches.
        /// </summary>
        internal override void init(int layerId, XYChart c, DrawArea d, ValueFormatter f)
        {
            base.init(layerId, c, d, f);

            contourColorAxis = new ColorAxis(c, d, f);
            dynamicMapId = (int)ChartMath.a();
        }

        /////////////////////////////////////////////////////////////////////////
        // z data configuration functions
        /////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Specifies the Z-data for the contour.
        /// </summary>
        /// <param name="zData">The Z-data for the contours</param>
        public virtual void setZData(double[] zData)
        {
            // Stores the result of filterData(zData); zValues is only read during layoutChart and by
            // HasZMap, so new data shows up at the next layout.
            zValues = filterData(zData);
        }

        /// <summary>
        /// Sets the minimum and maximum z-bounds for contour colors. The
        /// minZ/maxZ value defaults to the data minimum/maximum Z values,
        /// respectively, in the z-data.
        /// </summary>
        /// <param name="minZ">The minimum Z-value for contour colors.</param>
        /// <param name="maxZ">The maximum Z-value for contour colors.</param>
        public virtual void setZBounds(double minZ, double maxZ)
        {
            // The bounds are stored as given, including NoValue and AutoBound, and resolved
            // against the data only in layoutChart.
            minZBound = minZ;
            maxZBound = maxZ;

            // make sure the bounds are in the correct order
            if ((minZBound != NoValue) && (maxZBound != NoValue) &&
                (minZBound != AutoBound) && (maxZBound != AutoBound) && (maxZBound < minZBound))
            {
                // Runs only when both bounds are explicit numbers and maxZ is below minZ; with
                // NoValue or AutoBound on either side, layoutChart settles the order instead.
                ChartMath.a(ref minZBound, ref maxZBound);
            }
        }

        /// <summary>
        /// Sets the minimum Z for contours. The
        /// minZ/maxZ value defaults to the data minimum/maximum Z values,
        /// respectively, in the z-data.
        /// </summary>
        /// <param name="minZ">The minimum Z-value for contour colors.</param>
        public virtual void setZBounds(double minZ)
        {
            // Leaves maxZBound as AutoBound, so the upper clip follows the largest value in
            // zValues while the lower clip is minZ.
            setZBounds(minZ, AutoBound);
        }

        /// <summary>
        /// Sets the maximum and minimum z-axis bounds to be the minimum/maximum
        /// Z values, respectively, in the z-data so as to cover every z-value
        /// drawn by the contour layer.
        /// </summary>
        public virtual void setZBounds()
        {
            // With both bounds AutoBound, any zMap value outside the range of zValues is clipped
            // to that range.
            setZBounds(AutoBound, AutoBound);
        }

        /// <summary>
        /// Sets whether the contours are to be smoothened by interpolation. The
        /// default is true, which draw smooth colors and contours. If set to
        /// false, the contour will appear rectangular and stair-like.
        /// </summary>
        /// <param name="b">Whether to draw smooth color and contours.</param>
        public virtual void setSmoothInterpolation(bool b)
        {
            // Passed to both the mesh and the grid interpolator in ComputeZMap.
            smoothInterpolation = b;
        }

        /// <summary>
        /// Sets the color of normal contours and minor contours.
        /// </summary>
        /// <param name="contourColor">The color of normal contours (contours with Z-values). This
        ///  color can be -1 to indicate the contours are not to be drawn.</param>
        /// <param name="minorContourColor">The color of minor contours (additional contours drawn between
        ///  normal contours). If -1, minorContourColor defaults to contourColor.</param>
        public virtual void setContourColor(int contourColor, int minorContourColor)
        {
            // For example, setContourColor(c) sets both colors to c; if contourColor is -1 and the
            // minor one is -1 too, neither stored color changes.
            if (minorContourColor == -1)
                minorContourColor = contourColor;

            if (contourColor != -1)
                majorColor = contourColor;

            if (minorContourColor != -1)
                minorColor = minorContourColor;
        }

        /// <summary>
        /// Sets the color of normal contours
        /// </summary>
        /// <param name="contourColor">The color of normal contours (contours with Z-values). This
        /// color can be -1 to indicate the contours are not to be drawn.</param>
        public virtual void setContourColor(int contourColor)
        {
            setContourColor(contourColor, -1);
        }

        /// <summary>
        /// Sets the width of normal contours and minor contours.
        /// </summary>
        /// <param name="contourWidth">The width of normal contours (contours with Z-values).</param>
        /// <param name="minorContourWidth">the width of minor contours (additional
        /// contours drawn between normal contours). If -1, minorContourWidth
        /// defaults to contourWidth.</param>
        public virtual void setContourWidth(int contourWidth, int minorContourWidth)
        {
            // setContourWidth(2) sets both widths to 2; a negative major width other than -1 is
            // ignored, and with minor -1 it is copied and ignored as well.
            if (minorContourWidth == -1)
                minorContourWidth = contourWidth;

            if (contourWidth >= 0)
                this.majorWidth = contourWidth;

            if (minorContourWidth >= 0)
                this.minorWidth = minorContourWidth;
        }

        /// <summary>
        /// Sets the width of normals contours.
        /// </summary>
        /// <param name="contourWidth">The width of normal contours (contours with Z-values).</param>
        public virtual void setContourWidth(int contourWidth)
        {
            setContourWidth(contourWidth, -1);
        }

        /// <summary>
        /// Sets whether the contours are to be exactly positioned at the Z-values
        /// instead of smoothly interpolated between the Z-values. This option is
        /// useful if the contours are to look strictly at the Z-values.
        /// </summary>
        /// <param name="contour">Whether to draw the contour exactly according to the Z-values.</param>
        /// <param name="markContour">Whether to draw mark contours according to the Z-values.</param>
        public virtual void setExactContour(bool contour, bool markContour)
        {
            // Both flags are only read at paint time, where true makes TraceLevel receive position
            // 0 instead of 1 or -1.
            exactContour = contour;
            exactMarkContour = markContour;
        }

        /// <summary>
        /// Sets whether the contours are to be exactly positioned at the Z-values
        /// instead of smoothly interpolated between the Z-values. This option is
        /// useful if the contours are to look strictly at the Z-values.
        /// </summary>
        /// <param name="contour">Whether to draw the contour and mark contour exactly according
        /// to the Z-values.</param>
        public virtual void setExactContour(bool contour)
        {
            setExactContour(contour, contour);
        }

        /// <summary>
        /// Sets whether the contours are to be exactly positioned at the Z-values
        /// instead of smoothly interpolated between the Z-values. This option is
        /// useful if the contours are to look strictly at the Z-values.
        /// </summary>
        public virtual void setExactContour()
        {
            setExactContour(true, true);
        }

        ///<summary>
        /// Contour label font style
        ///</summary>
        private TextBoxImpl2 GetContourLabelStyle()
        {
            // Every label setter edits this one shared box; DrawContours copies it for each level,
            // so one style applies to all regular contour labels.
            if (contourLabelStyle == null)
            {
                contourLabelStyle = new TextBoxImpl2(base.r);
                contourLabelStyle.setMargin(1);
                contourLabelStyle.setAlignment(Chart.Center);
                contourLabelStyle.setCompactMode(TextBoxModes.d);
            }
            return contourLabelStyle;
        }

        //
        // Format string for contour label
        //
        public virtual void setContourLabelFormat(string formatString)
        {
            // The format is kept as the text of the shared style; at draw time a text that
            // ChartMath.yq accepts is replaced by the {label} template.
            GetContourLabelStyle().setText(formatString);
        }

        //
        // Sets the style used for drawing contour labels.
        // 
        //
        // @param font the font used to display the text label.
        // @param fontSize the font size used to display the text label in pixels.
        // @param fontColor the font used to display the text label.
        // @return the TextBox object representing the text label.
        //
        public virtual TextBox setContourLabelStyle(string font, double fontSize, int fontColor)
        {
            // Returns the live shared box, so later changes the caller makes to it affect every
            // regular contour label.
            TextBoxImpl2 curText = GetContourLabelStyle();
            curText.setFontStyle(font);
            curText.setFontSize(fontSize);
            curText.setFontColor(fontColor);
            return curText;
        }

        /// <summary>
        /// Sets the style used for drawing contour labels.
        /// </summary>
        /// <param name="font">The font used to display the text label.</param>
        /// <param name="fontSize">The font size used to display the text label in pixels.</param>
        /// <returns></returns>
        public virtual TextBox setContourLabelStyle(string font, double fontSize)
        {
            return setContourLabelStyle(font, fontSize, -65534);
        }

        /// <summary>
        /// Sets the style used for drawing contour labels.
        /// </summary>
        /// <param name="font">The font used to display the text label.</param>
        /// <returns></returns>
        public virtual TextBox setContourLabelStyle(string font)
        {
            return setContourLabelStyle(font, 8, -65534);
        }

        /// <summary>
        /// Sets the style used for drawing contour labels.
        /// </summary>
        /// <returns></returns>
        public virtual TextBox setContourLabelStyle()
        {
            return setContourLabelStyle("normal", 8, -65534);
        }

        //
        // Adds a custom contour mark at the specified Z-value.
        // 
        //
        // @param z the position of the custom contour in Z-value.
        // @param contourColor the color of the custom contour. It cannot be -1.
        // @param contourWidth the width of the custom contour.
        // @param contourLabel the text label at the custom contour. If this
        // parameter is null, the contour label is auto-generated.
        // @param font the font of custom contour label.
        // @param fontSize the font size of custom contour label in pixels.
        // @param fontColor the font color of custom contour label.
        //
        public virtual Mark addCustomContour(double z, int contourColor, int contourWidth, string contourLabel, string font, double fontSize, int fontColor)
        {
            // The mark is tied to colorAxis(), so its value is in the same z scale as the contour
            // levels; it is only stored here and drawn in DrawContours if it passes the tests
            // against minZValue and maxZValue.
            Mark curContour = new Mark(base.r, colorAxis());
            curContour.setMargin(1);
            curContour.setAlignment(Chart.Center);
            curContour.setCompactMode(TextBoxModes.d);
            curContour.setValue(z);
            curContour.setMarkColor(contourColor, fontColor);
            curContour.setLineWidth(contourWidth);
            curContour.setText(contourLabel);
            curContour.setFontStyle(font);
            curContour.setFontSize(fontSize);
            // Nothing removes entries from customContours, so every call adds one more contour to
            // each later paint.
            customContours.Add(curContour);
            return curContour;
        }

        ///<summary>
        /// Adds a custom contour mark at the specified Z-value.
        ///</summary>
        ///<param name="z">The position of the custom contour in Z-value.</param>
        ///<param name="contourColor">The color of the custom contour. It cannot be -1.</param>
        ///<param name="contourWidth">The width of the custom contour.</param>
        ///<param name="contourLabel">The text label at the custom contour. If this parameter is null,
        ///  the contour label is auto-generated.</param>
        ///<param name="font">The font of custom contour label.</param>
        ///<param name="fontSize">The font size of custom contour label in pixels.</param>
        public virtual Mark addCustomContour(double z, int contourColor, int contourWidth, string contourLabel, string font, int fontSize)
        {
            return addCustomContour(z, contourColor, contourWidth, contourLabel, font, fontSize, -65534);
        }

        ///<summary>
        /// Adds a custom contour mark at the specified Z-value.
        ///</summary>
        ///<param name="z">The position of the custom contour in Z-value.</param>
        ///<param name="contourColor">The color of the custom contour. It cannot be -1.</param>
        ///<param name="contourWidth">The width of the custom contour.</param>
        ///<param name="contourLabel">The text label at the custom contour. If this parameter is null,
        ///  the contour label is auto-generated.</param>
        ///<param name="font">The font of custom contour label.</param>
        public virtual Mark addCustomContour(double z, int contourColor, int contourWidth, string contourLabel, string font)
        {
            return addCustomContour(z, contourColor, contourWidth, contourLabel, font, 8, -65534);
        }

        ///<summary>
        /// Adds a custom contour mark at the specified Z-value.
        ///</summary>
        ///<param name="z">The position of the custom contour in Z-value.</param>
        ///<param name="contourColor">The color of the custom contour. It cannot be -1.</param>
        ///<param name="contourWidth">The width of the custom contour.</param>
        ///<param name="contourLabel">The text label at the custom contour. If this parameter is null,
        ///  the contour label is auto-generated.</param>
        public virtual Mark addCustomContour(double z, int contourColor, int contourWidth, string contourLabel)
        {
            return addCustomContour(z, contourColor, contourWidth, contourLabel, "normal", 8, -65534);
        }

        /// <summary>
        /// Sets the style used to lay out the contour labels.
        /// </summary>
        /// <param name="labelSpacing">the spacing in pixels between neighboring labels on a contour. The
        /// default value is 300.</param>
        /// <param name="minContourLen">An integer. Normal contours shorter than minContourLen will not
        /// have any labels and will be drawn as a minor contour instead.</param>
        public virtual void setContourLabelSpacing(int labelSpacing, int minContourLen)
        {
            // Both values are only stored; DrawContours passes them to DrawContourLabels for every
            // labelled contour.
            contourLabelSpacing = labelSpacing;
            minContourLength = minContourLen;
        }

        /// <summary>
        /// zMap is row-major with a stride of base.v + 1, so pixel (3, 2) with base.v = 399 reads
        /// index 3 + 2 * 400 = 803; there is no bounds check here, callers guard it.
        /// </summary>
        private double GetZ(int x, int y)
        {
            // Obtain the array index
            return zMap[x + (y * (base.v + 1))];
        }

        /// <summary>
        /// The coordinates are relative to the plot origin; this also needs ChartMath.a over zMap
        /// to be positive, and when any test fails getZAtPixel and InterpolateZ return NoValue.
        /// </summary>
        private bool IsInPlotArea(double x, double y)
        {
            return ChartMath.yq(0, x, base.v) && ChartMath.yq(0, y, base.w) &&
                (ChartMath.a((Array)zMap) > 0);
        }

        /// <summary>
        /// Gets the Z-values at the specified pixel coordinates.
        /// </summary>
        /// <param name="pixelX">The x pixel coordinate. It can be any value (ie. it need not
        /// be bounded to the plot area).</param>
        /// <param name="pixelY">The y pixel coordinate. It can be any value (ie. it need not
        /// be bounded to the plot area).</param>
        /// <returns>
        /// The Z-value at the specified pixel coordinates, or 1.7E308 if the pixel is
        /// outside the plot area or there is no data.
        /// </returns>
        public virtual double getZAtPixel(int pixelX, int pixelY)
        {
            // The pixel is positioned from the top left corner of the plot area.
            pixelX -= base.t;
            // getZAtPixel reads the integer pixel directly with no interpolation, unlike
            // getZAtValue and getCrossSection, which go through InterpolateZ.
            pixelY -= base.u;
            if (!IsInPlotArea(pixelX, pixelY))
            {
                return NoValue;
            }
            else
            {
                return GetZ(pixelX, pixelY);
            }
        }

        /// <summary>
        /// Gets the cross section of the Z-array.
        /// </summary>
        /// <param name="x0">The starting x pixel coordinate. It can be any value
        /// (not need to be bounded to the plot area).</param>
        /// <param name="y0">The starting y pixel coordinate. It can be any value
        /// (not need to be bounded to the plot area).</param>
        /// <param name="x1">The ending x pixel coordinate. It can be any value
        /// (not need to be bounded to the plot area).</param>
        /// <param name="y1">The ending y pixel coordinate. It can be any value
        /// (not need to be bounded to the plot area).</param>
        /// <returns>An array containing the cross section.</returns>
        public virtual double[] getCrossSection(int x0, int y0, int x1, int y1)
        {
            // A line is steep when it spans more rows than columns; for example, (0, 0) to (3, 10)
            // is steep, so it is sampled along y and yields 11 values.
            bool transp = Math.Abs(y0 - y1) > Math.Abs(x0 - x1);

            // step along y instead of x if the line is steep
            if (transp)
            {
                ChartMath.a(ref x0, ref y0);
                ChartMath.a(ref x1, ref y1);
            }

            // one value per pixel along the major direction
            double[] result = new double[Math.Abs(x1 - x0) + 1];

            // (x, y) is the starting point
            double xperunit = ChartMath.d((double)(x1 - x0));
            // The minor-axis step is the slope times the major-axis step; when xperunit is 0 the
            // slope expression is skipped, which also avoids dividing by x1 - x0.
            double yperunit = (xperunit == 0) ? 0 : xperunit * (y1 - y0) / (x1 - x0);
            double x = x0;
            double y = y0;

            // Go along the line
            for (int i = 0; i < result.Length; ++i)
            {
                // When the coordinates were exchanged for a steep line, the arguments are
                // exchanged back, so InterpolateZ always receives (x, y) in chart order.
                result[i] = transp ? InterpolateZ(y, x) : InterpolateZ(x, y);
                x += xperunit;
                y += yperunit;
            }

            return result;
        }

        /// <summary>
        /// Gets the Z-value at the specified data coordinates.
        /// </summary>
        /// <param name="x">X-coordinate (on the data scale) of the point to determine the Z-value.</param>
        /// <param name="y">Y-coordinate (on the data scale) of the point to determine the Z-value.</param>
        /// <returns>The Z-value at the specified data coordinates or 1.7E308 if there is no data.</returns>
        public virtual double getZAtValue(double x, double y)
        {
            // Convert the data coordinates to pixel coordinates.
            return InterpolateZ(getExactXCoor(x), getExactYCoor(y, getDataSet(0).useYAxis));
        }

        //
        // Returns the Z array value at the pixel coordinate (x, y) by interpolating
        // the array's rectangular value points.
        //
        private double InterpolateZ(double x, double y)
        {
            // The pixel is positioned from the top left corner of the plot area.
            x -= base.t;
            // From here on x and y are offsets from the plot origin, matching the zMap layout.
            y -= base.u;
            if (!IsInPlotArea(x, y))
            {
                // Allow some tolerance for minor rounding errors along the
                // boundaries
                if ((x < 0) && (x >= -0.001))
                {
                    x = 0;
                }
                else if ((x > base.v) && (x <= (base.v + 0.001)))
                {
                    x = base.v;
                }

                if ((y < 0) && (y >= -0.001))
                {
                    y = 0;
                }
                else if ((y > base.w) && (y <= (base.w + 0.001)))
                {
                    y = base.w;
                }

                // This second test decides the result after snapping; points that are still
                // outside give NoValue.
                if (!IsInPlotArea(x, y))
                    return NoValue;
            }

            // The point is split into its cell corner and the fractions inside the cell; for
            // example, (10.25, 4.0) gives corner (10, 4), fracX 0.25 and fracY 0, so only the top
            // edge of the cell matters.
            int floorX = (int)Math.Floor(x);
            int floorY = (int)Math.Floor(y);
            double fracX = x - floorX;
            double fracY = y - floorY;
            double z00 = GetZ(floorX, floorY);
            // At an exact pixel the stored value is returned directly, even if it is NoValue.
            if ((fracX == 0) && (fracY == 0))
                return z00;

            // On the last column or row the right or lower neighbour would fall past the row or
            // map, so it counts as missing instead of being read.
            double z10 = (floorX >= base.v) ? NoValue :
                GetZ(floorX + 1, floorY);
            double z01 = (floorY >= base.w) ? NoValue :
                GetZ(floorX, floorY + 1);
            double z11 = (floorX >= base.v) || (floorY >= base.w) ? NoValue :
                GetZ(floorX + 1, floorY + 1);

            //
            // Keep only the valid corner values, remembering which corner each
            // of them comes from.
            //
            int[] indexes = {0, 1, 2, 3};
            // Corner k sits at x offset k % 2 and y offset k / 2 (0 = top left, 1 = top right, 2 =
            // bottom left, 3 = bottom right); the loop packs the valid values to the front in that
            // order and keeps their corner numbers alongside.
            double[] values = {z00, z10, z01, z11};
            int cnt = 0;
            for (int i = 0; i < values.Length; ++i)
            {
                if (values[i] != NoValue)
                {
                    values[cnt] = values[i];
                    indexes[cnt++] = indexes[i];
                }
            }

            // Bilinear blend of the four corners; with corners 0, 2, 4 and 6 and fractions 0.5,
            // 0.5 it gives 0 + 0.5 * 2 + 0.5 * 4 = 3, which is their average.
            if (cnt == 4)
            {
                // All 4 points are used, so we have to use the bilinear method.
                return fracX * fracY * (z00 - z10 - z01 + z11) + fracX * (z10 - z00) + fracY * (z01 -
                    z00) + z00;
            }

            // Barycentric weights for the three valid corners. With corner 3 missing, the triangle
            // is (0,0), (1,0), (0,1), div is 1, and the point (0.25, 0.25) gets weights 0.5, 0.25
            // and 0.25.
            if (cnt == 3)
            {
                // 3 points are used. We need to decide if (fracX, fracY) lies on the
                // triangle, and perform a linear interpolation on the 3-vertices.
                double x0 = indexes[0] % 2;
                double x1 = indexes[1] % 2;
                double x2 = indexes[2] % 2;

                double y0 = indexes[0] / 2;
                double y1 = indexes[1] / 2;
                double y2 = indexes[2] / 2;

                double div = (y1 - y2) * (x0 - x2) + (x2 - x1) * (y0 - y2);
                double weight0 = ((y1 - y2) * (fracX - x2) + (x2 - x1) * (fracY - y2)) / div;
                double weight1 = ((y2 - y0) * (fracX - x2) + (x0 - x2) * (fracY - y2)) / div;
                double weight2 = 1 - weight0 - weight1;

                // A negative weight puts the point outside the triangle; for example, (0.75, 0.75)
                // gives weight0 = -0.5, so pixels in the missing corner's half of the cell get
                // NoValue.
                if ((weight0 < 0) || (weight1 < 0) || (weight2 < 0))
                    return NoValue;

                return weight0 * values[0] + weight1 * values[1] + weight2 * values[2];
            }

            // Only the top edge (corners 0 and 1, with fracY 0) and the left edge (corners 0 and
            // 2, with fracX 0) are interpolated; any other pair, or a point off the edge, falls
            // through to NoValue.
            if (cnt == 2)
            {
                //
                // With exactly 2 valid points, interpolate only along the edge
                // joining them.
                //
                if ((indexes[0] == 0) && (indexes[1] == 1) && (fracY == 0))
                {
                    return values[0] * (1 - fracX) + values[1] * fracX;
                }

                if ((indexes[0] == 0) && (indexes[1] == 2) && (fracX == 0))
                {
                    return values[0] * (1 - fracY) + values[1] * fracY;
                }
            }

            if ((cnt == 1) && (fracX == 0) && (fracY == 0))
            {
                return values[0];
            }

            return NoValue;
        }

        /// <summary>
        /// Sets the attributes of the color axis of the contour layer.
        /// </summary>
        /// <param name="x">The x coordinate of the color axis position</param>
        /// <param name="y">The y coordinate of the color axis position</param>
        /// <param name="alignment">The alignment of the color axis relative to the (x, y) position.</param>
        /// <param name="length">The length of the color axis.</param>
        /// <param name="orientation">The orientation of the color axis.</param>
        /// <returns></returns>
        public virtual ColorAxis setColorAxis(int x, int y, int alignment, int length, int orientation)
        {
            // Configures and returns the same ColorAxis instance that colorAxis() returns, so the
            // caller can keep styling it.
            ColorAxis axis = colorAxis();
            axis.setAxisPos(x, y, alignment);
            axis.setLength(length);
            axis.setOrientation(orientation);
            return axis;
        }

        /// <summary>
        /// Gets the attributes of the color axis of the contour layer.
        /// </summary>
        /// <returns></returns>
        public virtual ColorAxis colorAxis()
        {
            return contourColorAxis;
        }

        /////////////////////////////////////////////////////////////////////////
        // Internal and System Functions
        /////////////////////////////////////////////////////////////////////////
        internal override void layoutChart()
        {
            // The order matters: the base layout runs first, then zMap is rebuilt, then its range
            // is clipped, and only then does the color axis receive its range and aj() is called.
            base.layoutChart();

            // generate the 2D f(x, y) grid.
            ComputeZMap();

            // Both extremes come from the interpolated map, not from the raw zValues, so the
            // colors cover what is actually painted.
            maxZValue = ArrayMath.c(zMap);
            minZValue = ArrayMath.b(zMap);

            bool flatRange = false;
            // Clipping runs only when maxZValue is not below minZValue.
            if (maxZValue >= minZValue)
            {
                // The upper and lower bounds to clip the z-values to.
                double upperBound = 1.69e+308;
                // These defaults sit just below NoValue, so a side without a bound clips nothing,
                // and NoValue stays distinguishable from any clipped value.
                double lowerBound = -1.69e+308;

                // AutoBound takes the extreme of the raw zValues, while an explicit bound is held
                // within plus or minus 1.69e308.
                if (maxZBound != NoValue)
                    upperBound = maxZBound == AutoBound ? ArrayMath.c(zValues) : Math.Max(-1.69e+308, maxZBound);

                if (minZBound != NoValue)
                    lowerBound = minZBound == AutoBound ? ArrayMath.b(zValues) : Math.Min(1.69e+308, minZBound);

                // When the bounds cross, the AutoBound side yields; for example, setZBounds(50)
                // with a largest data value of 40 gives upper 40 below lower 50, so upper becomes
                // 50.
                if (upperBound < lowerBound)
                {
                    if (maxZBound == AutoBound)
                        upperBound = lowerBound;
                    else
                        lowerBound = upperBound;
                }

                // actual color range clipped by the specified minZ/maxZ values.
                if ((maxZValue > upperBound) || (minZValue < lowerBound))
                {
                    // clip to range
                    for (int i = 0; i < zMap.Length; ++i)
                    {
                        double v = zMap[i];
                        // Missing pixels must stay NoValue; since NoValue is above every
                        // upperBound, clipping them would turn them into colored data.
                        if (v != NoValue)
                        {
                            if (v > upperBound)
                                zMap[i] = upperBound;
                            else if (v < lowerBound)
                                zMap[i] = lowerBound;
                        }
                    }

                    // update max/min Z to reflect range of color
                    minZValue = ChartMath.c(lowerBound, minZValue, upperBound);
                    // ChartMath.c gets each extreme between lowerBound and upperBound, and the
                    // results become the color range.
                    maxZValue = ChartMath.c(lowerBound, maxZValue, upperBound);

                    // The assignment inside the test is deliberate. For example, if all data is
                    // 120 with bounds 0 to 100, every pixel becomes 100 and the axis gets 0 to 100
                    // instead of the single value 100.
                    if (flatRange = (minZValue == maxZValue))
                        colorAxis().a(lowerBound, upperBound);
                }
            }

            if (!flatRange)
                colorAxis().a(minZValue, maxZValue);

            // aj() runs after the axis range has been set on every path.
            colorAxis().aj();
        }

        //
        // Interpolation to find z at any (x, y)
        //
        private void ComputeZMap()
        {
            // get the data set holding the y values
            DataSet dataSet = getDataSet(0);
            // These early returns leave zMap as it was, so HasZMap and every lookup see whatever
            // map existed before.
            if (dataSet == null)
                return;
            double[] yData = dataSet._y;

            // if y or z is empty, no need to proceed
            if ((ChartMath.a((Array)yData) == 0) || (ChartMath.a((Array)zValues) == 0))
                return;

            // The x data in al, yData and zValues go together into ChartHelpers.SortGroupedData by
            // reference before anything reads them; later index pairings rely on the order this
            // call leaves.
            ChartHelpers.SortGroupedData(ref al, ref yData, ref zValues);

            //
            // Allocate the results array (ie. pixel resolution).
            //
            zMap = new double[(base.v + 1) * (base.w + 1)];
            // The map has (base.v + 1) * (base.w + 1) entries, for example 400 * 300 = 120000 when
            // base.v is 399 and base.w is 299, and ChartMath.a receives it with NoValue before any
            // interpolation writes to it.
            ChartMath.a(zMap, NoValue);

            // If the size of al times yData.Length exceeds zValues.Length, there cannot be one z
            // per grid cell, so each index is treated as its own (x, y, z) point; the long casts
            // keep the product from overflowing.
            if ((long)ChartMath.a((Array)al) * (long)yData.Length > zValues.Length)
            {
                //
                // Given X/Y values for every point (scattered data). Need to triangulate
                // points and interpolate
                //
                int len = Math.Min(al.Length, Math.Min(yData.Length, zValues.Length));
                // Sized for every candidate point, but only the first cnt entries are filled and
                // passed to DelaunayMesh.
                int[] px = new int[len];    // the plotarea x used in triangulation
                int[] py = new int[len];    // the plotarea y used in triangulation
                double[] pv = new double[len];  // the z used in triangulation
                int cnt = 0;

                for (int i = 0; i < len; ++i)
                {
                    // A point is used only when its x, y and z are all present; otherwise it is
                    // dropped rather than set to a default.
                    if ((al[i] != NoValue) && (yData[i] != NoValue) && (zValues[i] != NoValue))
                    {
                        // upscale the param points to enhance interpolation accuracy.
                        px[cnt] = (int)Math.Round(16.0 * (getExactXCoor(al[i]) - base.t));
                        // Coordinates are stored as 16 times the pixel offset from the plot
                        // origin, rounded, so 12.3 px becomes 197; Interpolate is told the same
                        // factor 16.
                        py[cnt] = (int)Math.Round(16.0 * (getExactYCoor(yData[i], dataSet.useYAxis) - base.u));
                        pv[cnt++] = zValues[i];
                    }
                }

                DelaunayMesh surface = new DelaunayMesh(px, py, cnt);
                // A positive alphaRatio goes either to Refine (concave hull) or to Interpolate
                // (otherwise), never to both; Interpolate gets -1 when alpha is unused.
                if (alphaRatio > 0 && concavehull)
                {
                    surface.Refine(alphaRatio);
                }
                surface.Interpolate(pv, zMap, base.v + 1, 16, smoothInterpolation, alphaRatio > 0 && !concavehull ? alphaRatio : -1);

                // The mesh is kept for drawing edges and the hull in paint; the regular-grid path
                // below never assigns mesh, so it keeps any earlier value.
                mesh = surface;
            }
            else
            {
                //
                // The data are on a grid, and can be processed using 2 loops.
                //
                bool noXAxis = ChartMath.a((Array)al) == 0;
                // Without x data the column count comes from the z count; for example, 12 z-values
                // with 3 y-values give 4 columns and min(3, 12 / 4) = 3 rows.
                int xPixels = noXAxis ? zValues.Length / yData.Length : al.Length;
                int yPixels = (xPixels == 0) ? 0 : Math.Min(yData.Length, zValues.Length / xPixels);
                if ((xPixels == 0) || (yPixels == 0))
                    return;

                //
                // The param are scaled up by 16 times to enhance the interpolation
                // accuracy.
                //
                int[] unscaled0 = new int[xPixels];
                int[] unscaled1 = new int[yPixels];
                bool error = false;

                for (int px = 0; px < xPixels; ++px)
                {
                    // Without x data the column index itself is used as the x data value.
                    double c = noXAxis ? px : al[px];
                    if (c != NoValue)
                    {
                        // upscale to enhance precision
                        unscaled0[px] = (int)Math.Round(16.0 * (getExactXCoor(c) - base.t));
                    }
                    else
                    {
                        error = true;
                        // A missing column or row coordinate is marked and flagged, which later
                        // forces the triangulation path.
                        unscaled0[px] = SkipCoordinate;
                    }
                }

                for (int py = 0; py < yPixels; ++py)
                {
                    if (yData[py] != NoValue)
                    {
                        // upscale to enhance precision
                        unscaled1[py] = (int)Math.Round(16.0 * (getExactYCoor(yData[py], dataSet.useYAxis) - base.u));
                    }
                    else
                    {
                        error = true;
                        unscaled1[py] = SkipCoordinate;
                    }
                }

                //
                // If some of the X, Y or Z values are invalid, or the X or Y values are not
                // monotonic, then we need to ignore the invalid points and triangulate.
                //

                int nz = xPixels * yPixels;
                // Only the first xPixels * yPixels z-values form the grid, so only those are
                // checked for NoValue.
                if (!error)
                {
                    for (int ix = 0; ix < nz; ++ix)
                    {
                        if (zValues[ix] == NoValue)
                        {
                            error = true;
                            break;
                        }
                    }
                }

                // Any missing x, y or z, or x or y data that is not monotonic, sends the grid
                // through the Delaunay path, which copes with gaps and crossings.
                if (error || !IsMonotonic(al) || !IsMonotonic(yData))
                {
                    //
                    // Use the generic triangulate and interpolate method.
                    //
                    int[] px = new int[nz];
                    int[] py = new int[nz];
                    double[] pv = new double[nz];

                    // Use only the valid points as parameters
                    int cnt = 0;
                    // zValues is read row by row: ix runs over rows and iy over columns, so row 2,
                    // column 1 with 4 columns is index 9.
                    for (int ix = 0; ix < yPixels; ++ix)
                    {
                        if (unscaled1[ix] != SkipCoordinate)
                        {
                            int jx = ix * xPixels;
                            for (int iy = 0; iy < xPixels; ++iy)
                            {
                                if ((unscaled0[iy] != SkipCoordinate) && (zValues[jx + iy] != NoValue))
                                {
                                    px[cnt] = unscaled0[iy];
                                    py[cnt] = unscaled1[ix];
                                    pv[cnt] = zValues[jx + iy];
                                    cnt++;
                                }
                            }
                        }
                    }

                    // Pass the valid points to the interpolation algorithm
                    DelaunayMesh surface = new DelaunayMesh(px, py, cnt);
                    // The grid fallback never applies alpha-shape handling and always passes -1.
                    surface.Interpolate(pv, zMap, base.v + 1, 16, smoothInterpolation, -1);

                    mesh = surface;
                }
                else
                {
                    //
                    // For regular grids, the grid is interpolated directly.
                    //
                    CurveInterpolator triAlgo = new CurveInterpolator();
                    // The regular-grid interpolator gets the scaled column and row positions and
                    // the full z grid, using the same factor 16 and the same smoothing flag.
                    triAlgo.Interpolate(unscaled0, unscaled1, zValues, zMap, base.v + 1, 16, smoothInterpolation);
                }
            }
        }

        private bool HasZMap()
        {
            // paint, onGetHTMLImageMap and JSONize all use this gate, so with ak not positive, or
            // with no z data or map, the layer draws and exports nothing.
            return (ak > 0) && (ChartMath.a((Array)zValues) != 0) && (ChartMath.a((Array)zMap) != 0);
        }

        internal override void paint()
        {
            if (!HasZMap())
                return;

            ColorAxis curColorAxis = colorAxis();

            // Draws color contours
            int[] C = new int[zMap.Length];
            // C is one color per zMap entry, pre-filled with Transparent; the color axis then
            // writes into it from zMap using the same row stride and the z flag.
            ChartMath.a(C, Transparent);
            curColorAxis.translateColor(C, zMap, base.v + 1, z);

            // When z is true, the width argument and the two offsets are exchanged between base.w
            // and base.v, and between base.u and base.t.
            base.r.DrawPixelRow(C, (z ? base.w : base.v) + 1, z ? base.u : base.t, z ? base.t : base.u);

            // Draws edges
            if (mesh != null && drawEdges)
            {
                // Edges and the hull exist only for the triangulated paths, since the regular-grid
                // path builds no mesh.
                mesh.DrawEdges(base.r, base.t, base.u, z);
            }

            if (mesh != null && convexHull)
            {
                int[] hull = mesh.ToCoordinates();
                for (int i = 0; i < hull.Length; i += 2)
                {
                    // Hull coordinates are in 1/16 pixel; + binds tighter than >>, so 197 gives
                    // (197 + 8) >> 4 = 12, rounding to the nearest pixel before adding the plot
                    // origin.
                    int x1 = (hull[i] + 8 >> 4) + base.t;
                    int y1 = (hull[i + 1] + 8 >> 4) + base.u;
                    // The modulo joins the last vertex back to the first; with 8 entries, i = 6
                    // pairs with entries 0 and 1, closing the polygon.
                    int x2 = (hull[(i + 2) % hull.Length] + 8 >> 4) + base.t;
                    int y2 = (hull[(i + 3) % hull.Length] + 8 >> 4) + base.u;
                    // With z true both end points pass through ChartMath.a by reference, matching
                    // the exchanged offsets used for the color image.
                    if (z)
                    {
                        ChartMath.a(ref x1, ref y1);
                        ChartMath.a(ref x2, ref y2);
                    }
                    base.r.line((double)x1, (double)y1, (double)x2, (double)y2, 255);
                }
            }

            // Draw the contours and labels
            DrawContours();
        }

        internal override void postPaint()
        {
            // Runs after painting and delegates entirely to the color axis paint() call.
            colorAxis().paint();
        }

        internal override int[] getImageMap(int dataSet, int dataItem)
        {
            // This layer has no per-item image map; mouse-over works through the single dynamic
            // area from onGetHTMLImageMap.
            return null;
        }

        /// <summary>
        /// A null, empty or one-element array counts as monotonic, so a grid without x data never
        /// fails this test on al.
        /// </summary>
        private bool IsMonotonic(double[] values)
        {
            // an empty or 1-element array is considered monotonic
            if ((values == null) || (values.Length < 2))
                return true;

            // The direction comes from the first and last elements, and equal neighbours are
            // allowed; [1, 3, 2, 4] counts as increasing, and the pair 3 > 2 makes it fail.
            bool increasing = values[0] <= values[values.Length - 1];
            for (int i = 1; i < values.Length; ++i)
            {
                if (increasing)
                {
                    if (values[i - 1] > values[i])
                        return false;
                }
                else
                {
                    if (values[i - 1] < values[i])
                        return false;
                }
            }
            return true;
        }

        ///<summary>
        /// Draw the contours
        ///</summary>
        private void DrawContours()
        {
            // Collects the color-axis marks and custom contours that apply, traces each level on
            // zMap with Internal.ContourLayer, and draws the lines and labels inside a clip cut
            // down to the plot area.
            ColorAxis curColorAxis = colorAxis();
            // Maps a level to 1 for a color-axis mark or 2 for a custom contour; keys compare as
            // exact doubles, so only exactly equal levels collide.
            Dictionary<double, int> contourValues = new Dictionary<double, int>();

            // Regular contours count as drawable when either the major or the minor style has a
            // color other than Transparent and a positive width.
            bool hasContours = (majorColor != Transparent) && (majorWidth > 0) ||
                (minorColor != Transparent) && (minorWidth > 0);
            for (int t = 0; curColorAxis.b(t) != null; ++t)
            {
                Mark curContour = curColorAxis.b(t);
                // A mark applies only if c() holds and the ChartMath.a test on minZValue, its
                // level and maxZValue holds.
                if (curContour.c() && ChartMath.a(minZValue, curContour.pt, maxZValue))
                {
                    hasContours = true;
                    contourValues[curContour.pt] = 1;
                }
            }

            for (int k = 0; k < customContours.Count; ++k)
            {
                Mark curContour = customContours[k];
                if (curContour.c() && ChartMath.a(minZValue, curContour.pt, maxZValue))
                {
                    hasContours = true;
                    // Custom contours run second, so at a shared level the value 2 replaces 1 and
                    // only the custom contour is drawn.
                    contourValues[curContour.pt] = 2;
                }
            }

            if (hasContours)
            {
                Internal.ContourLayer tracer = new Internal.ContourLayer(zMap, base.v + 1);

                // Clip contour to the plot area to ensure no drawing outside the plot area
                int[] clip = base.r.GetClipRect();
                // The current clip from base.r.GetClipRect() is intersected with the plot rectangle, with
                // its axes exchanged when z is true; the original is restored after all contours
                // are drawn.
                if (z)
                {
                    base.r.setClipRect(Math.Max(clip[0], base.u), Math.Max(clip[1], base.t), Math.Min(clip[2], base.u + base.w - 1), Math.Min(clip[3], base.t + base.v - 1));
                }
                else
                {
                    base.r.setClipRect(Math.Max(clip[0], base.t), Math.Max(clip[1], base.u), Math.Min(clip[2], base.t + base.v - 1), Math.Min(clip[3], base.u + base.w - 1));
                }

                // Element 0 holds the contour levels in order and element 1 a minor flag for each
                // level, indexed in parallel.
                object[] cvalues = curColorAxis.ai();
                double[] contourZ = (double[])cvalues[0];
                bool[] minorFlags = (bool[])cvalues[1];
                // The last level is treated as the top one and gets position -1 in TraceLevel
                // unless exact positioning is on; with no levels, NoValue matches nothing.
                double maxZ = (contourZ.Length != 0) ? contourZ[contourZ.Length - 1] : NoValue;

                TextBoxImpl2 textstyle = contourLabelStyle;
                // Labels are dropped when no style was ever created or when the style's q() equals
                // Transparent.
                if ((textstyle == null) || (Transparent == textstyle.q()))
                    textstyle = null;

                // Draw the custom contours marked as minor contours
                DrawCustomContours(contourValues, tracer, false, maxZ);

                // Draw the regular contours
                TextTemplate cTemplate = new TextTemplate("", 0);
                // Custom contours flagged one way go before this loop and the others after it, so
                // those drawn later lie on top of the regular lines.
                for (int i = 0; i < contourZ.Length; ++i)
                {
                    double level = contourZ[i];
                    bool isMinor = minorFlags[i];
                    int contourColor = isMinor ? minorColor : majorColor;
                    int lineWidth = isMinor ? minorWidth : majorWidth;

                    // Don't draw the contours if it has already been custom contours
                    if (contourValues.ContainsKey(level) || (contourColor == Transparent) || (lineWidth <= 0))
                        continue;

                    // Set the color and precalculates the data to draw the contour
                    base.r.SetPaletteColor(curColorAxis.getColor(level), -65529);
                    // Position 0 when exactContour is set, -1 for the top level, 1 otherwise.
                    int position = exactContour ? 0 : level == maxZ ? (-1) : 1;
                    // The tolerance scales with the level, for example 2.5e-13 at level 250, with
                    // 1e-300 as a floor so level 0 still gets a nonzero tolerance.
                    tracer.TraceLevel(level, Math.Max(1e-300, Math.Abs(level) / 1e15), position);

                    if (textstyle == null)
                    {
                        // 0.33 and the z flag are passed the same way in every tracer call in this
                        // class.
                        tracer.DrawChains(base.r, (double)base.t, (double)base.u, contourColor, lineWidth, 0.33, z, false);
                    }
                    else
                    {
                        // Format the contour label
                        TextBoxImpl2 curTextStyle = (TextBoxImpl2)textstyle.Clone();
                        // Each level works on a copy, so filling the template never changes the
                        // shared style's stored format.
                        string curLabel = curTextStyle.getText();
                        if (ChartMath.yq(curLabel))
                            curLabel = "{label}";
                        cTemplate.Reset(curLabel, 0);
                        curTextStyle.setText(FormatContourLabel(cTemplate, level));
                        // Lines and labels are drawn together; contourLabelSpacing and
                        // minContourLength decide where labels go and which contours stay
                        // unlabelled.
                        tracer.DrawContourLabels(base.r, base.t, base.u, base.v, base.w, z, contourColor, lineWidth, 0.33, curTextStyle,
                            contourLabelSpacing, minContourLength);
                    }
                }

                // Draw the custom contours not marked as minor contours
                DrawCustomContours(contourValues, tracer, true, maxZ);

                // Restore the original clip rectangle
                base.r.setClipRect(clip[0], clip[1], clip[2], clip[3]);
            }
        }

        ///<summary>
        /// Draw the custom contours
        ///</summary>
        private void DrawCustomContours(Dictionary<double, int> contourValues, Internal.ContourLayer tracer, bool drawMajor, double maxZ)
        {
            // Draw color axis contours
            for (int i = 0; contourColorAxis.b(i) != null; ++i)
            {
                // Takes color-axis marks whose contourValues entry is 1 and whose f equals
                // drawMajor, so each pass draws one group of them.
                Mark curContour = contourColorAxis.b(i);
                double level = curContour.pt;
                // ChartMath.a receives 0 as the third argument for levels absent from
                // contourValues, which matches neither 1 nor 2.
                if ((ChartMath.a(contourValues, level, 0) == 1) && (curContour.f == drawMajor))
                {
                    // Set the color and precalculates the data to draw the contour
                    base.r.SetPaletteColor(contourColorAxis.getColor(level), -65529);
                    // Color-axis marks follow exactMarkContour, while the custom contours below
                    // follow exactContour.
                    int position = exactMarkContour ? 0 : level == maxZ ? -1 : 1;
                    tracer.TraceLevel(level, Math.Max(1e-300, Math.Abs(level) / 1e15), position);

                    // Draw the contour according to the contour width and color
                    tracer.DrawChains(base.r, (double)base.t, (double)base.u, curContour.pu, curContour.e, 0.33, z, false);
                }
            }

            // Draw the custom contours added to the layer
            for (int j = 0; j < customContours.Count; ++j)
            {
                Mark curContour = customContours[j];
                double level = curContour.pt;
                // Takes custom contours marked 2 whose f equals drawMajor; duplicates at one level
                // each pass and are all drawn.
                if ((ChartMath.a(contourValues, level, 0) == 2) && (curContour.f == drawMajor))
                {
                    // Set the color and precalculates the data to draw the contour
                    base.r.SetPaletteColor(contourColorAxis.getColor(level), -65529);
                    int position = exactContour ? 0 : level == maxZ ? -1 : 1;
                    tracer.TraceLevel(level, Math.Max(1e-300, Math.Abs(level) / 1e15), position);

                    // Whether b() holds on the mark decides between a plain line and
                    // DrawContourLabels with a copy of the mark as the label box.
                    if (!curContour.b())
                    {
                        // Draw the contour without label
                        tracer.DrawChains(base.r, (double)base.t, (double)base.u, curContour.pu, curContour.e, 0.33, z, false);
                    }
                    else
                    {
                        // Draw the contour with labels
                        tracer.DrawContourLabels(base.r, base.t, base.u, base.v, base.w, z, curContour.pu, curContour.e, 0.33, curContour.Clone(), contourLabelSpacing, minContourLength);
                    }
                }
            }
        }

        //
        // Formats the text label.
        //
        private string FormatContourLabel(TextTemplate template, double value)
        {
            string token;
            // Each directive is handled in place: {label} uses the color axis label text, while
            // {value} and {z} format the level with the directive's own format; other directives
            // are left for SubstituteValues.
            while ((token = template.ReadDirective()) != null)
            {
                if (token.Equals("label"))
                    template.ReplaceCurrent(colorAxis().getLabel(value));
                else if (token.Equals("value") || token.Equals("z"))
                    template.ReplaceCurrent(base.s.Format(template.CurrentValue(), value));
            }
            // Whatever remains in the template is filled in by SubstituteValues with the layer's s
            // value.
            return template.SubstituteValues(base.s);
        }

        //
        // Formats the query values.
        //
        private string FormatQueryValue(TextTemplate template, double x, double y, double zValue)
        {
            // Handles {x}, {y} and {z} with each directive's own format, using data-scale x and y
            // and the interpolated z.
            string token;
            while ((token = template.ReadDirective()) != null)
            {
                if (token.Equals("x"))
                    template.ReplaceCurrent(base.s.Format(template.CurrentValue(), x));
                else if (token.Equals("y"))
                    template.ReplaceCurrent(base.s.Format(template.CurrentValue(), y));
                else if (token.Equals("z"))
                    template.ReplaceCurrent(base.s.Format(template.CurrentValue(), zValue));
            }
            return template.SubstituteValues(base.s);
        }

        internal override string onGetHTMLImageMap(string url, string extraAttr,
            int offsetX, int offsetY)
        {
            // No image map is produced without a z-map, nor when neither a custom image map nor a
            // {z directive in extraAttr asks for one.
            if (!HasZMap())
                return null;

            // Ensure HTML Image Map for Contour Chart is only enabled if necessary
            if (!hasCustomImageMap() && !extraAttr.Contains("{z"))
                return null;

            // A single area covers the whole plot rectangle, with corners (base.t, base.u) and
            // (base.t + base.v, base.u + base.w).
            int[] rect = new int[]
            {
                base.t,
                base.u,
                base.t + base.v,
                base.u + base.w
            };

            // With z true the corner coordinates are exchanged to match the drawn orientation.
            if (z)
            {
                ChartHelpers.SwapCoordPairs(rect);
            }

            System.Text.StringBuilder buffer = new System.Text.StringBuilder();
            // The dynamic attribute carries dynamicMapId, which getDynaMap later checks to tell
            // that a request comes from this layer.
            ChartHelpers.AppendAreaElement(buffer, rect, offsetX, offsetY, url, "dynamic='" + dynamicMapId + "' " + extraAttr);
            return buffer.ToString();
        }

        internal override string getDefaultQueryString()
        {
            // These are the same three directives that FormatQueryValue replaces.
            return "x={x}&y={y}&z={z}";
        }

        internal override int getDynaMap(int id, Hashtable queryDict, double x, double y)
        {
            // Returns -1 for ids of other layers, 0 when the point has no z-value, and 1 after
            // filling the query values.
            if (id != dynamicMapId)
            {
                return -1;
            }

            // Swap x and y for transposed chart
            if (z)
            {
                // Mouse coordinates arrive in drawn orientation, so with z true they are exchanged
                // back before the zMap lookup.
                ChartMath.a(ref x, ref y);
            }

            // The z value
            double zValue = InterpolateZ(x, y);
            if (NoValue == zValue)
            {
                return 0;
            }

            //
            // Convert the mouse x y coord back to the actual values
            //
            x = b(x);
            // Only after the z lookup are x and y converted back to data scale through b and a,
            // using the y axis of the first data set.
            y = a(y, getDataSet(0).useYAxis);

            //
            // Format the dictionary values
            //
            List<object> mapContent = new List<object>(queryDict.Count * 2);
            TextTemplate cTemplate = new TextTemplate("", 0);
            // Only entries whose value holds a { are rewritten; the new values are collected first
            // because changing a Hashtable while enumerating it makes the enumerator throw.
            foreach (DictionaryEntry kv in queryDict)
            {
                string s = (string)kv.Value;
                if (!ChartMath.yq(s) && (s.IndexOf('{') >= 0))
                {
                    mapContent.Add(kv.Key);
                    cTemplate.Reset(s, 0);
                    mapContent.Add(FormatQueryValue(cTemplate, x, y, zValue));
                }
            }

            //
            // really modify the content
            //
            for (int i = 0; i < mapContent.Count; i += 2)
            {
                queryDict[mapContent[i]] = mapContent[i + 1];
            }

            return 1;
        }

        internal override void JSONize(JsonWriter writer, string options)
        {
            // do not create accelerated mouseover map if nozmap option is specified.
            if ((options != null) && (options.IndexOf("nozmap") != -1))
                return;

            // The id object is always written, even when nozmap is absent and there is no z-map,
            // so the output keeps one entry per layer.
            writer.BeginObject().WriteIntProperty("id", base.p);
            if (HasZMap())
            {
                //
                // The Z array is scaled to integers, delta encoded along each row and
                // stored as a PNG image.
                //
                int MaxRange = 20000;

                // Value that represents the "no data" points in the z array.
                int NO_DATA = 1048575;

                double maxZ = ArrayMath.c(zMap);
                double minZ = ArrayMath.b(zMap);
                // Maps the zMap range onto 0 to 20000; for example, minZ 10 and maxZ 50 give scale
                // 500, and z = 30 sends 500 * 20 = 10000 into ChartMath.f.
                double scale = MaxRange / (maxZ - minZ);

                // One more than base.v and base.w, matching the zMap row stride and row count.
                int w = base.v + 1;
                int h = base.w + 1;

                //
                // Apply the scaling to the Z array
                //
                int[] sm = new int[zMap.Length];
                for (int i = 0; i < zMap.Length; ++i)
                {
                    double value = zMap[i];
                    // Missing pixels get the fixed NO_DATA code instead of a scaled value, and
                    // that code is written out as n.
                    if (value == NoValue)
                        sm[i] = NO_DATA;
                    else
                        sm[i] = ChartMath.f(scale * (value - minZ));
                }

                //
                // Apply the delta encoding twice along each row
                //
                for (int i1 = h - 1; i1 >= 0; --i1)
                {
                    // Each pass runs right to left so every subtraction still sees the unchanged
                    // left neighbour; the row [0, 10, 20, 30] becomes [0, 10, 10, 10] and then [0,
                    // 10, 0, 0], so steady slopes turn into zeros.
                    int i0 = i1 * w;
                    int xmax = i0 + w - 1;
                    for (int ix = xmax; ix > i0; --ix)
                    {
                        sm[ix] -= sm[ix - 1];
                    }
                    for (int iy = xmax; iy > i0; --iy)
                    {
                        sm[iy] -= sm[iy - 1];
                    }
                }

                //
                // Save the minZ, scale, etc.
                //
                writer.WriteIntProperty("zMapId", dynamicMapId);
                // The y axis index lets mouse-over code convert pixel positions back to data
                // values on the correct axis.
                writer.WriteIntProperty("yAxis", base.chart.getPlotArea().c(getDataSet(0).useYAxis));
                writer.WriteKey("zMap").BeginObject();
                // A reader recovers z as m * scaledValue + c, where m is 1 / scale and c is minZ,
                // after undoing the two delta passes; w and h give the map shape.
                writer.WriteIntProperty("w", w).WriteIntProperty("h", h).WriteNumberProperty("m", 1 / scale).WriteNumberProperty("c", minZ).WriteIntProperty("n", NO_DATA);

                //
                // Encode the Z array
                //
                var output = new System.IO.MemoryStream(w * h * 2);
                // The buffer is sized at 2 bytes per pixel as a starting capacity, and the stream
                // grows if the PNG needs more.
                EncodeZMap(sm, w, h, output, 5);
                // GetBuffer can return more bytes than were written, so only the first Length
                // bytes are Base64-encoded.
                writer.WriteStringProperty("map", Convert.ToBase64String(output.GetBuffer(), 0, (int)output.Length));
                writer.EndObject();
            }
            writer.EndObject();
        }

        //
        // Private Methods
        //
        private void EncodeZMap(int[] values, int width, int height, System.IO.Stream output, int level)
        {
            // Writes the delta-coded integers as one PNG with the given width and height through
            // PngEncoder, passing the compression level on unchanged.
            PngEncoder encoder = new PngEncoder(output);
            encoder.WriteHeader(width, height, 8, 2, false);
            encoder.WritePixels(values, level);
            encoder.WriteEnd();
        }
    }
}
