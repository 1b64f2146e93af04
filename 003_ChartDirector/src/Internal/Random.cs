/*
 * Supplies building blocks for drawing charts with depth. RandomSource turns an integer seed into
 * a repeatable stream of 32-bit words, refilled 16 at a time, and scales them into a requested
 * range. RenderItem subclasses keep a depth and a kind, so a sorted list puts smaller depths first
 * and, at equal depth, arcs before cylinders before surfaces; each Draw then turns its stored
 * geometry into DrawArea calls, deriving colours through specification arrays. Matrix3 changes
 * itself in place and returns itself, so transforms chain as right-multiplications, and Transform
 * overwrites the vector it is given. MeshEdge links two vertices to up to two faces, and
 * LightingShader aims a lighting gradient across a face using the face normal.
 */
using System;

namespace ChartDirector.Internal
{
    /// <summary>
    /// Generate random numbers. The sequence is fully determined by the seed.
    /// </summary>
    internal class RandomSource
    {
        //
        // ISAAC random number generator
        //
        private const int RANDSIZL =   (4);
        /// <summary>
        /// With RANDSIZL at 4 the state holds 16 words, and RANDMASK is 15 &lt;&lt; 2 = 60: masking
        /// a value with 60 and shifting right by 2 always yields an index from 0 to 15.
        /// </summary>
        private const int RANDSIZ = (1<<RANDSIZL);
        private const int RANDMASK = ((RANDSIZ-1) << 2);

        /// <summary>
        /// Number of unread words left in randrsl; results are handed out from index 15 down to 0.
        /// </summary>
        private uint randcnt;
        private uint[] randrsl;
        private uint[] aa;
        /// <summary>
        /// Accumulators carried from one _updateIsaac call to the next; together with aa they form
        /// the generator's whole state.
        /// </summary>
        private uint bb, cc, dd;

        internal RandomSource(int seed)
        {
            aa = new uint[RANDSIZ];
            randrsl = new uint[RANDSIZ];
            // Every slot of randrsl gets the same seed, so two instances built with equal seeds
            // produce identical sequences.
            for (int i = 0; i < randrsl.Length; ++i)
                randrsl[i] = (uint)seed;
            // Passing true makes _initIsaac add randrsl, which holds the seed, into the mixing;
            // with false the seed would not reach aa.
            _initIsaac(true);
        }

        //
        // This function updates the ISAAC results
        //
        private void _updateIsaac()
        {
            // cc grows by one on every refill and bb absorbs it, so consecutive 16-word blocks
            // differ even if aa were to repeat.
            cc = cc + 1;    // Accumulate by constants.
            bb = bb + cc;

            uint x, y;
            for (int i = 0; i < RANDSIZ; ++i)
            {
                x = aa[i];
                // The shift applied to dd cycles through four patterns by position, e.g. i = 5
                // takes case 1 and i = 11 takes case 3.
                switch (i & 3)
                {
                case 0:
                    dd ^= dd << 13;
                    break;
                case 1:
                    dd ^= dd >> 6;
                    break;
                case 2:
                    dd ^= dd << 2;
                    break;
                case 3:
                    dd ^= dd >> 16;
                    break;
                }
                // (i + 8) & 15 picks the word half the array away, e.g. i = 10 reads aa[2].
                dd = aa[(i+8) & (RANDSIZ-1)] + dd;
                // Both lookups take their index from bits of x and y through RANDMASK, so every
                // read stays within the 16 words.
                aa[i] = y = aa[(int)((x & RANDMASK) >> 2)] + dd + bb;
                bb = randrsl[i] = aa[(int)(((y >> RANDSIZL) & RANDMASK) >> 2)] + x;
            }
        }

