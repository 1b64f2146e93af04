/*
 * Holds one reusable symbol whose source is chosen by the last setter called: another DrawArea, an
 * image file path, or a numbered shape with size and colors. Every setter starts with Reset, so
 * only one source is active at a time. Callers run Prepare, then ResolveColors, then Draw. Prepare
 * creates the symbolImage buffer, loading the file for image symbols. ResolveColors swaps -1
 * colors for defaults and renders the shape once into that buffer. Draw either copies that buffer
 * or redraws the shape at the requested size, and GetTarget exposes whichever DrawArea backs the
 * symbol.
 */
using ChartDirector;
using System;

namespace ChartDirector.Internal
{
	internal class CustomSymbol
	{
		/// <summary>
		/// When set, Draw copies this area and all shape and image handling is skipped.
		/// </summary>
		private DrawArea sourceArea;

		/// <summary>
		/// Buffer created by Prepare: either the pre-rendered shape of width by height pixels or
		/// the loaded image.
		/// </summary>
		private DrawArea symbolImage;

		private string imagePath;

		/// <summary>
		/// Zero means no shape; nonzero values pick a branch in DrawShape, and 14 is used for
		/// caller-supplied polygons.
		/// </summary>
		private int shape;

		private int[] polygon;

		private int width;

		private int height;

		/// <summary>
		/// A value of -1 means not yet chosen; ResolveColors replaces it with a default.
		/// </summary>
		private int fillColor;

		private int edgeColor;

		private int edgeWidth;

		/// <summary>
		/// Clears the source fields so the next setter becomes the only active source; size and
		/// colors are left unchanged.
		/// </summary>
		private void Reset()
		{
			this.sourceArea = null;
			this.symbolImage = null;
			this.imagePath = null;
			this.shape = 0;
			this.polygon = null;
		}

		internal void SetImagePath(string path)
		{
			this.Reset();
			this.imagePath = path;
		}

		internal void SetArea(DrawArea area)
		{
			this.Reset();
			this.sourceArea = area;
		}

		internal void SetGeometry(int shape, int width, int height, int fillColor, int edgeColor, int edgeWidth)
		{
			this.Reset();
			this.shape = shape;
			this.width = width;
			this.height = height;
			this.fillColor = fillColor;
			this.edgeColor = edgeColor;
			// Negative edge widths are clamped to 0.
			this.edgeWidth = Math.Max(0, edgeWidth);
		}

		internal void SetShape(int shape, int size, int fillColor, int edgeColor, int edgeWidth)
		{
			this.SetGeometry(shape, Chart.h(size), Chart.g(size), fillColor, edgeColor, edgeWidth);
		}

		internal void SetColorTableShape(int[] polygon, int width, int height, int fillColor, int edgeColor)
		{
			// Caller-supplied polygons always use shape 14 with a 1-pixel edge.
			this.SetGeometry(14, width, height, fillColor, edgeColor, 1);
			this.polygon = polygon;
		}

		internal void SetColorTable(int[] polygon, int size, int fillColor, int edgeColor)
		{
			this.SetColorTableShape(polygon, Chart.h(size), Chart.g(size), fillColor, edgeColor);
		}

		/// <summary>
		/// Does nothing when a source area is set; for shape symbols it only creates an empty
		/// buffer, which ResolveColors later draws into.
		/// </summary>
		internal void Prepare(DrawArea area)
		{
			if (this.sourceArea == null)
			{
				if (this.shape != 0)
				{
					// These shapes are drawn around width / 2 and height / 2, so even sizes are
					// made odd to centre them on a pixel with equal halves: width 10 becomes 11,
					// halfW is 5, and the shape spans x to x + 10.
					if (this.shape == 7 || this.shape == 8 || this.shape == 17 || this.shape == 15 || this.shape == 16)
					{
						if (this.width % 2 == 0)
						{
							this.width++;
						}
						if (this.height % 2 == 0)
						{
							this.height++;
						}
					}
					this.symbolImage = area.CreateDynamicLayer(this.width, this.height);
					return;
				}
				// An image symbol starts as a 1 by 1 area that load fills; an empty or null path
				// leaves symbolImage null, and Draw then draws nothing.
				if (this.imagePath != null && this.imagePath.Length > 0)
				{
					this.symbolImage = area.CreateDynamicLayer(1, 1);
					this.symbolImage.load(this.imagePath);
				}
			}
		}

