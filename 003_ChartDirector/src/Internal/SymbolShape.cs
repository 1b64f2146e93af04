/*
 * Holds one drawable symbol, which is a caller-supplied DrawArea, an image loaded from a file, or
 * a numbered shape type with size, colors and line width. SetImageFile, SetCustomImage and both
 * Configure and ConfigurePoints overloads all start with Reset, so the last one called decides the
 * kind. ResolveColors fills in -1 colors and paints a shape into the image that BuildImage
 * obtains, so BuildImage has to run first. DrawTo then copies the cached image when the requested
 * size matches, and otherwise redraws the shape through DrawShape, centered on the given point.
 */
namespace ChartDirector.Internal
{
    using System;

    internal class SymbolShape
    {
        /// <summary>
        /// Whenever this is non-null it wins over every other setting in BuildImage, ResolveColors,
        /// GetImage and DrawTo.
        /// </summary>
        private DrawArea customImage = null;
        /// <summary>
        /// Set by BuildImage: a shape-sized area that ResolveColors paints, or a 1x1 area that
        /// loads imageFile when shapeType is 0.
        /// </summary>
        private DrawArea image = null;
        private string imageFile = null;
        private int shapeType = 0;
        /// <summary>
        /// Optional polygon points; if null at draw time, DrawShape fills it from
        /// Chart.a(shapeType) and keeps it.
        /// </summary>
        private int[] points = null;
        private int width = 0;
        private int height = 0;
        private int fillColor = 0;
        private int edgeColor = 0;
        private int lineWidth = 0;

        /// <summary>
        /// Clears only the fields that choose the kind; width, height, colors and lineWidth keep
        /// their old values until a Configure overwrites them.
        /// </summary>
        private void Reset()
        {
            this.customImage = null;
            this.image = null;
            this.imageFile = null;
            this.shapeType = 0;
            this.points = null;
        }

        internal void SetImageFile(string A_0)
        {
            this.Reset();
            this.imageFile = A_0;
        }

        internal void SetCustomImage(DrawArea A_0)
        {
            this.Reset();
            this.customImage = A_0;
        }

        internal void Configure(int A_0, int A_1, int A_2, int A_3, int A_4, int A_5)
        {
            this.Reset();
            this.shapeType = A_0;
            this.width = A_1;
            this.height = A_2;
            this.fillColor = A_3;
            this.edgeColor = A_4;
            // A negative line width is clamped to 0, which DrawShape treats as no outline.
            this.lineWidth = Math.Max(0, A_5);
        }

        internal void Configure(int A_0, int A_1, int A_2, int A_3, int A_4)
        {
            // Width and height both come from the single value A_1, through Chart.h and Chart.g.
            this.Configure(A_0, Chart.h(A_1), Chart.g(A_1), A_2, A_3, A_4);
        }

        internal void ConfigurePoints(int[] A_0, int A_1, int A_2, int A_3, int A_4)
        {
            // Uses shape type 14 with line width 1; points is assigned afterwards because the
            // Reset inside Configure clears it.
            this.Configure(14, A_1, A_2, A_3, A_4, 1);
            this.points = A_0;
        }

        internal void ConfigurePoints(int[] A_0, int A_1, int A_2, int A_3)
        {
            this.ConfigurePoints(A_0, Chart.h(A_1), Chart.g(A_1), A_2, A_3);
        }

        internal void BuildImage(DrawArea A_0)
        {
            if (null == this.customImage)
            {
                if (0 != this.shapeType)
                {
                    // For these types an even size is bumped to odd so there is a middle pixel: a
                    // width of 10 becomes 11, with column 5 as the center. A later DrawTo that
                    // asks for 10 then no longer matches and takes the redraw path.
                    if (7 == this.shapeType || 8 == this.shapeType || 17 == this.shapeType || 15 == this.shapeType || 16 == this.shapeType)
                    {
                        if (0 == this.width % 2)
                        {
                            this.width++;
                        }
                        if (0 == this.height % 2)
                        {
                            this.height++;
                        }
                    }
                    this.image = A_0.g(this.width, this.height);
                }
                else
                {
                    // With no shape and a non-empty file name, the file is loaded into a 1x1 area;
                    // a null or empty name leaves image null, so DrawTo draws nothing.
                    if (null != this.imageFile && 0 < this.imageFile.Length)
                    {
                        this.image = A_0.g(1, 1);
                        this.image.load(this.imageFile);
                    }
                }
            }
        }