        //
        // This function initializes and warms up the ISAAC state
        //
        private void _initIsaac(bool flag)
        {
            // The variables
            uint a, b, c, d, e, f, g, h, i;

            // Seed the ISAAC array with a bunch of semi-random data.
            uint golden = 0x9e3779b9;   // the golden ratio

            // All eight mixers start from the same constant and are stirred for four rounds before
            // any seed data is added.
            a = golden; b = golden; c = golden; d = golden; e = golden; f = golden; g = golden; h = golden;

            for (i = 0; i < 4; ++i)     // Stir the golden ratio up well
            {
                a ^= b << 11; d = d + a; b = b + c;
                b ^= c >> 2;  e = e + b; c = c + d;
                c ^= d << 8;  f = f + c; d = d + e;
                d ^= e >> 16; g = g + d; e = e + f;
                e ^= f << 10; h = h + e; f = f + g;
                f ^= g >> 4;  a = a + f; g = g + h;
                g ^= h << 8;  b = b + g; h = h + a;
                h ^= a >> 9;  c = c + h; a = a + b;
            }

            // fill in aa[] with messy stuff
            for (i = 0; i < RANDSIZ; i += 8) 
            {
                // Seed words are added eight at a time; RANDSIZ is 16, so this loop runs for i = 0
                // and i = 8 only.
                if (flag)
                {
                    a = a + randrsl[i  ]; b = b + randrsl[i+1]; c = c + randrsl[i+2]; d = d + randrsl[i+3];
                    e = e + randrsl[i+4]; f = f + randrsl[i+5]; g = g + randrsl[i+6]; h = h + randrsl[i+7];
                }

                a ^= b << 11; d = d + a; b = b + c;
                b ^= c >> 2;  e = e + b; c = c + d;
                c ^= d << 8;  f = f + c; d = d + e;
                d ^= e >> 16; g = g + d; e = e + f;
                e ^= f << 10; h = h + e; f = f + g;
                f ^= g >> 4;  a = a + f; g = g + h;
                g ^= h << 8;  b = b + g; h = h + a;
                h ^= a >> 9;  c = c + h; a = a + b;

                aa[i  ] = a; aa[i+1] = b; aa[i+2] = c; aa[i+3] = d;
                aa[i+4] = e; aa[i+5] = f; aa[i+6] = g; aa[i+7] = h;
            }
            // The second pass folds the first pass's aa back in, so each seed word can affect
            // every state word.
            if (flag)
            {
                // Second pass: mix in the contents of aa
                for (i = 0; i < RANDSIZ; i += 8) 
                {
                    a = a + aa[i  ]; b = b + aa[i+1]; c = c + aa[i+2]; d = d + aa[i+3];
                    e = e + aa[i+4]; f = f + aa[i+5]; g = g + aa[i+6]; h = h + aa[i+7];

                    a ^= b << 11; d = d + a; b = b + c;
                    b ^= c >> 2;  e = e + b; c = c + d;
                    c ^= d << 8;  f = f + c; d = d + e;
                    d ^= e >> 16; g = g + d; e = e + f;
                    e ^= f << 10; h = h + e; f = f + g;
                    f ^= g >> 4;  a = a + f; g = g + h;
                    g ^= h << 8;  b = b + g; h = h + a;
                    h ^= a >> 9;  c = c + h; a = a + b;

                    aa[i  ] = a; aa[i+1] = b; aa[i+2] = c; aa[i+3] = d;
                    aa[i+4] = e; aa[i+5] = f; aa[i+6] = g; aa[i+7] = h;
                }
            }
            // A first block must exist before any draw, because _isaacRand reads randrsl directly;
            // randcnt = 16 then marks all of it as unread.
            _updateIsaac();     // Compute the first set of results
            randcnt = RANDSIZ;  // Prepare to use the first set of results
        }

        private uint _isaacRand()
        {
            // Post-decrement: with randcnt at 16 the first call returns randrsl[15]. When randcnt
            // is 0 the test succeeds, the counter wraps, a new block is computed and randcnt is
            // reset to 15, so that call returns the new randrsl[15].
            if (randcnt-- == 0)
            {
                _updateIsaac();
                randcnt = RANDSIZ - 1;
            }
            return randrsl[randcnt];
        }

        //
        // Returns a random number from 0 to r
        //
        internal double NextScaled(double r)
        {
            // Dividing by uint.MaxValue maps the word onto 0 to 1 with both ends reachable, so the
            // result lies in [0, r]; e.g. a word of uint.MaxValue / 2 with r = 10 gives about 5.
            return _isaacRand() / (double)uint.MaxValue * r;
        }
    }

    /// <summary>
    /// Abstract 2D render target.
    /// </summary>
    internal abstract class RenderTarget
    {
        public abstract int GetWidth();
        public abstract int GetHeight();

        public abstract void SetPixel(int x, int y, int color);

        public abstract void MoveTo(int x, int y);

        public abstract void DrawArc(double cx, double cy, double rx, double ry, double startAngle,
            double endAngle, int fillColor, int edgeColor, double lineWidth);

        public abstract void FillRect(int x1, int y1, int x2, int y2);

        public abstract void Fill(int color);

        public abstract void DrawRect(int x1, int y1, int x2, int y2, int color);

        public abstract void DrawFrame(int x1, int y1, int x2, int y2, int color);

        public abstract void DrawLine(double x1, double y1, double x2, double y2, int color, int lineWidth);

        public abstract void DrawPolyline(double[] x, double[] y, int color, int lineWidth);

        public abstract void DrawPieSlice(double x1, double y1, double x2, double y2,
            int fill1, int fill2, int fill3, int fill4, int edge1, int edge2, int edge3, int edge4,
            int lineWidth);

        public abstract void DrawSpline(double x1, double y1, double x2, double y2, double x3, double y3,
            double x4, double y4, double tension, int color);

        public abstract void PushState();

        public abstract void PopState();

        public abstract void SetOpacity(int layer, int color, double opacity);

        public abstract void DrawDot(int x, int y, int color);

        public abstract void DrawPolygon(int color, double x1, double y1, double x2, double y2,
            int[] colors, bool periodic);

        public abstract void DrawIndexedPolygon(int color, int x1, int y1, int x2, int y2,
            int[] colors, bool periodic);

        public abstract void FillPolygon(int color, double v1, double v2, double v3, double v4,
            double v5, double v6, int[] colors);

        public abstract void DrawGradientRect(int color, int steps, double v1, double v2, double v3,
            double v4, double v5, double v6);

        public abstract void DrawIndexedImage(int color, int[] data, int x1, int y1, int x2, int y2);

        public abstract void DrawText(int color, string text, int x, int y);

        public abstract void DrawShadedPath(int color, int[] colors, int count, double x1, double y1,
            double x2, double y2, bool flag);

        public abstract void DrawShadedPathOutline(int color, int[] colors, int count, double x1,
            double y1, double x2, double y2, bool flag);

        public abstract void DrawPalettePath(int color, int[] palette, int x1, int y1, int x2, int y2,
            int mode);

        public abstract void ClipRect(int x, int y, int size);

        public abstract void DrawSymbol(int symbol, bool filled, int x, int y, int color);

        public abstract void Flush();

        public abstract void DrawPlotPoint(double x1, double y1, double x2, double y2, int color);