		internal void ResolveColors(DrawArea area, int defaultFillColor, int defaultEdgeColor)
		{
			if (this.fillColor == -1)
			{
				this.fillColor = area.getARGBColor(defaultFillColor);
			}
			if (this.edgeColor == -1)
			{
				this.edgeColor = area.getARGBColor(defaultEdgeColor);
			}
			// Renders the shape into the buffer at the origin with the resolved colors, so Prepare
			// must already have created the buffer.
			if (this.sourceArea == null && this.shape != 0)
			{
				this.RenderWithSavedColor(this.symbolImage, 0, 0, this.width, this.height);
			}
		}

		internal DrawArea GetTarget()
		{
			if (this.sourceArea != null)
			{
				return this.sourceArea;
			}
			return this.symbolImage;
		}

		/// <summary>
		/// Non-positive sizes draw nothing.
		/// </summary>
		internal void Draw(DrawArea target, int x, int y, int width, int height)
		{
			if (width <= 0 || height <= 0)
			{
				return;
			}
			if (this.sourceArea != null)
			{
				this.sourceArea.clone(target, x, y, 5, width, height);
			}
			else
			{
				if (this.shape == 0 && this.symbolImage != null)
				{
					this.symbolImage.clone(target, x, y, 5, width, height);
					return;
				}
				if (this.shape != 0)
				{
					// The cached image is copied unscaled only when the requested size equals the
					// cached size and both target.IsDynamicColor checks are false; otherwise the shape is
					// redrawn with x and y as its centre.
					if (width == this.width && height == this.height && !target.IsDynamicColor(this.fillColor) && (this.edgeColor == -65529 || !target.IsDynamicColor(this.edgeColor)))
					{
						this.symbolImage.clone(target, x, y, 5);
					}
					else
					{
						this.RenderWithSavedColor(target, x - width / 2, y - height / 2, width, height);
					}
				}
			}
		}

		/// <summary>
		/// Saves the color that getARGBColor(-65529) returns and restores it after drawing, because
		/// the sphere branches of DrawShape overwrite that slot with area.SetPaletteColor.
		/// </summary>
		private void RenderWithSavedColor(DrawArea area, int x, int y, int width, int height)
		{
			int savedColor = area.getARGBColor(-65529);
			this.DrawShape(area, x, y, width, height);
			area.SetPaletteColor(savedColor, -65529);
		}

