/*
 * Describes a meter pointer as a head polygon plus a base polygon, with defaults used when none is
 * set. The bounding box of each is cached and recomputed whenever a shape or size changes. Head
 * coordinates are scaled by width or length over 10, and base y coordinates by the base extent
 * over 100. SetShape, SetSize and SetBaseShape keep the caches in step for CreateLayer,
 * DrawPointer and GetPointerCorners. CreateLayer returns a nested PointerSegment that stores
 * precomputed offsets and scales and calls back into the private DrawPointer when drawn.
 */
using System;

namespace ChartDirector.Internal
{
    //========================================================================
    // Internal Class - a pointer made of a shape and a base
    //========================================================================
    internal class PointerLayout
    {
        // the point arrays of the pointer shape and of its base
        private int[] shape;
        /// <summary>
        /// When null, ComputeBaseBounds and DrawPointer fall back to DefaultBaseShape.
        /// </summary>
        private int[] baseShape;

        // fixed length and width of the pointer
        private int fixedLength;

        /// <summary>
        /// A value of zero or less makes CreateLayer derive the size from the shape instead.
        /// </summary>
        private int fixedWidth;

        // the cover box of the shape drawn without scale
        private int maxX;
        /// <summary>
        /// Filled by ComputeShapeBounds from the head points, in unscaled units.
        /// </summary>
        private int minX;
        private int maxY;
        private int minY;
        // the cover box of the base drawn without scale
        private int baseMaxX;
        private int baseMinX;
        private int baseMaxY;
        private int baseMinY;

        // the width and length of the pointer shape
        private int width = 8;
        /// <summary>
        /// length follows width when SetSize gets a non-positive length.
        /// </summary>
        private int length = 8;

        /// <summary>
        /// x spans -5 to 5 and y spans 0 to 100, so its y values act as percentages of the base
        /// extent.
        /// </summary>
        private static readonly int[] DefaultBaseShape = new int[] { -5, 0, -5, 100, 5, 100, 5, 0 };
        /// <summary>
        /// The default head spans -5 to 5 on both axes.
        /// </summary>
        private static readonly int[] DefaultShape = new int[] { -5, -5, 0, 0, 5, -5, 0, 5 };

        internal PointerLayout()
        {
            // Both boxes are filled from the defaults at construction, so size queries work before
            // any shape is set.
            this.ComputeShapeBounds();
            this.ComputeBaseBounds();
        }


        internal virtual void SetShape(int[] ap)
        {
            // Arrays of fewer than five entries count as no shape. A custom head gets unit size so
            // its own coordinates set its size, while clearing it restores size 8 for the default
            // head.
            if ((ap == null) || (ap.Length < 5))
            {
                //
                // No shape - clear the arrays and use the default size.
                //
                this.shape = null;
                this.SetSize(8, 0);
            }
            else
            {
                //
                // Store the point list.
                //
                this.shape = ChartMath.a<int>(ap);
                this.SetSize(1, 0);
            }
        }

        internal virtual void SetSize(int newWidth, int newLength)
        {
            this.width = newWidth;
            // For example, SetSize(6, 0) gives width 6 and length 6.
            this.length = newLength <= 0 ? this.width : newLength;

            //
            // Recompute the bounding box
            //
            this.ComputeShapeBounds();
        }

        /// <summary>
        /// The base box is refreshed in both branches, including when the base is cleared back to
        /// the default.
        /// </summary>
        internal virtual void SetBaseShape(int[] ap)
        {
            if ((ap == null) || (ap.Length < 5))
            {
                //
                // No shape - clear the arrays.
                //
                this.baseShape = null;
            }
            else
            {
                //
                // Store the point list.
                //
                this.baseShape = ChartMath.a<int>(ap);
            }

            //
            // Recompute the bounding box
            //
            this.ComputeBaseBounds();
        }

        private int[] GetShape()
        {
            // The stored shape is used only with at least six entries, that is three points;
            // otherwise the default head is drawn and measured.
            if ((this.shape != null) && (this.shape.Length >= 6))
                return this.shape;
            else
                return DefaultShape;
        }

        //
        // Computes the bounding rectangle of the pointer shape.
        //
        private void ComputeShapeBounds()
        {
            int[] ap = GetShape();

            this.minX = this.maxX = ap[0];
            this.minY = this.maxY = ap[1];

            // Stepping by pairs while j < Length - 1 ignores a trailing unpaired entry.
            for (int j = 2; j < ap.Length - 1; j += 2)
            {
                this.minX = Math.Min(this.minX, ap[j]);
                this.maxX = Math.Max(this.maxX, ap[j]);
                this.minY = Math.Min(this.minY, ap[j + 1]);
                this.maxY = Math.Max(this.maxY, ap[j + 1]);
            }
        }