        public abstract void DrawHatchedArea(double x1, double y1, double x2, double y2, int color,
            int pattern);

        public abstract void DrawLabel(string text, double size, int x, int y, int color, int angle,
            string font);

        public abstract void Reset();

        public abstract void DrawBorder(double x1, double y1, double x2, double y2, int color, bool filled);

        public abstract void DrawStrip(double x, double y, int width, int height, double v1, double v2,
            double v3, double v4, int color);

        public abstract void DrawGlyphRun(double x, double y, int width, int height, double v1, double v2,
            double v3, double v4, double v5, double v6, int color, bool flag);

        public abstract void SetFlags(int flags, bool flag1, bool flag2);

        public abstract RenderTarget ApplyStyle(CommandRecorder recorder);

        public abstract void Blit(RenderTarget src, int x, int y, int width, int height, int alpha);

        public abstract void BlitScaled(RenderTarget src, double x, double y, double scale);

        public abstract void WritePixels(int[] pixels, int offset, int width, int height);

        public abstract void WriteBytes(byte[] data, int offset, int width, int height);

        public abstract void SetFontName(string name);

        /// <summary>
        /// The default strokes the polyline in the fixed colour -16777216; a subclass may override
        /// it.
        /// </summary>
        public virtual void DrawPathFilled(double[] x, double[] y, int lineWidth)
        {
            DrawPolyline(x, y, -16777216, lineWidth);
        }

        /// <summary>
        /// Expands to DrawPieSlice with the single fill colour in all four fill slots and the
        /// single edge colour in all four edge slots.
        /// </summary>
        public virtual void DrawSegments(double x1, double y1, double x2, double y2, int fillColor,
            int edgeColor, int lineWidth)
        {
            DrawPieSlice(x1, y1, x2, y2, fillColor, fillColor, fillColor, fillColor,
                edgeColor, edgeColor, edgeColor, edgeColor, lineWidth);
        }
    }

    // 
    // Represents an item for 3D projection
    //
    internal abstract class RenderItem : IComparable<RenderItem>
    {
        // Item kinds
        internal const int KindSurface = 0;
        internal const int KindCylinder = 1;
        internal const int KindArc = 2;

        /// <summary>
        /// The kind is used only to break ties between items at the same depth.
        /// </summary>
        private int m_shapeType;    // The item kind.
        private double m_zOrder;    // Depth coordinate for z-ordering.

        // Project and draw this item.
        internal abstract void Draw(DrawArea d);

        internal RenderItem(int shapeType, double zOrder)
        {
            m_shapeType = shapeType;
            m_zOrder = zOrder;
        }

        /// <summary>
        /// Compare with another item. Give a unique comparison for 3D projection purpose.
        /// </summary>
        private bool isBefore(RenderItem rhs)
        {
            // Depths closer than 1e-10 count as equal, and then the item with the larger kind
            // comes first, e.g. an arc (2) sorts before a surface (0). Otherwise the smaller depth
            // comes first.
            if (Math.Abs(this.m_zOrder - rhs.m_zOrder) < 1e-10)
                return rhs.m_shapeType < this.m_shapeType;
            else
                return this.m_zOrder < rhs.m_zOrder;
        }

        public virtual int CompareTo(RenderItem rhs)
        {
            // Returns 0 only when neither item comes before the other, that is, same kind and
            // nearly equal depth; an ascending sort therefore orders items from small to large
            // depth.
            if (this.isBefore(rhs)) return -1;
            if (rhs.isBefore(this)) return 1;
            return 0;
        }
    }

    //
    // A surface used for 3D projection
    //
    internal class SurfaceItem : RenderItem
    {
        private double x0;
        private double y0;
        private double cx;
        private double cy;
        private int nx;
        private int ny;
        private int colorA;
        private int colorB;

        internal SurfaceItem(double x0, double y0, double cx, double cy, int nx, int ny, int colorA,
            int colorB, double zOrder) : base(KindSurface, zOrder)
        {
            this.x0 = x0;
            this.y0 = y0;
            this.cx = cx;
            this.cy = cy;
            this.nx = nx;
            this.ny = ny;
            this.colorA = colorA;
            this.colorB = colorB;
        }

        internal override void Draw(DrawArea d)
        {
            // d.SetPaletteColor is called with the surface colour and -65529 before any colour is derived from
            // it.
            d.SetPaletteColor(colorA, -65529);
            int col1 = d.halfColor(colorA);
            // If colorB is -65529, both colours become the half colour of colorA; col2 is passed
            // before col1 to d.surface.
            int col2 = colorB == -65529 ? col1 : d.halfColor(colorB);

            // Render the surface
            d.surface(x0, y0, cx, cy, nx, ny, col2, col1);
        }
    }

    //
    // A cylinder used for 3D projection
    //
    internal class CylinderItem : RenderItem
    {
        private int cx;
        private int cy;
        private int rx;
        private int ry;
        private double startAngle;
        private double endAngle;
        private int depth;
        private int height;
        private int c;          // The color to fill the cylinder with
        private int topColor;   // The top color
        private int fillStyle;

        internal CylinderItem(int cx, int cy, int rx, int ry, double startAngle, double endAngle, int depth,
            int height, int c, int topColor, int fillStyle, double zOrder) : base(KindCylinder, zOrder)
        {
            this.cx = cx;
            this.cy = cy;
            this.rx = rx;
            this.ry = ry;
            this.startAngle = startAngle;
            this.endAngle = endAngle;
            this.depth = depth;
            this.height = height;
            this.c = c;
            this.topColor = topColor;
            this.fillStyle = fillStyle;
        }