        internal void ResolveColors(DrawArea A_0, int A_1, int A_2)
        {
            // -1 marks a color to be taken from the defaults A_1 and A_2 through getARGBColor; any
            // other value is kept.
            if (-1 == this.fillColor)
            {
                this.fillColor = A_0.getARGBColor(A_1);
            }
            if (-1 == this.edgeColor)
            {
                this.edgeColor = A_0.getARGBColor(A_2);
            }
            // The shape is painted into the cache at its origin at the stored size.
            if (null == this.customImage && 0 != this.shapeType)
            {
                this.DrawPreservingColor(this.image, 0, 0, this.width, this.height);
            }
        }

        internal DrawArea GetImage()
        {
            if (null != this.customImage)
            {
                return this.customImage;
            }
            else
            {
                return this.image;
            }
        }

        internal void DrawTo(DrawArea A_0, int A_1, int A_2, int A_3, int A_4)
        {
            // A zero or negative width or height draws nothing.
            if (0 >= A_3 || 0 >= A_4)
            {
                return;
            }
            if (null != this.customImage)
            {
                // Custom and file images are copied through clone with mode 5 at the requested
                // size.
                this.customImage.clone(A_0, A_1, A_2, 5, A_3, A_4);
                return;
            }
            if (0 == this.shapeType && null != this.image)
            {
                this.image.clone(A_0, A_1, A_2, 5, A_3, A_4);
                return;
            }
            if (0 != this.shapeType)
            {
                // Fast path: when the request equals the cached size, and neither fill nor edge is
                // a special brush on the target, the pre-rendered cache is copied as is. An edge
                // of -65529 also passes this test.
                if (A_3 == this.width && A_4 == this.height && !A_0.IsSpecialBrush(this.fillColor))
                {
                    if (-65529 == this.edgeColor || !A_0.IsSpecialBrush(this.edgeColor))
                    {
                        this.image.clone(A_0, A_1, A_2, 5);
                        return;
                    }
                }
                // Otherwise the shape is redrawn directly, with A_1 and A_2 as the center: an
                // 11-pixel width at x=100 starts at 95.
                this.DrawPreservingColor(A_0, A_1 - A_3 / 2, A_2 - A_4 / 2, A_3, A_4);
            }
        }

        /// <summary>
        /// Whatever the target reports for -65529 is written back after drawing; types 15, 16 and
        /// 17 set it to their sphere color while they draw.
        /// </summary>
        private void DrawPreservingColor(DrawArea A_0, int A_1, int A_2, int A_3, int A_4)
        {
            int savedColor = A_0.getARGBColor(-65529);
            this.DrawShape(A_0, A_1, A_2, A_3, A_4);
            A_0.e(savedColor, -65529);
        }