        //
        // Computes the bounding rectangle of the base.
        //
        private void ComputeBaseBounds()
        {
            int[] ap = this.baseShape == null ? DefaultBaseShape : this.baseShape;

            this.baseMinX = this.baseMaxX = ap[0];
            this.baseMinY = this.baseMaxY = ap[1];

            for (int j = 2; j < ap.Length - 1; j += 2)
            {
                this.baseMinX = Math.Min(this.baseMinX, ap[j]);
                this.baseMaxX = Math.Max(this.baseMaxX, ap[j]);
                this.baseMinY = Math.Min(this.baseMinY, ap[j + 1]);
                this.baseMaxY = Math.Max(this.baseMaxY, ap[j + 1]);
            }
        }

        //
        // Set the pointer size
        //
        internal virtual void SetFixedSize(int newWidth, int newLength)
        {
            // These values are only stored here; CreateLayer reads them to override the derived
            // size.
            this.fixedWidth = newWidth;
            this.fixedLength = newLength;
        }

        //
        // Get a layout element that draws the pointer
        //
        internal virtual DrawLayer CreateLayer(int baseWidth, int fillColor, int borderColor, int lineColor, int outlineColor)
        {
            // With the defaults (width and length 8, no fixed sizes): len1 is 8, scale is 8, len2
            // is max(20, 10*8/4) = 20, and scaledExt is 20 - 5*8/10 = 16.
            int len1 = this.fixedWidth <= 0 ? this.width : this.fixedWidth;
            int scale = this.width == 0 ? 0 : len1 * this.length / this.width;
            int len2 = this.fixedLength <= 0 ? Math.Max(20, (this.maxY - this.minY) * scale / 4) : this.fixedLength;
            int scaledExt = Math.Max(0, len2 - (this.maxY * scale) / 10);
            // The x offset comes from the vertical extent of head and base, and the y offset and
            // across-size from the horizontal extent. With the defaults these are 0, 4 and 8, with
            // length 20.
            return new PointerSegment(this, -((Math.Min(this.baseMinY * scaledExt / 100, (this.minY * scale) / 10 + scaledExt))), -(Math.Min(this.minX * len1, this.baseMinX * baseWidth) / 10), (Math.Max(this.maxX * len1, this.baseMaxX * baseWidth) / 10) - (Math.Min(this.minX * len1, this.baseMinX * baseWidth) / 10), (len2),
             len1, scale, baseWidth, fillColor, borderColor, lineColor, outlineColor);
        }

        //
        // Draw the pointer
        //
        private void DrawPointer(DrawArea d, int x, int y, double angle, double drawLength, int widthScale, int lengthScale, int baseWidth
            , int fillColor, int borderColor, int lineColor, int outlineColor)
        {
            //
            // The base goes from the reference point to the pointer shape, which is drawn at the
            // end of the base.
            //
            double ext = Math.Max(0, (double)drawLength - ((double)this.maxY * lengthScale) / 10);
            // ext is the base length, leaving room for the part of the head above its origin. With
            // drawLength 20 and lengthScale 8 it is 20 - 4 = 16. The head origin (ox, oy) lies ext
            // away, using the sine for x and the negated cosine for y.
            double cosa = ChartMath.k(angle);
            double ox = (int)ChartMath.g(x + ext * Math.Sin(cosa));
            double oy = (int)ChartMath.g(y - ext * Math.Cos(cosa));
            // No base is drawn when ext or baseWidth is zero. Without a custom base, width 1 draws
            // a single line and larger widths draw DefaultBaseShape. The head is then drawn only
            // when both scales are positive.
            if ((ext > 0) && (baseWidth > 0))
            {
                // there is a base
                if (this.baseShape == null)
                {
                    if (baseWidth == 1)
                        //
                        // 1 pixel wide base - draw as line
                        //
                        d.line(x, y, ox, oy, lineColor);
                    else
                        d.DrawPolyShape(DefaultBaseShape, x, y, angle, 0.1 * baseWidth, 0.01 * ext, outlineColor, lineColor);
                }
                else
                    d.DrawPolyShape(this.baseShape, x, y, angle, 0.1 * baseWidth, 0.01 * ext, outlineColor, lineColor);
            }

            // draw the pointer shape
            if ((widthScale > 0) && (lengthScale > 0))
                d.DrawPolyShape(this.GetShape(), ox, oy, angle, 0.1 * widthScale, 0.1 * lengthScale, borderColor, fillColor);
        }