        internal override void Draw(DrawArea d)
        {
            d.SetPaletteColor(c, -65529);

            int cHalfLight;
            int cHalfDark;
            // Fill styles 1, 5, 6 and 8, or any nonzero depth, use plain half colours; only a flat
            // cylinder of another style gets side lighting.
            if (fillStyle == 1 || fillStyle == 6 || fillStyle == 5 || fillStyle == 8 || depth != 0)
            {
                cHalfLight = d.halfColor(c);
                cHalfDark = topColor == -65529 ? cHalfLight : d.halfColor(topColor);
            }
            else
            {
                // The start angle, passed through ChartMath.j and then ChartMath.c with 360,
                // selects the side: a resulting angle below 90 or from 270 up lights the right
                // side, e.g. 300 gives right and 120 gives left.
                double angle = ChartMath.c(ChartMath.j(startAngle), 360d);
                bool flag = angle < 90d || angle >= 270d;
                cHalfLight = topLightColor(d, c, flag);
                // A topColor of -65529 reuses the lit body colour for the top.
                cHalfDark = topColor == -65529 ? cHalfLight : topLightColor(d, topColor, flag);
            }

            // Render the cylinder
            d.cylinder(cx, cy, rx, ry, ChartMath.j(startAngle), ChartMath.j(endAngle), depth, -height,
                cHalfDark, cHalfLight);
        }

        /// <summary>
        /// Apply a lighting specification to a color, lit from the left or the right side.
        /// </summary>
        private int topLightColor(DrawArea d, int c, bool rightSide)
        {
            // The gradient is anchored one pixel outside the ellipse on the lit side, at cx + rx +
            // 1 with 270 or cx - rx - 1 with 90, and scaled by (rx + 2) / 128, e.g. rx = 62 gives
            // 0.5.
            if (rightSide)
                return d.ColorWithLighting(lightingSpec, c, 270d, (rx + 2) / 128d, cx + rx + 1, cy);
            return d.ColorWithLighting(lightingSpec, c, 90d, (rx + 2) / 128d, cx - rx - 1, cy);
        }

        /// <summary>
        /// Static and read-only, so every cylinder shares this one array; it goes to d.ColorWithLighting unchanged
        /// for either side.
        /// </summary>
        private static readonly int[] lightingSpec = new int[] {
            0, 205, 4, 306, 8, 347, 12, 378, 16, 403, 20, 425, 24, 444, 28, 461, 32, 476, 36, 490,
            40, 503, 44, 516, 48, 528, 52, 541, 56, 553, 60, 566, 64, 580, 68, 595, 72, 611, 76, 627,
            80, 645, 84, 664, 88, 684, 92, 704, 96, 724, 100, 743, 104, 761, 108, 777, 112, 792,
            116, 803, 120, 812, 124, 817, 128, 819, 132, 817, 136, 812, 140, 803, 144, 792, 148, 777,
            152, 761, 156, 743, 160, 724, 164, 704, 168, 684, 172, 664, 176, 645, 180, 627, 184, 611,
            188, 595, 192, 580, 196, 566, 200, 553, 204, 541, 208, 528, 212, 516, 216, 503, 220, 490,
            224, 476, 228, 461, 232, 444, 236, 425, 240, 403, 244, 378, 248, 347, 252, 306, 256, 205
        };
    }

    //
    // An arc or ring used for 3D projection
    //
    internal class ArcItem : RenderItem
    {
        /// <summary>
        /// For a partial arc the mode decides which radial edge colour becomes -16777216: ModeRing
        /// replaces the first, ModeSolid the second, and ModeFlat neither.
        /// </summary>
        internal const int ModeFlat = 0;
        internal const int ModeRing = 1;
        internal const int ModeSolid = 2;

        private int cx;
        private int cy;
        private int radiusX;
        private int radiusY;
        private int innerRadiusX;
        private int innerRadiusY;
        private double startAngle;
        private double endAngle;
        private int fillColor;
        private int edgeColor;
        private int edgeWidth;
        private int style;
        private int mode;

        internal ArcItem(int cx, int cy, int radiusX, int radiusY, int innerRadiusX, int innerRadiusY,
            double startAngle, double endAngle, int fillColor, int edgeColor, int edgeWidth, int style,
            double zOrder, int mode) : base(KindArc, zOrder)
        {
            this.cx = cx;
            this.cy = cy;
            this.radiusX = radiusX;
            this.radiusY = radiusY;
            this.innerRadiusX = innerRadiusX;
            this.innerRadiusY = innerRadiusY;
            this.startAngle = startAngle;
            this.endAngle = endAngle;
            this.fillColor = fillColor;
            this.edgeColor = edgeColor;
            this.edgeWidth = edgeWidth;
            this.style = style;
            this.mode = mode;
        }

        internal override void Draw(DrawArea d)
        {
            d.SetPaletteColor(fillColor, -65529);
            // Style 2 shades by the arc's own vertical span, 3 by the full height, 4 draws a
            // two-band ring, 5 and 6 use a centre-based specification (6 adds a highlight), 7 and
            // 8 use stops derived from the inner radius; any other value draws a plain fill.
            switch (style)
            {
            case 2:
                drawArcShade(d);
                break;
            case 3:
                drawVerticalShade(d);
                break;
            case 4:
                drawRing(d);
                break;
            case 5:
            case 6:
                drawRadialShade(d);
                break;
            case 7:
                drawInnerShade(d);
                break;
            case 8:
                drawMidShade(d);
                break;
            default:
                drawPlain(d);
                break;
            }
        }

