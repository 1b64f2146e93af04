/*
 * Builds and paints a 3D surface chart from x, y and z data, with an optional fourth w series that
 * drives color instead of z. The public setters only record settings: lighting, shading mode, grid
 * and contour colors, back-side appearance, interpolation, extra surface lines and zones. setData
 * stores and sorts the data. onLayoutContents must run before onPaintContents: it resamples
 * scattered or incomplete data into a regular row-major grid, sets the axis ranges and fills
 * xPoints, yPoints and points. onPaintContents draws the cells from far to near, records triangle
 * ids in two per-pixel buffers, and then draws contours, axis grid lines, marks and surface lines
 * only where those buffers show them uncovered. The gridScore, eyeX, eyeY and point arrays left by
 * painting serve getValuesAtPoint, getValuesAtPixel and the image-map callback getDynaMap.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using ChartDirector.Internal;

namespace ChartDirector
{
	/// <summary>
	/// A Surface Chart object represents a 3D surface chart. The (x, y, z) data points
	/// are placed on the floor of the plotting area in the (x, y) plane, while the z 
	/// values represents the height of the points. The data points may be on a regular
	/// grid, which may have missing data, or may be scattered points that are interpolated
	/// into a grid.
	/// </summary>
	public partial class SurfaceChart : ThreeDChart
	{
		/// <summary>
		/// onLayoutContents divides base.r and base.t by this value to choose a grid size for
		/// scattered data when no interpolation count was given; for example 400 / 8 gives 50
		/// samples.
		/// </summary>
		private const int cursorWidth = 8;
        /// <summary>
        /// Upper limit passed, with 2 as the lower one, when the scattered-data grid size is
        /// computed from base.r and base.t.
        /// </summary>
        private const int maxSurfaceGrid = 100;

		//
		// Default values
		//
		private const int defaultSurfaceAxisGridColor = Chart.Transparent;
		private const int defaultXZAxisColor = Chart.Transparent;
		private const int defaultYZAxisColor = Chart.Transparent;
		private const int defaultXDataGridColor = Chart.Transparent;
		private const int defaultYDataGridColor = Chart.Transparent;
		private const int defaultContourColor = Chart.Transparent;
		private const int defaultWContourColor = Chart.Transparent;

		private const int defaultXAdjBrightness = 1;
		private const int defaultYAdjBrightness = 1;
		private const int defaultZAdjBrightness = 1;
		private const int defaultXYProjection = 1;
		private const int defaultYZProjection = 1;
		private const int defaultZXProjection = 1;
		private const int defaultXYContourProjection = 1;
		private const int defaultXYContourDataMarkProjection = 1;

		/// <summary>
		/// Marks a missing value in every data array; all tests use exact equality, so only this
		/// exact constant counts as missing.
		/// </summary>
		private const double NoValue = 1.7e+308;
		/// <summary>
		/// gridScore value for a cell with a missing corner. No packed score is smaller, so after
		/// the ascending sort and reversal these cells sit at the end, and every loop over
		/// gridScore skips them.
		/// </summary>
		private const long InvalidScore = -9223372036854775807L;

		//
		// Instance variables
		//
		private double ambientIntensity; // The amount of ambient light
		private double diffuseIntensity; // The amount of diffuse light
		private double specularIntensity; // The amount of specular light
		private double specularShine; // The degree of specular concentration

		/// <summary>
		/// Read in onPaintContents: 3 and 4 draw a wireframe (3 adds the cell diagonal), 1 lights
		/// each triangle flat, 2 lights each cell flat unless its two triangles face opposite
		/// sides, and any other value lights each vertex.
		/// </summary>
		private int shadingMode; // The surface shading mode
		private int wireWidth; // The width of the wire in the wireframe shading modes

		//
		// The lighting of the back side of the surface. If only a brightness is set, it is kept in
		// backAmbientLight and backDiffuseLight is NoValue. If a color is set, it is kept in
		// backDiffuseLight and backAmbientLight is NoValue.
		//
		private double backAmbientLight;
		/// <summary>
		/// In color mode this holds the back color as an unsigned 32-bit number; drawTriangle and
		/// getBackColor mask it back to an int. In lighting mode it holds a diffuse intensity.
		/// </summary>
		private double backDiffuseLight;
		private double backSpecularLight;
		private double backShininess;

		//
		// Data arrays
		//
		private double[] xData; // The (x, y, z) data points
		private double[] yData;
		private double[] zData;
		private double[] wData;
		private double[] xPoints; // The pixel coordinates of the grid lines in the xy plane
		private double[] yPoints;
		/// <summary>
		/// Indexed [x][y], one entry per grid node; an entry stays null where z is NoValue. Only
		/// cells with four non-null corners are drawn or hit-tested.
		/// </summary>
		private Vector3[][] points; // The 3D coordinates of the grid points
		/// <summary>
		/// Set by onPaintContents and read again by getValuesAtPixel to decide which triangle of a
		/// cell lies on top, so pixel lookups depend on a preceding paint.
		/// </summary>
		private double eyeX; // The eye position projected on the xy plane
		private double eyeY;
		/// <summary>
		/// Each entry packs distance &lt;&lt; 32 | x &lt;&lt; 16 | y for one cell. The unpacking
		/// uses key &gt;&gt; 16 &amp; 65535 and key &amp; 65535, so each cell index must fit in 16
		/// bits to come back intact.
		/// </summary>
		private long[] gridScore; // The drawing order of the grid cells

		/// <summary>
		/// Sample counts greater than 1 force onLayoutContents to resample the data into a grid of
		/// that size.
		/// </summary>
		private int xInterpolation; // Interpolation along x axis
		private int yInterpolation; // Interpolation along y axis
		private bool isSmooth; // Whether the interpolation is smooth or not.
		private bool isColorSmooth; // Whether color interpolation is smooth or not.

		//
		// The colors of the grid lines and contours
		//
		private int majorXGridColor;
		private int majorYGridColor;
		private int contourColor; // The color of the contour lines
		private int wContourColor; // The color of the contour lines of the color values
		private int minorXGridColor;
		private int minorYGridColor;
		private int minorContourColor;
		private int minorWContourColor;
		private int xDataGridColor; // The color of the grids along the data in the x direction
		private int yDataGridColor; // The color of the grids along the data in the y direction

		/// <summary>
		/// Zero means no ColorAxisMapper has been registered yet; getColorMapper registers one on
		/// first use and caches the handle here.
		/// </summary>
		private int colorMapperId; // The brush that maps values to colors
		private int surfaceTexture; // Surface texture.
		/// <summary>
		/// textureBrush, mixedBrush and zoneBrush are each handed to oh.reuseBrush before being
		/// replaced, so each keeps one live handle that is recycled for every triangle.
		/// </summary>
		private int textureBrush;
		private int mixedBrush;
		private int zoneBrush;
		/// <summary>
		/// The constructor's large value disables the projection, because onPaintContents draws it
		/// only when the magnitude is at most 268435455.
		/// </summary>
		private int xyProjectionOffset; // The offset of the projection onto the xy plane
		private bool isBatchDrawing;

		private List<SurfaceLineData> surfaceLines = new List<SurfaceLineData>(); // An array of extra surface lines
		private List<SurfaceZoneData> surfaceZones = new List<SurfaceZoneData>(); // An array of extra surface zones

		/// <summary>
		/// getDynaMap answers only requests whose id equals the value that onGetHTMLImageMap writes
		/// into the dynamic attribute of its area.
		/// </summary>
		private int dynamicMapId = -2147483647;

		public SurfaceChart(int width, int height, int bgColor, int edgeColor, int raisedEffect)
			: base(width, height, bgColor, edgeColor, raisedEffect)
		{
			ambientIntensity = 0.5;
			diffuseIntensity = 0.5;
			specularIntensity = 1d;
			specularShine = 8d;
			shadingMode = 0;
			wireWidth = 1;
			backAmbientLight = 0.5;
			// NoValue here puts the back side in brightness mode, the same state that
			// setBackSideBrightness sets up.
			backDiffuseLight = NoValue;
			backSpecularLight = 0d;
			backShininess = 8d;
			xData = null;
			yData = null;
			zData = null;
			wData = null;
			xPoints = null;
			yPoints = null;
			points = null;
			eyeX = 0d;
			eyeY = 0d;
			gridScore = null;
			xInterpolation = 0;
			yInterpolation = 0;
			isSmooth = true;
			isColorSmooth = true;
			colorMapperId = 0;
			surfaceTexture = Chart.Transparent;
			textureBrush = Chart.Transparent;
			mixedBrush = Chart.Transparent;
			zoneBrush = Chart.Transparent;
			majorXGridColor = Chart.Transparent;
			minorXGridColor = Chart.Transparent;
			majorYGridColor = Chart.Transparent;
			minorYGridColor = Chart.Transparent;
			contourColor = Chart.Transparent;
			minorContourColor = Chart.Transparent;
			wContourColor = Chart.Transparent;
			minorWContourColor = Chart.Transparent;
			xDataGridColor = Chart.Transparent;
			yDataGridColor = Chart.Transparent;
			xyProjectionOffset = 1073741823;
			isBatchDrawing = false;
		}

		public SurfaceChart(int width, int height, int bgColor, int edgeColor)
			: this(width, height, bgColor, edgeColor, 0)
		{
		}

		public SurfaceChart(int width, int height, int bgColor)
			: this(width, height, bgColor, Chart.Transparent, 0)
		{
		}

		public SurfaceChart(int width, int height)
			: this(width, height, -65536, Chart.Transparent, 0)
		{
		}

		public virtual void setLighting(double ambientIntensity, double diffuseIntensity, double specularIntensity, double shininess)
		{
			// A negative argument leaves the current value, so callers can change one intensity by
			// passing -1 for the others.
			if (ambientIntensity >= 0d)
			{
				this.ambientIntensity = ambientIntensity;
			}
			if (diffuseIntensity >= 0d)
			{
				this.diffuseIntensity = diffuseIntensity;
			}
			if (specularIntensity >= 0d)
			{
				this.specularIntensity = specularIntensity;
			}
			if (shininess >= 0d)
			{
				specularShine = shininess;
			}
		}

		public virtual void setShadingMode(int shadingMode, int wireWidth)
		{
			// wireWidth is used only by the wireframe modes 3 and 4, where it is passed to each
			// drawWireLine call.
			this.shadingMode = shadingMode;
			this.wireWidth = wireWidth;
		}

		public virtual void setShadingMode(int shadingMode)
		{
			setShadingMode(shadingMode, 1);
		}

		public virtual void addSurfaceLine(double x0, double y0, double x1, double y1, int color, int lineWidth, int side)
		{
			addSurfaceLine(new double[] { x0, x1 }, new double[] { y0, y1 }, color, lineWidth, side);
		}

		public virtual void addSurfaceLine(double x0, double y0, double x1, double y1, int color, int lineWidth)
		{
			addSurfaceLine(x0, y0, x1, y1, color, lineWidth, 0);
		}

		public virtual void addSurfaceLine(double x0, double y0, double x1, double y1, int color)
		{
			addSurfaceLine(x0, y0, x1, y1, color, 1, 0);
		}

		public virtual void addSurfaceLine(double[] x, double[] y, int color, int lineWidth, int side)
		{
			// Returns without storing anything when either array fails the size check, the color
			// is Transparent or the width is not positive.
			if (ChartMath.a((Array)x) < 2 || ChartMath.a((Array)y) < 2 || color == Chart.Transparent || lineWidth <= 0)
			{
				return;
			}
			// Extra entries in the longer array are ignored. The points are interleaved as x0, y0,
			// x1, y1, ... because drawSurfaceLines reads them as consecutive pairs.
			int count = Math.Min(x.Length, y.Length);
			double[] coords = new double[count * 2];
			SurfaceLineData line;
			for (int i = 0; i < count; i++)
			{
				coords[i * 2] = x[i];
				coords[i * 2 + 1] = y[i];
			}
			// A side of zero or more draws the line on front-facing parts and zero or less on
			// back-facing parts, so 0 draws it on both.
			line = new SurfaceLineData() { coords = coords, color = color, lineWidth = lineWidth, side = side };
			surfaceLines.Add(line);
		}

		public virtual void addSurfaceLine(double[] x, double[] y, int color, int lineWidth)
		{
			addSurfaceLine(x, y, color, lineWidth, 0);
		}

		public virtual void addSurfaceLine(double[] x, double[] y, int color)
		{
			addSurfaceLine(x, y, color, 1, 0);
		}

		public virtual void addSurfaceLine2(double[] x, double[] y, int color, int lineWidth, int side)
		{
			addSurfaceLine(x, y, color, lineWidth, side);
		}

		public virtual void addSurfaceLine2(double[] x, double[] y, int color, int lineWidth)
		{
			addSurfaceLine(x, y, color, lineWidth);
		}

		public virtual void addSurfaceLine2(double[] x, double[] y, int color)
		{
			addSurfaceLine(x, y, color);
		}

		public virtual void addSurfaceZone(double x1, double y1, double x2, double y2, int fillColor, int edgeColor, int edgeWidth)
		{
			// No validation here: a Transparent fill adds no texture in getTriangleColor, and an
			// invisible edge is skipped in onPaintContents. The pixel rectangle and fill brush are
			// built later, on first use.
			SurfaceZoneData zone = new SurfaceZoneData();
			zone.x1 = x1;
			zone.y1 = y1;
			zone.x2 = x2;
			zone.y2 = y2;
			zone.fillColor = fillColor;
			zone.edgeColor = edgeColor;
			zone.edgeWidth = edgeWidth;
			surfaceZones.Add(zone);
		}

		public virtual void addSurfaceZone(double x1, double y1, double x2, double y2, int fillColor, int edgeColor)
		{
			addSurfaceZone(x1, y1, x2, y2, fillColor, edgeColor, 1);
		}

		public virtual void addSurfaceZone(double x1, double y1, double x2, double y2, int fillColor)
		{
			addSurfaceZone(x1, y1, x2, y2, fillColor, Chart.Transparent, 1);
		}

		public virtual void setSurfaceTexture(int texture)
		{
			surfaceTexture = texture;
			// Resets the cached brush handle, so the next getTextureColor recycles nothing from
			// the previous texture.
			textureBrush = Chart.Transparent;
		}

		public virtual void addXYProjection(int offset)
		{
			// onPaintContents draws the projection at this offset when bit 0 of origin is clear,
			// and at base.s minus the offset otherwise.
			xyProjectionOffset = offset;
		}

		public virtual void addXYProjection()
		{
			addXYProjection(0);
		}

		public virtual void setSurfaceAxisGrid(int majorXGridColor, int majorYGridColor, int minorXGridColor, int minorYGridColor)
		{
			// -1 means inherit: major y takes major x, minor x takes major x, and minor y takes
			// the already resolved major y. For example, setSurfaceAxisGrid(c) sets all four to c.
			// Any value still -1 afterwards leaves its field unchanged.
			if (majorYGridColor == -1)
			{
				majorYGridColor = majorXGridColor;
			}
			if (minorXGridColor == -1)
			{
				minorXGridColor = majorXGridColor;
			}
			if (minorYGridColor == -1)
			{
				minorYGridColor = majorYGridColor;
			}
			if (majorXGridColor != -1)
			{
				this.majorXGridColor = majorXGridColor;
			}
			if (majorYGridColor != -1)
			{
				this.majorYGridColor = majorYGridColor;
			}
			if (minorXGridColor != -1)
			{
				this.minorXGridColor = minorXGridColor;
			}
			if (minorYGridColor != -1)
			{
				this.minorYGridColor = minorYGridColor;
			}
		}

		public virtual void setSurfaceAxisGrid(int majorXGridColor, int majorYGridColor, int minorXGridColor)
		{
			setSurfaceAxisGrid(majorXGridColor, majorYGridColor, minorXGridColor, -1);
		}

		public virtual void setSurfaceAxisGrid(int majorXGridColor, int majorYGridColor)
		{
			setSurfaceAxisGrid(majorXGridColor, majorYGridColor, -1, -1);
		}

		public virtual void setSurfaceAxisGrid(int majorXGridColor)
		{
			setSurfaceAxisGrid(majorXGridColor, -1, -1, -1);
		}

		public virtual void setSurfaceDataGrid(int xGridColor, int yGridColor)
		{
			// -1 for the y color copies the x color, and a color still -1 leaves its field
			// unchanged.
			if (yGridColor == -1)
			{
				yGridColor = xGridColor;
			}
			if (xGridColor != -1)
			{
				xDataGridColor = xGridColor;
			}
			if (yGridColor != -1)
			{
				yDataGridColor = yGridColor;
			}
		}

		public virtual void setSurfaceDataGrid(int xGridColor)
		{
			setSurfaceDataGrid(xGridColor, -1);
		}

		public virtual void setContourColor(int contourColor, int minorContourColor)
		{
			// The minor contour color defaults to the major one; a value still -1 keeps the
			// current field.
			if (minorContourColor == -1)
			{
				minorContourColor = contourColor;
			}
			if (contourColor != -1)
			{
				this.contourColor = contourColor;
			}
			if (minorContourColor != -1)
			{
				this.minorContourColor = minorContourColor;
			}
		}

		public virtual void setContourColor(int contourColor)
		{
			setContourColor(contourColor, -1);
		}

		public virtual void setWContourColor(int contourColor, int minorContourColor)
		{
			// Same rules as setContourColor, but for the contours of the colorAxis levels, which
			// follow w values when w data exists.
			if (minorContourColor == -1)
			{
				minorContourColor = contourColor;
			}
			if (contourColor != -1)
			{
				wContourColor = contourColor;
			}
			if (minorContourColor != -1)
			{
				minorWContourColor = minorContourColor;
			}
		}

		public virtual void setWContourColor(int contourColor)
		{
			setWContourColor(contourColor, -1);
		}

		//
		// Set the backside brightness
		//
		public virtual void setBackSideBrightness(double brightness)
		{
			// Brightness mode: getLighting scales the front intensities by twice this value, and
			// getBackColor adjusts line colors by it.
			backAmbientLight = brightness;
			backDiffuseLight = NoValue;
		} // setBackSideBrightness

		//
		// Set the backside color
		//
		public virtual void setBackSideColor(int color)
		{
			// NoValue ambient marks color mode: getLighting then returns NoValue for back-facing
			// triangles, and drawTriangle fills them with this solid color.
			backAmbientLight = NoValue;
			// Masking with 4294967295 keeps the 32-bit pattern as a non-negative number, so a
			// negative color int survives the trip through a double.
			backDiffuseLight = color & 4294967295L;
		} // setBackSideColor

		//
		// Set the backside lighting
		//
		public virtual void setBackSideLighting(double ambientLight, double diffuseLight, double specularLight, double shininess)
		{
			// Negative arguments are skipped. Once both ambient and diffuse hold real values,
			// getLighting and getBackColor use these four values directly instead of the
			// brightness or color mode.
			if (ambientLight >= 0d)
			{
				backAmbientLight = ambientLight;
			} // if

			if (diffuseLight >= 0d)
			{
				backDiffuseLight = diffuseLight;
			} // if

			if (specularLight >= 0d)
			{
				backSpecularLight = specularLight;
			} // if

			if (shininess >= 0d)
			{
				backShininess = shininess;
			} // if
		} // setBackSideLighting

		public virtual void setData(double[] xData, double[] yData, double[] zData)
		{
			setData(xData, yData, zData, (double[])null);
		}

		public virtual void setData(double[] xData, double[] yData, double[] zData, double[] wData)
		{
			this.xData = ChartMath.c(ChartMath.a<double>(xData), NoValue);
			this.yData = ChartMath.c(ChartMath.a<double>(yData), NoValue);
			this.zData = ChartMath.c(ChartMath.a<double>(zData), NoValue);
			this.wData = null;
			// An absent or empty w array leaves wData null, so later code falls back to z for
			// colors.
			if (ChartMath.a((Array)wData) > 0)
			{
				this.wData = ChartMath.c(ChartMath.a<double>(wData, ChartMath.a((Array)zData), true), NoValue);
				// A point with a valid z but no w gets w = 0, so the color array has no hole where
				// the surface exists.
				for (int i = 0; i < this.wData.Length; i++)
				{
					if (this.wData[i] == NoValue && this.zData[i] != NoValue)
					{
						this.wData[i] = 0d;
					}
				}
				colorAxis().syncAxis((Axis)null);
			}
			ChartHelpers.SortGroupedData(ref this.xData, ref this.yData, ref this.zData, ref this.wData);
		}

		public virtual void setInterpolation(int xSamples, int ySamples, bool isSmooth, bool isColorSmooth)
		{
			xInterpolation = xSamples;
			yInterpolation = ySamples <= 1 ? xSamples : ySamples;
			this.isSmooth = isSmooth;
			this.isColorSmooth = isColorSmooth;
		}

		public virtual void setInterpolation(int xSamples, int ySamples, bool isSmooth)
		{
			setInterpolation(xSamples, ySamples, isSmooth, isSmooth);
		}

		public virtual void setInterpolation(int xSamples, int ySamples)
		{
			setInterpolation(xSamples, ySamples, true, true);
		}

		public virtual void setInterpolation(int xSamples)
		{
			setInterpolation(xSamples, -1, true, true);
		}

		//
		// Set up the axes and compute the 3D coordinates of the grid points
		//
		internal override void onLayoutContents()
		{
			// Cleared first, so any early return below leaves points null and onPaintContents
			// draws nothing.
			points = null;
			int yCount = ChartMath.a((Array)yData);
			int zCount = ChartMath.a((Array)zData);
			int xCount = ChartMath.a((Array)xData);
			// Needs at least two x or two y coordinates and three z values.
			if (yCount < 2 && xCount < 2 || zCount < 3)
			{
				return;
			}

			// Missing x coordinates are inferred from z and y: 12 z values and 3 y values give 4 x
			// values, 0 to 3. The check above makes yCount at least 2 here, so the divisor is
			// never zero.
			if (xCount == 0)
			{
				xCount = zCount / yCount;
				if (xCount < 2)
				{
					return;
				}
				xData = new double[xCount];
				for (int i = 0; i < xCount; i++)
				{
					xData[i] = i;
				}
			}
			// Same inference for y; xCount is at least 2 at this point.
			if (yCount == 0)
			{
				yCount = zCount / xCount;
				if (yCount < 2)
				{
					return;
				}
				yData = new double[yCount];
				for (int i = 0; i < yCount; i++)
				{
					yData[i] = i;
				}
			}

			double minX = ArrayMath.b(xData);
			double maxX = ArrayMath.c(xData);
			double minY = ArrayMath.b(yData);
			double maxY = ArrayMath.c(yData);
			xAxis().a(minX, maxX);
			yAxis().a(minY, maxY);
			xAxis().aj();
			yAxis().aj();
			// The axis limits read back here can differ from the data limits, which is why the
			// next two blocks mark coordinates outside them as NoValue.
			double axisMinX = xAxis().getMinValue();
			double axisMaxX = xAxis().getMaxValue();
			double axisMinY = yAxis().getMinValue();
			double axisMaxY = yAxis().getMaxValue();

			//
			// Remove the points outside the axis ranges
			//
			if (!ChartMath.a(axisMinX, minX, axisMaxX, 0.0001) || !ChartMath.a(axisMinX, maxX, axisMaxX, 0.0001))
			{
				for (int i = 0; i < xData.Length; i++)
				{
					if (xData[i] != NoValue && !ChartMath.a(axisMinX, xData[i], axisMaxX, 0.0001))
					{
						xData[i] = NoValue;
					}
				}
			}
			if (!ChartMath.a(axisMinY, minY, axisMaxY, 0.0001) || !ChartMath.a(axisMinY, maxY, axisMaxY, 0.0001))
			{
				for (int i = 0; i < yData.Length; i++)
				{
					if (yData[i] != NoValue && !ChartMath.a(axisMinY, yData[i], axisMaxY, 0.0001))
					{
						yData[i] = NoValue;
					}
				}
			}

			// Fewer z values than x times y means one z per (x, y) pair, which is scattered data.
			// For example, 100 x, 100 y and 100 z are scattered, while 10 x, 10 y and 100 z form a
			// grid. The long cast keeps the product from overflowing.
			bool isScattered = (long)xCount * (long)yCount > zCount;
			bool needInterpolation = isScattered;
			if (!needInterpolation)
			{
				// For grid data the coordinate arrays are checked again without the extremes
				// shortcut. sortData then drops rows and columns marked NoValue and reorders the
				// rest, so the counts are re-read because the arrays may have been replaced or set
				// to null.
				for (int i = 0; i < xData.Length; i++)
				{
					if (!ChartMath.a(axisMinX, xData[i], axisMaxX, 0.0001))
					{
						xData[i] = NoValue;
					}
				}
				for (int i = 0; i < yData.Length; i++)
				{
					if (!ChartMath.a(axisMinY, yData[i], axisMaxY, 0.0001))
					{
						yData[i] = NoValue;
					}
				}
				sortData();
				yCount = ChartMath.a((Array)yData);
				zCount = ChartMath.a((Array)zData);
				xCount = ChartMath.a((Array)xData);
				if (xCount < 2 || yCount < 2 || zCount < 3)
				{
					return;
				}
				// A grid with any missing z is still resampled, which fills its holes through
				// interpolateGrid.
				needInterpolation = !(Array.IndexOf<double>(zData, NoValue) == -1);
			}

			// Resamples when both sample counts were requested, or when scattered data or holes
			// require it. A requested count wins. Otherwise scattered data take the size derived
			// from base.r and base.t, and a grid with holes keeps its own count on that axis.
			if ((xInterpolation > 1 && yInterpolation > 1) || needInterpolation)
			{
				if (xInterpolation > 1)
				{
					xCount = xInterpolation;
				}
				else if (isScattered)
				{
					xCount = ChartMath.c(2, base.r / cursorWidth, maxSurfaceGrid);
				}
				if (yInterpolation > 1)
				{
					yCount = yInterpolation;
				}
				else if (isScattered)
				{
					yCount = ChartMath.c(2, base.t / cursorWidth, maxSurfaceGrid);
				}
				double[] grid = new double[xCount * yCount];
				// The 256 passed as scale puts output samples 256 integer units apart in
				// interpolateGrid's lattice. On failure points stays null.
				if (!interpolateGrid(grid, xCount, 256))
				{
					return;
				}
				// The grid is row-major, xCount values per row. interpolateGrid has already set
				// xPoints and yPoints and replaced wData.
				zData = grid;
			}
			else
			{
				// Without resampling, each node's position comes from passing its coordinate to
				// the axis g method.
				xPoints = new double[xCount];
				yPoints = new double[yCount];
				for (int i = 0; i < xCount; i++)
				{
					xPoints[i] = xAxis().g(xData[i]);
				}
				for (int i = 0; i < yCount; i++)
				{
					yPoints[i] = yAxis().g(yData[i]);
				}
			}

			points = new Vector3[xCount][];
			for (int i = 0; i < points.Length; i++)
			{
				points[i] = new Vector3[yCount];
			}

			double minZ = ArrayMath.b(zData);
			double maxZ = ArrayMath.c(zData);
			zAxis().a(minZ, maxZ);
			// The color axis spans w when it exists and z otherwise.
			bool hasW = ChartMath.a((Array)wData) > 0;
			if (hasW)
			{
				double minW = ArrayMath.b(wData);
				double maxW = ArrayMath.c(wData);
				colorAxis().a(minW, maxW);
			}
			else
			{
				colorAxis().a(minZ, maxZ);
			}
			xAxis().aj();
			yAxis().aj();
			zAxis().aj();
			if (hasW)
			{
				colorAxis().aj();
			}

			//
			// Clip the z values to the z axis range
			//
			double axisMinZ = zAxis().getMinValue();
			double axisMaxZ = zAxis().getMaxValue();
			// The clipping pass runs only when the z extremes fail the check against the z axis
			// limits.
			if (!ChartMath.a(axisMinZ, minZ, axisMaxZ, 0.0001) || !ChartMath.a(axisMinZ, maxZ, axisMaxZ, 0.0001))
			{
				for (int i = 0; i < zData.Length; i++)
				{
					double z = zData[i];
					if (z != NoValue)
					{
						zData[i] = ChartMath.c(axisMinZ, z, axisMaxZ);
					}
				}
			}

			// Subtracting from base.t reverses the y direction. getValuesAtPoint and
			// addSurfaceSegment apply the same subtraction so their positions match yPoints.
			for (int i = 0; i < yCount; i++)
			{
				yPoints[i] = base.t - yPoints[i];
			}

			//
			// Keep the x and y coordinates in the same direction
			//
			if (yPoints[0] > yPoints[yCount - 1] ^ xPoints[0] > xPoints[xCount - 1])
			{
				Array.Reverse((Array)yPoints);
				Array.Reverse((Array)yData);
				for (int i = 0; i < yCount / 2; i++)
				{
					int row1 = i * xCount;
					int row2 = (yCount - i - 1) * xCount;
					for (int j = 0; j < xCount; j++)
					{
						if (hasW)
						{
							ChartMath.a<double>(ref wData[row1], ref wData[row2]);
						}
						ChartMath.a<double>(ref zData[row1++], ref zData[row2++]);
					}
				}
			}

			// Each node with a valid z becomes a 3D point made from its x position, the z axis
			// value as the second component and its y position; nodes with missing z stay null.
			for (int j = 0; j < yCount; j++)
			{
				int rowStart = j * xCount;
				for (int i = 0; i < xCount; i++)
				{
					double z = zData[rowStart + i];
					if (z != NoValue)
					{
						points[i][j] = base.ad.AddPoint(xPoints[i], zAxis().g(z), yPoints[j]);
					}
				}
			}
		}

		//
		// Draw the surface
		//
		internal override void onPaintContents(int origin)
		{
			// Layout failed or found too little data.
			if (points == null)
			{
				return;
			}

			int cellsX = points.Length - 1;
			int cellsY = points[0].Length - 1;

			//
			// Compute the eye position on the xy plane
			//
			Matrix3 transform = base.ad.GetTransform();
			// The transformed unit vector serves as the view direction. The eye is placed
			// eyeDistance along it, mapped back through the inverted transform and offset by half
			// of base.r and base.t. A zero depth limit uses base.t times 100 instead.
			Vector3 viewDir = transform.Transform(new Vector3(0d, 1d, 0d));
			double eyeDistance = base.ad.GetDepthLimit();
			if (0d == eyeDistance)
			{
				eyeDistance = base.t * 100;
			}
			double depth = eyeDistance * viewDir.xf;
			Vector3 eye = new Vector3(-depth * viewDir.xd, -depth * viewDir.xe, eyeDistance - depth * viewDir.xf);
			new Matrix3(transform).Invert().Transform(eye);
			eyeX = eye.xd + base.r / 2d;
			eyeY = eye.xf + base.t / 2d;
			double nearEyeX = ChartMath.c(0d, eyeX, (double)base.r);
			double nearEyeY = ChartMath.c(0d, eyeY, (double)base.t);
			// getEyeSide chooses whether each cell's distance is measured from its grid line at
			// index x or at x + 1.
			int xShift = getEyeSide(xPoints, nearEyeX);
			int yShift = getEyeSide(yPoints, nearEyeY);

			//
			// Sort the grid cells so that the cells far from the eye are drawn first
			//
			gridScore = new long[cellsX * cellsY];
			for (int x = 0; x < cellsX; x++)
			{
				for (int y = 0; y < cellsY; y++)
				{
					Vector3 p00 = points[x][y];
					Vector3 p01 = points[x][y + 1];
					Vector3 p10 = points[x + 1][y];
					Vector3 p11 = points[x + 1][y + 1];
					if (p00 != null && p01 != null && p10 != null && p11 != null)
					{
						double dx = nearEyeX - xPoints[x + xShift];
						double dy = nearEyeY - yPoints[y + yShift];
						long distance = (long)ChartMath.g(dx * dx + dy * dy);
						gridScore[y * cellsX + x] = distance << 32 | (uint)(x << 16) | (uint)y;
					}
					else
					{
						gridScore[y * cellsX + x] = InvalidScore;
					}
				}
			}
			Array.Sort<long>(gridScore);
			Array.Reverse((Array)gridScore);

			oh.CommitPixels();
			isBatchDrawing = true;

			// The projection is painted before the surface, in the same cell order, so the surface
			// covers it.
			if (Math.Abs(xyProjectionOffset) <= 268435455)
			{
				drawXYProjection(gridScore, zData, wData == null ? zData : wData,
					(double)((origin & 1) == 0 ? xyProjectionOffset : base.s - xyProjectionOffset), 1d);
			}

			int bufferWidth = oh.getWidth();
			int bufferHeight = oh.getHeight();
			int[] frontBuffer = null;
			int[] backBuffer = null;
			int[] cellIds = null;

			// Zone edges, like every other line on the surface, need the id buffers for
			// hidden-part removal.
			bool hasZoneEdges = false;
			for (int i = 0; !hasZoneEdges && i < surfaceZones.Count; i++)
			{
				SurfaceZoneData zone = surfaceZones[i];
				hasZoneEdges = isVisibleLine(zone.edgeColor, zone.edgeWidth);
			}

			//
			// Lines on the surface need buffers to determine which parts are hidden
			//
			bool needBuffers = hasZoneEdges || isVisibleLine(majorXGridColor, 1) || isVisibleLine(minorXGridColor, 1)
				|| isVisibleLine(majorYGridColor, 1) || isVisibleLine(minorYGridColor, 1) || isVisibleLine(contourColor, 1)
				|| isVisibleLine(minorContourColor, 1) || isVisibleLine(wContourColor, 1) || isVisibleLine(minorWContourColor, 1)
				|| hasVisibleMarks(xAxis()) || hasVisibleMarks(yAxis()) || hasVisibleMarks(zAxis())
				|| hasVisibleMarks((Axis)colorAxis()) || surfaceLines.Count > 0;
			// One int per pixel of oh's size for each buffer. Cell k writes ids 2k+1 and 2k+2, so
			// a larger id always means a triangle painted later; isOccluded depends on that
			// ordering.
			if (needBuffers)
			{
				frontBuffer = new int[bufferWidth * bufferHeight];
				backBuffer = new int[bufferWidth * bufferHeight];
				cellIds = new int[cellsX * cellsY];
				ChartMath.a<int>(cellIds, 2);
			}

			int xGridColor = oh.getARGBColor(xDataGridColor);
			int yGridColor = oh.getARGBColor(yDataGridColor);

			//
			// Mark the outer edges of the data grid so that they are always drawn
			//
			bool[] yGridFlags = null;
			// Interior edges are drawn by drawSharedEdge only on their second visit, after both
			// neighbouring triangles have been painted. Pre-flagging the first and last present
			// edge of each column makes those edges, which belong to only one cell, draw on their
			// single visit. An edge in row y joins points[x][y] and points[x+1][y].
			if (yGridColor != Chart.Transparent)
			{
				yGridFlags = new bool[cellsX * (cellsY + 1)];
				for (int x = 0; x < cellsX; x++)
				{
					int y = 0;
					for (; y < cellsY; y++)
					{
						if (points[x][y] != null && points[x + 1][y] != null)
						{
							yGridFlags[x + y * cellsX] = true;
							break;
						}
					}
					if (y != cellsY)
					{
						y = cellsY;
						for (; y > 0; y--)
						{
							if (points[x][y] != null && points[x + 1][y] != null)
							{
								yGridFlags[x + y * cellsX] = true;
								break;
							}
						}
					}
				}
			}

			bool[] xGridFlags = null;
			// Same scheme for edges that join points[x][y] and points[x][y+1], indexed x + y *
			// (cellsX + 1).
			if (xGridColor != Chart.Transparent)
			{
				xGridFlags = new bool[(cellsX + 1) * cellsY];
				for (int y = 0; y < cellsY; y++)
				{
					int x = 0;
					for (; x < cellsX; x++)
					{
						if (points[x][y] != null && points[x][y + 1] != null)
						{
							xGridFlags[x + y * (cellsX + 1)] = true;
							break;
						}
					}
					if (x != cellsX)
					{
						x = cellsX;
						for (; x > 0; x--)
						{
							if (points[x][y] != null && points[x][y + 1] != null)
							{
								xGridFlags[x + y * (cellsX + 1)] = true;
								break;
							}
						}
					}
				}
			}

			// One color value per node, row-major with cellsX + 1 values per row.
			double[] colorValues = ChartMath.a((Array)wData) > 0 ? wData : zData;

			//
			// Draw the grid cells
			//
			for (int k = 0; k < gridScore.Length; k++)
			{
				long key = gridScore[k];
				if (key != InvalidScore)
				{
					// Unpacks the cell indices from the low 32 bits of the score.
					int x = (int)(key >> 16 & 65535L);
					int y = (int)(key & 65535L);
					Vector3 p00 = points[x][y];
					Vector3 p01 = points[x][y + 1];
					Vector3 p10 = points[x + 1][y];
					Vector3 p11 = points[x + 1][y + 1];
					double sx00 = base.ad.ScaleToScreenX(p00.xd);
					double sy00 = base.ad.ScaleToScreenY(p00.xe);
					double sx01 = base.ad.ScaleToScreenX(p01.xd);
					double sy01 = base.ad.ScaleToScreenY(p01.xe);
					double sx10 = base.ad.ScaleToScreenX(p10.xd);
					double sy10 = base.ad.ScaleToScreenY(p10.xe);
					double sx11 = base.ad.ScaleToScreenX(p11.xd);
					double sy11 = base.ad.ScaleToScreenY(p11.xe);
					double v00 = colorValues[y * (cellsX + 1) + x];
					double v10 = colorValues[y * (cellsX + 1) + x + 1];
					double v01 = colorValues[(y + 1) * (cellsX + 1) + x];
					double v11 = colorValues[(y + 1) * (cellsX + 1) + x + 1];
					double x0 = xPoints[x];
					double x1 = xPoints[x + 1];
					double y0 = yPoints[y];
					double y1 = yPoints[y + 1];

					// The wireframe draws each cell's 00-01 and 00-10 edges, and its far 01-11 and
					// 10-11 edges only at the last row or column, or when the cell beyond has a
					// missing corner, so each edge is drawn once. Mode 3 also draws the diagonal
					// and lights the 00-10 edge from the second triangle's normal.
					if (shadingMode == 3 || shadingMode == 4)
					{
						//
						// Wireframe
						//
						double light = getLighting(shadingMode == 3 ? getTriangleNormal(p00, p01, p11) : getQuadNormal(p00, p01, p11, p10), false);
						drawWireLine(sx00, sy00, x0, y0, v00, sx01, sy01, x0, y1, v01, light, wireWidth);
						if (shadingMode == 3)
						{
							drawWireLine(sx00, sy00, x0, y0, v00, sx11, sy11, x1, y1, v11, light, wireWidth);
							light = getLighting(getTriangleNormal(p00, p11, p10), false);
						}
						drawWireLine(sx00, sy00, x0, y0, v00, sx10, sy10, x1, y0, v10, light, wireWidth);
						// The far row edge is drawn when y is the last cell row or the next row's
						// cell is incomplete.
						if (y == points[x].Length - 2 || y < points[x].Length - 2 && (points[x][y + 2] == null || points[x + 1][y + 2] == null))
						{
							drawWireLine(sx01, sy01, x0, y1, v01, sx11, sy11, x1, y1, v11, light, wireWidth);
						}
						if (x == points.Length - 2 || x < points.Length - 2 && (points[x + 2][y] == null || points[x + 2][y + 1] == null))
						{
							drawWireLine(sx10, sy10, x1, y0, v10, sx11, sy11, x1, y1, v11, light, wireWidth);
						}
					}
					else
					{
						double light00a, light00b, light01, light10, light11a, light11b;
						Vector3 normal1 = getTriangleNormal(p00, p01, p11);
						Vector3 normal2 = getTriangleNormal(p00, p11, p10);
						// The sign of each triangle normal's third component decides whether the
						// front or the back lighting applies.
						bool isBack1 = normal1.xf < 0d;
						bool isBack2 = normal2.xf < 0d;
						// Flat lighting per triangle, used in mode 1 and in mode 2 when the two
						// triangles face opposite sides.
						if (shadingMode == 1 || shadingMode == 2 && isBack1 != isBack2)
						{
							double light1 = getLighting(normal1, isBack1);
							light11a = light1;
							light01 = light1;
							light00a = light1;
							double light2 = getLighting(normal2, isBack2);
							light11b = light2;
							light10 = light2;
							light00b = light2;
						}
						else if (shadingMode == 2)
						{
							double light = getLighting(getQuadNormal(p00, p01, p11, p10), isBack1);
							light11b = light;
							light11a = light;
							light10 = light;
							light01 = light;
							light00b = light;
							light00a = light;
						}
						else
						{
							Vector3 normal00 = getVertexNormal(x, y);
							Vector3 normal11 = getVertexNormal(x + 1, y + 1);
							light00a = getLighting(normal00, isBack1);
							light11a = getLighting(normal11, isBack1);
							light01 = getLighting(getVertexNormal(x, y + 1), isBack1);
							light00b = isBack2 == isBack1 ? light00a : getLighting(normal00, isBack2);
							light11b = isBack2 == isBack1 ? light11a : getLighting(normal11, isBack2);
							light10 = getLighting(getVertexNormal(x + 1, y), isBack2);
						}

						//
						// Draw the triangle farther from the eye first
						//
						if (distanceSquared(eyeX - x0, eyeY - y1) >= distanceSquared(eyeX - x1, eyeY - y0))
						{
							drawTriangle(sx00, sy00, x0, y0, v00, light00a, sx01, sy01, x0, y1, v01, light01, sx11, sy11, x1, y1, v11, light11a);
							if (xGridFlags != null)
							{
								drawSharedEdge(xGridFlags, x + y * (cellsX + 1), sx00, sy00, sx01, sy01, xGridColor);
							}
							if (yGridFlags != null)
							{
								drawSharedEdge(yGridFlags, x + (y + 1) * cellsX, sx01, sy01, sx11, sy11, yGridColor);
							}
							drawTriangle(sx00, sy00, x0, y0, v00, light00b, sx11, sy11, x1, y1, v11, light11b, sx10, sy10, x1, y0, v10, light10);
							if (xGridFlags != null)
							{
								drawSharedEdge(xGridFlags, x + 1 + y * (cellsX + 1), sx11, sy11, sx10, sy10, xGridColor);
							}
							if (yGridFlags != null)
							{
								drawSharedEdge(yGridFlags, x + y * cellsX, sx10, sy10, sx00, sy00, yGridColor);
							}
							if (needBuffers)
							{
								// In both branches cellIds ends up holding the id of triangle
								// (p00, p01, p11). Its partner's id is the other of 2k+1 and 2k+2,
								// which buildContour and drawGridLine recover with id + (even ? -1
								// : 1).
								cellIds[x + y * cellsX] = k * 2 + 1;
								fillTriangleIds(sx00, sy00, sx01, sy01, sx11, sy11, isBack1 ? frontBuffer : backBuffer, bufferWidth, k * 2 + 1);
								fillTriangleIds(sx00, sy00, sx11, sy11, sx10, sy10, isBack2 ? frontBuffer : backBuffer, bufferWidth, k * 2 + 2);
							}
						}
						else
						{
							drawTriangle(sx00, sy00, x0, y0, v00, light00b, sx11, sy11, x1, y1, v11, light11b, sx10, sy10, x1, y0, v10, light10);
							if (xGridFlags != null)
							{
								drawSharedEdge(xGridFlags, x + 1 + y * (cellsX + 1), sx11, sy11, sx10, sy10, xGridColor);
							}
							if (yGridFlags != null)
							{
								drawSharedEdge(yGridFlags, x + y * cellsX, sx10, sy10, sx00, sy00, yGridColor);
							}
							drawTriangle(sx00, sy00, x0, y0, v00, light00a, sx01, sy01, x0, y1, v01, light01, sx11, sy11, x1, y1, v11, light11a);
							if (xGridFlags != null)
							{
								drawSharedEdge(xGridFlags, x + y * (cellsX + 1), sx00, sy00, sx01, sy01, xGridColor);
							}
							if (yGridFlags != null)
							{
								drawSharedEdge(yGridFlags, x + (y + 1) * cellsX, sx01, sy01, sx11, sy11, yGridColor);
							}
							if (needBuffers)
							{
								cellIds[x + y * cellsX] = k * 2 + 2;
								fillTriangleIds(sx00, sy00, sx11, sy11, sx10, sy10, isBack2 ? frontBuffer : backBuffer, bufferWidth, k * 2 + 1);
								fillTriangleIds(sx00, sy00, sx01, sy01, sx11, sy11, isBack1 ? frontBuffer : backBuffer, bufferWidth, k * 2 + 2);
							}
						}
					}
				}
			}

			// Line drawing needs ascending coordinates. The arrays are cloned before reversing so
			// xPoints and yPoints keep the order that getValuesAtPoint and getValuesAtPixel rely
			// on.
			double[] sortedX = xPoints;
			double[] sortedY = yPoints;
			if (needBuffers && ChartMath.a((Array)sortedX) > 0 && ChartMath.a((Array)sortedY) > 0)
			{
				if (sortedX[0] > sortedX[xPoints.Length - 1])
				{
					sortedX = (double[])sortedX.Clone();
					Array.Reverse((Array)sortedX);
				}
				if (sortedY[0] > sortedY[yPoints.Length - 1])
				{
					sortedY = (double[])sortedY.Clone();
					Array.Reverse((Array)sortedY);
				}
			}

			//
			// Draw the edges of the surface zones
			//
			if (hasZoneEdges && ChartMath.a((Array)sortedX) > 0 && ChartMath.a((Array)sortedY) > 0)
			{
				List<SurfaceLineData> zoneLines = new List<SurfaceLineData>();
				for (int i = 0; i < surfaceZones.Count; i++)
				{
					SurfaceZoneData zone = surfaceZones[i];
					if (isVisibleLine(zone.edgeColor, zone.edgeWidth))
					{
						// Each zone edge becomes a closed five-point path: (x1, y1), (x2, y1),
						// (x2, y2), (x1, y2) and back to (x1, y1). Side 0 draws it on both faces.
						double[] coords = new double[10];
						coords[0] = coords[6] = coords[8] = zone.x1;
						coords[1] = coords[3] = coords[9] = zone.y1;
						coords[2] = coords[4] = zone.x2;
						coords[5] = coords[7] = zone.y2;
						SurfaceLineData line = new SurfaceLineData();
						line.coords = coords;
						line.color = zone.edgeColor;
						line.lineWidth = zone.edgeWidth;
						line.side = 0;
						zoneLines.Add(line);
					}
				}
				drawSurfaceLines(sortedX, sortedY, points, cellIds, frontBuffer, backBuffer, bufferWidth, zoneLines);
			}

			// Two contour passes: z against the z axis levels, and the color values against the
			// color axis levels.
			drawContours(points, zAxis(), zData, contourColor, minorContourColor, 1, 1, cellIds, frontBuffer, backBuffer, bufferWidth);
			drawContours(points, (Axis)colorAxis(), wData != null ? wData : zData, wContourColor, minorWContourColor, 1, 1, cellIds, frontBuffer, backBuffer, bufferWidth);

			// Grid lines, marks and free surface lines are drawn only when the buffers exist,
			// since they rely on the buffers for hidden parts.
			if (needBuffers && ChartMath.a((Array)sortedX) > 0 && ChartMath.a((Array)sortedY) > 0)
			{
				drawAxisGridLines(false, xAxis(), sortedX, sortedY, cellIds, majorXGridColor, 1, minorXGridColor, 1, frontBuffer, backBuffer, bufferWidth);
				drawAxisGridLines(true, yAxis(), sortedY, sortedX, cellIds, majorYGridColor, 1, minorYGridColor, 1, frontBuffer, backBuffer, bufferWidth);
				drawAxisMarks(false, xAxis(), sortedX, sortedY, cellIds, frontBuffer, backBuffer, bufferWidth);
				drawAxisMarks(true, yAxis(), sortedY, sortedX, cellIds, frontBuffer, backBuffer, bufferWidth);
				drawSurfaceLines(sortedX, sortedY, points, cellIds, frontBuffer, backBuffer, bufferWidth, surfaceLines);
			}

			if (isBatchDrawing)
			{
				oh.ResetCanvasState();
				isBatchDrawing = false;
			}
		}

		//
		// Get the x, y, z and w values of the surface at the given x and y data values
		//
		public virtual double[] getValuesAtPoint(double dataX, double dataY)
		{
			// gridScore is set only by onPaintContents, so a lookup before painting returns null.
			if (ChartMath.a((Array)gridScore) <= 0)
			{
				return null;
			}

			// Converts to the same coordinate space as xPoints and yPoints, including the base.t
			// subtraction used in layout.
			double px = xAxis().g(dataX);
			double py = base.t - yAxis().g(dataY);
			double xPos = Chart.bSearch((Array)xPoints, (object)px);
			double yPos = Chart.bSearch((Array)yPoints, (object)py);
			// The bSearch result is treated as a fractional index. When it lands exactly on a
			// node, the pair is widened to the next node, or to the previous one at the last node;
			// a single-node axis returns null.
			int xIndex0 = (int)Math.Floor(xPos);
			int xIndex1 = (int)Math.Ceiling(xPos);
			int yIndex0 = (int)Math.Floor(yPos);
			int yIndex1 = (int)Math.Ceiling(yPos);
			if (xIndex0 == xIndex1)
			{
				if (xIndex1 < xPoints.Length - 1)
				{
					xIndex1++;
				}
				else if ((xIndex0 = xIndex0 - 1) < 0)
				{
					return null;
				}
			}
			if (yIndex0 == yIndex1)
			{
				if (yIndex1 < yPoints.Length - 1)
				{
					yIndex1++;
				}
				else if ((yIndex0 = yIndex0 - 1) < 0)
				{
					return null;
				}
			}

			double x0 = xPoints[xIndex0];
			double x1 = xPoints[xIndex1];
			double y0 = yPoints[yIndex0];
			double y1 = yPoints[yIndex1];
			// Node indices into the row-major z and w arrays, xPoints.Length values per row.
			int index00 = yIndex0 * xPoints.Length + xIndex0;
			int index10 = yIndex0 * xPoints.Length + xIndex1;
			int index01 = yIndex1 * xPoints.Length + xIndex0;
			int index11 = yIndex1 * xPoints.Length + xIndex1;
			double[] cornerX = new double[] { x0, x1, x0, x1 };
			double[] cornerY = new double[] { y0, y0, y1, y1 };
			double[] cornerZ = new double[] { zData[index00], zData[index10], zData[index01], zData[index11] };
			double[] cornerW = ChartMath.a((Array)wData) <= 0 ? cornerZ : new double[] { wData[index00], wData[index10], wData[index01], wData[index11] };
			// Corners are ordered 00, 10, 01, 11, so both triangles split the cell on the 00-11
			// diagonal, as the painted triangles do.
			int[] triangle1 = new int[] { 0, 1, 3 };
			int[] triangle2 = new int[] { 0, 3, 2 };

			for (int pass = 0; pass < 2; pass++)
			{
				int[] triangle = pass == 0 ? triangle1 : triangle2;
				double ax = cornerX[triangle[0]];
				double bx = cornerX[triangle[1]];
				double cx = cornerX[triangle[2]];
				double ay = cornerY[triangle[0]];
				double by = cornerY[triangle[1]];
				double cy = cornerY[triangle[2]];
				// Barycentric weights. For triangle1 as the unit square (0,0), (1,0), (1,1) and
				// the point (0.5, 0.5): det = 1, weightA = 0.5, weightB = 0 and weightC = 0.5. The
				// point lies on the diagonal, so z is the mean of corners 00 and 11.
				double det = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
				if (0d != det)
				{
					double weightA = ((by - cy) * (px - cx) + (cx - bx) * (py - cy)) / det;
					double weightB = ((cy - ay) * (px - cx) + (ax - cx) * (py - cy)) / det;
					double weightC = 1d - weightA - weightB;
					// Zero weights count as inside, so a point on a shared edge matches the first
					// triangle tested.
					if (!(weightA < 0d) && !(weightB < 0d) && !(weightC < 0d))
					{
						double za = cornerZ[triangle[0]];
						double zb = cornerZ[triangle[1]];
						double zc = cornerZ[triangle[2]];
						double wa = cornerW[triangle[0]];
						double wb = cornerW[triangle[1]];
						double wc = cornerW[triangle[2]];
						double z = weightA * za + weightB * zb + weightC * zc;
						double w = weightA * wa + weightB * wb + weightC * wc;
						return new double[] { dataX, dataY, z, w };
					}
				}
			}
			return null;
		}

		//
		// Get the x, y, z and w values of the surface at the given pixel
		//
		public virtual double[] getValuesAtPixel(double pixelX, double pixelY)
		{
			if (ChartMath.a((Array)gridScore) <= 0)
			{
				return null;
			}

			// Walks from the nearest cell, the last painted, back toward the farthest, so the
			// first hit is the cell on top. Invalid entries, sorted to the end, are skipped.
			for (int k = gridScore.Length - 1; k >= 0; k--)
			{
				long key = gridScore[k];
				if (key != InvalidScore)
				{
					int x = (int)(key >> 16 & 65535L);
					int y = (int)(key & 65535L);
					Vector3 p00 = points[x][y];
					Vector3 p01 = points[x][y + 1];
					Vector3 p10 = points[x + 1][y];
					Vector3 p11 = points[x + 1][y + 1];
					double[] screenX = new double[] { base.ad.ScaleToScreenX(p00.xd), base.ad.ScaleToScreenX(p01.xd), base.ad.ScaleToScreenX(p10.xd), base.ad.ScaleToScreenX(p11.xd) };
					double[] screenY = new double[] { base.ad.ScaleToScreenY(p00.xe), base.ad.ScaleToScreenY(p01.xe), base.ad.ScaleToScreenY(p10.xe), base.ad.ScaleToScreenY(p11.xe) };
					// Quick rejection: the cell is skipped when the pixel lies strictly on one
					// side of all four projected corners.
					bool isRight = true;
					bool isLeft = true;
					bool isBelow = true;
					bool isAbove = true;
					for (int i = 0; i < screenX.Length; i++)
					{
						isRight = isRight && pixelX > screenX[i];
						isLeft = isLeft && pixelX < screenX[i];
						isBelow = isBelow && pixelY > screenY[i];
						isAbove = isAbove && pixelY < screenY[i];
					}

					if (!(isRight | isLeft | isBelow | isAbove))
					{
						double x0 = xPoints[x];
						double x1 = xPoints[x + 1];
						double y0 = yPoints[y];
						double y1 = yPoints[y + 1];
						int[] triangle1 = new int[] { 0, 1, 3 };
						int[] triangle2 = new int[] { 0, 3, 2 };

						//
						// Test the triangle nearer to the eye first
						//
						int[] triangle = distanceSquared(eyeX - x0, eyeY - y1) >= distanceSquared(eyeX - x1, eyeY - y0) ? triangle2 : triangle1;
						int pass = 0;
						while (pass < 2)
						{
							double ax = screenX[triangle[0]];
							double bx = screenX[triangle[1]];
							double cx = screenX[triangle[2]];
							double ay = screenY[triangle[0]];
							double by = screenY[triangle[1]];
							double cy = screenY[triangle[2]];
							double det = (by - cy) * (ax - cx) + (cx - bx) * (ay - cy);
							if (0d != det)
							{
								double weightA = ((by - cy) * (pixelX - cx) + (cx - bx) * (pixelY - cy)) / det;
								double weightB = ((cy - ay) * (pixelX - cx) + (ax - cx) * (pixelY - cy)) / det;
								double weightC = 1d - weightA - weightB;
								if (!(weightA < 0d) && !(weightB < 0d) && !(weightC < 0d))
								{
									double[] cornerX = new double[] { x0, x0, x1, x1 };
									double[] cornerY = new double[] { y0, y1, y0, y1 };
									// The cornerIndexes follow the same 00, 01, 10, 11 order, with
									// points.Length values per row.
									int index = y * points.Length + x;
									int[] cornerIndexes = new int[] { index, index + points.Length, index + 1, index + 1 + points.Length };
									int indexA = cornerIndexes[triangle[0]];
									int indexB = cornerIndexes[triangle[1]];
									int indexC = cornerIndexes[triangle[2]];
									// The blended pixel position goes through xAxis().d and, after
									// undoing the base.t subtraction, through yAxis().d. z and w
									// are blended with the same weights.
									double dataX = xAxis().d(weightA * cornerX[triangle[0]] + weightB * cornerX[triangle[1]] + weightC * cornerX[triangle[2]]);
									double dataY = yAxis().d(base.t - (weightA * cornerY[triangle[0]] + weightB * cornerY[triangle[1]] + weightC * cornerY[triangle[2]]));
									double z = weightA * zData[indexA] + weightB * zData[indexB] + weightC * zData[indexC];
									double w = ChartMath.a((Array)wData) <= 0 ? z : weightA * wData[indexA] + weightB * wData[indexB] + weightC * wData[indexC];
									return new double[] { dataX, dataY, z, w };
								}
							}
							pass++;
							triangle = triangle == triangle2 ? triangle1 : triangle2;
						}
					}
				}
			}
			return null;
		}

		//
		// Draw the projection of the surface onto the xy plane
		//
		private void drawXYProjection(long[] order, double[] zValues, double[] colorValues, double planeZ, double brightness)
		{
			// Every node is projected at height planeZ, so the result is a flat copy of the grid
			// drawn in the surface's own cell order. A negative brightness is replaced by the
			// first cell's quad lighting and then kept for all later cells.
			int xCount = xPoints.Length;
			int yCount = yPoints.Length;
			Vector3[][] projected = new Vector3[xCount][];
			for (int i = 0; i < projected.Length; i++)
			{
				projected[i] = new Vector3[yCount];
			}
			for (int j = 0; j < yCount; j++)
			{
				int rowStart = j * xCount;
				for (int i = 0; i < xCount; i++)
				{
					// Nodes with missing z stay null, giving the same null pattern as points.
					if (zValues[rowStart + i] != NoValue)
					{
						projected[i][j] = base.ad.ProjectPoint(new Vector3(xPoints[i], planeZ, yPoints[j]));
					}
				}
			}

			for (int k = 0; k < order.Length; k++)
			{
				long key = order[k];
				if (key != InvalidScore)
				{
					int x = (int)(key >> 16 & 65535L);
					int y = (int)(key & 65535L);
					Vector3 p00 = projected[x][y];
					Vector3 p01 = projected[x][y + 1];
					Vector3 p10 = projected[x + 1][y];
					Vector3 p11 = projected[x + 1][y + 1];
					double sx00 = base.ad.ScaleToScreenX(p00.xd);
					double sy00 = base.ad.ScaleToScreenY(p00.xe);
					double sx01 = base.ad.ScaleToScreenX(p01.xd);
					double sy01 = base.ad.ScaleToScreenY(p01.xe);
					double sx10 = base.ad.ScaleToScreenX(p10.xd);
					double sy10 = base.ad.ScaleToScreenY(p10.xe);
					double sx11 = base.ad.ScaleToScreenX(p11.xd);
					double sy11 = base.ad.ScaleToScreenY(p11.xe);
					int index = y * xCount + x;
					double v00 = colorValues[index];
					double v10 = colorValues[index + 1];
					double v01 = colorValues[index + xCount];
					double v11 = colorValues[index + xCount + 1];
					double x0 = xPoints[x];
					double x1 = xPoints[x + 1];
					double y0 = yPoints[y];
					double y1 = yPoints[y + 1];
					if (brightness < 0d)
					{
						brightness = getLighting(getQuadNormal(p00, p01, p11, p10), false);
					}
					if (shadingMode == 3 || shadingMode == 4)
					{
						drawWireLine(sx00, sy00, x0, y0, v00, sx01, sy01, x0, y1, v01, brightness, wireWidth);
						if (shadingMode == 3)
						{
							drawWireLine(sx00, sy00, x0, y0, v00, sx11, sy11, x1, y1, v11, brightness, wireWidth);
						}
						drawWireLine(sx00, sy00, x0, y0, v00, sx10, sy10, x1, y0, v10, brightness, wireWidth);
						// The far-edge test reads points, not projected; both have nulls at the
						// same nodes.
						if (y == points[x].Length - 2 || y < points[x].Length - 2 && (points[x][y + 2] == null || points[x + 1][y + 2] == null))
						{
							drawWireLine(sx01, sy01, x0, y1, v01, sx11, sy11, x1, y1, v11, brightness, wireWidth);
						}
						if (x == points.Length - 2 || x < points.Length - 2 && (points[x + 2][y] == null || points[x + 2][y + 1] == null))
						{
							drawWireLine(sx10, sy10, x1, y0, v10, sx11, sy11, x1, y1, v11, brightness, wireWidth);
						}
					}
					else
					{
						drawTriangle(sx00, sy00, x0, y0, v00, brightness, sx01, sy01, x0, y1, v01, brightness, sx11, sy11, x1, y1, v11, brightness);
						drawTriangle(sx00, sy00, x0, y0, v00, brightness, sx11, sy11, x1, y1, v11, brightness, sx10, sy10, x1, y0, v10, brightness);
					}
				}
			}

			double[] sortedX = xPoints;
			double[] sortedY = yPoints;
			if (ChartMath.a((Array)sortedX) > 0 && ChartMath.a((Array)sortedY) > 0)
			{
				if (sortedX[0] > sortedX[xPoints.Length - 1])
				{
					sortedX = (double[])sortedX.Clone();
					Array.Reverse((Array)sortedX);
				}
				if (sortedY[0] > sortedY[yPoints.Length - 1])
				{
					sortedY = (double[])sortedY.Clone();
					Array.Reverse((Array)sortedY);
				}
			}

			if (ChartMath.a((Array)sortedX) > 0 && ChartMath.a((Array)sortedY) > 0)
			{
				// Zone edges on the plane are drawn without id buffers, so they are never hidden.
				List<SurfaceLineData> zoneLines = new List<SurfaceLineData>();
				for (int i = 0; i < surfaceZones.Count; i++)
				{
					SurfaceZoneData zone = surfaceZones[i];
					if (isVisibleLine(zone.edgeColor, zone.edgeWidth))
					{
						double[] coords = new double[10];
						coords[0] = coords[6] = coords[8] = zone.x1;
						coords[1] = coords[3] = coords[9] = zone.y1;
						coords[2] = coords[4] = zone.x2;
						coords[5] = coords[7] = zone.y2;
						SurfaceLineData line = new SurfaceLineData();
						line.coords = coords;
						line.color = zone.edgeColor;
						line.lineWidth = zone.edgeWidth;
						line.side = 0;
						zoneLines.Add(line);
					}
				}
				if (zoneLines.Count > 0)
				{
					drawSurfaceLines(sortedX, sortedY, projected, (int[])null, (int[])null, (int[])null, 0, zoneLines);
				}
			}

			//
			// Draw the data grid lines
			//
			if (Chart.Transparent != yDataGridColor)
			{
				// For each row, a run of consecutive present nodes is drawn as one straight line
				// from its first to its last projected node; on the flat plane those nodes are
				// collinear. A run needs at least two nodes.
				for (int j = 0; j < yCount; j++)
				{
					int start = -1;
					for (int i = 0; i <= points.Length; i++)
					{
						if (i == points.Length || points[i][j] == null)
						{
							if (start >= 0 && i > start + 1)
							{
								base.ad.DrawLine(oh, projected[start][j], projected[i - 1][j], yDataGridColor, 1);
							}
							start = -1;
						}
						else if (start < 0)
						{
							start = i;
						}
					}
				}
			}
			if (Chart.Transparent != xDataGridColor)
			{
				for (int i = 0; i < xCount; i++)
				{
					int start = -1;
					for (int j = 0; j <= points[0].Length; j++)
					{
						if (j == points[0].Length || points[i][j] == null)
						{
							if (start >= 0 && j > start + 1)
							{
								base.ad.DrawLine(oh, projected[i][start], projected[i][j - 1], xDataGridColor, 1);
							}
							start = -1;
						}
						else if (start < 0)
						{
							start = j;
						}
					}
				}
			}

			// Contours on the plane follow the same values but use no buffers, so every segment is
			// drawn.
			drawContours(projected, zAxis(), zValues, contourColor, minorContourColor, 1, 1, (int[])null, (int[])null, (int[])null, 0);
			drawContours(projected, (Axis)colorAxis(), wData != null ? wData : zValues, wContourColor, minorWContourColor, 1, 1, (int[])null, (int[])null, (int[])null, 0);

			if (ChartMath.a((Array)sortedX) > 0 && ChartMath.a((Array)sortedY) > 0)
			{
				drawAxisGridLines(false, xAxis(), sortedX, projected, majorXGridColor, 1, minorXGridColor, 1);
				drawAxisGridLines(true, yAxis(), sortedY, projected, majorYGridColor, 1, minorYGridColor, 1);
				drawAxisMarks(false, xAxis(), sortedX, projected);
				drawAxisMarks(true, yAxis(), sortedY, projected);
				drawSurfaceLines(sortedX, sortedY, projected, (int[])null, (int[])null, (int[])null, 0, surfaceLines);
			}
		}

		//
		// Whether the axis has marks that are drawn on the surface
		//
		private bool hasVisibleMarks(Axis axis)
		{
			Mark mark;
			int index = 0;
			// Stops at the first mark that passes all three checks, the same test drawAxisMarks
			// and drawContours apply.
			while ((mark = axis.b(index)) != null)
			{
				if (mark.d() && mark.c() && mark.f)
				{
					return true;
				}
				index++;
			}
			return false;
		}

		private bool isVisibleLine(int color, int lineWidth)
		{
			// A line counts as visible only when its color is not Transparent and its width is
			// positive.
			return color != Chart.Transparent && lineWidth > 0;
		}

		//
		// Draw an edge shared by two cells. The edge is drawn when the second cell is drawn.
		//
		private void drawSharedEdge(bool[] flags, int index, double x0, double y0, double x1, double y1, int color)
		{
			// The first call for an edge only sets its flag. The second call, made after the
			// neighbouring triangle has been painted, draws the edge so that no later triangle
			// covers it. Pre-flagged boundary edges draw on their only call.
			if (flags[index])
			{
				oh.line(x0, y0, x1, y1, color, 1);
				return;
			}
			flags[index] = true;
		}

		//
		// Returns 1 if the grid point nearest to the eye is on the far side of the eye
		//
		private int getEyeSide(double[] coords, double eyePos)
		{
			// With fewer than two coordinates there is no far line, so the offset is 0.
			if (ChartMath.a((Array)coords) < 2)
			{
				return 0;
			}
			// Advances while the next coordinate is at least as close, stopping at the first
			// coordinate nearer than its successor.
			int i = 0;
			for (; i < coords.Length - 1; i++)
			{
				if (Math.Abs(eyePos - coords[i]) < Math.Abs(eyePos - coords[i + 1]))
				{
					break;
				}
			}
			// Returns 1 when the eye lies before the chosen coordinate in the array's direction.
			// For coords {0, 10, 20} and eye 12, i stops at 1 and 12 >= 10 gives 0; for eye -5, i
			// is 0 and the result is 1.
			if (!(eyePos >= coords[i] ^ coords[coords.Length - 1] < coords[0]))
			{
				return 1;
			}
			return 0;
		}

		private double distanceSquared(double dx, double dy)
		{
			return dx * dx + dy * dy;
		}

		//
		// The surface normal at a grid point
		//
		private Vector3 getVertexNormal(int x, int y)
		{
			// Neighbours along x and y, falling back to the node itself at a border or where a
			// neighbour is missing. The two difference vectors are then combined with d and b.
			Vector3 next = points[x < points.Length - 1 ? x + 1 : x][y];
			Vector3 prev = points[x > 0 ? x - 1 : x][y];
			Vector3 down = points[x][y > 0 ? y - 1 : y];
			Vector3 up = points[x][y < points[x].Length - 1 ? y + 1 : y];
			if (next == null)
			{
				next = points[x][y];
			}
			if (prev == null)
			{
				prev = points[x][y];
			}
			if (down == null)
			{
				down = points[x][y];
			}
			if (up == null)
			{
				up = points[x][y];
			}
			return new Vector3(prev.xd - next.xd, prev.xe - next.xe, prev.xf - next.xf).d(up.xd - down.xd, up.xe - down.xe, up.xf - down.xf).b();
		}

		private Vector3 getTriangleNormal(Vector3 p0, Vector3 p1, Vector3 p2)
		{
			// Combines the edge vectors p0→p1 and p1→p2 with d and b.
			return new Vector3(p1.xd - p0.xd, p1.xe - p0.xe, p1.xf - p0.xf).d(p2.xd - p1.xd, p2.xe - p1.xe, p2.xf - p1.xf).b();
		}

		private Vector3 getQuadNormal(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
		{
			// Newell's method: each component sums edge terms over the four corners, giving the
			// area-weighted normal of a quad that need not be planar.
			double nx = (p0.xe - p1.xe) * (p0.xf + p1.xf) + (p1.xe - p2.xe) * (p1.xf + p2.xf) + (p2.xe - p3.xe) * (p2.xf + p3.xf) + (p3.xe - p0.xe) * (p3.xf + p0.xf);
			double ny = (p0.xf - p1.xf) * (p0.xd + p1.xd) + (p1.xf - p2.xf) * (p1.xd + p2.xd) + (p2.xf - p3.xf) * (p2.xd + p3.xd) + (p3.xf - p0.xf) * (p3.xd + p0.xd);
			double nz = (p0.xd - p1.xd) * (p0.xe + p1.xe) + (p1.xd - p2.xd) * (p1.xe + p2.xe) + (p2.xd - p3.xd) * (p2.xe + p3.xe) + (p3.xd - p0.xd) * (p3.xe + p0.xe);
			return new Vector3(nx, ny, nz).b();
		}

		private bool isFrontFacing(Vector3 p0, Vector3 p1, Vector3 p2)
		{
			// The sign of the 2D cross product of the first two components. Zero counts as front,
			// so degenerate triangles are treated as front-facing.
			return (p1.xd - p0.xd) * (p2.xe - p1.xe) - (p1.xe - p0.xe) * (p2.xd - p1.xd) >= 0d;
		}

		//
		// Fill a triangle in the buffer with the given id
		//
		private void fillTriangleIds(double x0, double y0, double x1, double y1, double x2, double y2, int[] buffer, int bufferWidth, int id)
		{
			// Three compare-and-swap steps order the vertices by the second coordinate, so y0 <=
			// y1 <= y2.
			if (y0 > y1)
			{
				ChartMath.a<double>(ref x1, ref x0);
				ChartMath.a<double>(ref y1, ref y0);
			}
			if (y1 > y2)
			{
				ChartMath.a<double>(ref x2, ref x1);
				ChartMath.a<double>(ref y2, ref y1);
			}
			if (y0 > y1)
			{
				ChartMath.a<double>(ref x1, ref x0);
				ChartMath.a<double>(ref y1, ref y0);
			}
			// Checks whether the middle vertex lies left of the edge 0→2. For vertices (0,0),
			// (-5,5), (0,10): 5 * 0 >= -5 * 10, so it is on the left. The result picks which slope
			// belongs to the left boundary.
			bool isMiddleLeft = (y1 - y0) * (x2 - x0) >= (x1 - x0) * (y2 - y0);
			// Slopes are x change per row. A horizontal edge uses dx * 1000 instead of dividing by
			// zero, and the result is passed through ChartMath.c with ±1e7.
			double leftSlope = y1 == y0 ? (x1 - x0) * 1000d : (x1 - x0) / (y1 - y0);
			double rightSlope = y2 == y0 ? (x2 - x0) * 1000d : (x2 - x0) / (y2 - y0);
			leftSlope = ChartMath.c(-1e+07, leftSlope, 1e+07);
			rightSlope = ChartMath.c(-1e+07, rightSlope, 1e+07);
			if (!isMiddleLeft)
			{
				ChartMath.a<double>(ref leftSlope, ref rightSlope);
			}
			// Rows are limited to the buffer's height. Because the span start is computed from
			// startRow, rows skipped above 0 still leave left and right correct.
			int startRow = Math.Max(0, (int)Math.Floor(y0));
			int middleRow = Math.Max(0, (int)Math.Ceiling(y1));
			int endRow = Math.Min(buffer.Length / bufferWidth, (int)Math.Ceiling(y2));
			double left = x0 + 0.5 + (startRow - y0) * leftSlope;
			double right = x0 + 0.5 + (startRow - y0) * rightSlope;
			for (int row = startRow; row < endRow; row++)
			{
				// At the middle vertex's row, the boundary that ended there is replaced by the
				// edge 1→2.
				if (row == middleRow)
				{
					if (isMiddleLeft)
					{
						leftSlope = y2 == y1 ? (x2 - x1) * 1000d : (x2 - x1) / (y2 - y1);
						leftSlope = ChartMath.c(-1e+07, leftSlope, 1e+07);
						left = x1 + 0.5 + (row - y1) * leftSlope;
					}
					else
					{
						rightSlope = y2 == y1 ? (x2 - x1) * 1000d : (x2 - x1) / (y2 - y1);
						rightSlope = ChartMath.c(-1e+07, rightSlope, 1e+07);
						right = x1 + 0.5 + (row - y1) * rightSlope;
					}
				}
				// Columns are limited to the buffer's width. Writing the id replaces any earlier
				// id, so each pixel keeps the last triangle painted over it.
				int rowStart = bufferWidth * row;
				int from = rowStart + Math.Max(0, (int)ChartMath.d(left, 6));
				for (int to = rowStart + Math.Min(bufferWidth, (int)ChartMath.d(right, 6)), i = from; i < to; i++)
				{
					buffer[i] = id;
				}
				left += leftSlope;
				right += rightSlope;
			}
		}

		//
		// Whether the pixel is covered by a triangle drawn after the given id
		//
		private bool isOccluded(int[] buffer, int bufferWidth, int bufferHeight, double px, double py, int id)
		{
			int x = (int)ChartMath.g(px);
			int y = (int)ChartMath.g(py);
			// A point outside the buffer counts as hidden, so line parts off the buffer are not
			// drawn.
			if (x < 0 || y < 0 || x >= bufferWidth || y >= bufferHeight)
			{
				return true;
			}
			int index = y * bufferWidth + x;
			// Any id greater than the line's own, on the pixel or one of its four neighbours,
			// belongs to a triangle painted later and hides the point. Equal or smaller ids, and
			// unwritten zeros, do not.
			if (buffer[index] > id)
			{
				return true;
			}
			if (y > 0 && buffer[index - bufferWidth] > id)
			{
				return true;
			}
			if (y < bufferHeight - 1 && buffer[index + bufferWidth] > id)
			{
				return true;
			}
			if (x > 0 && buffer[index - 1] > id)
			{
				return true;
			}
			if (x < bufferWidth - 1 && buffer[index + 1] > id)
			{
				return true;
			}
			return false;
		}

		//
		// Draw the visible parts of a line on the surface
		//
		private void drawVisibleLine(double x0, double y0, double x1, double y1, int[] buffer, int bufferWidth, int id, int color, int lineWidth, ContourBuilder builder)
		{
			x0 = base.ad.ScaleToScreenX(x0);
			y0 = base.ad.ScaleToScreenY(y0);
			x1 = base.ad.ScaleToScreenX(x1);
			y1 = base.ad.ScaleToScreenY(y1);
			// Without a buffer nothing is hidden: the whole line is drawn, or handed to the
			// builder when one is given.
			if (buffer == null)
			{
				if (builder == null)
				{
					oh.DrawLineColored(x0, y0, x1, y1, color, lineWidth);
					return;
				}
				builder.AddEdge(x0, y0, x1, y1);
				return;
			}

			double dx = x1 - x0;
			double dy = y1 - y0;
			if (dx == 0d && dy == 0d)
			{
				return;
			}
			if (bufferWidth <= 0)
			{
				return;
			}
			int bufferHeight = ChartMath.a((Array)buffer) / bufferWidth;
			if (bufferHeight <= 0)
			{
				return;
			}

			//
			// Step along the major direction of the line
			//
			bool isSteep = Math.Abs(dx) < Math.Abs(dy);
			if (isSteep)
			{
				ChartMath.a<double>(ref x0, ref y0);
				ChartMath.a<double>(ref x1, ref y1);
				ChartMath.a<double>(ref dx, ref dy);
			}
			if (dx < 0d)
			{
				ChartMath.a<double>(ref x0, ref x1);
				ChartMath.a<double>(ref y0, ref y1);
			}
			double slope = dy / dx;
			double intercept = y0 - slope * x0;
			int start = Math.Max(0, (int)Math.Floor(x0));
			int end = Math.Min((isSteep ? bufferHeight : bufferWidth) - 1, (int)Math.Ceiling(x1));

			// Alternates between skipping hidden positions and extending a visible run until the
			// next hidden position. Each run becomes one segment, clipped to the real endpoints.
			while (start <= end)
			{
				while (start <= end)
				{
					double startPos = intercept + slope * start;
					if (!isOccluded(buffer, bufferWidth, bufferHeight, isSteep ? startPos : start, isSteep ? start : startPos, id))
					{
						break;
					}
					start++;
				}

				int stop = start + 1;
				for (; stop <= end; stop++)
				{
					double pos = intercept + slope * stop;
					if (isOccluded(buffer, bufferWidth, bufferHeight, isSteep ? pos : stop, isSteep ? stop : pos, id))
					{
						break;
					}
				}
				stop--;

				double segmentStart = Math.Max((double)start, x0);
				double segmentEnd = Math.Min((double)stop, x1);
				if (segmentStart <= segmentEnd)
				{
					double segmentStartY = segmentStart == x0 ? y0 : intercept + slope * segmentStart;
					double segmentEndY = segmentEnd == x1 ? y1 : intercept + slope * segmentEnd;
					// dx keeps its original sign, so a segment from a line that was reversed above
					// is turned back to the line's original direction before the axes are swapped
					// back.
					if (dx < 0d)
					{
						ChartMath.a<double>(ref segmentStart, ref segmentEnd);
						ChartMath.a<double>(ref segmentStartY, ref segmentEndY);
					}
					if (isSteep)
					{
						ChartMath.a<double>(ref segmentStart, ref segmentStartY);
						ChartMath.a<double>(ref segmentEnd, ref segmentEndY);
					}
					if (builder == null)
					{
						oh.DrawLineColored(segmentStart, segmentStartY, segmentEnd, segmentEndY, color, lineWidth);
					}
					else
					{
						builder.AddEdge(segmentStart, segmentStartY, segmentEnd, segmentEndY);
					}
				}
				start = stop + 1;
			}
		}

		//
		// Draw the axis grid lines on the surface
		//
		private void drawAxisGridLines(bool isY, Axis axis, double[] coords, double[] otherCoords, int[] cellIds, int majorColor, int majorWidth, int minorColor, int minorWidth, int[] frontBuffer, int[] backBuffer, int bufferWidth)
		{
			if (!isVisibleLine(majorColor, majorWidth) && !isVisibleLine(minorColor, minorWidth))
			{
				return;
			}
			// Element 0 of the label array holds the tick values and element 1 flags which ones
			// are minor.
			object[] labels = axis.ai();
			double[] values = (double[])labels[0];
			bool[] isMinor = (bool[])labels[1];
			// The back-side colors are computed once per call instead of once per tick.
			int majorBackColor = getBackColor(majorColor);
			int minorBackColor = getBackColor(minorColor);
			for (int i = 0; i < values.Length; i++)
			{
				int color = isMinor[i] ? minorColor : majorColor;
				int lineWidth = isMinor[i] ? minorWidth : majorWidth;
				if (color != Chart.Transparent || lineWidth > 0)
				{
					double pos = axis.g(values[i]);
					if ((object)axis == (object)yAxis())
					{
						// The y position is mirrored through yAxis().ah(), matching the reversed
						// direction of yPoints.
						pos = yAxis().ah() - pos;
					}
					int backColor = isMinor[i] ? minorBackColor : majorBackColor;
					drawGridLine(isY, pos, coords, otherCoords, cellIds, color, backColor, lineWidth, frontBuffer, backBuffer, bufferWidth);
				}
			}
		}

		/// <summary>
		/// Draws one axis grid line across the surface, split per triangle so that each piece is
		/// tested against that triangle's buffer and id. For example, with coords {0, 50, 100}, an
		/// index ending at 1 and pos 75, ratio is 0.5.
		/// </summary>
		private void drawGridLine(bool isY, double pos, double[] coords, double[] otherCoords, int[] cellIds, int color, int backColor, int lineWidth, int[] frontBuffer, int[] backBuffer, int bufferWidth)
		{
			int index = ChartMath.yq(coords, pos);
			if (index >= coords.Length)
			{
				return;
			}
			// A position before the first coordinate, or an index past the end, is off the grid,
			// so nothing is drawn.
			if (index == 0)
			{
				if (coords[0] > pos)
				{
					return;
				}
			}
			else
			{
				index--;
			}
			double span = coords[index + 1] - coords[index];
			double ratio = span == 0d ? 0d : (pos - coords[index]) / span;
			double rest = 1d - ratio;
			for (int k = 0; k < otherCoords.Length - 1; k++)
			{
				int x = isY ? k : index;
				int y = isY ? index : k;
				Vector3 p00 = points[x][y];
				Vector3 p01 = points[x][y + 1];
				Vector3 p10 = points[x + 1][y];
				Vector3 p11 = points[x + 1][y + 1];
				if (p00 != null && p01 != null && p10 != null && p11 != null)
				{
					// Each triangle's buffer is chosen by isFrontFacing. id1 is the id of triangle
					// (p00, p01, p11), which cellIds always holds, and id2 is its partner's.
					int[] buffer1 = isFrontFacing(p00, p01, p11) ? frontBuffer : backBuffer;
					int[] buffer2 = isFrontFacing(p00, p11, p10) ? frontBuffer : backBuffer;
					int id1 = cellIds[x + y * (points.Length - 1)];
					int id2 = id1 + ((id1 & 1) == 0 ? -1 : 1);
					// For y lines, exchanging p01 with p10, and the two ids and buffers, lets the
					// same formulas below trace a line parallel to x instead of y.
					if (isY)
					{
						ChartMath.a<int>(ref id1, ref id2);
						ChartMath.a<int[]>(ref buffer1, ref buffer2);
						ChartMath.a<Vector3>(ref p01, ref p10);
					}
					// The first piece runs from edge 00-10 to the diagonal 00-11, inside triangle
					// (p00, p11, p10). The second runs from the diagonal to edge 01-11, inside
					// (p00, p01, p11). Pieces in the back buffer take the back color.
					if (buffer2 != null)
					{
						double lineX0 = rest * p00.xd + ratio * p10.xd;
						double lineY0 = rest * p00.xe + ratio * p10.xe;
						double lineX1 = rest * p00.xd + ratio * p11.xd;
						double lineY1 = rest * p00.xe + ratio * p11.xe;
						int lineColor = buffer2 == backBuffer ? backColor : color;
						drawVisibleLine(lineX0, lineY0, lineX1, lineY1, buffer2, bufferWidth, id2, lineColor, lineWidth, (ContourBuilder)null);
					}
					if (buffer1 != null)
					{
						double lineX0 = rest * p00.xd + ratio * p11.xd;
						double lineY0 = rest * p00.xe + ratio * p11.xe;
						double lineX1 = rest * p01.xd + ratio * p11.xd;
						double lineY1 = rest * p01.xe + ratio * p11.xe;
						int lineColor = buffer1 == backBuffer ? backColor : color;
						drawVisibleLine(lineX0, lineY0, lineX1, lineY1, buffer1, bufferWidth, id1, lineColor, lineWidth, (ContourBuilder)null);
					}
				}
			}
		}

		/// <summary>
		/// Buffer-free variant for the flat projection: the same tick selection as the buffered
		/// overload, with every line drawn in full.
		/// </summary>
		private void drawAxisGridLines(bool isY, Axis axis, double[] coords, Vector3[][] grid, int majorColor, int majorWidth, int minorColor, int minorWidth)
		{
			if (!isVisibleLine(majorColor, majorWidth) && !isVisibleLine(minorColor, minorWidth))
			{
				return;
			}
			object[] labels = axis.ai();
			double[] values = (double[])labels[0];
			bool[] isMinor = (bool[])labels[1];
			for (int i = 0; i < values.Length; i++)
			{
				int color = isMinor[i] ? minorColor : majorColor;
				int lineWidth = isMinor[i] ? minorWidth : majorWidth;
				if (color != Chart.Transparent || lineWidth > 0)
				{
					double pos = axis.g(values[i]);
					if ((object)axis == (object)yAxis())
					{
						pos = yAxis().ah() - pos;
					}
					drawGridLine(isY, pos, coords, grid, color, lineWidth);
				}
			}
		}

		/// <summary>
		/// Draws each mark that passes the three checks as a full line on the projection, in the
		/// mark's own color and width.
		/// </summary>
		private void drawAxisMarks(bool isY, Axis axis, double[] coords, Vector3[][] grid)
		{
			Mark mark;
			int index = 0;
			while ((mark = axis.b(index)) != null)
			{
				if (mark.f && mark.d() && mark.c())
				{
					double pos = axis.g(mark.pt);
					if ((object)axis == (object)yAxis())
					{
						pos = yAxis().ah() - pos;
					}
					drawGridLine(isY, pos, coords, grid, mark.pu, mark.e);
				}
				index++;
			}
		}

		/// <summary>
		/// On the projection, runs of columns or rows whose two bracketing nodes are present are
		/// drawn as one straight line each. A run needs at least two positions.
		/// </summary>
		private void drawGridLine(bool isY, double pos, double[] coords, Vector3[][] grid, int color, int lineWidth)
		{
			int index = ChartMath.yq(coords, pos);
			if (index >= coords.Length)
			{
				return;
			}
			if (index == 0)
			{
				if (coords[0] > pos)
				{
					return;
				}
			}
			else
			{
				index--;
			}
			double span = coords[index + 1] - coords[index];
			double ratio = span == 0d ? 0d : (pos - coords[index]) / span;
			double rest = 1d - ratio;
			if (isY)
			{
				int start = -1;
				for (int i = 0; i <= grid.Length; i++)
				{
					if (i == grid.Length || grid[i][index] == null || grid[i][index + 1] == null)
					{
						if (start >= 0 && i > start + 1)
						{
							double sx0 = base.ad.ScaleToScreenX(rest * grid[start][index].xd + ratio * grid[start][index + 1].xd);
							double sy0 = base.ad.ScaleToScreenY(rest * grid[start][index].xe + ratio * grid[start][index + 1].xe);
							double sx1 = base.ad.ScaleToScreenX(rest * grid[i - 1][index].xd + ratio * grid[i - 1][index + 1].xd);
							double sy1 = base.ad.ScaleToScreenY(rest * grid[i - 1][index].xe + ratio * grid[i - 1][index + 1].xe);
							oh.line(sx0, sy0, sx1, sy1, color, lineWidth);
						}
						start = -1;
					}
					else if (start < 0)
					{
						start = i;
					}
				}
				return;
			}

			int first = -1;
			for (int j = 0; j <= grid[0].Length; j++)
			{
				if (j == grid[0].Length || grid[index][j] == null || grid[index + 1][j] == null)
				{
					if (first >= 0 && j > first + 1)
					{
						double sx0 = base.ad.ScaleToScreenX(rest * grid[index][first].xd + ratio * grid[index + 1][first].xd);
						double sy0 = base.ad.ScaleToScreenY(rest * grid[index][first].xe + ratio * grid[index + 1][first].xe);
						double sx1 = base.ad.ScaleToScreenX(rest * grid[index][j - 1].xd + ratio * grid[index + 1][j - 1].xd);
						double sy1 = base.ad.ScaleToScreenY(rest * grid[index][j - 1].xe + ratio * grid[index + 1][j - 1].xe);
						oh.line(sx0, sy0, sx1, sy1, color, lineWidth);
					}
					first = -1;
				}
				else if (first < 0)
				{
					first = j;
				}
			}
		}

		/// <summary>
		/// Buffered variant: marks are split per triangle by drawGridLine, and back-facing parts
		/// take getBackColor of the mark color.
		/// </summary>
		private void drawAxisMarks(bool isY, Axis axis, double[] coords, double[] otherCoords, int[] cellIds, int[] frontBuffer, int[] backBuffer, int bufferWidth)
		{
			Mark mark;
			int index = 0;
			while ((mark = axis.b(index)) != null)
			{
				if (mark.f && mark.d() && mark.c())
				{
					double pos = axis.g(mark.pt);
					if ((object)axis == (object)yAxis())
					{
						pos = yAxis().ah() - pos;
					}
					drawGridLine(isY, pos, coords, otherCoords, cellIds, mark.pu, getBackColor(mark.pu), mark.e, frontBuffer, backBuffer, bufferWidth);
				}
				index++;
			}
		}

		//
		// The color of a line on the back side of the surface
		//
		private int getBackColor(int color)
		{
			// Color mode returns the stored back color whatever the line color. A magnitude above
			// 4294967295 gives 0.
			if (backAmbientLight == NoValue)
			{
				if (Math.Abs(backDiffuseLight) > 4.294967295e+09)
				{
					return 0;
				}
				return (int)((long)backDiffuseLight & 4294967295L);
			}
			// Brightness mode scales the line color by the back brightness.
			if (backDiffuseLight == NoValue)
			{
				return oh.adjustBrightness(color, backAmbientLight);
			}
			// Lighting mode scales by the ratio of approximate back to front light. For example,
			// front 0.5 + 0.5 * 0.7 = 0.85 and back 0.3 + 0.2 * 0.7 = 0.44 give a factor of about
			// 0.52. A zero back light gives 0, and equal lights keep the color.
			double frontLight = ambientIntensity + diffuseIntensity * 0.7;
			double backLight = backAmbientLight + backDiffuseLight * 0.7;
			if (backLight == 0d)
			{
				return 0;
			}
			if (frontLight == 0d || frontLight == backLight)
			{
				return color;
			}
			return oh.adjustBrightness(color, backLight / frontLight);
		}

		//
		// Draw the contour lines of the given values
		//
		private void drawContours(Vector3[][] grid, Axis axis, double[] values, int majorColor, int minorColor, int majorWidth, int minorWidth, int[] cellIds = null, int[] frontBuffer = null, int[] backBuffer = null, int bufferWidth = 0)
		{
			ContourBuilder front = new ContourBuilder();
			ContourBuilder back = new ContourBuilder();
			if (isVisibleLine(majorColor, majorWidth) || isVisibleLine(minorColor, minorWidth))
			{
				object[] labels = axis.ai();
				double[] levels = (double[])labels[0];
				bool[] isMinor = (bool[])labels[1];
				if (ChartMath.yq((Array)levels))
				{
					return;
				}
				// maxLevel is the larger of the first and last level. buildContour changes its
				// zero handling only at that level.
				double maxLevel = Math.Max(levels[0], levels[levels.Length - 1]);
				for (int i = 0; i < levels.Length; i++)
				{
					double level = levels[i];
					bool minor = isMinor[i];
					int color = minor ? minorColor : majorColor;
					// A color equal to -65529 is replaced per level: by
					// colorAxis().getColor(level) when there is no w data or this is the color
					// axis, otherwise by a fixed constant.
					if (color == -65529)
					{
						color = wData == null || (object)axis == (object)colorAxis() ? colorAxis().getColor(level) : 2130706432;
					}
					int lineWidth = minor ? minorWidth : majorWidth;
					if (color != Chart.Transparent && lineWidth > 0)
					{
						// buildContour clears both builders, so the chains of each level are drawn
						// right away, before the next level is built.
						buildContour(front, back, level, maxLevel, values, grid, cellIds, frontBuffer, backBuffer, bufferWidth);
						front.DrawChains(oh, 0d, 0d, color, lineWidth, 0d, false, false);
						back.DrawChains(oh, 0d, 0d, getBackColor(color), lineWidth, 0d, false, false);
					}
				}
			}
			// Marks are drawn as contours on the z axis always, and on the color axis only when w
			// data exists.
			if ((object)axis != (object)colorAxis() || wData != null)
			{
				Mark mark;
				int index = 0;
				while ((mark = axis.b(index)) != null)
				{
					if (mark.f && mark.d() && mark.c())
					{
						// NoValue as maxLevel means mark levels never get the top-level zero
						// handling.
						buildContour(front, back, mark.pt, NoValue, values, grid, cellIds, frontBuffer, backBuffer, bufferWidth);
						front.DrawChains(oh, 0d, 0d, mark.pu, mark.e, 0d, false, false);
						back.DrawChains(oh, 0d, 0d, getBackColor(mark.pu), mark.e, 0d, false, false);
					}
					index++;
				}
			}
		}

		private void buildContour(ContourBuilder front, ContourBuilder back, double level, double maxLevel, double[] values, Vector3[][] grid, int[] cellIds, int[] frontBuffer, int[] backBuffer, int bufferWidth)
		{
			front.Clear();
			back.Clear();
			int xCount = ChartMath.a((Array)grid);
			int yCount = xCount <= 0 ? 0 : ChartMath.a((Array)grid[0]);
			for (int x = 0; x < xCount - 1; x++)
			{
				for (int y = 0; y < yCount - 1; y++)
				{
					Vector3 p00 = grid[x][y];
					Vector3 p01 = grid[x][y + 1];
					Vector3 p10 = grid[x + 1][y];
					Vector3 p11 = grid[x + 1][y + 1];
					if (p00 != null && p01 != null && p10 != null && p11 != null)
					{
						// Node values minus the level; contours run where the sign changes. The
						// value array is row-major with xCount values per row.
						double d00 = values[x + y * xCount] - level;
						double d01 = values[x + (y + 1) * xCount] - level;
						double d10 = values[x + 1 + y * xCount] - level;
						double d11 = values[x + 1 + (y + 1) * xCount] - level;
						// At the top level, values exactly on the level are moved just below it,
						// so a cell whose nodes only touch the top level produces no segment
						// there.
						if (level == maxLevel)
						{
							if (d00 == 0d)
							{
								d00 = -1e-100;
							}
							if (d01 == 0d)
							{
								d01 = -1e-100;
							}
							if (d10 == 0d)
							{
								d10 = -1e-100;
							}
							if (d11 == 0d)
							{
								d11 = -1e-100;
							}
						}
						int s00 = d00 >= 0d ? 1 : -1;
						int s01 = d01 >= 0d ? 1 : -1;
						int s10 = d10 >= 0d ? 1 : -1;
						int s11 = d11 >= 0d ? 1 : -1;
						// Without cellIds (the projection) the id is 2 and its partner 1. Triangle
						// (p00, p01, p11) takes id1 and (p00, p11, p10) takes id2, matching
						// onPaintContents.
						int id1 = cellIds != null ? cellIds[x + y * (xCount - 1)] : 2;
						int id2 = id1 + ((id1 & 1) == 0 ? -1 : 1);
						// All three signs equal means no crossing. When both ends of edge 00-01
						// lie exactly on the level, the segment is added only if grid[x-1][y]
						// exists; when both ends of 01-11 do, only if grid[x][y+2] exists.
						if (Math.Abs(s00 + s01 + s11) != 3)
						{
							if (d01 != 0d || d00 != 0d || x != 0 && grid[x - 1][y] != null)
							{
								if (d01 != 0d || d11 != 0d || y + 2 < yCount && grid[x][y + 2] != null)
								{
									// With cellIds present, the face decides both the builder and
									// the buffer; on the projection every segment goes to the
									// front builder.
									bool isFront = cellIds == null || isFrontFacing(p00, p01, p11);
									addContourSegment(isFront ? front : back, p00.xd, p00.xe, d00, p01.xd, p01.xe, d01, p11.xd, p11.xe, d11, isFront ? frontBuffer : backBuffer, bufferWidth, id1);
								}
							}
						}
						if (Math.Abs(s00 + s11 + s10) != 3)
						{
							// Same rules for triangle (p00, p11, p10), using edge 00-10 with
							// grid[x][y-1] and edge 10-11 with grid[x+2][y].
							if (d10 != 0d || d00 != 0d || y != 0 && grid[x][y - 1] != null)
							{
								if (d10 != 0d || d11 != 0d || x + 2 < xCount && grid[x + 2][y] != null)
								{
									bool isFront = cellIds == null || isFrontFacing(p00, p11, p10);
									addContourSegment(isFront ? front : back, p00.xd, p00.xe, d00, p11.xd, p11.xe, d11, p10.xd, p10.xe, d10, isFront ? frontBuffer : backBuffer, bufferWidth, id2);
								}
							}
						}
					}
				}
			}
		}

		//
		// Draw the surface lines, which follow the surface between the given (x, y) points
		//
		private void drawSurfaceLines(double[] xCoords, double[] yCoords, Vector3[][] grid, int[] cellIds, int[] frontBuffer, int[] backBuffer, int bufferWidth, List<SurfaceLineData> lines)
		{
			ContourBuilder front = new ContourBuilder();
			ContourBuilder back = new ContourBuilder();
			for (int i = 0; i < lines.Count; i++)
			{
				SurfaceLineData line = lines[i];
				double[] coords = line.coords;
				// A null builder makes addSurfaceSegment skip that face.
				ContourBuilder frontBuilder = line.side >= 0 ? front : null;
				ContourBuilder backBuilder = line.side <= 0 ? back : null;
				// Walks consecutive point pairs: j = 3 pairs (coords[0], coords[1]) with
				// (coords[2], coords[3]), so three points give two segments.
				for (int j = 3; j < coords.Length; j += 2)
				{
					addSurfaceSegment(frontBuilder, backBuilder, coords[j - 3], coords[j - 2], coords[j - 1], coords[j], xCoords, yCoords, grid, cellIds, frontBuffer, backBuffer, bufferWidth);
				}
				// Each line is drawn and cleared before the next, so chains of different lines
				// never join and each keeps its own color and width.
				if (frontBuilder != null)
				{
					frontBuilder.DrawChains(oh, 0d, 0d, line.color, line.lineWidth, 0d, false, false);
					frontBuilder.Clear();
				}
				if (backBuilder != null)
				{
					backBuilder.DrawChains(oh, 0d, 0d, getBackColor(line.color), line.lineWidth, 0d, false, false);
					backBuilder.Clear();
				}
			}
		}

		private void addSurfaceSegment(ContourBuilder front, ContourBuilder back, double x0, double y0, double x1, double y1, double[] xCoords, double[] yCoords, Vector3[][] grid, int[] cellIds, int[] frontBuffer, int[] backBuffer, int bufferWidth)
		{
			// Converts to the same coordinate space as xPoints and yPoints, then orders the
			// endpoints by x.
			x0 = xAxis().g(x0);
			y0 = base.t - yAxis().g(y0);
			x1 = xAxis().g(x1);
			y1 = base.t - yAxis().g(y1);
			double left = Math.Min(x0, x1);
			double right = Math.Max(x0, x1);
			double leftY = left == x0 ? y0 : y1;
			double rightY = right == x1 ? y1 : y0;
			double width = right - left;
			double height = rightY - leftY;
			// Floor and ceiling of the fractional search positions bracket the columns the segment
			// crosses. A segment within one column is widened to a neighbouring column, and one
			// fully outside returns.
			int startCol = (int)Math.Floor(Chart.bSearch((Array)xCoords, (object)left));
			int endCol = (int)Math.Ceiling(Chart.bSearch((Array)xCoords, (object)right));
			if (startCol == endCol)
			{
				if (startCol > 0)
				{
					startCol--;
				}
				else
				{
					endCol++;
				}
			}
			if (left > xCoords[endCol] || right < xCoords[startCol])
			{
				return;
			}

			for (int col = startCol; col < endCol; col++)
			{
				// Clips the segment to the column, computes y at both clipped ends, and orders
				// them as bottom and top to find the rows crossed the same way.
				double segmentLeft = Math.Max(left, xCoords[col]);
				double segmentRight = Math.Min(right, xCoords[col + 1]);
				double segmentY0 = width == 0d ? leftY : leftY + height / width * (segmentLeft - left);
				double segmentY1 = width == 0d ? rightY : leftY + height / width * (segmentRight - left);
				double bottom = Math.Min(segmentY0, segmentY1);
				double top = Math.Max(segmentY0, segmentY1);
				double bottomX = bottom == segmentY0 ? segmentLeft : segmentRight;
				double topX = top == segmentY1 ? segmentRight : segmentLeft;
				int startRow = (int)Math.Floor(Chart.bSearch((Array)yCoords, (object)bottom));
				int endRow = (int)Math.Ceiling(Chart.bSearch((Array)yCoords, (object)top));
				if (startRow == endRow)
				{
					if (startRow > 0)
					{
						startRow--;
					}
					else
					{
						endRow++;
					}
				}
				if (!(bottom > yCoords[endRow]) && !(top < yCoords[startRow]))
				{
					for (int row = startRow; row < endRow; row++)
					{
						Vector3 p00 = grid[col][row];
						Vector3 p01 = grid[col][row + 1];
						Vector3 p10 = grid[col + 1][row];
						Vector3 p11 = grid[col + 1][row + 1];
						if (p00 != null && p01 != null && p10 != null && p11 != null)
						{
							// Clips to the row as well, recomputing x at the clipped bottom and
							// top; a zero height keeps the original x positions.
							double cellBottom = Math.Max(bottom, yCoords[row]);
							double cellTop = Math.Min(top, yCoords[row + 1]);
							if (!(cellBottom > cellTop))
							{
								double cellX0 = height == 0d ? bottomX : bottomX + width / height * (cellBottom - bottom);
								double cellX1 = height == 0d ? topX : bottomX + width / height * (cellTop - bottom);
								double cellWidth = xCoords[col + 1] - xCoords[col];
								double cellHeight = yCoords[row + 1] - yCoords[row];

								//
								// The segment in the unit square of the cell
								//
								double u0 = ChartMath.d((cellX0 - xCoords[col]) / cellWidth, 6);
								double v0 = ChartMath.d((cellBottom - yCoords[row]) / cellHeight, 6);
								double u1 = ChartMath.d((cellX1 - xCoords[col]) / cellWidth, 6);
								double v1 = ChartMath.d((cellTop - yCoords[row]) / cellHeight, 6);
								// v > u puts a point in triangle (p00, p01, p11). A point on the
								// diagonal takes the side of the other end.
								bool startUpper = v0 > u0 || v0 == u0 && v1 > u1;
								bool endUpper = v1 > u1 || v1 == u1 & startUpper;
								double midU = u1;
								double midV = v1;
								Vector3 start, mid;
								int upperId, lowerId;
								bool isFront;
								ContourBuilder builder;

								//
								// Split the segment at the diagonal if it crosses the two triangles
								//
								if (startUpper != endUpper)
								{
									// Where the segment meets the diagonal u = v. From (0.2, 0.6)
									// to (0.8, 0.4): denom = 0.8 and u = v = (0.48 - 0.08) / 0.8 =
									// 0.5, the midpoint.
									double denom = u1 + v0 - u0 - v1;
									if (denom != 0d)
									{
										midU = midV = ChartMath.d((u1 * v0 - u0 * v1) / denom, 6);
									}
								}
								// For the upper triangle, weights (1 - v, v - u, u) give (u, v).
								// For the lower one, (1 - u, v, u - v) do.
								start = startUpper ? barycentricPoint(p00, p01, p11, 1d - v0, v0 - u0) : barycentricPoint(p00, p11, p10, 1d - u0, v0);
								mid = startUpper ? barycentricPoint(p00, p01, p11, 1d - midV, midV - midU) : barycentricPoint(p00, p11, p10, 1d - midU, midV);
								// Without cellIds the ids are 2 and 1. The piece in the upper
								// triangle is tested with upperId, the id stored for (p00, p01,
								// p11).
								upperId = cellIds != null ? cellIds[col + row * (xCoords.Length - 1)] : 2;
								lowerId = upperId + ((upperId & 1) == 0 ? -1 : 1);
								isFront = cellIds == null || (startUpper && isFrontFacing(p00, p01, p11) || !startUpper && isFrontFacing(p00, p11, p10));
								builder = isFront ? front : back;
								if (builder != null)
								{
									// The color 0 is unused here, since the builder only collects
									// edges; the line's color is applied when drawSurfaceLines
									// draws the chains.
									drawVisibleLine(start.xd, start.xe, mid.xd, mid.xe, isFront ? frontBuffer : backBuffer, bufferWidth, startUpper ? upperId : lowerId, 0, 1, builder);
								}
								// A second piece exists only when the segment was split at the
								// diagonal.
								if (midU != u1 || midV != v1)
								{
									Vector3 end = endUpper ? barycentricPoint(p00, p01, p11, 1d - v1, v1 - u1) : barycentricPoint(p00, p11, p10, 1d - u1, v1);
									bool isEndFront = cellIds == null || (endUpper && isFrontFacing(p00, p01, p11) || !endUpper && isFrontFacing(p00, p11, p10));
									builder = isEndFront ? front : back;
									if (builder != null)
									{
										drawVisibleLine(mid.xd, mid.xe, end.xd, end.xe, isEndFront ? frontBuffer : backBuffer, bufferWidth, endUpper ? upperId : lowerId, 0, 1, builder);
									}
								}
							}
						}
					}
				}
			}
		}

		private Vector3 barycentricPoint(Vector3 p0, Vector3 p1, Vector3 p2, double weight0, double weight1)
		{
			// Only the first two components are blended; the third is 0, since only those two are
			// used afterwards.
			double x = p0.xd * weight0 + p1.xd * weight1 + p2.xd * (1d - weight0 - weight1);
			double y = p0.xe * weight0 + p1.xe * weight1 + p2.xe * (1d - weight0 - weight1);
			return new Vector3(x, y, 0d);
		}

		private bool isMonotonic(double[] values)
		{
			if (values == null || values.Length < 2)
			{
				return true;
			}
			// The direction is judged from the first and last values, and equal neighbours are
			// allowed. A null array or one with fewer than two values counts as monotonic.
			bool isAscending = values[0] <= values[values.Length - 1];
			for (int i = 1; i < values.Length; i++)
			{
				if (isAscending)
				{
					if (values[i - 1] > values[i])
					{
						return false;
					}
				}
				else if (values[i - 1] < values[i])
				{
					return false;
				}
			}
			return true;
		}

		private int countNoValue(double[] values)
		{
			int count = 0;
			if (values != null)
			{
				for (int i = 0; i < values.Length; i++)
				{
					if (values[i] == NoValue)
					{
						count++;
					}
				}
			}
			return count;
		}

		//
		// The indexes of the valid values, sorted by value
		//
		private int[] getSortedIndexes(double[] values)
		{
			// Returns null when there are no valid values. Otherwise the indexes of the
			// non-missing entries are ordered by ValueIndexComparer over the same array.
			int count = ChartMath.a((Array)values) - countNoValue(values);
			if (count == 0)
			{
				return null;
			}
			int[] indexes = new int[count];
			int i = 0;
			int n = 0;
			for (; i < values.Length; i++)
			{
				if (values[i] != NoValue)
				{
					indexes[n++] = i;
				}
			}
			Array.Sort<int>(indexes, (IComparer<int>)new ValueIndexComparer<double>(values));
			return indexes;
		}

		//
		// Sort the grid data by x and y and remove the rows and columns without valid coordinates
		//
		private void sortData()
		{
			int zCount = ChartMath.a((Array)zData);
			// Skips the work when both coordinate arrays are complete and monotonic, so descending
			// input keeps its order. An empty z also skips it.
			if (countNoValue(xData) == 0 && isMonotonic(xData) && countNoValue(yData) == 0 && isMonotonic(yData) || zCount == 0)
			{
				return;
			}
			int[] xIndexes = getSortedIndexes(xData);
			int[] yIndexes = getSortedIndexes(yData);
			// If either axis has no valid coordinate, all data are dropped; onLayoutContents then
			// stops because the counts fall below 2.
			if (ChartMath.a((Array)xIndexes) == 0 || ChartMath.a((Array)yIndexes) == 0)
			{
				xData = null;
				yData = null;
				zData = null;
				wData = null;
				return;
			}
			bool hasW = ChartMath.a((Array)wData) > 0;
			double[] newX = new double[xIndexes.Length];
			double[] newY = new double[yIndexes.Length];
			double[] newZ = new double[xIndexes.Length * yIndexes.Length];
			double[] newW = hasW ? new double[newZ.Length] : null;
			// Builds the new row-major grid by taking source rows in yIndexes order and columns in
			// xIndexes order, which drops every row and column whose coordinate was NoValue. Reads
			// z at row * xData.Length + column, so z needs a full grid. For example, x {3,
			// NoValue, 1} with two y values gives a 2 by 2 result.
			for (int i = 0; i < yIndexes.Length; i++)
			{
				newY[i] = yData[yIndexes[i]];
				int source = yIndexes[i] * xData.Length;
				int target = i * xIndexes.Length;
				for (int j = 0; j < xIndexes.Length; j++)
				{
					newZ[target + j] = zData[source + xIndexes[j]];
					if (hasW)
					{
						newW[target + j] = wData[source + xIndexes[j]];
					}
				}
			}
			for (int j = 0; j < xIndexes.Length; j++)
			{
				newX[j] = xData[xIndexes[j]];
			}
			xData = newX;
			yData = newY;
			zData = newZ;
			wData = newW;
		}

		//
		// Interpolate the data into a regular grid
		//
		private bool interpolateGrid(double[] output, int xCount, int scale)
		{
			if (ChartMath.a((Array)xData) == 0 || ChartMath.a((Array)yData) == 0 || ChartMath.a((Array)zData) == 0 || ChartMath.a((Array)output) == 0 || xCount == 0)
			{
				return false;
			}
			int yCount = output.Length / xCount;
			double minX = ArrayMath.b(xData);
			double maxX = ArrayMath.c(xData);
			if (minX > maxX)
			{
				return false;
			}
			minX = xAxis().g(minX);
			maxX = xAxis().g(maxX);
			// Puts integer lattice steps scale units apart per output sample. A 300-pixel span
			// with xCount 31 and scale 256 gives xScale = 30 * 256 / 300 = 25.6 units per pixel. A
			// zero span uses 1.
			double xScale = minX == maxX ? 1d : (xCount - 1) * scale / Math.Abs(maxX - minX);
			double xStart = Math.Min(minX, maxX);
			double minY = ArrayMath.b(yData);
			double maxY = ArrayMath.c(yData);
			if (minY > maxY)
			{
				return false;
			}
			minY = yAxis().g(minY);
			maxY = yAxis().g(maxY);
			double yScale = minY == maxY ? 1d : (yCount - 1) * scale / Math.Abs(maxY - minY);
			double yStart = Math.Min(minY, maxY);
			ChartMath.a<double>(output, NoValue);
			bool hasW = ChartMath.a((Array)wData) > 0;

			// The same scattered-data test as onLayoutContents. Each valid triple is placed on the
			// lattice and interpolated through a Delaunay mesh. w is interpolated first into a
			// copy of output, and z then fills output itself.
			if ((long)ChartMath.a((Array)xData) * (long)yData.Length > zData.Length)
			{
				//
				// Scattered data
				//
				int count = Math.Min(xData.Length, Math.Min(yData.Length, zData.Length));
				int[] xs = new int[count];
				int[] ys = new int[count];
				double[] zs = new double[count];
				double[] ws = hasW ? new double[count] : null;
				int n = 0;
				DelaunayMesh mesh;
				for (int i = 0; i < count; i++)
				{
					if (xData[i] != NoValue && yData[i] != NoValue && zData[i] != NoValue)
					{
						xs[n] = (int)ChartMath.g(xScale * (xAxis().g(xData[i]) - xStart));
						ys[n] = (int)ChartMath.g(yScale * (yAxis().g(yData[i]) - yStart));
						zs[n] = zData[i];
						if (hasW)
						{
							ws[n] = wData[i];
						}
						n++;
					}
				}
				mesh = new DelaunayMesh(xs, ys, n);
				if (hasW)
				{
					wData = mesh.Interpolate(ws, (double[])output.Clone(), xCount, scale, isColorSmooth, -1d);
				}
				mesh.Interpolate(zs, output, xCount, scale, isSmooth, -1d);
			}
			else
			{
				//
				// Grid data
				//
				int gridX = xData.Length;
				// Grid data use every x column and as many rows as both y and z allow.
				int gridY = Math.Min(yData.Length, zData.Length / gridX);
				if (gridX == 0 || gridY == 0)
				{
					return false;
				}
				int[] xs = new int[gridX];
				int[] ys = new int[gridY];
				int missing;
				for (int i = 0; i < gridX; i++)
				{
					xs[i] = (int)ChartMath.g(xScale * (xAxis().g(xData[i]) - xStart));
				}
				for (int j = 0; j < gridY; j++)
				{
					ys[j] = (int)ChartMath.g(yScale * (yAxis().g(yData[j]) - yStart));
				}
				missing = countNoValue(zData);
				// A grid with holes is interpolated through a mesh of its present nodes only; a
				// complete grid goes through CurveInterpolator.
				if (missing > 0)
				{
					int count = gridX * gridY - missing;
					int[] pointX = new int[count];
					int[] pointY = new int[count];
					double[] pointZ = new double[count];
					double[] pointW = hasW ? new double[pointZ.Length] : null;
					int n = 0;
					DelaunayMesh mesh;
					for (int j = 0; j < gridY; j++)
					{
						int rowStart = j * gridX;
						for (int i = 0; i < gridX; i++)
						{
							double z = zData[rowStart + i];
							if (z != NoValue)
							{
								pointX[n] = xs[i];
								pointY[n] = ys[j];
								pointZ[n] = z;
								if (hasW)
								{
									pointW[n] = wData[rowStart + i];
								}
								n++;
							}
						}
					}
					mesh = new DelaunayMesh(pointX, pointY, count);
					if (hasW)
					{
						wData = mesh.Interpolate(pointW, (double[])output.Clone(), xCount, scale, isColorSmooth, -1d);
					}
					mesh.Interpolate(pointZ, output, xCount, scale, isSmooth, -1d);
				}
				else
				{
					CurveInterpolator interpolator = new CurveInterpolator();
					if (hasW)
					{
						wData = interpolator.Interpolate((int[])xs.Clone(), (int[])ys.Clone(), wData, (double[])output.Clone(), xCount, scale, isColorSmooth);
					}
					interpolator.Interpolate(xs, ys, zData, output, xCount, scale, isSmooth);
				}
			}

			// Output nodes are evenly spaced from the minimum position upward. With the example
			// above, node i sits at xStart + i / 25.6 * 256 = xStart + 10i pixels.
			xPoints = new double[xCount];
			yPoints = new double[yCount];
			for (int i = 0; i < xCount; i++)
			{
				xPoints[i] = xStart + i / xScale * scale;
			}
			for (int j = 0; j < yCount; j++)
			{
				yPoints[j] = yStart + j / yScale * scale;
			}
			return true;
		}

		private int getColorMapper()
		{
			// Registers one ColorAxisMapper on first use and returns the same handle from then on.
			if (colorMapperId == 0)
			{
				colorMapperId = oh.AddShapeColor((ShapeColor)new ColorAxisMapper(colorAxis()));
			}
			return colorMapperId;
		}

		//
		// The color of a triangle, including the surface texture and surface zones
		//
		private int getTriangleColor(double x0, double y0, double dataX0, double dataY0, double value0, double x1, double y1, double dataX1, double dataY1, double value1, double x2, double y2, double dataX2, double dataY2, double value2)
		{
			// Starts from the value gradient and then adds the surface texture and the fills of
			// overlapping zones.
			int color = getGradientColor(x0, y0, value0, x1, y1, value1, x2, y2, value2);
			if (surfaceTexture != Chart.Transparent || surfaceZones.Count > 0)
			{
				int texture = surfaceTexture;
				List<int> textures = null;
				if (surfaceZones.Count > 0)
				{
					// Despite their names, the data parameters carry grid positions in the same
					// space as xPoints and yPoints. They form the triangle's bounding box, which
					// is compared with each zone's rectangle.
					double maxX = Math.Max(dataX0, Math.Max(dataX1, dataX2));
					double minX = Math.Min(dataX0, Math.Min(dataX1, dataX2));
					double maxY = Math.Max(dataY0, Math.Max(dataY1, dataY2));
					double minY = Math.Min(dataY0, Math.Min(dataY1, dataY2));
					for (int i = 0; i < surfaceZones.Count; i++)
					{
						SurfaceZoneData zone = surfaceZones[i];
						if (zone.fillColor != Chart.Transparent)
						{
							// A Transparent fillBrush marks a zone whose pixel rectangle and brush
							// have not been built; both are built once and reused for every later
							// triangle.
							if (zone.fillBrush == Chart.Transparent)
							{
								zone.left = xAxis().g(zone.x1);
								zone.top = base.t - yAxis().g(zone.y1);
								zone.right = xAxis().g(zone.x2);
								zone.bottom = base.t - yAxis().g(zone.y2);
								if (zone.left > zone.right)
								{
									ChartMath.a<double>(ref zone.left, ref zone.right);
								}
								if (zone.top > zone.bottom)
								{
									ChartMath.a<double>(ref zone.top, ref zone.bottom);
								}
								zone.fillBrush = oh.rectColor(zone.left, zone.top, zone.right, zone.bottom, zone.fillColor);
							}
							if (zone.left <= maxX && zone.right >= minX && zone.top <= maxY && zone.bottom >= minY)
							{
								if (texture == Chart.Transparent)
								{
									texture = zone.fillBrush;
								}
								else
								{
									if (textures == null)
									{
										textures = new List<int>();
										textures.Add(texture);
									}
									textures.Add(zone.fillBrush);
								}
							}
						}
					}
				}
				// Several textures are combined into one palette brush, and the previous combined
				// brush is recycled first.
				if (textures != null)
				{
					oh.reuseBrush(zoneBrush);
					texture = zoneBrush = oh.AddPaletteColors(textures.ToArray());
				}
				// The texture is mixed with the gradient color through a second palette brush,
				// which is also recycled on each call.
				if (texture != Chart.Transparent)
				{
					int textureColor = getTextureColor(x0, y0, dataX0, dataY0, x1, y1, dataX1, dataY1, x2, y2, dataX2, dataY2, texture);
					oh.reuseBrush(mixedBrush);
					color = mixedBrush = oh.AddPaletteColors(new int[] { color, textureColor });
				}
			}
			return color;
		}

		//
		// The color gradient over a triangle
		//
		private int getGradientColor(double x0, double y0, double value0, double x1, double y1, double value1, double x2, double y2, double value2)
		{
			// A NoValue third x marks a line from drawWireLine, which has no third vertex.
			if (x2 == NoValue)
			{
				return getLineGradientColor(x0, y0, value0, x1, y1, value1, 1d);
			}
			double slopeX, slopeY, offset;
			solvePlane(x0, y0, value0, x1, y1, value1, x2, y2, value2, out slopeX, out slopeY, out offset);
			// A flat value gives one solid color. Otherwise the shared color mapper is set up with
			// the plane's slopes and offset, and its handle is returned.
			if (0d == slopeX && 0d == slopeY)
			{
				return colorAxis().getColor(offset);
			}
			oh.SetShapeParams(getColorMapper(), slopeX, slopeY, offset, 1d);
			return colorMapperId;
		}

		//
		// The color gradient along a line
		//
		private int getLineGradientColor(double x0, double y0, double value0, double x1, double y1, double value1, double opacity)
		{
			double maxValue = Math.Max(value0, value1);
			double minValue = Math.Min(value0, value1);
			double dx = x1 - x0;
			double dy = y1 - y0;
			double dv = value1 - value0;
			int minColor = colorAxis().getColor(minValue);
			int maxColor = colorAxis().getColor(maxValue);
			bool isSolid = minColor == maxColor;
			double absDx = Math.Abs(dx);
			double absDy = Math.Abs(dy);
			// The color is solid when both ends map to the same color, or when both extents are
			// under half a pixel, in which case the color of the mean value is used.
			if (!isSolid && absDx < 0.5 && absDy < 0.5)
			{
				isSolid = true;
				minColor = colorAxis().getColor((minValue + maxValue) / 2d);
			}
			if (isSolid)
			{
				if (opacity == 1d)
				{
					return minColor;
				}
				return DrawArea.BlendColor(minColor, (int)ChartMath.g(opacity * 1024d));
			}
			double slope;
			// Otherwise the gradient runs along the line's dominant direction only, the other
			// slope being 0.
			if (absDx >= absDy)
			{
				slope = dv / dx;
				oh.SetShapeParams(getColorMapper(), slope, 0d, value0 - slope * x0, opacity);
				return colorMapperId;
			}
			double slopeY = dv / dy;
			oh.SetShapeParams(getColorMapper(), 0d, slopeY, value0 - slopeY * y0, opacity);
			return colorMapperId;
		}

		//
		// Map the texture onto the triangle
		//
		private int getTextureColor(double x0, double y0, double u0, double v0, double x1, double y1, double u1, double v1, double x2, double y2, double u2, double v2, int texture)
		{
			texture = oh.getARGBColor(texture);
			// A plain color texture is returned unchanged; only special brushes are mapped onto
			// the triangle.
			if (!oh.IsSpecialBrush(texture))
			{
				return texture;
			}
			double uSlopeX, uSlopeY, uOffset, vSlopeX, vSlopeY, vOffset;
			// Lines solve along one direction, and triangles solve a full plane for each texture
			// coordinate.
			if (x2 == NoValue)
			{
				solveLine(x0, y0, u0, x1, y1, u1, out uSlopeX, out uSlopeY, out uOffset);
				solveLine(x0, y0, v0, x1, y1, v1, out vSlopeX, out vSlopeY, out vOffset);
			}
			else
			{
				solvePlane(x0, y0, u0, x1, y1, u1, x2, y2, u2, out uSlopeX, out uSlopeY, out uOffset);
				solvePlane(x0, y0, v0, x1, y1, v1, x2, y2, v2, out vSlopeX, out vSlopeY, out vOffset);
			}
			oh.reuseBrush(textureBrush);
			textureBrush = oh.BrightenColor(texture, uSlopeX * 4096d, uSlopeY * 4096d, uOffset * 4096d, vSlopeX * 4096d, vSlopeY * 4096d, vOffset * 4096d);
			return textureBrush;
		}

		//
		// Solve value = slopeX * x + slopeY * y + offset for the three points
		//
		private void solvePlane(double x0, double y0, double v0, double x1, double y1, double v1, double x2, double y2, double v2, out double slopeX, out double slopeY, out double offset)
		{
			double dx1 = x1 - x0;
			double dy1 = y1 - y0;
			double dx2 = x2 - x0;
			double dy2 = y2 - y0;
			// Cramer's rule on the two edge vectors. For (0,0) with v = 1, (2,0) with v = 5 and
			// (0,4) with v = 9: det = 8, slopeX = 2, slopeY = 2 and offset = 1.
			double det = dx1 * dy2 - dx2 * dy1;
			if (Math.Abs(det) < 1e-09)
			{
				// A near-zero determinant is moved off zero by nudging the edges' minor-direction
				// components with terms built from the other edge's major component.
				if (Math.Abs(dx1) + Math.Abs(dx2) > Math.Abs(dy1) + Math.Abs(dy2))
				{
					dy1 += ChartMath.d(dx2) * 0.2;
					dy2 -= ChartMath.d(dx1) * 0.2;
				}
				else
				{
					dx1 += ChartMath.d(dy2) * 0.2;
					dx2 -= ChartMath.d(dy1) * 0.2;
				}
				det = dx1 * dy2 - dx2 * dy1;
				// If it is still degenerate, det becomes 1 and all values become their average,
				// which yields zero slopes and that average as the offset.
				if (Math.Abs(det) < 1e-09)
				{
					det = 1d;
					double average = (v0 + v1 + v2) / 3d;
					v2 = average;
					v1 = average;
					v0 = average;
				}
			}
			v1 -= v0;
			v2 -= v0;
			slopeX = (v1 * dy2 - v2 * dy1) / det;
			slopeY = (v2 * dx1 - v1 * dx2) / det;
			offset = v0 - slopeX * x0 - slopeY * y0;
		}

		//
		// Solve value = slopeX * x + slopeY * y + offset along a line
		//
		private void solveLine(double x0, double y0, double v0, double x1, double y1, double v1, out double slopeX, out double slopeY, out double offset)
		{
			double dx = x1 - x0;
			double dy = y1 - y0;
			double dv = v1 - v0;
			// Coincident ends give a constant value, their mean.
			if (dx == 0d && dy == 0d)
			{
				slopeX = 0d;
				slopeY = 0d;
				offset = (v0 + v1) / 2d;
				return;
			}
			// Otherwise the value varies along the dominant direction only.
			if (Math.Abs(dx) >= Math.Abs(dy))
			{
				slopeX = dv / dx;
				slopeY = 0d;
				offset = v0 - slopeX * x0;
				return;
			}
			slopeY = dv / dy;
			slopeX = 0d;
			offset = v0 - slopeY * y0;
		}

		//
		// Draw a lighted triangle
		//
		private void drawTriangle(double x0, double y0, double dataX0, double dataY0, double value0, double light0, double x1, double y1, double dataX1, double dataY1, double value1, double light1, double x2, double y2, double dataX2, double dataY2, double value2, double light2)
		{
			int color;
			// NoValue light comes from getLighting in back-side color mode: the triangle is filled
			// with the stored back color at full light, and its texture and gradient are ignored.
			if (light0 == NoValue)
			{
				if (Math.Abs(backDiffuseLight) > 4.294967295e+09)
				{
					color = 0;
				}
				else
				{
					color = (int)((long)backDiffuseLight & 4294967295L);
				}
				double fullLight = 1d;
				light2 = fullLight;
				light1 = fullLight;
				light0 = fullLight;
			}
			else
			{
				color = getTriangleColor(x0, y0, dataX0, dataY0, value0, x1, y1, dataX1, dataY1, value1, x2, y2, dataX2, dataY2, value2);
			}
			// Light is passed per vertex, so smooth shading varies across the triangle while flat
			// modes pass three equal values.
			oh.DrawCurveRaw(x0, y0, light0, x1, y1, light1, x2, y2, light2, color);
		}

		//
		// Draw a line of the wireframe
		//
		private void drawWireLine(double x0, double y0, double dataX0, double dataY0, double value0, double x1, double y1, double dataX1, double dataY1, double value1, double brightness, int lineWidth)
		{
			// Colors the wire as a line gradient; the NoValue third x tells getTriangleColor and
			// getGradientColor to skip the third vertex.
			int color = getTriangleColor(x0, y0, dataX0, dataY0, value0, x1, y1, dataX1, dataY1, value1, NoValue, NoValue, dataX1, dataY1, value1);
			// Brightness within 0.01 of 1 leaves the color unchanged.
			if (Math.Abs(brightness - 1d) > 0.01)
			{
				color = oh.adjustBrightness(color, brightness);
			}
			oh.line(x0, y0, x1, y1, color, lineWidth);
		}

		//
		// Add the part of the contour that crosses the triangle
		//
		private void addContourSegment(ContourBuilder builder, double x0, double y0, double v0, double x1, double y1, double v1, double x2, double y2, double v2, int[] buffer, int bufferWidth, int id)
		{
			// Values are node values minus the contour level. With mixed signs the sum is ±1 and
			// equals the majority sign.
			int sign0 = v0 >= 0d ? 1 : -1;
			int sign1 = v1 >= 0d ? 1 : -1;
			int sign2 = v2 >= 0d ? 1 : -1;
			int sum = sign0 + sign1 + sign2;
			if (sum == 3 || sum == -3)
			{
				return;
			}

			//
			// Move the point on the other side of the contour to the first point
			//
			if (sign1 != sum)
			{
				ChartMath.a<double>(ref x0, ref x1);
				ChartMath.a<double>(ref y0, ref y1);
				ChartMath.a<double>(ref v0, ref v1);
			}
			else if (sign2 != sum)
			{
				ChartMath.a<double>(ref x0, ref x2);
				ChartMath.a<double>(ref y0, ref y2);
				ChartMath.a<double>(ref v0, ref v2);
			}
			// Linear crossing points: v0 = 2 and v1 = -2 give ratio 0.5, the midpoint. The signs
			// differ, so neither denominator is zero.
			double ratio1 = v0 / (v0 - v1);
			double ratio2 = v0 / (v0 - v2);
			drawVisibleLine(x0 * (1d - ratio1) + x1 * ratio1, y0 * (1d - ratio1) + y1 * ratio1, x0 * (1d - ratio2) + x2 * ratio2, y0 * (1d - ratio2) + y2 * ratio2, buffer, bufferWidth, id, 0, 1, builder);
		}

		//
		// The lighting for the given surface normal
		//
		private double getLighting(Vector3 normal, bool isBackSide)
		{
			if (isBackSide)
			{
				// Color mode returns NoValue, which makes drawTriangle fill with the solid back
				// color.
				if (backAmbientLight == NoValue)
				{
					return NoValue;
				}
				// Brightness mode scales the front intensities by twice the brightness and negates
				// the diffuse term.
				if (backDiffuseLight == NoValue)
				{
					double factor = 2d * backAmbientLight;
					return base.ad.ComputeShade(normal, ambientIntensity * factor, -diffuseIntensity * factor, specularIntensity * factor, specularShine);
				}
				// Full back lighting uses the back values doubled, with the diffuse term negated.
				return base.ad.ComputeShade(normal, backAmbientLight * 2d, -backDiffuseLight * 2d, backSpecularLight * 2d, backShininess);
			}
			// The front side uses its intensities doubled.
			return base.ad.ComputeShade(normal, ambientIntensity * 2d, diffuseIntensity * 2d, specularIntensity * 2d, specularShine);
		}

		internal override string onGetHTMLImageMap(string url, string queryFormat, string extraAttr, int offsetX, int offsetY)
		{
			// The url "{disable}" turns the image map off.
			if (url != null && url.Equals("{disable}"))
			{
				return null;
			}
			queryFormat = ChartHelpers.ReplaceDefaultPlaceholder(queryFormat, "");
			url = ChartHelpers.AppendQuery(url, queryFormat);
			// One area from (0,0) to (of - 1, og - 1). Its dynamic attribute carries the id that
			// getDynaMap checks.
			int[] coords = new int[] { 0, 0, of - 1, og - 1 };
			dynamicMapId = (int)ChartMath.a();
			StringBuilder sb = new StringBuilder();
			ChartHelpers.AppendAreaElement(sb, coords, offsetX, offsetY, url, "dynamic='" + dynamicMapId.ToString() + "' " + extraAttr);
			return sb.ToString();
		}

		internal override int getDynaMap(int id, Hashtable attributes, double x, double y)
		{
			// -1 for a request meant for another map, 0 when the pixel misses the surface, and 1
			// after the attributes have been filled in.
			if (id != dynamicMapId)
			{
				return -1;
			}
			double[] values = getValuesAtPixel(x, y);
			if (values == null)
			{
				return 0;
			}
			List<object> results = new List<object>(attributes.Count * 2);
			TextTemplate template = new TextTemplate("", 0);
			// Only attribute texts containing '{' are formatted. Results are collected first and
			// written after the loop, since changing a Hashtable during foreach throws.
			foreach (DictionaryEntry entry in attributes)
			{
				string text = (string)entry.Value;
				if (!ChartMath.yq(text) && text.IndexOf('{') >= 0)
				{
					results.Add(entry.Key);
					template.Reset(text, 0);
					results.Add((object)formatValues(template, values));
				}
			}
			for (int i = 0; i < results.Count; i += 2)
			{
				attributes[results[i]] = results[i + 1];
			}
			return 1;
		}

		//
		// Substitute the x, y, z and w values into the template
		//
		private string formatValues(TextTemplate template, double[] values)
		{
			string directive;
			while ((directive = template.ReadDirective()) != null)
			{
				if (directive.Length > 0)
				{
					// A directive starting with x, y, z or w is replaced by values[0] to
					// values[3]. The rest are left to SubstituteValues.
					int index = "xyzw".IndexOf(directive[0]);
					if (index >= 0)
					{
						template.ReplaceCurrent(base.d.Format(template.CurrentValue(), values[index]));
					}
				}
			}
			return template.SubstituteValues(base.d);
		}

		private class SurfaceLineData
		{
			/// <summary>
			/// Interleaved x, y data coordinates, read pairwise by drawSurfaceLines.
			/// </summary>
			internal double[] coords;
			internal int color;
			internal int lineWidth;
			/// <summary>
			/// Zero or more draws on front faces, zero or less on back faces.
			/// </summary>
			internal int side;

			public SurfaceLineData()
			{
			}
		}

		private class SurfaceZoneData
		{
			/// <summary>
			/// Corners in data coordinates as given to addSurfaceZone.
			/// </summary>
			internal double x1;
			internal double y1;
			internal double x2;
			internal double y2;
			internal int fillColor;
			internal int edgeColor;
			internal int edgeWidth;
			/// <summary>
			/// The pixel rectangle, ordered so left &lt;= right and top &lt;= bottom.
			/// getTriangleColor builds it together with fillBrush on first use.
			/// </summary>
			internal double left;
			internal double top;
			internal double right;
			internal double bottom;
			internal int fillBrush = Chart.Transparent;

			public SurfaceZoneData()
			{
			}
		}

		private partial class ValueIndexComparer<T> : IComparer<int> where T : IComparable<T>
		{
			/// <summary>
			/// The array whose entries the sorted indexes refer to; getSortedIndexes passes its own
			/// argument, so the comparer reads that same array.
			/// </summary>
			private T[] values;

			internal ValueIndexComparer(T[] values)
			{
				this.values = values;
			}
		}

		/// <summary>
		/// Registered once by getColorMapper; every query it receives is passed on to the wrapped
		/// ColorAxis.
		/// </summary>
		private class ColorAxisMapper : ShapeColor
		{
			private ColorAxis axis;

			internal ColorAxisMapper(ColorAxis axis)
			{
				this.axis = axis;
			}

			public double[] GetStops()
			{
				return axis.l();
			}

			public int GetColor(double value)
			{
				return axis.getColor(value);
			}

			public bool IsStepped()
			{
				return axis.m();
			}
		}
	}
}