        internal virtual void DrawPointer(DrawArea d, int x, int y, double angle, double drawLength, int baseWidth, int fillColor, int borderColor
            , int lineColor, int outlineColor)
        {
            // The public overload draws with the sizes stored by SetSize.
            this.DrawPointer(d, x, y, angle, drawLength, this.width, this.length, baseWidth, fillColor, borderColor, lineColor, outlineColor);
        }

        //
        // Get the cover area of the pointer
        //
        internal virtual int[] GetPointerCorners(int x, int y, double exTick, double angle, int scale)
        {
            //
            // Find the cover box
            //
            double ext = exTick - ((double)this.maxY * this.length) / 10;
            // The box spans the wider of head and base across the pointer. Along it, the box runs
            // from the lower to the higher of base and head ends. For the defaults with exTick 20
            // and scale 8: ext is 16, len1 is -4, len2 is 4, top is 0 and bottom is 20.
            double len1 = Math.Min(this.minX * this.width, this.baseMinX * scale) / 10.0;
            double len2 = Math.Max(this.maxX * this.width, this.baseMaxX * scale) / 10.0;
            double top = Math.Min(this.baseMinY * ext / 100.0, (this.minY * this.length) / 10.0 + ext);
            double bottom = Math.Max(this.baseMaxY * ext / 100.0, (this.maxY * this.length) / 10.0 + ext);

            //
            // Rotate the box
            //
            double rot_angle = ChartMath.k(angle);
            // The four corners follow (len1,top), (len1,bottom), (len2,bottom), (len2,top), each
            // rotated about (x, y).
            double cos = Math.Cos(rot_angle), sin = Math.Sin(rot_angle);

            //
            // return the rotated rectangle
            //
            return new int[] {(int)ChartMath.g(x + cos * len1 + sin * top),
                           (int)ChartMath.g(y + sin * len1 - cos * top), (int)ChartMath.g(x + cos * len1 +
                           sin * bottom), (int)ChartMath.g(y + sin * len1 - cos * bottom),
                           (int)ChartMath.g(x + cos * len2 + sin * bottom), (int)ChartMath.g(y + sin * len2
                           - cos * bottom), (int)ChartMath.g(x + cos * len2 + sin * top),
                           (int)ChartMath.g(y + sin * len2 - cos * top) };
        }

        //====================================================================
        // Internal Class - PointerSegment
        // A layout element that draws the pointer.
        //====================================================================
        private class PointerSegment : DrawLayer
        {
            internal PointerLayout owner;

            internal int offsetX;
            internal int offsetY;
            internal int width;

            internal int length;
            /// <summary>
            /// Head width scale, len1 in CreateLayer.
            /// </summary>
            internal int baseSize;

            /// <summary>
            /// Head length scale, scale in CreateLayer.
            /// </summary>
            internal int scaledSize;

            /// <summary>
            /// Carries the baseWidth given to CreateLayer.
            /// </summary>
            internal int valueOffset;

            internal int fillColor;
            internal int borderColor;
            internal int lineColor;
            internal int outlineColor;

            internal PointerSegment(PointerLayout owner, int offsetX, int offsetY, int width, int length, int baseSize, int scaledSize, int valueOffset
                , int fillColor, int borderColor, int lineColor, int outlineColor)
            {
                this.owner = owner;
                this.offsetX = offsetX;
                this.offsetY = offsetY;
                this.width = width;
                this.length = length;
                this.baseSize = baseSize;
                this.scaledSize = scaledSize;
                this.valueOffset = valueOffset;
                this.fillColor = fillColor;
                this.borderColor = borderColor;
                this.lineColor = lineColor;
                this.outlineColor = outlineColor;
            }

            internal override int GetWidth()
            {
                // The reported width follows the pointer length and the height its across-size,
                // each one pixel larger.
                return this.length + 1;
            }
            internal override int GetHeight()
            {
                return this.width + 1;
            }

            internal override void Render(DrawArea d, int x, int y)
            {
                // The stored scales go in as the head's width and length scales, and valueOffset
                // as the base width.
                this.owner.DrawPointer(d, x + this.offsetX, y + this.offsetY, 90, this.length, this.baseSize, this.scaledSize, this.valueOffset,
                    this.fillColor, this.borderColor, this.lineColor, this.outlineColor);
            }
        }
    }
}