        private void drawArc(DrawArea d, int rx, int ry, int irx, int iry, int edge1, int edge2, int edge3,
            int edge4, int lineWidth, int fill)
        {
            // Any edge colour equal to -65529 is drawn in the fill colour instead.
            if (edge1 == -65529)
                edge1 = fill;
            if (edge2 == -65529)
                edge2 = fill;
            if (edge3 == -65529)
                edge3 = fill;
            if (edge4 == -65529)
                edge4 = fill;

            // For a full circle only edge3, edge4 and the fill reach d.DrawThickEllipse; edge1 and edge2 are
            // dropped.
            if (isFullCircle())
            {
                d.DrawThickEllipse(cx, cy, rx, ry, irx, iry, edge3, edge4, lineWidth, fill, false);
                return;
            }

            edge1 = mode == ModeRing ? -16777216 : edge1;
            edge2 = mode == ModeSolid ? -16777216 : edge2;
            d.DrawArcStyled(cx, cy, rx, ry, irx, iry, ChartMath.j(startAngle), ChartMath.j(endAngle), edge1, edge2,
                edge3, edge4, lineWidth, fill);
        }

        private void drawArc(DrawArea d, int rx, int ry, int irx, int iry, int edge, int lineWidth, int fill)
        {
            drawArc(d, rx, ry, irx, iry, edge, edge, edge, edge, lineWidth, fill);
        }

        private bool isFullCircle()
        {
            // The comparison is exact: only a start of exactly 0 and an end of exactly 2 * Math.PI
            // count, so 0.0001 to 2π is drawn as a partial arc.
            return startAngle == 0d && endAngle == 2 * Math.PI;
        }

        private void drawPlain(DrawArea d)
        {
            drawArc(d, radiusX, radiusY, innerRadiusX, innerRadiusY, edgeColor, edgeWidth, fillColor);
        }

        private void drawVerticalShade(DrawArea d)
        {
            int[] specification = new int[] { 0, 512, 64, 768, 192, 1440, 256, 2560 };
            // The gradient starts one pixel above the ellipse and is scaled to its full height
            // plus two pixels; radiusY = 127 gives (254 + 2) / 256 = 1.0.
            int shade = d.ColorWithLighting(specification, fillColor, 0d, (radiusY + radiusY + 2) / 256d, 0, cy - radiusY - 1);
            drawArc(d, radiusX, radiusY, innerRadiusX, innerRadiusY, edgeColor, edgeWidth, shade);
        }

        private void drawArcShade(DrawArea d)
        {
            int[] specification = new int[] { 0, 512, 64, 768, 192, 1440, 256, 2560 };

            // The angles go through Math.Cos, so top and bottom are the extreme heights reached by
            // the two end angles, clamped so top is never below cy and bottom never above it.
            int top = cy - (int)Math.Max(radiusY * Math.Cos(startAngle), radiusY * Math.Cos(endAngle));
            if (top > cy)
                top = cy;
            int bottom = cy + (int)Math.Max(-radiusY * Math.Cos(startAngle), -radiusY * Math.Cos(endAngle));
            if (bottom < cy)
                bottom = cy;

            // A wrapped range or a full circle reaches the top of the ellipse, so top moves to cy
            // - radiusY.
            if (startAngle > endAngle || isFullCircle())
                top = cy - radiusY;
            // Shifting by π and taking the remainder tests whether the range passes angle π; e.g.
            // start 0.5π and end 1.5π give 1.5π > 0.5π, so bottom becomes cy + radiusY, while top
            // stays at cy because both cosines are 0.
            if ((startAngle + Math.PI) % (2 * Math.PI) > (endAngle + Math.PI) % (2 * Math.PI) || isFullCircle())
                bottom = cy + radiusY;

            // The span bottom - top + 3 covers the arc's height plus a pixel on each side,
            // starting at top - 1.
            int shade = d.ColorWithLighting(specification, fillColor, 0d, (bottom - top + 3) / 256d, 0, top - 1);
            drawArc(d, radiusX, radiusY, innerRadiusX, innerRadiusY, edgeColor, edgeWidth, shade);
        }

        private void drawRing(DrawArea d)
        {
            int[] specification = new int[] { 0, 820, 128, 1024, 256, 4096 };
            // The band boundary sits at 90 percent of each radius with integer division, e.g.
            // radiusX 100 gives 90 and 15 gives 13.
            int rx = radiusX * 9 / 10;
            int ry = radiusY * 9 / 10;
            // When the hole reaches the band boundary there is no room for two bands, so a plain
            // arc is drawn instead.
            if (innerRadiusX >= rx)
            {
                drawPlain(d);
                return;
            }

            int shade = d.ColorWithLighting(specification, fillColor, 0d, ry / 128d, 0, cy - ry);
            // Without an edge colour, or with width at most 1, two adjacent arcs suffice: the
            // shaded inner band and the outer band in the plain fill colour.
            if (edgeColor == -65529 || edgeWidth <= 1)
            {
                drawArc(d, rx, ry, innerRadiusX, innerRadiusY, edgeColor, edgeColor, shade, edgeColor, 1, shade);
                drawArc(d, radiusX, radiusY, rx, ry, edgeColor, edgeColor, edgeColor, fillColor, 1, fillColor);
                return;
            }

            // Thick edges take three passes: the shaded band with its inner radius moved out by
            // one pixel (capped at rx), the outer band with its outer radius pulled in by one
            // pixel (not below rx), then the whole ring with the real edge colour and width and
            // -16777216 as fill.
            drawArc(d, rx, ry, Math.Min(rx, innerRadiusX + 1), Math.Min(ry, innerRadiusY + 1), -16777216, 1, shade);
            drawArc(d, Math.Max(radiusX - 1, rx), Math.Max(radiusY - 1, ry), rx, ry, -16777216, -16777216,
                -16777216, fillColor, 1, fillColor);
            drawArc(d, radiusX, radiusY, innerRadiusX, innerRadiusY, edgeColor, edgeWidth, -16777216);
        }