		private void DrawShape(DrawArea area, int x, int y, int width, int height)
		{
			int fill = this.fillColor;
			int edge = this.edgeColor;
			if (this.shape == 8)
			{
				// Draws a plus sign: one vertical and one horizontal line through the centre, in
				// the fill color at edgeWidth.
				int halfW = width / 2;
				int halfH = height / 2;
				area.line((double)(x + halfW), (double)y, (double)(x + halfW), (double)(y + halfH * 2), fill, this.edgeWidth);
				area.line((double)x, (double)(y + halfH), (double)(x + halfW * 2), (double)(y + halfH), fill, this.edgeWidth);
				return;
			}
			else if (this.shape == 9)
			{
				// Draws an X joining opposite corners.
				area.line((double)x, (double)y, (double)(x + width - 1), (double)(y + height - 1), fill, this.edgeWidth);
				area.line((double)x, (double)(y + height - 1), (double)(x + width - 1), (double)y, fill, this.edgeWidth);
				return;
			}
			else if (this.shape == 15)
			{
				int halfW = width / 2;
				int halfH = height / 2;
				// Both area.DrawPatchFill results are used as colors; the second is built from the first,
				// centred halfH / 2 lower, and serves as both outline and fill of the ellipse.
				int sphereColor = area.DrawPatchFill(new int[]
				{
					0,
					1024,
					208,
					1024,
					256,
					640
				}, fill, x + halfW, y + halfH, halfW, halfH);
				int shadeColor = area.DrawPatchFill(new int[]
				{
					0,
					1024,
					256,
					512
				}, sphereColor, x + halfW, y + halfH + halfH / 2, halfW * 4 / 5, halfH * 3 / 4);
				area.SetPaletteColor(shadeColor, -65529);
				area.circle(x + halfW, y + halfH, halfW, halfH, shadeColor, shadeColor);
				int glareX = x + halfW;
				int glareY = y + halfH * 6 / 10;
				int glareRadiusX = halfW * 13 / 20;
				int glareRadiusY = halfH * 5 / 10;
				// Moves the highlight down one pixel when its top would touch the symbol's top
				// row.
				if (glareY - glareRadiusY == y)
				{
					glareY++;
				}
				int glareAlpha = 64;
				// A translucent fill makes the glare more opaque: fill alpha 128 gives 255 - (191
				// * 127 / 255) = 160 instead of 64.
				int fillAlpha = (this.fillColor >> 24) & 255;
				if (fillAlpha != 255 || this.fillColor == -16777216)
				{
					glareAlpha = 255 - ((255 - glareAlpha) * (255 - fillAlpha) / 255);
				}
				// The glare alpha is shifted into the top byte of the gradient's start color.
				int glareColor = area.linearGradientColor(0, glareY - glareRadiusY, 0, glareY + glareRadiusY / 2, (glareAlpha << 24) | 16777215, -16777216);
				area.DrawThickEllipse(glareX, glareY, glareRadiusX, glareRadiusY, 0, 0, glareColor, glareColor, 1, glareColor, true);
				return;
			}
			else if (this.shape == 17)
			{
				int halfW = width / 2;
				int halfH = height / 2;
				int sphereColor = area.DrawPatchFill(new int[]
				{
					0,
					1024,
					208,
					1024,
					256,
					640
				}, fill, x + halfW, y + halfH, halfW, halfH);
				// Same as shape 15 without the glare; the second color is centred halfH / 2 below
				// the top, on the full radii.
				int shadeColor = area.DrawPatchFill(new int[]
				{
					0,
					4096,
					256,
					512
				}, sphereColor, x + halfW, y + halfH / 2, halfW, halfH);
				area.SetPaletteColor(shadeColor, -65529);
				area.circle(x + halfW, y + halfH, halfW, halfH, shadeColor, shadeColor);
				return;
			}
			else if (this.shape == 16)
			{
				int halfW = width / 2;
				int halfH = height / 2;
				int sphereColor = area.DrawPatchFill(new int[]
				{
					0,
					1024,
					180,
					1024,
					200,
					980,
					220,
					930,
					240,
					800,
					256,
					384
				}, fill, x + halfW, y + halfH, halfW, halfH);
				// A vertical lighting gradient from row y to y + 2 * halfH is laid over the sphere
				// color; the circle and glare then follow as for shape 15.
				int lightingColor = area.linearLightingColor(new int[]
				{
					0,
					384,
					176,
					1000,
					256,
					1280
				}, sphereColor, 0, y, 0, y + 2 * halfH);
				area.SetPaletteColor(lightingColor, -65529);
				area.circle(x + halfW, y + halfH, halfW, halfH, lightingColor, lightingColor);
				int glareX = x + halfW;
				int glareY = y + halfH * 6 / 10;
				int glareRadiusX = halfW * 13 / 20;
				int glareRadiusY = halfH * 5 / 10;
				if (glareY - glareRadiusY == y)
				{
					glareY++;
				}
				int glareAlpha = 64;
				int fillAlpha = (this.fillColor >> 24) & 255;
				if (fillAlpha != 255 || this.fillColor == -16777216)
				{
					glareAlpha = 255 - ((255 - glareAlpha) * (255 - fillAlpha) / 255);
				}
				int glareColor = area.linearGradientColor(0, glareY - glareRadiusY, 0, glareY + glareRadiusY / 2, (glareAlpha << 24) | 16777215, -16777216);
				area.DrawThickEllipse(glareX, glareY, glareRadiusX, glareRadiusY, 0, 0, glareColor, glareColor, 1, glareColor, true);
				return;
			}
			else if (this.shape == 1)
			{
				// With no edge width only the fill is drawn; otherwise the border comes from
				// Chart.flatBorder of edgeWidth.
				int lineWidth = Math.Max(0, this.edgeWidth);
				if (lineWidth == 0)
				{
					area.rect(x, y, x + width - 1, y + height - 1, fill, fill);
					return;
				}
				area.rect(x, y, x + width - 1, y + height - 1, edge, fill, Chart.flatBorder(this.edgeWidth));
				return;
			}
			else
			{
				// A built-in shape's polygon is fetched from Chart.a once and kept for later
				// draws.
				if (this.polygon == null)
				{
					this.polygon = Chart.a(this.shape);
				}
				int lineWidth = Math.Max(0, this.edgeWidth);
				// With a zero edge width the outline takes the fill color.
				if (lineWidth == 0)
				{
					edge = fill;
				}
				// When ChartMath.a of the polygon is below 3, or for shape 7, an ellipse filling
				// the box is drawn instead.
				if (ChartMath.a(this.polygon) < 3 || this.shape == 7)
				{
					int halfW = width / 2;
					int halfH = height / 2;
					area.DrawThickEllipse(x + halfW, y + halfH, halfW, halfH, 0, 0, edge, edge, lineWidth, fill, false, true);
					return;
				}
				// Polygon units are scaled so 1000 spans width - 1 pixels, anchored at the middle
				// of the bottom row: width 11 gives the anchor x + 5 and an x scale of 0.01.
				area.DrawPolyShape(this.polygon, x + (width - 1) / 2.0, (double)(y + height - 1), 0.0, (double)(width - 1) / 1000.0, (double)(height - 1) / 1000.0, edge, fill);
				return;
			}
		}
	}
}