        private void DrawShape(DrawArea A_0, int A_1, int A_2, int A_3, int A_4)
        {
            // Local copies let a zero line width replace edge with fill without changing the
            // stored edgeColor.
            int fill = this.fillColor;
            int edge = this.edgeColor;
            // Draws a vertical and a horizontal line through the center in the fill color; with
            // width 11 the vertical sits 5 pixels in.
            if (8 == this.shapeType)
            {
                int halfWidth = A_3 / 2;
                int halfHeight = A_4 / 2;
                A_0.line((double) (A_1 + halfWidth), (double) A_2, (double) (A_1 + halfWidth), (double) (A_2 + halfHeight * 2), fill, this.lineWidth);
                A_0.line((double) A_1, (double) (A_2 + halfHeight), (double) (A_1 + halfWidth * 2), (double) (A_2 + halfHeight), fill, this.lineWidth);
            }
            else
            {
                if (9 == this.shapeType)
                {
                    // Draws both diagonals of the box, corner to corner.
                    A_0.line((double) A_1, (double) A_2, (double) (A_1 + A_3 - 1), (double) (A_2 + A_4 - 1), fill, this.lineWidth);
                    A_0.line((double) A_1, (double) (A_2 + A_4 - 1), (double) (A_1 + A_3 - 1), (double) A_2, fill, this.lineWidth);
                }
                else
                {
                    if (15 == this.shapeType)
                    {
                        int radiusX = A_3 / 2;
                        int radiusY = A_4 / 2;
                        // Lights the fill twice with ColorWithLighting, paints a circle in the
                        // result, then overlays a smaller ellipse filled with a vertical gradient.
                        int litColor = A_0.ColorWithLighting(new int[] {0, 1024, 208, 1024, 256, 640}, fill, A_1 + radiusX, A_2 + radiusY, radiusX, radiusY);
                        int sphereColor = A_0.ColorWithLighting(new int[] {0, 1024, 256, 512}, litColor, A_1 + radiusX, A_2 + radiusY + radiusY / 2, radiusX * 4 / 5, radiusY * 3 / 4);
                        A_0.e(sphereColor, -65529);
                        A_0.circle(A_1 + radiusX, A_2 + radiusY, radiusX, radiusY, sphereColor, sphereColor);
                        int glossX = A_1 + radiusX;
                        int glossY = A_2 + radiusY * 6 / 10;
                        int glossRadiusX = radiusX * 13 / 20;
                        int glossRadiusY = radiusY * 5 / 10;
                        // Keeps the gloss top off the first row: with radiusY 1, glossY equals A_2
                        // and glossRadiusY is 0, so glossY moves down one.
                        if (glossY - glossRadiusY == A_2)
                        {
                            glossY++;
                        }
                        int glossAlpha = 64;
                        int fillAlpha = this.fillColor >> 24 & 0xff;
                        // Blends the gloss alpha with the fill's top byte. For fillAlpha 128, 255
                        // - 191*127/255 gives 160, and a fillAlpha of 0 leaves 64. An opaque
                        // non-black fill keeps 64, while opaque black (fillAlpha 255) gets 255.
                        if (0xff != fillAlpha || -16777216 == this.fillColor)
                        {
                            glossAlpha = 255 - (255 - glossAlpha) * (255 - fillAlpha) / 255;
                        }
                        int glossColor = A_0.linearGradientColor(0, glossY - glossRadiusY, 0, glossY + glossRadiusY / 2, glossAlpha << 24 | 0xffffff, -16777216);
                        A_0.a(glossX, glossY, glossRadiusX, glossRadiusY, 0, 0, glossColor, glossColor, 1, glossColor, true);
                    }
                    else
                    {
                        if (17 == this.shapeType)
                        {
                            int radiusX = A_3 / 2;
                            int radiusY = A_4 / 2;
                            int litColor = A_0.ColorWithLighting(new int[] {0, 1024, 208, 1024, 256, 640}, fill, A_1 + radiusX, A_2 + radiusY, radiusX, radiusY);
                            // The second lighting pass is centered half a radius above the middle
                            // and uses a different table; this type adds no gloss.
                            int sphereColor = A_0.ColorWithLighting(new int[] {0, 4096, 256, 512}, litColor, A_1 + radiusX, A_2 + radiusY / 2, radiusX, radiusY);
                            A_0.e(sphereColor, -65529);
                            A_0.circle(A_1 + radiusX, A_2 + radiusY, radiusX, radiusY, sphereColor, sphereColor);
                        }
                        else
                        {
                            if (16 == this.shapeType)
                            {
                                int radiusX = A_3 / 2;
                                int radiusY = A_4 / 2;
                                int litColor = A_0.ColorWithLighting(new int[] {0, 1024, 180, 1024, 200, 980, 220, 930, 240, 800, 256, 384}, fill, A_1 + radiusX, A_2 + radiusY, radiusX, radiusY);
                                // The radially lit color gets linearLightingColor down the full
                                // height, from A_2 to A_2 + 2*radiusY; the gloss that follows
                                // repeats type 15's.
                                int sphereColor = A_0.linearLightingColor(new int[] {0, 384, 176, 1000, 256, 1280}, litColor, 0, A_2, 0, A_2 + 2 * radiusY);
                                A_0.e(sphereColor, -65529);
                                A_0.circle(A_1 + radiusX, A_2 + radiusY, radiusX, radiusY, sphereColor, sphereColor);
                                int glossX = A_1 + radiusX;
                                int glossY = A_2 + radiusY * 6 / 10;
                                int glossRadiusX = radiusX * 13 / 20;
                                int glossRadiusY = radiusY * 5 / 10;
                                if (glossY - glossRadiusY == A_2)
                                {
                                    glossY++;
                                }
                                int glossAlpha = 64;
                                int fillAlpha = this.fillColor >> 24 & 0xff;
                                if (0xff != fillAlpha || -16777216 == this.fillColor)
                                {
                                    glossAlpha = 255 - (255 - glossAlpha) * (255 - fillAlpha) / 255;
                                }
                                int glossColor = A_0.linearGradientColor(0, glossY - glossRadiusY, 0, glossY + glossRadiusY / 2, glossAlpha << 24 | 0xffffff, -16777216);
                                A_0.a(glossX, glossY, glossRadiusX, glossRadiusY, 0, 0, glossColor, glossColor, 1, glossColor, true);
                            }
                            else
                            {
                                if (1 == this.shapeType)
                                {
                                    // A rectangle over the inclusive box, outlined with
                                    // Chart.flatBorder only when the line width is positive.
                                    int border = Math.Max(0, this.lineWidth);
                                    if (0 == border)
                                    {
                                        A_0.rect(A_1, A_2, A_1 + A_3 - 1, A_2 + A_4 - 1, fill, fill);
                                    }
                                    else
                                    {
                                        A_0.rect(A_1, A_2, A_1 + A_3 - 1, A_2 + A_4 - 1, edge, fill, Chart.flatBorder(this.lineWidth));
                                    }
                                }
                                else
                                {
                                    if (null == this.points)
                                    {
                                        // The fetched list stays in the field, so later draws
                                        // reuse it until the next Reset.
                                        this.points = Chart.a(this.shapeType);
                                    }
                                    int border = Math.Max(0, this.lineWidth);
                                    if (0 == border)
                                    {
                                        edge = fill;
                                    }
                                    // If ArrayUtil.a gives fewer than 3 for the points, or the
                                    // type is 7, an ellipse inscribed in the box is drawn instead
                                    // of a polygon.
                                    if (3 > ArrayUtil.a(this.points) || 7 == this.shapeType)
                                    {
                                        int radiusX = A_3 / 2;
                                        int radiusY = A_4 / 2;
                                        A_0.DrawThickEllipse(A_1 + radiusX, A_2 + radiusY, radiusX, radiusY, 0, 0, edge, edge, border, fill, false, true);
                                    }
                                    else
                                    {
                                        // The anchor is the horizontal middle of the bottom row,
                                        // and each axis is scaled by (size-1)/1000; a width of 11
                                        // gives anchor A_1+5 and scale 0.01.
                                        A_0.DrawPolyShape(this.points, (double) A_1 + ((double) A_3 - 1) / 2, (double) (A_2 + A_4 - 1), 0, ((double) A_3 - 1) / 1000, ((double) A_4 - 1) / 1000, edge, fill);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