        private void drawRadialShade(DrawArea d)
        {
            int[] specification = new int[] { 0, 1024, 216, 1024, 236, 1536, 256, 512 };
            int shade = d.DrawPatchFill(specification, fillColor, cx, cy, radiusX, radiusY);
            drawArc(d, radiusX, radiusY, innerRadiusX, innerRadiusY, edgeColor, edgeWidth, shade);

            if (style == 6)
            {
                // dy is radiusY minus the rounded value of radiusY * 236 / 256, matching the 236
                // entry in the specification; radiusY = 100 gives 100 - 92 = 8.
                int dy = radiusY - (236 * radiusY + 128) / 256;
                int dx = radiusX - (236 * radiusX + 128) / 256;
                // The highlight is drawn only if the shrunken ellipse still clears the hole in
                // both directions.
                if (radiusX - dx > innerRadiusX && radiusY - dy > innerRadiusY)
                {
                    // Both x values are 0, so the gradient runs vertically from the highlight's
                    // top edge down to cy.
                    int highlight = d.linearGradientColor(0, cy - radiusY + dy, 0, cy, -2130706433, -16777216);
                    drawArc(d, radiusX - dx, radiusY - dy, innerRadiusX, innerRadiusY, -16777216, 1, highlight);
                }
            }
        }

        private void drawInnerShade(DrawArea d)
        {
            // The third entry places the hole's relative size on a 0 to 256 scale, e.g. inner 50
            // of radius 100 gives 128.
            int[] specification = new int[] { 0, 1536, innerRadiusX * 256 / radiusX, 1536, 256, 720 };
            int shade = d.DrawPatchFill(specification, fillColor, cx, cy, radiusX, radiusY);
            drawArc(d, radiusX, radiusY, innerRadiusX, innerRadiusY, edgeColor, edgeWidth, shade);
        }

        private void drawMidShade(DrawArea d)
        {
            int pos = innerRadiusX * 256 / radiusX;
            // The extra stop sits halfway between the hole and 256: pos 128 gives 192.
            int[] specification = new int[] { 0, 512, pos, 512, (pos + 256) / 2, 1280, 256, 512 };
            int shade = d.DrawPatchFill(specification, fillColor, cx, cy, radiusX, radiusY);
            drawArc(d, radiusX, radiusY, innerRadiusX, innerRadiusY, edgeColor, edgeWidth, shade);
        }
    }

    //
    // A symbol drawn as a layer
    //
    internal class ImageItem : DrawLayer
    {
        private int[] shape;
        private int width;
        private int height;
        private int fillColor;
        private int edgeColor;

        internal ImageItem(int[] shape, int width, int height, int fillColor, int edgeColor) 
        {
            this.shape = shape;
            this.width = width;
            this.height = height;
            this.fillColor = fillColor;
            this.edgeColor = edgeColor;
        }

        internal override int GetWidth()
        {
            return width;
        }

        internal override int GetHeight()
        {
            return height;
        }

        internal override void Render(DrawArea dest, int x, int y)
        {
            // A missing shape or one with fewer than six entries falls back to an ellipse centred
            // in the box with radii (width - 1) / 2 and (height - 1) / 2; otherwise the shape is
            // anchored at the horizontal centre of the bottom row and scaled by (size - 1) / 1000,
            // e.g. width 11 gives centre x + 5 and scale 0.01.
            if (shape == null || shape.Length < 6)
                dest.circle(x + (width - 1) / 2, y + (height - 1) / 2, (width - 1) / 2, (height - 1) / 2,
                    edgeColor, fillColor);
            else
                dest.DrawPolyShape(shape, x + (width - 1) * 0.5, (double)(y + height - 1), 0.0, (width - 1) / 1000.0,
                    (height - 1) / 1000.0, edgeColor, fillColor);
        }
    }

    //
    // A drawing area image
    //
    internal class AreaItem : DrawLayer
    {
        private DrawArea m_da;

        internal AreaItem(DrawArea d)
        {
            m_da = d;
        }

        override internal int GetWidth()
        {
            return m_da.getWidth();
        }

        override internal int GetHeight()
        {
            return m_da.getHeight();
        }

        override internal void Render(DrawArea dest, int x, int y)
        {
            // The wrapped area is copied onto dest at (x, y) with mode 7; width and height are
            // read from the wrapped area on every call, so they follow any change to it.
            m_da.clone(dest, x, y, 7);
        }
    }

    //
    // A 3 x 3 matrix used in 3D projection
    //
    internal class Matrix3
    {
        //
        // The 9 conventional matrix elements. They are represented using fields instead of an array
        // to make it more efficient. The elements are arranged in row-major order.
        //
        private double m11;     private double m12;     private double m13;
        private double m21;     private double m22;     private double m23;
        private double m31;     private double m32;     private double m33;

        internal Matrix3(double mm00, double mm01, double mm02, double mm10, double mm11, double mm12, double mm20,
            double mm21, double mm22)
        {
            // Arguments are given row by row.
            setValues(mm00, mm01, mm02, mm10, mm11, mm12, mm20, mm21, mm22);
        }

        //
        // Copy contructor
        //
        internal Matrix3(Matrix3 r)
        {
            setValues(r.m11, r.m12, r.m13, r.m21, r.m22, r.m23, r.m31, r.m32, r.m33);
        }

        //
        // Default constructor
        //
        internal Matrix3()
        {
            // Starts as the identity.
            setValues(1, 0, 0, 0, 1, 0, 0, 0, 1);
        }

        //
        // Set the matrix elements
        //
        private void setValues(double mm00, double mm01, double mm02, double mm10, double mm11, double mm12, double mm20,
            double mm21, double mm22)
        {
            this.m11 = mm00;
            this.m12 = mm01;
            this.m13 = mm02;
            this.m21 = mm10;
            this.m22 = mm11;
            this.m23 = mm12;
            this.m31 = mm20;
            this.m32 = mm21;
            this.m33 = mm22;
        }

        //
        // Concatenate with another matrix: this = this * m where * is the
        // matrix multiplication operator
        //
        internal Matrix3 Concat(double mm00, double mm01, double mm02, double mm10, double mm11, double mm12,
            double mm20, double mm21, double mm22)
        {
            // All nine results are computed from the old elements before any is written, since
            // each new row needs the whole current row.
            double v11 = m11 * mm00 + m12 * mm10 + m13 * mm20;
            double v12 = m11 * mm01 + m12 * mm11 + m13 * mm21;
            double v13 = m11 * mm02 + m12 * mm12 + m13 * mm22;
            double v21 = m21 * mm00 + m22 * mm10 + m23 * mm20;
            double v22 = m21 * mm01 + m22 * mm11 + m23 * mm21;
            double v23 = m21 * mm02 + m22 * mm12 + m23 * mm22;
            double v31 = m31 * mm00 + m32 * mm10 + m33 * mm20;
            double v32 = m31 * mm01 + m32 * mm11 + m33 * mm21;
            double v33 = m31 * mm02 + m32 * mm12 + m33 * mm22;

            this.m11 = v11;
            this.m12 = v12;
            this.m13 = v13;
            this.m21 = v21;
            this.m22 = v22;
            this.m23 = v23;
            this.m31 = v31;
            this.m32 = v32;
            this.m33 = v33;
            // Returns this so calls chain, each later call multiplying on the right, e.g. new
            // Matrix3().RotateX(a).Scale(2, 2, 2) equals Rx * S.
            return this;
        }

        //
        // Concatenate with another matrix: this = this * r where * is the
        // matrix multiplication operator
        //
        internal Matrix3 Multiply(Matrix3 r)
        {
            return Concat(r.m11, r.m12, r.m13, r.m21, r.m22, r.m23, r.m31, r.m32, r.m33);
        }

        //
        // Concatenate with a rotation around the x axis
        //
        internal Matrix3 RotateX(double angle)
        {
            double c = System.Math.Cos(angle);
            double s = System.Math.Sin(angle);
            // Applied to a column vector (x, y, z) this gives y' = c*y + s*z and z' = -s*y + c*z,
            // leaving x unchanged.
            return this.Concat(1, 0, 0, 0, c, s, 0, -s, c);
        }

        //
        // Concatenate with a rotation around the y axis
        //
        internal Matrix3 RotateY(double angle)
        {
            double c = System.Math.Cos(angle);
            double s = System.Math.Sin(angle);
            return this.Concat(c, 0, -s, 0, 1, 0, s, 0, c);
        }

        //
        // Concatenate with a rotation around the z axis
        //
        internal Matrix3 RotateZ(double angle)
        {
            double c = System.Math.Cos(angle);
            double s = System.Math.Sin(angle);
            return this.Concat(c, s, 0, -s, c, 0, 0, 0, 1);
        }

        //
        // Concatenate with a scale transform
        //
        internal Matrix3 Scale(double sx, double sy, double sz)
        {
            return this.Concat(sx, 0, 0, 0, sy, 0, 0, 0, sz);
        }

        //
        // Invert matrix
        //
        internal Matrix3 Invert()
        {
            // Compute inverse of matrix using determinants
            double v11 = this.m22 * this.m33 - this.m23 * this.m32;
            // These entries form the adjugate of the current elements; dividing each by the
            // determinant yields the inverse.
            double v12 = this.m13 * this.m32 - this.m12 * this.m33;
            double v13 = this.m12 * this.m23 - this.m13 * this.m22;

            double v21 = this.m23 * this.m31 - this.m21 * this.m33;
            double v22 = this.m11 * this.m33 - this.m13 * this.m31;
            double v23 = this.m13 * this.m21 - this.m11 * this.m23;

            double v31 = this.m21 * this.m32 - this.m22 * this.m31;
            double v32 = this.m12 * this.m31 - this.m11 * this.m32;
            double v33 = this.m11 * this.m22 - this.m12 * this.m21;

            double d = Determinant();

            // A matrix whose determinant is exactly 0 is left unchanged and still returned, so the
            // result alone does not show whether inversion happened.
            if (0 != d)
            {
                this.m11 = v11 / d;
                this.m12 = v12 / d;
                this.m13 = v13 / d;

                this.m21 = v21 / d;
                this.m22 = v22 / d;
                this.m23 = v23 / d;

                this.m31 = v31 / d;
                this.m32 = v32 / d;
                this.m33 = v33 / d;
            }
            return this;
        }

        //
        // Transpose matrix - reflected with respect to the main diagonal
        //
        internal Matrix3 Transpose()
        {
            double v;

            v = this.m12;
            this.m12 = this.m21;
            this.m21 = v;

            v = this.m13;
            this.m13 = this.m31;
            this.m31 = v;

            v = this.m23;
            this.m23 = this.m32;
            this.m32 = v;

            return this;
        }

        //
        // Get the determinant of the matrix
        //
        internal double Determinant()
        {
            return m11 * m22 * m33 + m12 * m23 * m31 + m13 * m21 * m32 - m11 * m23 * m32 - m12 * m21 * m33
                - m13 * m22 * m31;
        }

        /// <summary>
        /// Transform a three dimensional (3D) point using the transformation.
        /// </summary>
        internal Vector3 Transform(Vector3 r)
        {
            // u and v hold the new xd and xe because the xf line still needs the old values; the
            // vector passed in is overwritten and returned.
            double u = m11 * r.xd + m12 * r.xe + m13 * r.xf;
            double v = m21 * r.xd + m22 * r.xe + m23 * r.xf;

            r.xf = m31 * r.xd + m32 * r.xe + m33 * r.xf;
            r.xd = u;
            r.xe = v;
            return r;
        }
    }

    //
    // An edge of the polyhedron for 3D projection
    //
    internal class MeshEdge
    {
        internal Vector3 VertexA;   // The first vertex
        internal Vector3 VertexB;   // The second vertex

        // The two faces sharing the edge
        internal PolygonFace FaceA;
        internal PolygonFace FaceB;

        /// <summary>
        /// Index is set by the constructor and UseCount starts at 0; IsBoundary is not set here and
        /// starts false.
        /// </summary>
        internal int Index;
        internal bool IsBoundary;
        internal int UseCount;

        internal MeshEdge(Vector3 v1, Vector3 v2, int index) 
        {
            VertexA = v1;
            VertexB = v2;
            FaceA = null;
            FaceB = null;
            Index = index;
            UseCount = 0;
        }

        internal void AddFace(PolygonFace t)
        {
            // The first face goes to FaceA and every later one to FaceB, so a third call replaces
            // the second face.
            if (null == FaceA)
                FaceA = t;
            else
                FaceB = t;
        }

        internal Vector3 SharedVertex(MeshEdge r)
        {
            // Vertices are matched by reference, not by coordinates; VertexA is checked first, and
            // null means the edges share no vertex.
            if (ReferenceEquals(VertexA, r.VertexA) || ReferenceEquals(VertexA, r.VertexB))
                return VertexA;
            else if (ReferenceEquals(VertexB, r.VertexA) || ReferenceEquals(VertexB, r.VertexB))
                return VertexB;
            else
                return null;
        }
    }

    //
    // A shader that applies a linear lighting gradient between two points
    //
    internal class LightingShader : ColorShader
    {
        /// <summary>
        /// The two ramp endpoints in scene coordinates; specification is passed to
        /// linearLightingColor unchanged.
        /// </summary>
        private Vector3 v1;
        private Vector3 v2;
        private int[] specification;

        internal LightingShader(Vector3 v1, Vector3 v2, int[] specification)
        {
            this.v1 = v1;
            this.v2 = v2;
            this.specification = specification;
        }

        public int ComputeColor(Scene3D values, DrawArea di, PolygonFace t)
        {
            // The ramp direction
            double xv1 = v2.xd - v1.xd;
            // Only the xd and xe parts of the ramp reach the screen result; xf enters only through
            // the cross product.
            double xv2 = v2.xe - v1.xe;
            double xv3 = v2.xf - v1.xf;

            // The cross product of the ramp orientation vector with the face normal
            Vector3 tn = t.ComputeNormal();
            // cp1 and cp2 are the first two components of the cross product of the ramp with the
            // face normal.
            double cp1 = xv2 * tn.xf - xv3 * tn.xe;
            double cp2 = xv3 * tn.xd - xv1 * tn.xf;

            // Dot and cross products of the orientation vector with the previous cross product
            double cp3 = xv1 * cp1 + xv2 * cp2;
            // cp3 is the planar dot product of the ramp with (cp1, cp2), and cp4 is their planar
            // cross product.
            double cp4 = xv1 * cp2 - xv2 * cp1;

            // Normalize constant
            double normalize = cp4 / ((xv1 * xv1 + xv2 * xv2) * (cp1 * cp1 + cp2 * cp2));

            // The target vector
            double tv1 = (xv1 * cp4 + xv2 * cp3) * normalize;
            // Worked case: ramp (1, 0, 0) and normal (0, 0, 1) give cp1 = 0, cp2 = -1, cp3 = 0,
            // cp4 = -1 and normalize = -1, so tv = (1, 0) and the gradient ends exactly at v2.
            double tv2 = (-xv1 * cp3 + xv2 * cp4) * normalize;

            // Both endpoints are scaled to screen coordinates and truncated to int; the gradient
            // runs from v1 to v1 + tv.
            return di.linearLightingColor(specification, t.BaseColor, (int)values.ScaleToScreenX(v1.xd),
                (int)values.ScaleToScreenY(v1.xe), (int)values.ScaleToScreenX(v1.xd + tv1),
                (int)values.ScaleToScreenY(v1.xe + tv2));
        }

        public void ReleaseColor(DrawArea d, int cHalfIdx)
        {
            // Releases cHalfIdx through d.freeColor; the shader holds no colours of its own.
            d.freeColor(cHalfIdx);
        }

    }
}
