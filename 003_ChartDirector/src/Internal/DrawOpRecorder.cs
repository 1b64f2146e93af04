/*
 * Drawing calls append self-delimiting commands to an int buffer: a length word, an op code word,
 * then the arguments. Colors pass through ResolveColor first, so any dynamic color definition a
 * command needs lands in the root recorder's buffer ahead of that command. Connected line segments
 * wait in PolylineBuilder and become one PolyLine or MultiLine command when the next drawing
 * command starts or a replay begins; ShapePathBuilder gathers the segments of a single Shape
 * command. Nested recordings, bitmaps and text runs are kept in a symbol table by id. Dynamic
 * colors are kept as ColorSource objects looked up through the parent chain. The SVG, PDF, raster
 * and dump paths each flush pending work, close the last command, walk the buffer from a start
 * position and use each command's length word to step to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ChartDirector.Internal
{
    /// <summary>
    /// One recorder per DrawArea. A recorder with a parent marks its buffer with SetSubDrawMode and
    /// sends its color definitions to the root. mRenderDepth keeps a recording from being replayed
    /// or dumped while it is already being processed, which stops cycles between symbols.
    /// </summary>
    internal class DrawOpRecorder
    {
        // Op codes of the recorded commands. Codes with the high bit set define colors and are not
        // drawing commands.
        private enum OpCode
        {
            /// <summary>
            /// The argument comments give the order in which each command's words are written and
            /// later read back; the writer and every replay must agree on this order word for word.
            /// </summary>
            SetSize = 0, // width, height, bgColor
            Resize = 1, // width, height
            AffineTransform = 2, // matrix[6], int, int, double
            SetClipRect = 3, // x1, y1, x2, y2
            SetBgColor = 4, // color
            SetBgRoundedClip = 5, // x1, y1, x2, y2, color
            SetBgDropShadow = 6, // 4 ints, color
            Line = 7, // x1, y1, x2, y2, color, width
            PolyLine = 8, // color, width, vertex[]
            /// <summary>
            /// Tag 0 is followed by a color and a width that apply to the points after it. Tag 1 is
            /// followed by two doubles for a point. The command ends where its length word says.
            /// </summary>
            MultiLine = 9, // [style=0, color, width | point=1, x, y] ...
            RoundedRect = 10, // x1, y1, x2, y2, radius, color, edgeColor
            MultiRoundedRect = 11, // x1, y1, x2, y2, 4 radii, 4 colors, edgeColor
            Polygon = 12, // fillColor, edgeColor, xs[], ys[]
            ExactPolygon = 13, // color, xs[], ys[]
            /// <summary>
            /// After the color and the two flags, the rest of the command is a run of segments.
            /// Each segment starts with its PathSegmentKind value (0, 1 or 2), as written by
            /// ShapePathBuilder.
            /// </summary>
            Shape = 14, // color, flag, flag, [Line | Arc | BezierArc segments]
            GouraudShadedTriangle = 15, // x1, y1, v1, x2, y2, v2, x3, y3, v3, color
            /// <summary>
            /// The raster replays treat the pair as a begin/commit bracket. The SVG and PDF replays
            /// turn everything between the two markers into one bitmap through RenderSuperPixels.
            /// </summary>
            BeginSuperPixelMode = 16,
            CommitSuperPixels = 17,

            /// <summary>
            /// textRunsId is a symbol table key for a List&lt;TextRun&gt;; start and end pick the
            /// range of runs to draw.
            /// </summary>
            Text = 18, // textRunsId, start, end, x, y, color

            /// <summary>
            /// Written once per distinct symbol id in this buffer. It must come before every merge
            /// command that uses the id, because replays only fill their per-id caches when they
            /// meet it.
            /// </summary>
            DefineSymbol = 19, // symbolId
            MergeWithScaling = 20, // symbolId, x, y, width, height, alignment
            MergeWithRotation = 21, // symbolId, x, y, angle

            /// <summary>
            /// bitmapId is a symbol table key for an int[] of pixels. Only the width is stored; the
            /// scaled replay takes the height as the array length divided by the width.
            /// </summary>
            MergeBitMap = 22, // bitmapId, width, x, y
            /// <summary>
            /// dataId is a symbol table key for a byte[] holding the encoded image.
            /// </summary>
            LoadStream = 23, // dataId, alignment, x, y

            /// <summary>
            /// Raster replays snapshot the canvas here; EndDynamicLayer later rewinds the buffer to
            /// just before this marker.
            /// </summary>
            InitDynamicLayer = 24,

            /// <summary>
            /// This equals int.MinValue, so only the sign bit is set, and all later codes add a
            /// small offset to it. IsDrawingOp therefore counts this marker as a color definition,
            /// and BeginOp does not flush pending polylines when writing it.
            /// </summary>
            SetSubDrawMode = int.MinValue,
            AdjustBrightness = int.MinValue + 1, // colorId, sourceColor, brightness
            TransformedColor = int.MinValue + 2, // colorId, sourceColor, 6 doubles
            PreciseTransformColor = int.MinValue + 3, // colorId, sourceColor, 6 doubles
            BrushedTextureColor = int.MinValue + 4, // colorId, color, int
            MultiLayerColor = int.MinValue + 5, // colorId, colors[]
            DashLineColor = int.MinValue + 6, // colorId, color, dashPattern
            LinearGradientColor = 7 + int.MinValue, // colorId, x1, y1, x2, y2, periodic, colors[]
            RadialGradientColor = 8 + int.MinValue, // colorId, 4 ints, periodic, colors[]
            AngleGradientColor = 9 + int.MinValue, // colorId, 6 doubles, colors[]
            RelativeLinearGradientColor = 10 + int.MinValue, // colorId, x1, y1, x2, y2, periodic, colors[]
            LightingColor = 11 + int.MinValue, // colorId, color, 4 doubles, flag, lighting[]
            LinearLightingColor = 12 + int.MinValue, // colorId, color, x1, y1, x2, y2, flag, lighting[]
            RadialLightingColor = 13 + int.MinValue, // colorId, color, 4 ints, lighting[]
            RelativeLinearLightingColor = 14 + int.MinValue, // colorId, color, x1, y1, x2, y2, flag, lighting[]
            PatternColor = 15 + int.MinValue, // colorId, offsetX, offsetY, width, height, pixels[]
            PatternColor2 = 16 + int.MinValue, // colorId, offsetX, offsetY, path
            ZoneColor = 17 + int.MinValue, // colorId, flag, position, color1, color2
            RectColor = 18 + int.MinValue // colorId, x1, y1, x2, y2, color
        }

        /// <summary>
        /// Replays of the code shown do not read these three constants.
        /// </summary>
        internal const int CoordinateLimit = 1000000;
        internal const int DefaultStep = 1;
        internal const int UnitScale = 1;
        /// <summary>
        /// All alpha bits set. It is the fill passed for edge-only polygons, the background of the
        /// super-pixel bitmap and the value trimmed off its edges. WriteColor prints it as
        /// Chart.Transparent.
        /// </summary>
        private const int TransparentColor = unchecked((int)0xff000000);
        /// <summary>
        /// Marker for a missing data value in band areas; IsNoValue also treats NaN and infinities
        /// as missing.
        /// </summary>
        private const double NoValue = 1.7E+308;

        /// <summary>
        /// Taken from ChartMath.a() in the constructor. Recorders that merge this one use it as the
        /// key into their symbol tables.
        /// </summary>
        private int mId; // unique id
        private DrawArea mDrawArea; // the owner DrawArea
        /// <summary>
        /// When set, color sources resolve into the root of this chain, and style options are read
        /// from the parent.
        /// </summary>
        private DrawOpRecorder mParent; // the recorder this one forwards to
        /// <summary>
        /// Set only by SwapActiveRecorder. A root recorder with no parent reads style options
        /// through it while it is set.
        /// </summary>
        private DrawOpRecorder mActiveRecorder; // the recorder temporarily used for style options
        private OpStream mCommands; // recorded commands
        /// <summary>
        /// Holds segments that are not yet written; BeginOp flushes it before every drawing
        /// command.
        /// </summary>
        private PolylineBuilder mPathJoin; // joins line segments into polylines
        internal ShapePathBuilder ShapePath;
        /// <summary>
        /// Values are DrawOpRecorder for merged recordings, int[] for bitmaps, byte[] for encoded
        /// images and List&lt;TextRun&gt; for text. Replays cast them by op code.
        /// </summary>
        private Dictionary<int, object> mSymbols; // Symbol table
        /// <summary>
        /// Keyed by the dynamic color value itself, because ResolveColor looks sources up by the
        /// ARGB value the DrawArea returns.
        /// </summary>
        private Dictionary<int, ColorSource> mUpdateableDltColors; // updateable colors
        /// <summary>
        /// Counts nested ResolveColor calls on this recorder. A source that resolves colors which
        /// lead back to itself stops being applied after 10 levels.
        /// </summary>
        private int mDepth; // provide a way to break out of infinite loops
        /// <summary>
        /// The number of mLayer entries when the current dynamic layer began; EndDynamicLayer
        /// removes the entries after it.
        /// </summary>
        private int mInitDynamicLayerResourcePos;
        /// <summary>
        /// -1 at all times except during the ResolveColor call in SetCanvasSize. Positive values
        /// let the relative gradient and lighting calls record absolute coordinates instead.
        /// </summary>
        private int mWidth;
        private int mHeight;
        /// <summary>
        /// Nonzero while this recorder is being rendered or dumped. Nested calls on the same
        /// recorder return early instead of recursing.
        /// </summary>
        private int mRenderDepth;
        /// <summary>
        /// Records the order in which symbols were added, so a dynamic layer can remove exactly the
        /// symbols added after it began. AddSymbol adds a second entry when an id is stored again.
        /// </summary>
        private List<int> mLayer = new List<int>(); // ids of the symbols in the order they are added
        /// <summary>
        /// Write position of the InitDynamicLayer marker, or -1 when no dynamic layer is open.
        /// </summary>
        private int mInitDynamicLayerPtr = -1;
        /// <summary>
        /// The style options set by ParseStyleOptions. Keys are lowercased, and a key given without
        /// '=' has an empty string value.
        /// </summary>
        private Dictionary<string, string> mTmpUpdateableColorMap = new Dictionary<string, string>();
        /// <summary>
        /// Upscaling factor used by the last raster render. RenderRaster compares it with the new
        /// factor before allowing a partial replay.
        /// </summary>
        private double mBoost = 1;

        internal DrawOpRecorder(DrawArea drawArea)
        {
            // The id becomes the symbol table key when another recorder merges this one.
            // DefineSymbol relies on it to write each recording only once per buffer.
            mId = (int)ChartMath.a();

            // The DrawArea owning this recorder.
            mDrawArea = drawArea;

            // A new recorder has no parent and writes no SetSubDrawMode marker until SetParent
            // gives it one.
            mParent = null;
            mActiveRecorder = null;

            // The word array is not created here. OpStream.EnsureCapacity allocates it on the
            // first write.
            mCommands = new OpStream();
            // Both builders keep a reference back to this recorder so they can resolve colors and
            // begin commands in its buffer.
            mPathJoin = new PolylineBuilder(this);
            ShapePath = new ShapePathBuilder(this);

            // The symbol table is a hashtable with the symbol ID as the index. The value can be any
            // object, depending on what type of symbol it is.
            mSymbols = new Dictionary<int, object>();

            // A color gets an entry here when one of the Set... or Draw... color methods registers
            // a ColorSource for it; ResolveColor applies that source each time the color is used.
            mUpdateableDltColors = new Dictionary<int, ColorSource>();

            // Zero nesting depth: ResolveColor applies color sources until this count passes 10.
            mDepth = 0;
            // With -1 the relative gradient and lighting calls record relative commands that
            // replays scale by the canvas size.
            mWidth = -1;
            mHeight = -1;
            // Zero means no render or dump of this recorder is in progress, so the guarded entry
            // points may start one.
            mRenderDepth = 0;
        }

        /// <summary>
        /// Call this before recording anything: the marker is written at the current end of the
        /// buffer and applies to the commands after it.
        /// </summary>
        internal void SetParent(DrawOpRecorder parent)
        {
            mParent = parent;

            // A null parent clears the link and writes no marker. Style lookups and color sources
            // then stay local to this recorder.
            if (mParent != null)
                BeginOp(OpCode.SetSubDrawMode);
        }

        internal void BeginDeferred()
        {
            // From now on, closing a command rewinds the write position to this point. Each newly
            // begun command therefore overwrites the previous one, and replays, which stop at the
            // write position, do not reach it.
            mCommands.BeginDeferredOp();
        }

        internal bool IsDeferred()
        {
            // True once BeginDeferred has been called on this buffer.
            return mCommands.IsDeferredOp();
        }

        private OpStream BeginOp(OpCode code)
        {
            // A pending polyline must land before the new drawing command so the drawing order is
            // kept. Color definitions do not flush, so a dynamic color resolved in the middle of a
            // path does not split that path.
            if (IsDrawingOp(code)) // pending polylines must be written before a drawing command
                mPathJoin.Flush();

            // Returns the buffer so callers can chain the argument writes. The previous command's
            // length is filled in at this point.
            return mCommands.BeginOpCode(code);
        }

        //--------------------------------------------------------------
        // Returns true for drawing commands, false for color definitions.
        //--------------------------------------------------------------
        private bool IsDrawingOp(OpCode code)
        {
            // Only the sign bit survives the mask. Line (7) gives 0 and counts as drawing;
            // LinearGradientColor (int.MinValue + 7) gives int.MinValue and does not.
            return ((code & OpCode.SetSubDrawMode) == 0);
        }

        private int GetArgbColor(int color)
        {
            // Delegates to the DrawArea. Unlike ResolveColor, this does not apply any registered
            // color source.
            return mDrawArea.getARGBColor(color);
        }

        private int[] ResolvePatternColors(int[] colors)
        {
            // Delegates to the DrawArea; used for pattern pixels and multi-layer color lists
            // before they are copied into the buffer.
            return mDrawArea.b(colors);
        }

        private int[] ResolveGradientColors(int[] colors)
        {
            // Delegates to the DrawArea; used for gradient stop arrays before they are written.
            return mDrawArea.c(colors);
        }

        private ColorSource FindColorSource(int color)
        {
            // Stays null when neither this recorder nor any ancestor has registered the color.
            ColorSource rslt;
            // If the color is not defined here, look it up in the parent
            if (!mUpdateableDltColors.TryGetValue(color, out rslt) && mParent != null)
            {
                // The closest registration wins: a color defined both here and in a parent uses
                // this recorder's source.
                return mParent.FindColorSource(color);
            }
            return rslt;
        }

        private DrawOpRecorder GetRoot()
        {
            // Sources apply to the top of the chain, so a definition is written into the outermost
            // buffer whichever nested recorder used the color.
            return (mParent != null) ? mParent.GetRoot() : this;
        }

        /// <summary>
        /// Returns the DrawArea's ARGB value unchanged. The lookup matters only for its side
        /// effect: a matching ColorSource writes its definition commands into the root buffer.
        /// Callers resolve before BeginOp so those definitions come ahead of the command that uses
        /// the color.
        /// </summary>
        private int ResolveColor(int color)
        {
            color = mDrawArea.getARGBColor(color);

            // Sources may resolve further colors, which calls back into this method. Past 10
            // nested levels, the source is skipped and the color is returned without its
            // definition.
            if (mDepth <= 10) // just to protect against infinite recursion
            {
                mDepth++;
                ColorSource source = FindColorSource(color);
                // Apply runs on the root. The root's own depth counter then bounds any chain of
                // sources that resolve each other.
                if (source != null)
                    source.Apply(GetRoot());

                mDepth--;
            }

            return color;
        }

        private int AllocateDynamicColor()
        {
            // Delegates to the DrawArea. ColorScaleSource uses it to get color ids for its raster
            // and brightness stages.
            return mDrawArea.dynamicColor();
        }

        private bool IsDynamicColor(int color)
        {
            // Delegates to the DrawArea. DrawBrushedTexture and DrawRectColor use it to decide
            // whether to register the base color.
            return mDrawArea.g(color);
        }

        internal Stream LoadResource(string path)
        {
            // Delegates to the DrawArea; the caller owns the returned stream.
            return mDrawArea.loadResource(path);
        }

        internal int[] LoadImagePixels(string path, out int width)
        {
            // Delegates to the DrawArea; the pixel row width comes back through the out parameter.
            return mDrawArea.a(path, out width);
        }

        internal int[] DecodeImage(byte[] data, int size, out int width)
        {
            // Delegates to the DrawArea; size is the number of bytes of data to decode, and the
            // width comes back through the out parameter.
            return mDrawArea.a(data, size, out width);
        }

        //--------------------------------------------------------------
        // Set the drawing size. This is called once by each DrawArea only.
        //--------------------------------------------------------------
        internal void SetCanvasSize(int width, int height, int bgColor)
        {
            // The background color may be dynamic and may need the canvas size, so it is resolved
            // while the size is known.
            mWidth = width;
            // For example, with 400 by 300, a relative gradient from (0, 0) to (1, 0.5) applied
            // during the resolve is written as (0, 0) to (400, 150).
            mHeight = height;
            bgColor = ResolveColor(bgColor);
            // Width and height go back to -1 so gradients recorded after this point keep relative
            // coordinates and are scaled at replay.
            mWidth = -1;
            mHeight = -1;
            // The resolved ARGB color is what gets stored, so replays never need the color
            // sources.
            BeginOp(OpCode.SetSize).WriteIntTriple(width, height, bgColor);
        }

        internal void ResizeCanvas(int width, int height)
        {
            // Only the scaled raster replay multiplies these by the boost; the other replays pass
            // them unchanged.
            BeginOp(OpCode.Resize).WriteIntPair(width, height);
        }

        internal void ApplyAffineTransform(double m0, double m1, double m2, double m3, double m4, double m5, int extra1, int extra2, double extra3)
        {
            // Six matrix values, two ints and a double, written in that order. All replays, the
            // upscaled raster one included, pass all nine values unchanged.
            BeginOp(OpCode.AffineTransform).WriteDoubleTriple(m0, m1, m2).WriteDoubleTriple(m3, m4, m5).WriteInt(extra1).WriteInt(extra2).WriteDouble(extra3);
        }

        internal void SetClipRect2(int x1, int y1, int x2, int y2)
        {
            // Integer corners. The scaled raster replay scales each of the four values separately.
            BeginOp(OpCode.SetClipRect).WriteIntQuad(x1, y1, x2, y2);
        }

        internal void SetBackgroundColor(int color)
        {
            // Resolving first records any dynamic definition ahead of SetBgColor.
            color = ResolveColor(color);
            BeginOp(OpCode.SetBgColor).WriteInt(color);
        }

        //--------------------------------------------------------------
        // Merge with another recording, scaling it if necessary.
        //--------------------------------------------------------------
        internal void MergeRecordedScaled(DrawOpRecorder symbol, int x, int y, int width, int height, int alignment)
        {
            // This writes a DefineSymbol command only the first time the id appears in this
            // buffer. The definition therefore always precedes the first merge that references it.
            int tmp = DefineSymbol(symbol);
            // Alignment goes last. The scaled raster replay scales the position and size but never
            // the alignment.
            BeginOp(OpCode.MergeWithScaling).WriteIntTriple(tmp, x, y).WriteIntTriple(width, height, alignment);
        }

        //--------------------------------------------------------------
        // Merge with another recording, rotating it.
        //--------------------------------------------------------------
        internal void MergeRecordedRotated(DrawOpRecorder symbol, double x, double y, double angle)
        {
            // Same symbol handling as MergeRecordedScaled; the angle stays unscaled in every
            // replay.
            int tmp = DefineSymbol(symbol);
            // Position and angle are doubles, unlike the integer placement of the scaled merge.
            BeginOp(OpCode.MergeWithRotation).WriteInt(tmp).WriteDoubleTriple(x, y, angle);
        }

        internal void MergeBitmap(int[] pixels, int width, int x, int y)
        {
            // Each call gets a fresh key, so the same array merged twice is stored twice.
            int tmp_id = (int)ChartMath.a();
            // The array is stored by reference and read only at replay, so later changes by the
            // caller show up in the output.
            AddSymbol(tmp_id, (object)pixels);

            // Only the width is stored. For example, a 600-entry array with width 30 is treated by
            // the scaled replay as 20 rows.
            BeginOp(OpCode.MergeBitMap).WriteIntQuad(tmp_id, width, x, y);
        }

        //--------------------------------------------------------------
        // Symbol - reference to another recording
        //--------------------------------------------------------------
        private int DefineSymbol(DrawOpRecorder symbol)
        {
            // The key is the symbol's own id. Merging one recording several times produces one
            // definition, and each merge command reuses it.
            if (!mSymbols.ContainsKey(symbol.mId))
            {
                // First time encountered this symbol
                BeginOp(OpCode.DefineSymbol).WriteInt(symbol.mId);
                // The recorder is stored by reference, so commands added to the symbol before this
                // buffer is replayed are included.
                AddSymbol(symbol.mId, (object)symbol);
            }
            // The merge commands write this id, and replays use it to find the render made at the
            // definition.
            return symbol.mId;
        }

        //--------------------------------------------------------------
        // Add symbol to table
        //--------------------------------------------------------------
        private void AddSymbol(int id, object value)
        {
            // A repeated id replaces the stored value, while mLayer gains another entry for it.
            mSymbols[id] = value;
            // EndDynamicLayer reads this order to remove entries added after a layer began.
            mLayer.Add(id);
        }

        internal void DrawLine(double x1, double y1, double x2, double y2, int color, int width)
        {
            // Resolving before BeginOp puts any dynamic definition ahead of the line; BeginOp then
            // flushes a pending polyline ahead of it as well.
            color = ResolveColor(color);
            // Coordinates are doubles and width an int. The scaled raster replay scales all five
            // values.
            BeginOp(OpCode.Line).WriteDoubleQuad(x1, y1, x2, y2).WriteIntPair(color, width);
        }

        internal void FlushPolyline()
        {
            // Ends the current path at once instead of waiting for the next drawing command or
            // replay.
            mPathJoin.Flush();
        }

        internal void AddLineSegment(double x1, double y1, double x2, double y2, int width)
        {
            // Starts a new path. Pending segments are flushed, and this segment becomes the
            // uncolored first segment of the next polyline. Flushed on its own, it writes nothing:
            // at least one colored segment has to follow.
            mPathJoin.AddSegment(x1, y1, x2, y2, width);
        }

        internal void AddColoredSegment(double x1, double y1, double x2, double y2, int color, int width)
        {
            // Resolving happens before the segment is queued. Only a non-drawing definition can be
            // written at this point, so the open path is not flushed.
            color = ResolveColor(color);
            // The segment joins the open path only if x1, y1 equals the path's last point;
            // otherwise the path is flushed and a new one starts.
            mPathJoin.AddSegmentWithColor(x1, y1, x2, y2, color, width);
        }

        internal void DrawRoundedRect(double x1, double y1, double x2, double y2, int r1, int r2, int r3, int r4, int c1, int c2,
            int c3, int c4, int edgeColor)
        {
            // All five colors are resolved before any command is begun. For example, radius 8 at
            // all four corners with one fill color shrinks 13 values to RoundedRect's radius,
            // color and edge color; any difference keeps MultiRoundedRect with all four radii and
            // colors.
            c1 = ResolveColor(c1);
            c2 = ResolveColor(c2);
            c3 = ResolveColor(c3);
            c4 = ResolveColor(c4);
            edgeColor = ResolveColor(edgeColor);

            //--test if all corners are the same radius
            bool radius_are_same = ((r1 == r2) && (r2 == r3) && (r3 == r4));

            //--test if all corners have the same color
            bool colors_same = ((c1 == c2) && (c2 == c3) && (c3 == c4));

            //--can use roundedRect
            if (radius_are_same && colors_same)
                BeginOp(OpCode.RoundedRect).WriteDoubleQuad(x1, y1, x2, y2).WriteIntTriple(r1, c1, edgeColor);
            else
                BeginOp(OpCode.MultiRoundedRect).WriteDoubleQuad(x1, y1, x2, y2).WriteIntQuad(r1, r2, r3, r4).WriteIntQuad(c1, c2, c3, c4).WriteInt(edgeColor);
        }

        internal void SetRoundedBackgroundClip(int x1, int y1, int x2, int y2, int color)
        {
            // Resolved first so any dynamic definition precedes the clip command.
            color = ResolveColor(color);
            // Integer corners followed by the color. The scaled raster replay scales the corners
            // but not the color.
            BeginOp(OpCode.SetBgRoundedClip).WriteIntQuad(x1, y1, x2, y2).WriteInt(color);
        }

        internal void SetBackgroundDropShadow(int param, int offsetX, int offsetY, int radius, int color)
        {
            // The color alone goes through ResolveColor; param and the offsets are written as
            // given.
            color = ResolveColor(color);
            // The scaled raster replay scales the offsets and radius but passes param unchanged.
            BeginOp(OpCode.SetBgDropShadow).WriteIntQuad(param, offsetX, offsetY, radius).WriteInt(color);
        }

        internal void DrawPolygon(double[] xs, double[] ys, int fillColor, int edgeColor)
        {
            // Both colors are resolved before BeginOp, fill first, so their definitions come in
            // that order.
            fillColor = ResolveColor(fillColor);
            edgeColor = ResolveColor(edgeColor);
            // Each array gets its own length word. Replays pair xs[i] with ys[i], so callers pass
            // arrays of equal length.
            BeginOp(OpCode.Polygon).WriteIntPair(fillColor, edgeColor).WriteDoubleArray(xs).WriteDoubleArray(ys);
        }

        internal void DrawExactPolygon(double[] xs, double[] ys, int color)
        {
            // One color only. Vector replays pass TransparentColor as the fill and this color in
            // the edge position.
            color = ResolveColor(color);
            // The raster replays pass the color alone to canvas.a, without the transparent fill
            // argument.
            BeginOp(OpCode.ExactPolygon).WriteInt(color).WriteDoubleArray(xs).WriteDoubleArray(ys);
        }

        internal void DrawGouraudTriangle(double x1, double y1, double v1, double x2,
            double y2, double v2, double x3, double y3, double v3, int color)
        {
            // Resolved before BeginOp, like the other drawing commands.
            color = ResolveColor(color);
            // Each vertex carries a value v after its coordinates. The scaled raster replay scales
            // the six coordinates but leaves the three values alone.
            BeginOp(OpCode.GouraudShadedTriangle).WriteDoubleTriple(x1, y1, v1).WriteDoubleTriple(x2, y2, v2).WriteDoubleTriple(x3, y3, v3).WriteInt(color);
        }

        internal void BeginSuperPixels()
        {
            // Vector replays rasterize everything from here to the matching commit, so each begin
            // needs a later CommitSuperPixels2 call.
            BeginOp(OpCode.BeginSuperPixelMode);
        }

        internal void CommitSuperPixels2()
        {
            // Closes the section opened by BeginSuperPixels; the raster replays call canvas.m()
            // here.
            BeginOp(OpCode.CommitSuperPixels);
        }

        internal void DrawStreamImage(byte[] data, int alignment, int x, int y)
        {
            // A fresh key for each call; the encoded bytes are stored by reference and decoded
            // only at replay.
            int tmp_id = (int)ChartMath.a();
            AddSymbol(tmp_id, (object)data);

            // Only the key, alignment and position enter the buffer. The scaled raster replay
            // scales x and y.
            BeginOp(OpCode.LoadStream).WriteIntQuad(tmp_id, alignment, x, y);
        }

        internal void SetBrightnessColor(int id, int color, double brightness)
        {
            // Nothing is written yet. BrightnessColorSource writes AdjustBrightness when the id is
            // first resolved, and again whenever its resolved base color changes.
            mUpdateableDltColors[id] = new BrightnessColorSource(id, color, brightness);
        }

        internal void SetDashLineColor(int id, int color, int dashPattern)
        {
            // Registered only. DashLineColorSource writes DashLineColor on the first resolve and
            // whenever the resolved base color changes.
            mUpdateableDltColors[id] = new DashLineColorSource(id, color, dashPattern);
        }

        internal void SetRotatedGradient(int id, int[] colors, double angle, double scale, double offset)
        {
            // The stop colors are resolved once, here, and kept in the source.
            colors = ResolveGradientColors(colors);
            // Registered only. The source writes a relative linear gradient on every resolve of
            // the id.
            mUpdateableDltColors[id] = new RotatedGradientSource(id, colors, angle, scale, offset);
        }

        internal void DrawLinearGradient(int id, double x1, double y1, double x2, double y2, int[] colors, bool periodic)
        {
            // Resolved stops are copied into the command; periodic is written as a 0 or 1 word.
            colors = ResolveGradientColors(colors);
            BeginOp(OpCode.LinearGradientColor).WriteInt(id).WriteDoubleQuad(x1, y1, x2, y2).WriteBool(periodic).WriteIntArray(colors);
            // Dropping any registered source afterwards means later resolves of this id write
            // nothing more.
            mUpdateableDltColors.Remove(id);
        }

        /// <summary>
        /// Coordinates are fractions of the canvas: (0, 0) to (1, 0) spans the full width along the
        /// top edge.
        /// </summary>
        internal void DrawRelativeLinearGradient(int id, double x1, double y1, double x2, double y2, int[] colors, bool periodic)
        {
            // If possible, we use absolute coordinates in order to reduce the dynamic layer overhead
            if (mWidth > 0 && mHeight > 0)
                DrawLinearGradient(id, x1 * mWidth, y1 * mHeight, x2 * mWidth, y2 * mHeight, colors,
                    periodic);
            else
            {
                // Without the canvas size, we record the relative coordinates for now
                mUpdateableDltColors.Remove(id);
                // Replays multiply x by their canvas width and y by their height while decoding
                // this form.
                BeginOp(OpCode.RelativeLinearGradientColor).WriteInt(id)
                    .WriteDoubleQuad(x1, y1, x2, y2).WriteBool(periodic).WriteIntArray(colors);
            }
        }

        internal void DrawRadialGradient(int id, int cx, int cy, int rx, int ry, int[] colors, bool periodic)
        {
            // Removing a registered source stops later resolves from re-recording a different
            // definition for this id.
            mUpdateableDltColors.Remove(id);
            // Stops are resolved just before they are written.
            colors = ResolveGradientColors(colors);
            // Center and radii are ints. The scaled raster replay scales all four of them.
            BeginOp(OpCode.RadialGradientColor).WriteInt(id).WriteIntQuad(cx, cy, rx, ry).WriteBool(periodic).WriteIntArray(colors);
        }

        internal void DrawAngleGradient(int id, double cx, double cy, double angle1, double angle2, double rx, double ry, int[] colors)
        {
            // Any registered source for the id is dropped, as for the radial gradient.
            mUpdateableDltColors.Remove(id);
            colors = ResolveGradientColors(colors);
            // Six doubles then the stops. The scaled raster replay scales the center and radii but
            // leaves both angles unchanged.
            BeginOp(OpCode.AngleGradientColor).WriteInt(id).WriteDoubleQuad(cx, cy, angle1, angle2).WriteDoublePair(rx, ry).WriteIntArray(colors);
        }

        internal void SetTransformedColor(int id, int color, double m0, double m1, double m2, double m3,
            double m4, double m5)
        {
            // Registering the base color means each later use of this id also applies the base
            // color's own source.
            mUpdateableDltColors[id] = new SolidColorSource(color);

            // The transform command itself is written now, with the color as given.
            DrawTransformedColor(id, color, m0, m1, m2, m3, m4, m5);
        }

        internal void DrawTransformedColor(int id, int color, double m0, double m1, double m2, double m3,
            double m4, double m5)
        {
            // Writes without resolving the color or touching registrations.
            // ColorScaleSource.DrawScaled calls it directly with its raster color as the source.
            BeginOp(OpCode.TransformedColor).WriteIntPair(id, color).WriteDoubleTriple(m0, m1, m2).WriteDoubleTriple(m3, m4, m5);
        }

        internal void DrawPreciseTransformColor(int id, int color, double m0, double m1, double m2, double m3, double m4, double m5)
        {
            // Unlike DrawTransformedColor, the source color is resolved first and any registered
            // source for the id is dropped.
            color = ResolveColor(color);
            mUpdateableDltColors.Remove(id);
            // Same layout as TransformedColor. The raster replays decode both together but send
            // them to different canvas methods.
            BeginOp(OpCode.PreciseTransformColor).WriteIntPair(id, color).WriteDoubleTriple(m0, m1, m2).WriteDoubleTriple(m3, m4, m5);
        }

        internal void DrawPatternColor(int id, int[] pixels, int width, int height, int offsetX, int offsetY)
        {
            // Drops any registration before the pattern is written.
            mUpdateableDltColors.Remove(id);

            // The pixel colors are resolved as one array.
            pixels = ResolvePatternColors(pixels);

            // Width and height let replays reshape the flat array. The scaled raster replay
            // resamples it when the scaled size differs.
            BeginOp(OpCode.PatternColor).WriteIntTriple(id, offsetX, offsetY).WriteIntPair(width, height).WriteIntArray(pixels);
        }

        internal void DrawTexturePattern(int id, string path, int offsetX, int offsetY)
        {
            // Drops any registration before the pattern is written.
            mUpdateableDltColors.Remove(id);

            // Only the path is recorded, packed by WriteString. The image is loaded from the path
            // at replay.
            BeginOp(OpCode.PatternColor2).WriteIntTriple(id, offsetX, offsetY).WriteString(path);
        }

        internal void DrawLightingColor(int id, int[] lighting, int color, double angle, double cx, double cy, double radius, bool flag)
        {
            // The base color is registered so resolving this id later also applies the base
            // color's source. The lighting array is written as plain ints.
            mUpdateableDltColors[id] = new SolidColorSource(color);

            // The four doubles follow the color. The scaled raster replay scales the last three
            // and passes the first unchanged.
            BeginOp(OpCode.LightingColor).WriteIntPair(id, color).WriteDoubleQuad(angle, cx, cy, radius).WriteBool(flag).WriteIntArray(lighting);
        }

        internal void DrawLinearLightingColor(int id, int[] lighting, int color, double x1, double y1, double x2, double y2, bool flag)
        {
            // Same registration as DrawLightingColor.
            mUpdateableDltColors[id] = new SolidColorSource(color);

            // Absolute end points; DrawRelativeLinearLighting converts to this form when the
            // canvas size is known.
            BeginOp(OpCode.LinearLightingColor).WriteIntPair(id, color).WriteDoubleQuad(x1, y1, x2, y2).WriteBool(flag).WriteIntArray(lighting);
        }

        internal void SetTransformedGradientColor(int id, int[] lighting, int color, double angle, double scale, double offset)
        {
            // Registered only. TransformedGradientSource writes relative linear lighting on every
            // resolve.
            mUpdateableDltColors[id] = new TransformedGradientSource(id, lighting, color, angle, scale, offset);
        }

        /// <summary>
        /// Like DrawRelativeLinearGradient, but the base color is registered in both branches.
        /// </summary>
        internal void DrawRelativeLinearLighting(int id, int[] lighting, int color, double x1, double y1, double x2, double y2, bool flag)
        {
            // If possible, we use absolute coordinates in order to reduce the dynamic layer overhead
            if (mWidth > 0 && mHeight > 0)
                DrawLinearLightingColor(id, lighting, color, x1 * mWidth, y1 * mHeight, x2 * mWidth, y2 * mHeight,
                    flag);
            else
            {
                // Without the canvas size, we record the relative coordinates for now
                mUpdateableDltColors[id] = new SolidColorSource(color);

                // Relative end points. Replays multiply them by the canvas width and height.
                BeginOp(OpCode.RelativeLinearLightingColor).WriteIntPair(id, color).WriteDoubleQuad(x1, y1, x2, y2).WriteBool(flag).WriteIntArray(lighting);
            }
        }

        internal void DrawRadialLighting(int id, int[] lighting, int color, int cx, int cy, int rx, int ry)
        {
            // Same registration as the other lighting calls.
            mUpdateableDltColors[id] = new SolidColorSource(color);

            // Integer center and radii. The scaled raster replay scales all four.
            BeginOp(OpCode.RadialLightingColor).WriteIntPair(id, color).WriteIntQuad(cx, cy, rx, ry).WriteIntArray(lighting);
        }

        internal void DrawBrushedTexture(int id, int color, int param)
        {
            // GetArgbColor rather than ResolveColor, so the base color's own source is not applied
            // at this point.
            color = GetArgbColor(color);
            // A dynamic base gets a registration so later resolves of this id apply it. Otherwise
            // an earlier registration for the id is dropped.
            if (IsDynamicColor(color))
                mUpdateableDltColors[id] = new SolidColorSource(color);
            else
                mUpdateableDltColors.Remove(id);

            // The texture parameter is written as given; no replay scales it.
            BeginOp(OpCode.BrushedTextureColor).WriteIntTriple(id, color, param);
        }

        internal void DrawMultiLayerColor(int id, int[] colors)
        {
            // Every layer color is resolved as one array before it is stored.
            colors = ResolvePatternColors(colors);

            // Resolving this id later resolves every layer color in turn.
            mUpdateableDltColors[id] = new SolidColorSource(colors);

            // The raster replays pass the array to canvas.a; SVG and PDF read it and produce
            // nothing.
            BeginOp(OpCode.MultiLayerColor).WriteInt(id).WriteIntArray(colors);
        }

        internal void SetZoneColor(int id, global::AxisScale scale, double value, int color1, int color2)
        {
            // Registered only. The source reads the axis scale on its first resolve, not now.
            mUpdateableDltColors[id] = new ZoneColorSource(id, scale, value, color1, color2);
        }

        internal void DrawRectColor(int id, double x1, double y1, double x2, double y2, int color)
        {
            // Same color handling as DrawBrushedTexture.
            color = GetArgbColor(color);
            if (IsDynamicColor(color))
                mUpdateableDltColors[id] = new SolidColorSource(color);
            else
                mUpdateableDltColors.Remove(id);

            // The raster replays pass the rectangle and color on. SVG and PDF read them and
            // produce nothing.
            BeginOp(OpCode.RectColor).WriteInt(id).WriteDoubleQuad(x1, y1, x2, y2).WriteInt(color);
        }

        internal void SetSteppedColor(int id, global::AxisScale scale, double[] steps)
        {
            // Registered only. The gradient is built on the first resolve, using the axis scale as
            // it is then.
            mUpdateableDltColors[id] = new SteppedColorSource(id, scale, steps);
        }

        internal void SetColorScale(int id, IColorMapper mapper)
        {
            // Registered only. The gradient raster is built on the first resolve or the first
            // UpdateColorScale.
            mUpdateableDltColors[id] = new ColorScaleSource(id, mapper);
        }

        internal void UpdateColorScale(int id, double a, double b, double c, double brightness)
        {
            // The lookup walks the parent chain, but DrawScaled writes into this recorder.
            ColorSource tmp = FindColorSource(id);
            // The cast expects a ColorScaleSource from SetColorScale; another source type under
            // this id throws InvalidCastException. An id with no source does nothing.
            if (tmp != null)
                ((ColorScaleSource)tmp).DrawScaled(this, a, b, c, brightness);
        }

        //--------------------------------------------------------------
        // Fill the area between two lines, changing color where the lines cross.
        //--------------------------------------------------------------
        internal void DrawBandArea(bool swapXY, LineObj line1, LineObj line2, int color1, int color2, int altColor1, int altColor2,
            int offsetX, int offsetY, int count, int limit)
        {
            //--- allocate colors ---
            color1 = ResolveColor(color1);
            // Both colors are resolved before the count check, so their definitions are recorded
            // even when there are no points.
            color2 = ResolveColor(color2);

            // Zero or negative counts draw nothing.
            if (count <= 0)
                return;

            // Snapshots of both lines' values, so later passes and DrawBandSegment read arrays
            // rather than the line objects.
            double[] ys1 = new double[count];
            double[] ys2 = new double[count];
            int[] colors = new int[count];
            int start;
            for (int jj = 0; jj < count; ++jj)
            {
                // Missing values are copied as they are and handled in the next pass.
                ys1[jj] = line1.getY(jj);
                ys2[jj] = line2.getY(jj);
                // The same for every index. When either line's lf is set, the alt pair is used
                // throughout.
                bool alt = (line1.lf || line2.lf);
                colors[jj] = (ys2[jj] >= ys1[jj]) ? (alt ? altColor1 : color1) :
                    (alt ? altColor2 : color2);
            }
            start = 0;
            // Runs break at missing values and at color changes. For example, ys1 = 5, 5, 5, 5 and
            // ys2 = 6, 7, 4, 3 give c1, c1, c2, c2, so points 0 and 1 are drawn in c1 and points 2
            // and 3 in c2.
            for (int jj = 0; jj < count; ++jj)
            {
                // A missing value in either line makes the whole point a gap.
                bool gap = (IsNoValue(ys1[jj]) || IsNoValue(ys2[jj]));
                if (gap || ((jj > 0) && (colors[jj - 1] != colors[jj])))
                {
                    // Each finished run takes the color of its last point.
                    if (start < jj)
                        DrawBandSegment(swapXY, start, jj, ys1, ys2, colors[jj - 1], offsetX, offsetY, count, limit);
                    // A gap point belongs to neither run. After a color change, the new run starts
                    // at the point itself, and the extension points of both runs reach toward the
                    // crossing between them.
                    start = gap ? (jj + 1) : jj;
                }
            }
            // The final run ends at count and uses the last point's color.
            if (start < count)
                DrawBandSegment(swapXY, start, count, ys1, ys2, colors[count - 1], offsetX, offsetY, count, limit);
        }

        private bool IsNoValue(double value)
        {
            // Only exact equality with NoValue counts. NaN and both infinities also mark a value
            // as missing.
            return ((value == NoValue) || double.IsNaN(value) || double.IsInfinity(value));
        }

        private void DrawBandSegment(bool swapXY, int start, int end, double[] ys1, double[] ys2, int color, int offsetX, int offsetY,
            int count, int limit)
        {
            double[] v = new double[end - start + 2];
            double[] w = new double[v.Length];
            double[] x = new double[v.Length];
            int jj = 0;
            v[jj] = start;
            w[jj] = ys1[start];
            x[jj] = ys2[start];
            // Measures how far back toward the previous point the two lines meet. A missing
            // neighbor, or a start of 0, gives -1 unless the lines already meet here.
            double startFraction = CrossingFraction(w[jj], x[jj], ((start > 0) ? ys1[start - 1] : NoValue), ((start > 0) ? ys2[start - 1] : NoValue));
            if (startFraction >= 0)
            {
                // When both lines are flat on both sides of the start, the band extends half a
                // step back at the same heights.
                if (IsFlatAt(start - 1, ys1) && IsFlatAt(start - 1, ys2) && IsFlatAt(start + 1, ys1) && IsFlatAt(start + 1, ys2))
                    v[jj] -= 0.5;
                else if (start > 0)
                {
                    v[jj] -= startFraction;
                    x[jj] += startFraction * (ys2[start - 1] - ys2[start]);
                    w[jj] = x[jj];
                }
            }
            else
            {
                // With no crossing, the band extends half a step back along each line's slope. For
                // example, ys1[start] = 10 after 14 gives slope -4, so w becomes 10 + 2 = 12.
                v[jj] -= 0.5;
                w[jj] -= 0.5 * BackwardSlope(start, ys1);
                x[jj] -= 0.5 * BackwardSlope(start, ys2);
            }

            jj++;
            // The real points of the run fill the entries between the two extra ones.
            for (int ii = start; ii < end; ++ii)
            {
                v[jj] = ii;
                w[jj] = ys1[ii];
                x[jj] = ys2[ii];
                jj++;
            }
            // The end point starts as a copy of the run's last point, then gets the same treatment
            // as the start, facing forward.
            v[jj] = end - 1;
            w[jj] = ys1[end - 1];
            x[jj] = ys2[end - 1];
            double endFraction = CrossingFraction(w[jj], x[jj],
                ((end < ys1.Length) ? ys1[end] : NoValue),
                ((end < ys2.Length) ? ys2[end] : NoValue));
            if (endFraction >= 0)
            {
                // Flat on both sides of the end: extend half a step forward.
                if (IsFlatAt(end - 1, ys1) && IsFlatAt(end - 1, ys2) && IsFlatAt(end + 1, ys1) && IsFlatAt(
                    end + 1, ys2))
                    v[jj] += 0.5;
                else if (end < ys2.Length)
                {
                    v[jj] += endFraction;
                    x[jj] += endFraction * (ys2[end] - ys2[end - 1]);
                    w[jj] = x[jj];
                }
            }
            else
            {
                // With no crossing, extend half a step forward along each line's slope.
                v[jj] += 0.5;
                w[jj] += 0.5 * ForwardSlope(end - 1, ys1);
                x[jj] += 0.5 * ForwardSlope(end - 1, ys2);
            }

            // jj now holds the number of entries filled, which is always end - start + 2.
            jj++;
            // Both lines pass through ChartMath.c with 0.5 and limit - 0.5, then shift by offsetY.
            double upper = limit - 0.5;
            for (int kk = 0; kk < jj; ++kk)
            {
                // Only the x positions take offsetX.
                v[kk] += offsetX;
                w[kk] = ChartMath.c(0.5, w[kk], upper) + offsetY;
                x[kk] = ChartMath.c(0.5, x[kk], upper) + offsetY;
            }
            // Each line gets its own copy of the x positions, because SimplifyPath receives and
            // works on the x array passed with each y array.
            double[] v2 = (double[])v.Clone();
            // The returned counts say how many leading entries of each pair of arrays are used;
            // 0.3 is passed to both calls.
            int count1 = ChartHelpers.SimplifyPath(v, w, 0, jj - 1, 0.3);
            int count2 = ChartHelpers.SimplifyPath(v2, x, 0, jj - 1, 0.3);
            double[] polyX = new double[count1 + count2];
            double[] polyY = new double[polyX.Length];
            Array.Copy(v, 0, polyX, 0, count1);
            Array.Copy(w, 0, polyY, 0, count1);
            int pos = polyX.Length - 1;
            for (int kk = 0; kk < count2; ++kk)
            {
                polyX[pos] = v2[kk];
                polyY[pos] = x[kk];
                pos--;
            }
            // swapXY exchanges the coordinate arrays before recording. The band color goes in the
            // edge position, with TransparentColor as the fill.
            if (swapXY)
                DrawPolygon(polyY, polyX, TransparentColor, color);
            else
                DrawPolygon(polyX, polyY, TransparentColor, color);
        }

        private double BackwardSlope(int index, double[] values)
        {
            // Difference to the previous value, or to the next one when there is none before. The
            // result is 0 when neither neighbor exists. Only NoValue counts as missing here.
            double prev = (index > 0) ? values[index - 1] : NoValue;
            if (prev != NoValue)
                return values[index] - prev;
            double next = ((index + 1) < values.Length) ? values[index + 1] : NoValue;
            if (next != NoValue)
                return next - values[index];
            return 0;
        }

        private double ForwardSlope(int index, double[] values)
        {
            // Mirrors BackwardSlope, preferring the next value.
            double next = ((index + 1) < values.Length) ? values[index + 1] : NoValue;
            if (next != NoValue)
                return next - values[index];
            double prev = (index > 0) ? values[index - 1] : NoValue;
            if (prev != NoValue)
                return values[index] - prev;
            return 0;
        }

        /// <summary>
        /// Returns 0 when the lines meet at this point, 1 when they meet at the neighbor, and -1
        /// when the neighbor is missing or the lines keep their order. Otherwise the result is the
        /// fraction of the way to the neighbor where y1 - y2 reaches zero.
        /// </summary>
        private double CrossingFraction(double y1, double y2, double nextY1, double nextY2)
        {
            if (y1 == y2)
                return 0;
            if ((nextY1 == NoValue) || (nextY2 == NoValue))
                return -1;
            if (nextY1 == nextY2)
                return 1;
            // For example, y1 = 2, y2 = 4 with neighbors 5 and 3 gives (2 - 4) / (3 - 5 + 2 - 4) =
            // 0.5, halfway.
            if (((y1 > y2) && (nextY1 < nextY2)) || ((y1 < y2) && (nextY1 > nextY2)))
                return (y1 - y2) / (nextY2 - nextY1 + y1 - y2);
            return -1;
        }

        private bool IsFlatAt(int index, double[] values)
        {
            // Compares values[index] with values[index - 1] within 1E-06. Index 0 and any index
            // past the end count as not flat.
            return (index < values.Length) && (index >= 1) && (Math.Abs(values[index] - values[index - 1]) <= 1E-06);
        }

        private string SkipOpDescription(string message, int code, OpStream ops)
        {
            // RemainingOpBytes counts 4-byte words, which is why the message multiplies by 4.
            string s = message + " " + code.ToString() + ", skipping " + (ops.RemainingOpBytes() * 4).ToString() + " bytes";
            // Consumes every remaining word of the command, so the caller's extra-bytes check
            // finds nothing and SkipOp lands on the next command.
            while (ops.RemainingOpBytes() > 0)
                ops.ReadInt();
            return s;
        }

        //--------------------------------------------------------------
        // Write the recording as SVG
        //--------------------------------------------------------------
        internal void ExportToStream(Stream output)
        {
            // A null result means this recorder is already being rendered, and nothing is written.
            SvgCanvas rslt = RenderSvgGuarded((SvgCanvas)null);
            if (rslt != null)
                rslt.WriteSvg(output);
        }

        private SvgCanvas RenderSvgGuarded(SvgCanvas parent)
        {
            // used to avoid infinite loop
            if (mRenderDepth > 0)
                return null;

            // The counter belongs to this recorder. A symbol that contains itself, directly or
            // through others, returns null at the inner level instead of recursing.
            mRenderDepth++;
            SvgCanvas rslt = RenderSvg(parent);
            mRenderDepth--;
            return rslt;
        }

        private SvgCanvas RenderSvg(SvgCanvas parent)
        {
            // Send command
            mPathJoin.Flush();
            // Writes the length of the last command. Without it that length word stays 0, and
            // SkipOp would never move past it.
            mCommands.EndOp();

            // The parent is the enclosing SVG when this recorder renders as a symbol, and null at
            // the top level.
            SvgCanvas rslt = new SvgCanvas(this, parent);

            // Holds one render per DefineSymbol, so every merge of an id reuses it.
            Dictionary<int, SvgCanvas> symbolTable = new Dictionary<int, SvgCanvas>();
            // Each SVG export replays the whole buffer from the first command.
            mCommands.SeekRead(0);
            while (mCommands.HasMoreOps()) // while more to read
            {
                // The first word is always the command
                OpCode op = mCommands.ReadOpCode();
                // Every case reads exactly the words its writer wrote, in the same order.
                switch (op)
                {
                    case OpCode.SetSize:
                        {
                            int width = mCommands.ReadInt();
                            int height = mCommands.ReadInt();
                            int bgColor = mCommands.ReadInt();
                            rslt.StartCanvas(width, height, bgColor);
                            break;
                        }
                    case OpCode.Resize:
                        {
                            int width = mCommands.ReadInt();
                            int height = mCommands.ReadInt();
                            rslt.ScaleTo(width, height);
                            break;
                        }
                    case OpCode.AffineTransform:
                        {
                            double m0 = mCommands.ReadDouble();
                            double m1 = mCommands.ReadDouble();
                            double m2 = mCommands.ReadDouble();
                            double m3 = mCommands.ReadDouble();
                            double m4 = mCommands.ReadDouble();
                            double m5 = mCommands.ReadDouble();
                            int extra1 = mCommands.ReadInt();
                            int extra2 = mCommands.ReadInt();
                            double extra3 = mCommands.ReadDouble();
                            rslt.ApplyMatrix(m0, m1, m2, m3, m4, m5, extra1, extra2, extra3);
                            break;
                        }
                    case OpCode.SetClipRect:
                        {
                            int x1 = mCommands.ReadInt();
                            int y1 = mCommands.ReadInt();
                            int x2 = mCommands.ReadInt();
                            int y2 = mCommands.ReadInt();
                            rslt.SetClipRect(x1, y1, x2, y2);
                            break;
                        }
                    case OpCode.SetBgColor:
                        {
                            int color = mCommands.ReadInt();
                            rslt.ResetCanvas(color);
                            break;
                        }
                    case OpCode.SetBgRoundedClip:
                        {
                            int x1 = mCommands.ReadInt();
                            int y1 = mCommands.ReadInt();
                            int x2 = mCommands.ReadInt();
                            int y2 = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            rslt.ApplyClipPath(x1, y1, x2, y2, color);
                            break;
                        }
                    case OpCode.SetBgDropShadow:
                        {
                            int param = mCommands.ReadInt();
                            int offsetX = mCommands.ReadInt();
                            int offsetY = mCommands.ReadInt();
                            int radius = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            rslt.ApplyDropShadow(param, offsetX, offsetY, radius, color);
                            break;
                        }
                    case OpCode.Line:
                        {
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            int color = mCommands.ReadInt();
                            int width = mCommands.ReadInt();
                            rslt.DrawLine(x1, y1, x2, y2, color, width);
                            break;
                        }
                    case OpCode.Polygon:
                        {
                            int fillColor = mCommands.ReadInt();
                            int edgeColor = mCommands.ReadInt();
                            double[] vert_x = mCommands.ReadDoubleArray();
                            double[] vert_y = mCommands.ReadDoubleArray();
                            rslt.FillPolygon(vert_x, vert_y, fillColor, edgeColor);
                            break;
                        }
                    case OpCode.ExactPolygon:
                        {
                            int color = mCommands.ReadInt();
                            double[] vert_x = mCommands.ReadDoubleArray();
                            double[] vert_y = mCommands.ReadDoubleArray();
                            rslt.FillPolygon(vert_x, vert_y, TransparentColor, color);
                            break;
                        }
                    case OpCode.RoundedRect:
                        {
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            int radius = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            int edgeColor = mCommands.ReadInt();
                            rslt.DrawRoundedRect(x1, y1, x2, y2, radius, radius, radius, radius, color, color, color, color, edgeColor);
                            break;
                        }
                    case OpCode.MultiRoundedRect:
                        {
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            int tlr = mCommands.ReadInt();
                            int trr = mCommands.ReadInt();
                            int blr = mCommands.ReadInt();
                            int brr = mCommands.ReadInt();
                            int tlc = mCommands.ReadInt();
                            int trc = mCommands.ReadInt();
                            int blc = mCommands.ReadInt();
                            int brc = mCommands.ReadInt();
                            int edgeColor = mCommands.ReadInt();
                            rslt.DrawRoundedRect(x1, y1, x2, y2, tlr, trr, blr, brr, tlc, trc, blc, brc, edgeColor);
                            break;
                        }
                    case OpCode.GouraudShadedTriangle:
                        {
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double v1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            double v2 = mCommands.ReadDouble();
                            double x3 = mCommands.ReadDouble();
                            double y3 = mCommands.ReadDouble();
                            double v3 = mCommands.ReadDouble();
                            int color = mCommands.ReadInt();
                            rslt.DrawTriangleGradient(x1, y1, v1, x2, y2, v2, x3, y3, v3, color);
                            break;
                        }
                    case OpCode.BeginSuperPixelMode:
                        {
                            int left, top, width, height;
                            // RenderSuperPixels replays from this command to its CommitSuperPixels
                            // at the current canvas size. It returns only the bounding box of
                            // non-transparent pixels, or null if all are transparent.
                            int[] pixels = RenderSuperPixels(rslt.GetWidth(), rslt.GetHeight(), out left, out top, out width, out height);
                            if (pixels != null)
                                rslt.DrawRaster(pixels, width, left, top);

                            // The super-pixel section has been consumed up to its commit command
                            mCommands.SkipOp();
                            // The inner replay left the read position on the commit command, and
                            // the SkipOp just above passes it. continue avoids a second SkipOp and
                            // the extra-bytes check.
                            continue;
                        }
                    // A commit met here is not preceded by a begin this loop handled; neither
                    // marker produces SVG output.
                    case OpCode.CommitSuperPixels:
                    case OpCode.InitDynamicLayer:
                        break;
                    case OpCode.SetSubDrawMode:
                        // Marks that the commands after it belong to a nested recording.
                        rslt.UseParentPaints();
                        break;
                    case OpCode.AdjustBrightness:
                        {
                            int id = mCommands.ReadInt();
                            int source = mCommands.ReadInt();
                            double brightness = mCommands.ReadDouble();
                            rslt.AddOpacityFill(id, source, brightness);
                            break;
                        }
                    case OpCode.DashLineColor:
                        {
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            int dashPattern = mCommands.ReadInt();
                            rslt.AddColorFill(id, color, dashPattern);
                            break;
                        }
                    case OpCode.LinearGradientColor:
                    case OpCode.RelativeLinearGradientColor:
                        {
                            // The relative form multiplies by the SVG canvas size; the absolute
                            // form uses factor 1.
                            bool relative = op == OpCode.RelativeLinearGradientColor;
                            double scaleX = relative ? rslt.GetWidth() : 1;
                            double scaleY = relative ? rslt.GetHeight() : 1;
                            int id = mCommands.ReadInt();
                            double x1 = mCommands.ReadDouble() * scaleX;
                            double y1 = mCommands.ReadDouble() * scaleY;
                            double x2 = mCommands.ReadDouble() * scaleX;
                            double y2 = mCommands.ReadDouble() * scaleY;
                            bool periodic = mCommands.ReadBool();
                            int[] colors = mCommands.ReadIntArray();
                            rslt.AddLinearGradient(id, x1, y1, x2, y2, colors, periodic);
                            break;
                        }
                    case OpCode.RadialGradientColor:
                        {
                            int id = mCommands.ReadInt();
                            int cx = mCommands.ReadInt();
                            int cy = mCommands.ReadInt();
                            int rx = mCommands.ReadInt();
                            int ry = mCommands.ReadInt();
                            bool periodic = mCommands.ReadBool();
                            int[] colors = mCommands.ReadIntArray();
                            rslt.AddPatternFill(id, cx, cy, rx, ry, colors, periodic);
                            break;
                        }
                    case OpCode.AngleGradientColor:
                        {
                            int id = mCommands.ReadInt();
                            double cx = mCommands.ReadDouble();
                            double cy = mCommands.ReadDouble();
                            double angle1 = mCommands.ReadDouble();
                            double angle2 = mCommands.ReadDouble();
                            double rx = mCommands.ReadDouble();
                            double ry = mCommands.ReadDouble();
                            int[] colors = mCommands.ReadIntArray();
                            rslt.AddGradientCircle(id, cx, cy, angle1, angle2, rx, ry, colors);
                            break;
                        }
                    case OpCode.TransformedColor:
                    case OpCode.PreciseTransformColor:
                        {
                            int id = mCommands.ReadInt();
                            int source = mCommands.ReadInt();
                            double m0 = mCommands.ReadDouble();
                            double m1 = mCommands.ReadDouble();
                            double m2 = mCommands.ReadDouble();
                            double m3 = mCommands.ReadDouble();
                            double m4 = mCommands.ReadDouble();
                            double m5 = mCommands.ReadDouble();
                            rslt.AddAffineGradient(id, source, m0, m1, m2, m3, m4, m5);
                            break;
                        }
                    case OpCode.PatternColor:
                        {
                            int id = mCommands.ReadInt();
                            int offsetX = mCommands.ReadInt();
                            int offsetY = mCommands.ReadInt();
                            int width = mCommands.ReadInt();
                            int height = mCommands.ReadInt();
                            int[] pixels = mCommands.ReadIntArray();
                            rslt.AddImageFill(id, pixels, width, height, offsetX, offsetY);
                            break;
                        }
                    case OpCode.PatternColor2:
                        {
                            int id = mCommands.ReadInt();
                            int offsetX = mCommands.ReadInt();
                            int offsetY = mCommands.ReadInt();
                            string path = mCommands.ReadString();
                            rslt.AddImageReferenceFill(id, path, offsetX, offsetY);
                            break;
                        }
                    case OpCode.LightingColor:
                        {
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            double p0 = mCommands.ReadDouble();
                            double p1 = mCommands.ReadDouble();
                            double p2 = mCommands.ReadDouble();
                            double p3 = mCommands.ReadDouble();
                            bool flag = mCommands.ReadBool();
                            int[] lighting = mCommands.ReadIntArray();
                            rslt.AddRotatedGradient(id, lighting, color, p0, p1, p2, p3, flag);
                            break;
                        }
                    case OpCode.LinearLightingColor:
                    case OpCode.RelativeLinearLightingColor:
                        {
                            bool relative = op == OpCode.RelativeLinearLightingColor;
                            double scaleX = relative ? rslt.GetWidth() : 1;
                            double scaleY = relative ? rslt.GetHeight() : 1;
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            double x1 = mCommands.ReadDouble() * scaleX;
                            double y1 = mCommands.ReadDouble() * scaleY;
                            double x2 = mCommands.ReadDouble() * scaleX;
                            double y2 = mCommands.ReadDouble() * scaleY;
                            bool flag = mCommands.ReadBool();
                            int[] lighting = mCommands.ReadIntArray();
                            rslt.AddSweepGradient(id, lighting, color, x1, y1, x2, y2, flag);
                            break;
                        }
                    case OpCode.RadialLightingColor:
                        {
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            int cx = mCommands.ReadInt();
                            int cy = mCommands.ReadInt();
                            int rx = mCommands.ReadInt();
                            int ry = mCommands.ReadInt();
                            int[] lighting = mCommands.ReadIntArray();
                            rslt.AddTiledPattern(id, lighting, color, cx, cy, rx, ry);
                            break;
                        }
                    case OpCode.BrushedTextureColor:
                        {
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            int param = mCommands.ReadInt();
                            rslt.AddStrokeFill(id, color, param);
                            break;
                        }
                    case OpCode.MultiLayerColor:
                        {
                            // Read to keep the read position aligned; SVG produces nothing for
                            // multi-layer colors.
                            mCommands.ReadInt();
                            mCommands.ReadIntArray();
                            break;
                        }
                    case OpCode.ZoneColor:
                        {
                            int id = mCommands.ReadInt();
                            bool flag = mCommands.ReadBool();
                            int position = mCommands.ReadInt();
                            int color1 = mCommands.ReadInt();
                            int color2 = mCommands.ReadInt();
                            rslt.AddDashFill(id, flag, position, color1, color2);
                            break;
                        }
                    case OpCode.RectColor:
                        {
                            // Read and dropped, like the multi-layer color.
                            mCommands.ReadInt();
                            mCommands.ReadDouble();
                            mCommands.ReadDouble();
                            mCommands.ReadDouble();
                            mCommands.ReadDouble();
                            mCommands.ReadInt();
                            break;
                        }
                    case OpCode.PolyLine:
                        {
                            int color = mCommands.ReadInt();
                            int width = mCommands.ReadInt();
                            double[] vert = mCommands.ReadDoubleArray();
                            // The first segment of a PolyLine is its uncolored start. When its two
                            // ends are equal, rslt.Reset() is called; otherwise it is passed with
                            // the width only.
                            if (vert[0] == vert[2] && vert[1] == vert[3])
                                rslt.Reset();
                            else
                                rslt.DrawPlaceholder(vert[0], vert[1], vert[2], vert[3], width);
                            // Each later vertex adds a segment from the previous one in the
                            // recorded color. For example, 8 values give the start segment plus 2
                            // colored segments.
                            for (int ii = 4; ii < vert.Length; ii += 2)
                                rslt.AddPolylinePoint(vert[ii - 2], vert[ii - 1], vert[ii], vert[ii + 1], color, width);
                            break;
                        }
                    case OpCode.Text:
                        {
                            // The key comes from DrawTextRuns, and the list is shared by reference
                            // with the caller.
                            List<TextRun> runs = (List<TextRun>)mSymbols[mCommands.ReadInt()];
                            int start = mCommands.ReadInt();
                            int end = mCommands.ReadInt();
                            int x = mCommands.ReadInt();
                            int y = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            // A null entry in the symbol table draws nothing.
                            if (runs != null)
                                rslt.DrawTextRange(runs, start, end, x, y, color);
                            break;
                        }
                    case OpCode.MultiLine:
                        {
                            int points = 0;
                            int color = 0;
                            int width = 1;
                            double x = 0;
                            double y = 0;

                            // RemainingOpBytes bounds the loop, so the command's own length
                            // decides where the entries end.
                            while (mCommands.RemainingOpBytes() > 0)
                            {
                                if (mCommands.ReadInt() == 0)
                                {
                                    color = mCommands.ReadInt();
                                    width = mCommands.ReadInt();
                                }
                                else
                                {
                                    double x2 = mCommands.ReadDouble();
                                    double y2 = mCommands.ReadDouble();

                                    // The second point closes the uncolored first segment, handled
                                    // as in PolyLine; each point after it draws from the previous
                                    // point. For example, style, p1, p2, style, p3 makes p1 to p2
                                    // the start segment and draws p2 to p3 in the second style.
                                    if (++points == 2)
                                    {
                                        if (x2 == x && y2 == y)
                                            rslt.Reset();
                                        else
                                            rslt.DrawPlaceholder(x, y, x2, y2, width);
                                    }
                                    else if (points > 2)
                                        rslt.AddPolylinePoint(x, y, x2, y2, color, width);

                                    // The current point becomes the start of the next segment.
                                    x = x2;
                                    y = y2;
                                }
                            }
                            break;
                        }
                    case OpCode.Shape:
                        {
                            // pathBuilder.a() is called before the first segment and
                            // pathBuilder.a(rslt, ...) after the last, bracketing the segments of
                            // one shape.
                            rslt.pathBuilder.a();
                            int color = mCommands.ReadInt();
                            bool border_only = mCommands.ReadBool();
                            bool width_scaled = mCommands.ReadBool();

                            while (mCommands.RemainingOpBytes() > 0)
                            {
                                // Each segment starts with its kind. An unknown kind consumes the
                                // rest of the command, so the loop ends there.
                                var path_type = (ShapePathBuilder.PathSegmentKind)mCommands.ReadInt();
                                switch (path_type)
                                {
                                    case ShapePathBuilder.PathSegmentKind.Line2:
                                        {
                                            double x1 = mCommands.ReadDouble();
                                            double y1 = mCommands.ReadDouble();
                                            double x2 = mCommands.ReadDouble();
                                            double y2 = mCommands.ReadDouble();
                                            int width = mCommands.ReadInt();
                                            bool endPoint = mCommands.ReadBool();
                                            rslt.pathBuilder.a(x1, y1, x2, y2, width, endPoint);
                                            break;
                                        }
                                    case ShapePathBuilder.PathSegmentKind.Arc:
                                        {
                                            double centerx = mCommands.ReadDouble();
                                            double centery = mCommands.ReadDouble();
                                            double radiusx = mCommands.ReadDouble();
                                            double radiusy = mCommands.ReadDouble();
                                            double startx = mCommands.ReadDouble();
                                            double starty = mCommands.ReadDouble();
                                            double endx = mCommands.ReadDouble();
                                            double endy = mCommands.ReadDouble();
                                            int width = mCommands.ReadInt();
                                            rslt.pathBuilder.a(centerx, centery, radiusx, radiusy, startx, starty, endx, endy, width);
                                            break;
                                        }
                                    case ShapePathBuilder.PathSegmentKind.BezierArc:
                                        {
                                            double p0 = mCommands.ReadDouble();
                                            double p1 = mCommands.ReadDouble();
                                            double p2 = mCommands.ReadDouble();
                                            double p3 = mCommands.ReadDouble();
                                            double p4 = mCommands.ReadDouble();
                                            double p5 = mCommands.ReadDouble();
                                            double p6 = mCommands.ReadDouble();
                                            double p7 = mCommands.ReadDouble();
                                            double p8 = mCommands.ReadDouble();
                                            double p9 = mCommands.ReadDouble();
                                            int width = mCommands.ReadInt();
                                            bool endPoint = mCommands.ReadBool();
                                            rslt.pathBuilder.a(p0, p1, p2, p3, p4, p5, p6, p7, p8, p9, width, endPoint);
                                            break;
                                        }
                                    default:
                                        rslt.ReserveLabel(SkipOpDescription("Unknown path type", (int)path_type, mCommands));
                                        break;
                                }
                            }
                            // Color and the two flags are applied once for the whole set of
                            // segments.
                            rslt.pathBuilder.a(rslt, color, border_only, width_scaled);
                            break;
                        }
                    case OpCode.DefineSymbol:
                        {
                            int symbol_id = mCommands.ReadInt();
                            // The symbol renders as a nested SVG with this canvas as its parent.
                            // The guarded call stores null if the symbol is already being
                            // rendered.
                            symbolTable[symbol_id] = ((DrawOpRecorder)mSymbols[symbol_id]).RenderSvgGuarded(rslt);
                            break;
                        }
                    case OpCode.MergeWithScaling:
                        {
                            int symbol_id = mCommands.ReadInt();
                            int newx = mCommands.ReadInt();
                            int newy = mCommands.ReadInt();
                            int width = mCommands.ReadInt();
                            int height = mCommands.ReadInt();
                            int alignment = mCommands.ReadInt();
                            // Uses the render stored at the DefineSymbol command, which always
                            // precedes the first merge of an id.
                            rslt.DrawLayer(symbolTable[symbol_id], newx, newy, width, height, alignment);
                            break;
                        }
                    case OpCode.MergeWithRotation:
                        {
                            int symbol_id = mCommands.ReadInt();
                            double newx = mCommands.ReadDouble();
                            double newy = mCommands.ReadDouble();
                            double angle = mCommands.ReadDouble();
                            rslt.DrawLayerRotated(symbolTable[symbol_id], newx, newy, angle);
                            break;
                        }
                    case OpCode.MergeBitMap:
                        {
                            // The bitmap comes from the symbol table by its key, as stored by
                            // MergeBitmap.
                            int[] bmp = (int[])mSymbols[mCommands.ReadInt()];
                            int bmpWidth = mCommands.ReadInt();
                            int xpos = mCommands.ReadInt();
                            int ypos = mCommands.ReadInt();
                            rslt.DrawRaster(bmp, bmpWidth, xpos, ypos);
                            break;
                        }
                    case OpCode.LoadStream:
                        {
                            // The encoded bytes come from the symbol table, as stored by
                            // DrawStreamImage.
                            byte[] img = (byte[])mSymbols[mCommands.ReadInt()];
                            int alignment = mCommands.ReadInt();
                            int x = mCommands.ReadInt();
                            int y = mCommands.ReadInt();
                            rslt.DrawEmbeddedImage(img, alignment, x, y);
                            break;
                        }
                    default:
                        // Unknown codes are reported through ReserveLabel, and their words are
                        // consumed.
                        rslt.ReserveLabel(SkipOpDescription("Unknown OpCode", (int)op, mCommands));
                        break;
                }
                // A case that read fewer words than its command holds is reported, and the rest
                // consumed.
                if (mCommands.RemainingOpBytes() > 0)
                    rslt.ReserveLabel(SkipOpDescription("Extra bytes following OpCode", (int)op, mCommands));

                // SkipOp moves by the length word, so the next command starts where it should even
                // after an unknown code.
                mCommands.SkipOp();
            }
            return rslt;
        }

        //--------------------------------------------------------------
        // Parse style options. A string starting with '+' adds options, '-' removes options, and
        // anything else replaces all options.
        //--------------------------------------------------------------
        internal void ParseStyleOptions(string options)
        {
            // The first character picks the mode. When ChartMath.yq(options) holds, control is a
            // space and the whole map is cleared.
            char control;
            if (!ChartMath.yq(options))
                control = options[0];
            else
                control = ' ';
            switch (control)
            {
                // Only the sign is stripped; the rest is parsed the same way as for a full reset.
                case '+': // Add overriding parameters
                case '-': // Remove overriding parameters
                    {
                        // Strip the leading plus or minus
                        options = options.Substring(1);
                        break;
                    }
                default: // Reset parameters
                    // Any other first character replaces all options: the map is cleared, and the
                    // whole string, including that character, is parsed.
                    mTmpUpdateableColorMap.Clear();
                    break;
            }

            // A lone "+" or "-" changes nothing.
            if (ChartMath.yq(options))
                return;

            // Options are lowercased, trimmed and split on ';'. For example, "+DPI=192; bmpscale =
            // 2" sets dpi to "192" and bmpscale to "2" and keeps the other options.
            foreach (string tmp in options.Trim().ToLower().Split(new[] { ';' }))
            {
                // Split on the first '=' only, so a value may contain '='.
                string[] tokens = tmp.Split(new[] { '=' }, 2);
                string key = tokens[0].Trim();
                // Empty keys, as from ";;" or a trailing ';', are skipped.
                if (ChartMath.yq(key))
                    continue;

                // In remove mode only the key matters; any value given is ignored.
                if (control == '-')
                    mTmpUpdateableColorMap.Remove(key);
                else
                {
                    // A key without '=' is stored with an empty value.
                    string val = (tokens.Length > 1) ? tokens[1].Trim() : "";
                    mTmpUpdateableColorMap[key] = val;
                }
            }
        }

        //--------------------------------------------------------------
        // Replace the active recorder and return the previous one.
        //--------------------------------------------------------------
        internal DrawOpRecorder SwapActiveRecorder(DrawOpRecorder recorder)
        {
            // Callers swap the previous value back in when they finish, as the raster replays do
            // around symbol rendering.
            DrawOpRecorder rslt = mActiveRecorder;
            mActiveRecorder = recorder;
            return rslt;
        }

        internal int RenderRaster(RasterCanvas canvas, int startPos)
        {
            // used to avoid infinite loop
            if (mRenderDepth > 0)
                return 0;

            mRenderDepth++;

            //--- support automatic sizing ---
            double boost = (GetStyleNumber("bmpscale", 1) * GetStyleNumber("dpi", 96)) / 96;
            // boost is bmpscale × dpi / 96; for example, bmpscale 1.5 with dpi 128 gives 2. A zero
            // or negative result, or boost² × width × height above 2^25 - 1, falls back to 1. For
            // example, 6000 by 3000 at boost 2 gives 72,000,000, over 33,554,431.
            if ((boost <= 0) || (boost * boost * mDrawArea.getWidth() * mDrawArea.getHeight() > (1 << 25) - 1))
                boost = 1;

            int rslt = 0;
            // A replay from a later position is allowed only at the boost used last. Otherwise
            // nothing is drawn and 0 is returned, because the earlier output was drawn at the old
            // scale.
            if ((startPos == 0) || (boost == mBoost))
            {
                mBoost = boost;
                // Exactly 1 uses RenderDirect, which scales nothing; any other boost uses
                // RenderScaled without a super-pixel section. The result is the read position
                // where the replay stopped.
                rslt = (mBoost == 1) ? RenderDirect(canvas, startPos) : RenderScaled(canvas, startPos, 0);
            }

            // Decremented on every path, so later renders of this recorder are not refused.
            mRenderDepth--;
            return rslt;
        }

        //--------------------------------------------------------------
        // Render the super-pixel section starting at the current command into a bitmap, trimmed
        // to its non-transparent area.
        //--------------------------------------------------------------
        private int[] RenderSuperPixels(int width, int height, out int left, out int top, out int outWidth, out int outHeight)
        {
            // Defaults cover the full area, for callers that read the out values even when null
            // comes back.
            left = top = 0;
            outWidth = width;
            outHeight = height;

            // Returns null before any rendering if the canvas has no area.
            if (width <= 0 || height <= 0)
                return null;

            // Create the output bitmap
            RasterCanvas outputDevice = new RasterCanvas(this, null);
            // Sized like the output being built, with TransparentColor as the background value.
            outputDevice.h(width, height, TransparentColor);

            // Draw without upscaling
            double oldBoost = mBoost;
            // mBoost is saved and restored around the replay, so the outer state is unchanged
            // after it.
            mBoost = 1;
            // Position 0 with the current command as the section start: color definitions before
            // the section are replayed so its colors are known, and drawing runs only inside the
            // section.
            RenderScaled(outputDevice, 0, mCommands.GetReadStart());
            mBoost = oldBoost;

            // Trim off the transparent edges
            int[] rslt = outputDevice.k();
            // The first pixel is set to 0, a non-transparent value, as a sentinel. The backward
            // scan then stops at index 0 at the latest, with no bounds check.
            int firstPixel = rslt[0];
            rslt[0] = 0;
            int last = rslt.Length;
            while (rslt[--last] == TransparentColor)
            {
            }
            // Stopping at the sentinel with a transparent original first pixel means every pixel
            // is transparent.
            if (last == 0 && firstPixel == TransparentColor)
                return null;
            // Restored; the forward scan then stops at last at the latest, which is known to be
            // non-transparent.
            rslt[0] = firstPixel;
            int first = -1;
            while (rslt[++first] == TransparentColor)
            {
            }
            // Rows follow from the first and last non-transparent indexes. For example, width 4
            // with only index 6 set gives top 1 and height 6 / 4 - 1 + 1 = 1.
            top = first / width;
            outHeight = (last / width) - top + 1;
            int startOfRow = top * width;
            // endOfRow is the index just past the trimmed rows; the column scans stay inside them.
            int endOfRow = (top + outHeight) * width;

            int leftCol = 0;
            // The first column with any non-transparent pixel in the trimmed rows. In the example,
            // columns 0 and 1 are empty, and index 6 makes column 2 the left edge.
            for (; leftCol < width; ++leftCol)
            {
                int pos = startOfRow + leftCol;
                while (pos < endOfRow && rslt[pos] == TransparentColor)
                    pos += width;
                if (pos < endOfRow)
                    break;
            }

            int rightCol = width - 1;
            // Scans from the right the same way; in the example, column 2 is also the right edge,
            // so the width is 1.
            for (; rightCol >= 0; --rightCol)
            {
                int pos = startOfRow + rightCol;
                while (pos < endOfRow && rslt[pos] == TransparentColor)
                    pos += width;
                if (pos < endOfRow)
                    break;
            }

            left = leftCol;
            outWidth = rightCol - leftCol + 1;

            int[] outBmp = new int[outWidth * outHeight];
            // Copies each trimmed row out of the full-width array. In the example, the result is
            // the single pixel at index 6, placed at left 2, top 1.
            for (int row = 0; row < outHeight; ++row)
                Array.Copy(rslt, (top + row) * width + left, outBmp, row * outWidth, outWidth);
            return outBmp;
        }

        private int RenderDirect(RasterCanvas canvas, int startPos)
        {
            // Pending segments are written first, so they are part of the replay.
            mPathJoin.Flush();
            // Closes the last command so its length word is set before reading.
            mCommands.EndOp();
            // Passes 1 to canvas.f, where RenderScaled passes a value derived from the boost.
            canvas.f(1);
            // startPos lets a caller replay only the commands after a position returned by an
            // earlier render.
            mCommands.SeekRead(startPos);
            while (mCommands.HasMoreOps()) // while more to read
            {
                // The first word is always the command
                OpCode op = mCommands.ReadOpCode();
                switch (op)
                {
                    case OpCode.SetSize:
                        {
                            int width = mCommands.ReadInt();
                            int height = mCommands.ReadInt();
                            int bgColor = mCommands.ReadInt();
                            canvas.h(width, height, bgColor);
                            break;
                        }
                    case OpCode.Resize:
                        {
                            int width = mCommands.ReadInt();
                            int height = mCommands.ReadInt();
                            canvas.h(width, height);
                            break;
                        }
                    case OpCode.AffineTransform:
                        {
                            double m0 = mCommands.ReadDouble();
                            double m1 = mCommands.ReadDouble();
                            double m2 = mCommands.ReadDouble();
                            double m3 = mCommands.ReadDouble();
                            double m4 = mCommands.ReadDouble();
                            double m5 = mCommands.ReadDouble();
                            int extra1 = mCommands.ReadInt();
                            int extra2 = mCommands.ReadInt();
                            double extra3 = mCommands.ReadDouble();
                            canvas.b(m0, m1, m2, m3, m4, m5, extra1, extra2, extra3);
                            break;
                        }
                    case OpCode.SetClipRect:
                        {
                            int x1 = mCommands.ReadInt();
                            int y1 = mCommands.ReadInt();
                            int x2 = mCommands.ReadInt();
                            int y2 = mCommands.ReadInt();
                            canvas.h(x1, y1, x2, y2);
                            break;
                        }
                    case OpCode.SetBgColor:
                        {
                            int col = mCommands.ReadInt();
                            canvas.g(col);
                            break;
                        }
                    case OpCode.SetBgRoundedClip:
                        {
                            int x1 = mCommands.ReadInt();
                            int y1 = mCommands.ReadInt();
                            int x2 = mCommands.ReadInt();
                            int y2 = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            canvas.b(x1, y1, x2, y2, color);
                            break;
                        }
                    case OpCode.SetBgDropShadow:
                        {
                            int param = mCommands.ReadInt();
                            int offsetX = mCommands.ReadInt();
                            int offsetY = mCommands.ReadInt();
                            int radius = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            canvas.c(param, offsetX, offsetY, radius, color);
                            break;
                        }
                    case OpCode.Line:
                        {
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            int color = mCommands.ReadInt();
                            int width = mCommands.ReadInt();
                            canvas.c(x1, y1, x2, y2, color, width);
                            break;
                        }
                    case OpCode.Polygon:
                        {
                            int fillColor = mCommands.ReadInt();
                            int edgeColor = mCommands.ReadInt();
                            double[] vert_x = mCommands.ReadDoubleArray();
                            double[] vert_y = mCommands.ReadDoubleArray();
                            canvas.a(vert_x, vert_y, fillColor, edgeColor);
                            break;
                        }
                    case OpCode.ExactPolygon:
                        {
                            int color = mCommands.ReadInt();
                            double[] vert_x = mCommands.ReadDoubleArray();
                            double[] vert_y = mCommands.ReadDoubleArray();
                            canvas.a(vert_x, vert_y, color);
                            break;
                        }
                    case OpCode.RoundedRect:
                        {
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            int radius = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            int edgeColor = mCommands.ReadInt();
                            canvas.a(x1, y1, x2, y2, radius, radius, radius, radius, color, color, color, color, edgeColor);
                            break;
                        }
                    case OpCode.MultiRoundedRect:
                        {
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            int tlr = mCommands.ReadInt();
                            int trr = mCommands.ReadInt();
                            int blr = mCommands.ReadInt();
                            int brr = mCommands.ReadInt();
                            int tlc = mCommands.ReadInt();
                            int trc = mCommands.ReadInt();
                            int blc = mCommands.ReadInt();
                            int brc = mCommands.ReadInt();
                            int edgeColor = mCommands.ReadInt();
                            canvas.a(x1, y1, x2, y2, tlr, trr, blr, brr, tlc, trc, blc, brc, edgeColor);
                            break;
                        }
                    case OpCode.GouraudShadedTriangle:
                        {
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double v1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            double v2 = mCommands.ReadDouble();
                            double x3 = mCommands.ReadDouble();
                            double y3 = mCommands.ReadDouble();
                            double v3 = mCommands.ReadDouble();
                            int color = mCommands.ReadInt();
                            canvas.b(x1, y1, v1, x2, y2, v2, x3, y3, v3, color);
                            break;
                        }
                    // The begin marker needs no action in direct raster replay; canvas.m() is
                    // called at the commit.
                    case OpCode.BeginSuperPixelMode:
                        break;
                    case OpCode.CommitSuperPixels:
                        canvas.m();
                        break;
                    case OpCode.SetSubDrawMode:
                        // The marker for a nested recording goes to canvas.h().
                        canvas.h();
                        break;
                    case OpCode.AdjustBrightness:
                        {
                            int id = mCommands.ReadInt();
                            int source = mCommands.ReadInt();
                            double brightness = mCommands.ReadDouble();
                            canvas.a(id, source, brightness);
                            break;
                        }
                    case OpCode.DashLineColor:
                        {
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            int dashPattern = mCommands.ReadInt();
                            canvas.l(id, color, dashPattern);
                            break;
                        }
                    case OpCode.LinearGradientColor:
                    case OpCode.RelativeLinearGradientColor:
                        {
                            bool relative = op == OpCode.RelativeLinearGradientColor;
                            double scaleX = relative ? canvas.i() : 1;
                            double scaleY = relative ? canvas.j() : 1;
                            int id = mCommands.ReadInt();
                            double x1 = mCommands.ReadDouble() * scaleX;
                            double y1 = mCommands.ReadDouble() * scaleY;
                            double x2 = mCommands.ReadDouble() * scaleX;
                            double y2 = mCommands.ReadDouble() * scaleY;
                            bool periodic = mCommands.ReadBool();
                            int[] colors = mCommands.ReadIntArray();
                            canvas.a(id, x1, y1, x2, y2, colors, periodic);
                            break;
                        }
                    case OpCode.RadialGradientColor:
                        {
                            int id = mCommands.ReadInt();
                            int cx = mCommands.ReadInt();
                            int cy = mCommands.ReadInt();
                            int rx = mCommands.ReadInt();
                            int ry = mCommands.ReadInt();
                            bool periodic = mCommands.ReadBool();
                            int[] colors = mCommands.ReadIntArray();
                            canvas.a(id, cx, cy, rx, ry, colors, periodic);
                            break;
                        }
                    case OpCode.AngleGradientColor:
                        {
                            int id = mCommands.ReadInt();
                            double cx = mCommands.ReadDouble();
                            double cy = mCommands.ReadDouble();
                            double angle1 = mCommands.ReadDouble();
                            double angle2 = mCommands.ReadDouble();
                            double rx = mCommands.ReadDouble();
                            double ry = mCommands.ReadDouble();
                            int[] colors = mCommands.ReadIntArray();
                            canvas.a(id, cx, cy, angle1, angle2, rx, ry, colors);
                            break;
                        }
                    case OpCode.TransformedColor:
                    case OpCode.PreciseTransformColor:
                        {
                            int id = mCommands.ReadInt();
                            int source = mCommands.ReadInt();
                            double m0 = mCommands.ReadDouble();
                            double m1 = mCommands.ReadDouble();
                            double m2 = mCommands.ReadDouble();
                            double m3 = mCommands.ReadDouble();
                            double m4 = mCommands.ReadDouble();
                            double m5 = mCommands.ReadDouble();
                            // Both transform commands share one layout, but go to canvas.a for
                            // TransformedColor and canvas.b for PreciseTransformColor.
                            if (op == OpCode.TransformedColor)
                                canvas.a(id, source, m0, m1, m2, m3, m4, m5);
                            else
                                canvas.b(id, source, m0, m1, m2, m3, m4, m5);
                            break;
                        }
                    case OpCode.PatternColor:
                        {
                            int id = mCommands.ReadInt();
                            int offsetX = mCommands.ReadInt();
                            int offsetY = mCommands.ReadInt();
                            int width = mCommands.ReadInt();
                            int height = mCommands.ReadInt();
                            int[] pixels = mCommands.ReadIntArray();
                            canvas.a(id, pixels, width, height, offsetX, offsetY);
                            break;
                        }
                    case OpCode.PatternColor2:
                        {
                            int id = mCommands.ReadInt();
                            int offsetX = mCommands.ReadInt();
                            int offsetY = mCommands.ReadInt();
                            string path = mCommands.ReadString();
                            canvas.a(id, path, offsetX, offsetY);
                            break;
                        }
                    case OpCode.LightingColor:
                        {
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            double p0 = mCommands.ReadDouble();
                            double p1 = mCommands.ReadDouble();
                            double p2 = mCommands.ReadDouble();
                            double p3 = mCommands.ReadDouble();
                            bool flag = mCommands.ReadBool();
                            int[] lighting = mCommands.ReadIntArray();
                            canvas.a(id, lighting, color, p0, p1, p2, p3, flag);
                            break;
                        }
                    case OpCode.LinearLightingColor:
                    case OpCode.RelativeLinearLightingColor:
                        {
                            bool relative = op == OpCode.RelativeLinearLightingColor;
                            double scaleX = relative ? canvas.i() : 1;
                            double scaleY = relative ? canvas.j() : 1;
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            double x1 = mCommands.ReadDouble() * scaleX;
                            double y1 = mCommands.ReadDouble() * scaleY;
                            double x2 = mCommands.ReadDouble() * scaleX;
                            double y2 = mCommands.ReadDouble() * scaleY;
                            bool flag = mCommands.ReadBool();
                            int[] lighting = mCommands.ReadIntArray();
                            canvas.b(id, lighting, color, x1, y1, x2, y2, flag);
                            break;
                        }
                    case OpCode.RadialLightingColor:
                        {
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            int cx = mCommands.ReadInt();
                            int cy = mCommands.ReadInt();
                            int rx = mCommands.ReadInt();
                            int ry = mCommands.ReadInt();
                            int[] lighting = mCommands.ReadIntArray();
                            canvas.a(id, lighting, color, cx, cy, rx, ry);
                            break;
                        }
                    case OpCode.BrushedTextureColor:
                        {
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            int param = mCommands.ReadInt();
                            canvas.m(id, color, param);
                            break;
                        }
                    case OpCode.MultiLayerColor:
                        {
                            int id = mCommands.ReadInt();
                            int[] colors = mCommands.ReadIntArray();
                            canvas.a(id, colors);
                            break;
                        }
                    case OpCode.ZoneColor:
                        {
                            int id = mCommands.ReadInt();
                            bool flag = mCommands.ReadBool();
                            int position = mCommands.ReadInt();
                            int color1 = mCommands.ReadInt();
                            int color2 = mCommands.ReadInt();
                            canvas.a(id, flag, position, color1, color2);
                            break;
                        }
                    case OpCode.RectColor:
                        {
                            int id = mCommands.ReadInt();
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            int color = mCommands.ReadInt();
                            canvas.a(id, x1, y1, x2, y2, color);
                            break;
                        }
                    case OpCode.PolyLine:
                        {
                            int color = mCommands.ReadInt();
                            int width = mCommands.ReadInt();
                            double[] vert = mCommands.ReadDoubleArray();
                            // The first segment is handled the same way as in the SVG replay:
                            // reset when degenerate, otherwise passed with the width only.
                            if (vert[0] == vert[2] && vert[1] == vert[3])
                                canvas.l();
                            else
                                canvas.b(vert[0], vert[1], vert[2], vert[3], width);
                            for (int ii = 4; ii < vert.Length; ii += 2)
                                canvas.b(vert[ii - 2], vert[ii - 1], vert[ii], vert[ii + 1], color, width);
                            break;
                        }
                    case OpCode.Text:
                        {
                            List<TextRun> runs = (List<TextRun>)mSymbols[mCommands.ReadInt()];
                            int start = mCommands.ReadInt();
                            int end = mCommands.ReadInt();
                            int x = mCommands.ReadInt();
                            int y = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            if (runs != null)
                                canvas.a(runs, start, end, x, y, color);
                            break;
                        }
                    case OpCode.MultiLine:
                        {
                            int points = 0;
                            int color = 0;
                            int width = 1;
                            double x = 0;
                            double y = 0;

                            while (mCommands.RemainingOpBytes() > 0)
                            {
                                if (mCommands.ReadInt() == 0)
                                {
                                    color = mCommands.ReadInt();
                                    width = mCommands.ReadInt();
                                }
                                else
                                {
                                    double x2 = mCommands.ReadDouble();
                                    double y2 = mCommands.ReadDouble();

                                    // Same point and style handling as PolyLine, with style
                                    // entries changing the color and width along the way.
                                    if (++points == 2)
                                    {
                                        if (x2 == x && y2 == y)
                                            canvas.l();
                                        else
                                            canvas.b(x, y, x2, y2, width);
                                    }
                                    else if (points > 2)
                                        canvas.b(x, y, x2, y2, color, width);

                                    x = x2;
                                    y = y2;
                                }
                            }
                            break;
                        }
                    case OpCode.Shape:
                        {
                            // canvas.edges.a() is called before the segments and
                            // canvas.edges.a(canvas, ...) after them.
                            canvas.edges.a();
                            int color = mCommands.ReadInt();
                            bool border_only = mCommands.ReadBool();
                            bool width_scaled = mCommands.ReadBool();

                            while (mCommands.RemainingOpBytes() > 0)
                            {
                                var path_type = (ShapePathBuilder.PathSegmentKind)mCommands.ReadInt();
                                switch (path_type)
                                {
                                    case ShapePathBuilder.PathSegmentKind.Line2:
                                        {
                                            double x1 = mCommands.ReadDouble();
                                            double y1 = mCommands.ReadDouble();
                                            double x2 = mCommands.ReadDouble();
                                            double y2 = mCommands.ReadDouble();
                                            int width = mCommands.ReadInt();
                                            bool endPoint = mCommands.ReadBool();
                                            canvas.edges.a(x1, y1, x2, y2, width, endPoint);
                                            break;
                                        }
                                    case ShapePathBuilder.PathSegmentKind.Arc:
                                        {
                                            double centerx = mCommands.ReadDouble();
                                            double centery = mCommands.ReadDouble();
                                            double radiusx = mCommands.ReadDouble();
                                            double radiusy = mCommands.ReadDouble();
                                            double startx = mCommands.ReadDouble();
                                            double starty = mCommands.ReadDouble();
                                            double endx = mCommands.ReadDouble();
                                            double endy = mCommands.ReadDouble();
                                            int width = mCommands.ReadInt();
                                            canvas.edges.a(centerx, centery, radiusx, radiusy, startx, starty, endx, endy, width);
                                            break;
                                        }
                                    case ShapePathBuilder.PathSegmentKind.BezierArc:
                                        {
                                            double p0 = mCommands.ReadDouble();
                                            double p1 = mCommands.ReadDouble();
                                            double p2 = mCommands.ReadDouble();
                                            double p3 = mCommands.ReadDouble();
                                            double p4 = mCommands.ReadDouble();
                                            double p5 = mCommands.ReadDouble();
                                            double p6 = mCommands.ReadDouble();
                                            double p7 = mCommands.ReadDouble();
                                            double p8 = mCommands.ReadDouble();
                                            double p9 = mCommands.ReadDouble();
                                            int width = mCommands.ReadInt();
                                            bool endPoint = mCommands.ReadBool();
                                            canvas.edges.a(p0, p1, p2, p3, p4, p5, p6, p7, p8, p9, width, endPoint);
                                            break;
                                        }
                                    default:
                                        canvas.b(SkipOpDescription("Unknown path type", (int)path_type, mCommands));
                                        break;
                                }
                            }
                            canvas.edges.a(canvas, color, border_only, width_scaled);
                            break;
                        }
                    case OpCode.DefineSymbol:
                        {
                            int symbol_id = mCommands.ReadInt();

                            // The symbol reads its style options through this recorder while its
                            // DrawArea produces the result, and the previous active recorder is
                            // put back afterwards.
                            DrawOpRecorder symbol = (DrawOpRecorder)mSymbols[symbol_id];
                            DrawOpRecorder old = symbol.SwapActiveRecorder(this);
                            // The result of symbol.mDrawArea.i() is cached on the canvas by id for
                            // the merge commands that follow.
                            canvas.canvasCache[symbol_id] = symbol.mDrawArea.i();
                            symbol.SwapActiveRecorder(old);
                            break;
                        }
                    case OpCode.MergeWithScaling:
                        {
                            int symbol_id = mCommands.ReadInt();
                            int newx = mCommands.ReadInt();
                            int newy = mCommands.ReadInt();
                            int width = mCommands.ReadInt();
                            int height = mCommands.ReadInt();
                            int alignment = mCommands.ReadInt();
                            // The cached render from the DefineSymbol command is merged at the
                            // recorded integer placement.
                            canvas.a(canvas.canvasCache[symbol_id], newx, newy, width, height, alignment);
                            break;
                        }
                    case OpCode.MergeWithRotation:
                        {
                            int symbol_id = mCommands.ReadInt();
                            double newx = mCommands.ReadDouble();
                            double newy = mCommands.ReadDouble();
                            double angle = mCommands.ReadDouble();
                            canvas.b(canvas.canvasCache[symbol_id], newx, newy, angle);
                            break;
                        }
                    case OpCode.MergeBitMap:
                        {
                            int[] bmp = (int[])mSymbols[mCommands.ReadInt()];
                            int bmpWidth = mCommands.ReadInt();
                            int xpos = mCommands.ReadInt();
                            int ypos = mCommands.ReadInt();
                            canvas.b(bmp, bmpWidth, xpos, ypos);
                            break;
                        }
                    case OpCode.LoadStream:
                        {
                            byte[] img = (byte[])mSymbols[mCommands.ReadInt()];
                            int alignment = mCommands.ReadInt();
                            int x = mCommands.ReadInt();
                            int y = mCommands.ReadInt();
                            canvas.b(img, alignment, x, y);
                            break;
                        }
                    case OpCode.InitDynamicLayer:
                        {
                            // EndDynamicLayer later calls RestoreSnapshot on the same canvas to
                            // return to this state.
                            canvas.TakeSnapshot();
                            break;
                        }
                    default:
                        canvas.b(SkipOpDescription("Unknown OpCode", (int)op, mCommands));
                        break;
                }
                // Leftover words are reported through canvas.b and consumed, as in the other
                // replays.
                if (mCommands.RemainingOpBytes() > 0)
                    canvas.b(SkipOpDescription("Extra bytes following OpCode", (int)op, mCommands));

                mCommands.SkipOp();
            }

            // After a full replay this is the end of the buffer, which can be passed back as
            // startPos later.
            return mCommands.GetReadStart();
        }

        //--------------------------------------------------------------
        // Render with upscaling. If superPixelStart > 0, only the color definitions before it and
        // the super-pixel section starting there are rendered.
        //--------------------------------------------------------------
        private int RenderScaled(RasterCanvas canvas, int startPos, int superPixelStart)
        {
            // Same setup as RenderDirect, apart from the unit passed to canvas.f.
            mPathJoin.Flush();
            mCommands.EndOp();
            int unit = Scale(1);
            // A Scale(1) of at most 1 is passed as it is; otherwise Scale(1.0) is cast to int and
            // passed instead.
            canvas.f(unit <= 1 ? unit : (int)Scale(1.0));
            bool inSuperPixels = false;
            mCommands.SeekRead(startPos);
            while (mCommands.HasMoreOps())
            {
                OpCode op = mCommands.ReadOpCode();
                // With a section requested, drawing commands are skipped, while color definitions
                // still run so the section's colors are known. The first BeginSuperPixelMode at or
                // after superPixelStart sets inSuperPixels; that marker is skipped, and drawing
                // resumes with the next command.
                if (superPixelStart > 0 && !inSuperPixels && IsDrawingOp(op))
                {
                    // Skip drawing commands until the requested super-pixel section is reached
                    inSuperPixels = op == OpCode.BeginSuperPixelMode && !(mCommands.GetReadStart() < superPixelStart);
                }
                else
                {
                    switch (op)
                    {
                        // The following commands do not have built-in capabilities to handle
                        // upscaling. So we must do the upscaling when decoding the command.
                        case OpCode.SetSize:
                            {
                                int width = mCommands.ReadInt();
                                int height = mCommands.ReadInt();
                                int bgColor = mCommands.ReadInt();
                                // The canvas is sized at the boosted dimensions; the background
                                // color is unchanged.
                                canvas.h(Scale(width), Scale(height), bgColor);
                                break;
                            }
                        case OpCode.Resize:
                            {
                                int width = mCommands.ReadInt();
                                int height = mCommands.ReadInt();
                                canvas.h(Scale(width), Scale(height));
                                break;
                            }
                        case OpCode.AffineTransform:
                            {
                                double m0 = mCommands.ReadDouble();
                                double m1 = mCommands.ReadDouble();
                                double m2 = mCommands.ReadDouble();
                                double m3 = mCommands.ReadDouble();
                                double m4 = mCommands.ReadDouble();
                                double m5 = mCommands.ReadDouble();
                                int extra1 = mCommands.ReadInt();
                                int extra2 = mCommands.ReadInt();
                                double extra3 = mCommands.ReadDouble();
                                // No scaling here: all nine transform values go to canvas.b as
                                // recorded.
                                canvas.b(m0, m1, m2, m3, m4, m5, extra1, extra2, extra3);
                                break;
                            }
                        case OpCode.SetClipRect:
                            {
                                int x1 = mCommands.ReadInt();
                                int y1 = mCommands.ReadInt();
                                int x2 = mCommands.ReadInt();
                                int y2 = mCommands.ReadInt();
                                // Each corner is scaled separately.
                                canvas.h(Scale(x1), Scale(y1), Scale(x2), Scale(y2));
                                break;
                            }
                        case OpCode.SetBgColor:
                            {
                                int col = mCommands.ReadInt();
                                canvas.g(col);
                                break;
                            }
                        case OpCode.SetBgRoundedClip:
                            {
                                int x1 = mCommands.ReadInt();
                                int y1 = mCommands.ReadInt();
                                int x2 = mCommands.ReadInt();
                                int y2 = mCommands.ReadInt();
                                int color = mCommands.ReadInt();
                                canvas.b(Scale(x1), Scale(y1), Scale(x2), Scale(y2), color);
                                break;
                            }
                        case OpCode.SetBgDropShadow:
                            {
                                int param = mCommands.ReadInt();
                                int offsetX = mCommands.ReadInt();
                                int offsetY = mCommands.ReadInt();
                                int radius = mCommands.ReadInt();
                                int color = mCommands.ReadInt();
                                // param stays unscaled, while the offsets and radius are scaled.
                                canvas.c(param, Scale(offsetX), Scale(offsetY), Scale(radius), color);
                                break;
                            }
                        case OpCode.Line:
                            {
                                double x1 = mCommands.ReadDouble();
                                double y1 = mCommands.ReadDouble();
                                double x2 = mCommands.ReadDouble();
                                double y2 = mCommands.ReadDouble();
                                int color = mCommands.ReadInt();
                                int width = mCommands.ReadInt();
                                // The line width is scaled along with the coordinates.
                                canvas.c(Scale(x1), Scale(y1), Scale(x2), Scale(y2), color, Scale(width));
                                break;
                            }
                        case OpCode.Polygon:
                            {
                                int fillColor = mCommands.ReadInt();
                                int edgeColor = mCommands.ReadInt();
                                double[] vert_x = mCommands.ReadDoubleArray();
                                double[] vert_y = mCommands.ReadDoubleArray();
                                // Scale(double[]) rewrites the arrays in place. ReadDoubleArray
                                // returns fresh arrays, so the buffer is untouched.
                                canvas.a(Scale(vert_x), Scale(vert_y), fillColor, edgeColor);
                                break;
                            }
                        case OpCode.ExactPolygon:
                            {
                                int color = mCommands.ReadInt();
                                double[] vert_x = mCommands.ReadDoubleArray();
                                double[] vert_y = mCommands.ReadDoubleArray();
                                canvas.a(Scale(vert_x), Scale(vert_y), color);
                                break;
                            }
                        case OpCode.RoundedRect:
                            {
                                double x1 = mCommands.ReadDouble();
                                double y1 = mCommands.ReadDouble();
                                double x2 = mCommands.ReadDouble();
                                double y2 = mCommands.ReadDouble();
                                int radius = mCommands.ReadInt();
                                int color = mCommands.ReadInt();
                                int edgeColor = mCommands.ReadInt();
                                // The single radius is scaled once per corner argument.
                                canvas.a(Scale(x1), Scale(y1), Scale(x2), Scale(y2), Scale(radius), Scale(radius), Scale(radius), Scale(radius),
                                    color, color, color, color, edgeColor);
                                break;
                            }
                        case OpCode.MultiRoundedRect:
                            {
                                double x1 = mCommands.ReadDouble();
                                double y1 = mCommands.ReadDouble();
                                double x2 = mCommands.ReadDouble();
                                double y2 = mCommands.ReadDouble();
                                int tlr = mCommands.ReadInt();
                                int trr = mCommands.ReadInt();
                                int blr = mCommands.ReadInt();
                                int brr = mCommands.ReadInt();
                                int tlc = mCommands.ReadInt();
                                int trc = mCommands.ReadInt();
                                int blc = mCommands.ReadInt();
                                int brc = mCommands.ReadInt();
                                int edgeColor = mCommands.ReadInt();
                                canvas.a(Scale(x1), Scale(y1), Scale(x2), Scale(y2), Scale(tlr), Scale(trr), Scale(blr), Scale(brr),
                                    tlc, trc, blc, brc, edgeColor);
                                break;
                            }
                        case OpCode.GouraudShadedTriangle:
                            {
                                double x1 = mCommands.ReadDouble();
                                double y1 = mCommands.ReadDouble();
                                double v1 = mCommands.ReadDouble();
                                double x2 = mCommands.ReadDouble();
                                double y2 = mCommands.ReadDouble();
                                double v2 = mCommands.ReadDouble();
                                double x3 = mCommands.ReadDouble();
                                double y3 = mCommands.ReadDouble();
                                double v3 = mCommands.ReadDouble();
                                int color = mCommands.ReadInt();

                                // Coordinates are scaled, but the vertex values are not
                                canvas.b(Scale(x1), Scale(y1), v1, Scale(x2), Scale(y2), v2,
                                    Scale(x3), Scale(y3), v3, color);
                                break;
                            }
                        // As in RenderDirect, the begin marker needs nothing and canvas.m() is
                        // called at the commit.
                        case OpCode.BeginSuperPixelMode:
                            break;
                        case OpCode.CommitSuperPixels:
                            canvas.m();
                            break;
                        case OpCode.SetSubDrawMode:
                            canvas.h();
                            break;
                        case OpCode.AdjustBrightness:
                            {
                                int id = mCommands.ReadInt();
                                int source = mCommands.ReadInt();
                                double brightness = mCommands.ReadDouble();
                                canvas.a(id, source, brightness);
                                break;
                            }
                        case OpCode.DashLineColor:
                            {
                                int id = mCommands.ReadInt();
                                int color = mCommands.ReadInt();
                                int dashPattern = mCommands.ReadInt();

                                // Scale each of the 4 dash lengths
                                int dash0 = Math.Min(255, Scale(dashPattern & 255));
                                // Each of the four 8-bit lengths is scaled on its own and capped
                                // at 255 so it fits its byte again. For example, a length of 200
                                // at boost 2 exceeds 255 and is capped at 255.
                                int dash1 = Math.Min(255, Scale(dashPattern >> 8 & 255));
                                int dash2 = Math.Min(255, Scale(dashPattern >> 16 & 255));
                                int dash3 = Math.Min(255, Scale(dashPattern >> 24 & 255));
                                // The four scaled lengths are packed back into one int, the lowest
                                // byte first.
                                dashPattern = dash0 | dash1 << 8 | dash2 << 16 | dash3 << 24;
                                canvas.l(id, color, dashPattern);
                                break;
                            }
                        case OpCode.LinearGradientColor:
                        case OpCode.RelativeLinearGradientColor:
                            {
                                bool relative = op == OpCode.RelativeLinearGradientColor;
                                // Relative coordinates are first multiplied by the canvas size,
                                // then scaled like absolute ones.
                                double scaleX = relative ? canvas.i() : 1;
                                double scaleY = relative ? canvas.j() : 1;
                                int id = mCommands.ReadInt();
                                double x1 = mCommands.ReadDouble() * scaleX;
                                double y1 = mCommands.ReadDouble() * scaleY;
                                double x2 = mCommands.ReadDouble() * scaleX;
                                double y2 = mCommands.ReadDouble() * scaleY;
                                bool periodic = mCommands.ReadBool();
                                int[] colors = mCommands.ReadIntArray();
                                canvas.a(id, Scale(x1), Scale(y1), Scale(x2), Scale(y2), colors, periodic);
                                break;
                            }
                        case OpCode.RadialGradientColor:
                            {
                                int id = mCommands.ReadInt();
                                int cx = mCommands.ReadInt();
                                int cy = mCommands.ReadInt();
                                int rx = mCommands.ReadInt();
                                int ry = mCommands.ReadInt();
                                bool periodic = mCommands.ReadBool();
                                int[] colors = mCommands.ReadIntArray();
                                // Center and radii are scaled; the stops and periodic flag are
                                // not.
                                canvas.a(id, Scale(cx), Scale(cy), Scale(rx), Scale(ry), colors, periodic);
                                break;
                            }
                        case OpCode.AngleGradientColor:
                            {
                                int id = mCommands.ReadInt();
                                double cx = mCommands.ReadDouble();
                                double cy = mCommands.ReadDouble();
                                double angle1 = mCommands.ReadDouble();
                                double angle2 = mCommands.ReadDouble();
                                double rx = mCommands.ReadDouble();
                                double ry = mCommands.ReadDouble();
                                int[] colors = mCommands.ReadIntArray();
                                // The center and radii are scaled, but the two angles are passed
                                // as recorded.
                                canvas.a(id, Scale(cx), Scale(cy), angle1, angle2, Scale(rx), Scale(ry), colors);
                                break;
                            }
                        case OpCode.TransformedColor:
                        case OpCode.PreciseTransformColor:
                            {
                                int id = mCommands.ReadInt();
                                int source = mCommands.ReadInt();
                                double m0 = mCommands.ReadDouble();
                                double m1 = mCommands.ReadDouble();
                                double m2 = mCommands.ReadDouble();
                                double m3 = mCommands.ReadDouble();
                                double m4 = mCommands.ReadDouble();
                                double m5 = mCommands.ReadDouble();
                                // Only the third and sixth transform values are scaled; the other
                                // four pass as recorded.
                                if (op == OpCode.TransformedColor)
                                    canvas.a(id, source, m0, m1, Scale(m2), m3, m4, Scale(m5));
                                else
                                    canvas.b(id, source, m0, m1, Scale(m2), m3, m4, Scale(m5));
                                break;
                            }
                        case OpCode.PatternColor:
                            {
                                int id = mCommands.ReadInt();
                                int offsetX = mCommands.ReadInt();
                                int offsetY = mCommands.ReadInt();
                                int width = mCommands.ReadInt();
                                int height = mCommands.ReadInt();
                                int[] pixels = mCommands.ReadIntArray();
                                // At boost 1 the pattern is passed unchanged.
                                if (mBoost != 1)
                                {
                                    // Apply upscaling to the pattern
                                    int newWidth = Math.Max(1, Scale(width));
                                    // Each scaled dimension is at least 1 pixel.
                                    int newHeight = Math.Max(1, Scale(height));
                                    // The pixels are resampled through RasterCanvas.a only when
                                    // the size actually changes.
                                    if (newWidth != width || newHeight != height)
                                    {
                                        pixels = RasterCanvas.a(pixels, width, newWidth, newHeight);
                                        width = newWidth;
                                        height = newHeight;
                                    }
                                }
                                // The offsets are scaled in both cases.
                                canvas.a(id, pixels, width, height, Scale(offsetX), Scale(offsetY));
                                break;
                            }
                        case OpCode.PatternColor2:
                            {
                                int id = mCommands.ReadInt();
                                int offsetX = mCommands.ReadInt();
                                int offsetY = mCommands.ReadInt();
                                string path = mCommands.ReadString();
                                // With a boost, the image is loaded from the path into a temporary
                                // DrawArea, then passed as pixels with scaled offsets instead of
                                // by path.
                                if (mBoost != 1)
                                {
                                    // Load the image so that it can be upscaled as a pattern
                                    DrawArea tmp = mDrawArea.g(1, 1);
                                    tmp.load(path);
                                    RasterCanvas image = tmp.i();
                                    canvas.a(id, image.k(), image.i(), image.j(), Scale(offsetX), Scale(offsetY));
                                    break;
                                }
                                // At boost 1 the path is passed on, with Scale applied to the
                                // offsets.
                                canvas.a(id, path, Scale(offsetX), Scale(offsetY));
                                break;
                            }
                        case OpCode.LightingColor:
                            {
                                int id = mCommands.ReadInt();
                                int color = mCommands.ReadInt();
                                double p0 = mCommands.ReadDouble();
                                double p1 = mCommands.ReadDouble();
                                double p2 = mCommands.ReadDouble();
                                double p3 = mCommands.ReadDouble();
                                bool flag = mCommands.ReadBool();
                                int[] lighting = mCommands.ReadIntArray();
                                // p0 is passed unscaled, and the next three values are scaled.
                                canvas.a(id, lighting, color, p0, Scale(p1), Scale(p2), Scale(p3), flag);
                                break;
                            }
                        case OpCode.LinearLightingColor:
                        case OpCode.RelativeLinearLightingColor:
                            {
                                bool relative = op == OpCode.RelativeLinearLightingColor;
                                double scaleX = relative ? canvas.i() : 1;
                                double scaleY = relative ? canvas.j() : 1;
                                int id = mCommands.ReadInt();
                                int color = mCommands.ReadInt();
                                double x1 = mCommands.ReadDouble() * scaleX;
                                double y1 = mCommands.ReadDouble() * scaleY;
                                double x2 = mCommands.ReadDouble() * scaleX;
                                double y2 = mCommands.ReadDouble() * scaleY;
                                bool flag = mCommands.ReadBool();
                                int[] lighting = mCommands.ReadIntArray();
                                // Relative end points are made absolute first, then scaled.
                                canvas.b(id, lighting, color, Scale(x1), Scale(y1), Scale(x2), Scale(y2), flag);
                                break;
                            }
                        case OpCode.RadialLightingColor:
                            {
                                int id = mCommands.ReadInt();
                                int color = mCommands.ReadInt();
                                int cx = mCommands.ReadInt();
                                int cy = mCommands.ReadInt();
                                int rx = mCommands.ReadInt();
                                int ry = mCommands.ReadInt();
                                int[] lighting = mCommands.ReadIntArray();
                                canvas.a(id, lighting, color, Scale(cx), Scale(cy), Scale(rx), Scale(ry));
                                break;
                            }
                        case OpCode.BrushedTextureColor:
                            {
                                int id = mCommands.ReadInt();
                                int color = mCommands.ReadInt();
                                int param = mCommands.ReadInt();
                                canvas.m(id, color, param);
                                break;
                            }
                        case OpCode.MultiLayerColor:
                            {
                                int id = mCommands.ReadInt();
                                int[] colors = mCommands.ReadIntArray();
                                canvas.a(id, colors);
                                break;
                            }
                        case OpCode.ZoneColor:
                            {
                                int id = mCommands.ReadInt();
                                bool flag = mCommands.ReadBool();
                                int position = mCommands.ReadInt();
                                int color1 = mCommands.ReadInt();
                                int color2 = mCommands.ReadInt();
                                // The zone position is scaled; the flag and both colors are not.
                                canvas.a(id, flag, Scale(position), color1, color2);
                                break;
                            }
                        case OpCode.RectColor:
                            {
                                int id = mCommands.ReadInt();
                                double x1 = mCommands.ReadDouble();
                                double y1 = mCommands.ReadDouble();
                                double x2 = mCommands.ReadDouble();
                                double y2 = mCommands.ReadDouble();
                                int color = mCommands.ReadInt();
                                // The rectangle is scaled; the color is not.
                                canvas.a(id, Scale(x1), Scale(y1), Scale(x2), Scale(y2), color);
                                break;
                            }
                        case OpCode.PolyLine:
                            {
                                int color = mCommands.ReadInt();
                                int width = mCommands.ReadInt();
                                double[] vert = mCommands.ReadDoubleArray();
                                // The vertices are scaled in place before the degenerate-start
                                // test, so the test compares scaled values.
                                vert = Scale(vert);
                                width = Scale(width);
                                if (vert[0] == vert[2] && vert[1] == vert[3])
                                    canvas.l();
                                else
                                    canvas.b(vert[0], vert[1], vert[2], vert[3], width);
                                for (int ii = 4; ii < vert.Length; ii += 2)
                                    canvas.b(vert[ii - 2], vert[ii - 1], vert[ii], vert[ii + 1], color, width);
                                break;
                            }
                        case OpCode.Text:
                            {
                                List<TextRun> runs = (List<TextRun>)mSymbols[mCommands.ReadInt()];
                                int start = mCommands.ReadInt();
                                int end = mCommands.ReadInt();
                                int x = mCommands.ReadInt();
                                int y = mCommands.ReadInt();
                                int color = mCommands.ReadInt();
                                // The position is scaled before the null check, so a null entry
                                // still consumes all of the command's words.
                                x = Scale(x);
                                y = Scale(y);
                                if (runs == null)
                                    break;
                                // At boost 1 the recorded runs are drawn unchanged.
                                if (mBoost != 1)
                                {
                                    // Create upscaled copies of the text runs
                                    runs = runs.GetRange(start, end - start);
                                    // GetRange copies the selected runs into a new list, leaving
                                    // the stored list untouched. start and end are rebased, so 3
                                    // to 7 becomes 0 to 4.
                                    end -= start;
                                    start = 0;
                                    FontEngine lastFont = null;
                                    FontEngine scaledFont = null;
                                    for (int ii = 0; ii < runs.Count; ++ii)
                                    {
                                        TextRun run = runs[ii];
                                        FontEngine font = run.glyph != null ? run.glyph.aix : null;
                                        // The scaled font is reopened only when the font reference
                                        // changes. Consecutive runs sharing a FontEngine share one
                                        // scaled font.
                                        if ((object)lastFont != (object)font)
                                        {
                                            lastFont = font;
                                            if (lastFont == null)
                                                scaledFont = null;
                                            else
                                            {
                                                FontEngine origFont = run.glyph.aix;
                                                // The font is reopened by name, with " Bold" and "
                                                // Italic" appended as the flags say.
                                                string fontName = origFont.Name + (origFont.Bold ? " Bold" : "") + (origFont.Italic ? " Italic" : "");
                                                // The scaled size is multiplied by 72 / 96 and kept
                                                // at 1 or more. The same value is passed for both
                                                // size arguments of OpenFont.
                                                double fontSize = Math.Max(1.0, Scale(origFont.Size) * 72.0 / 96.0);
                                                scaledFont = FontFactory.OpenFont(fontName, 0, fontSize, fontSize);
                                            }
                                        }
                                        // Underline width, margins and the start and end points
                                        // are scaled; the text, style index and both colors are
                                        // copied as they are.
                                        TextRun scaledRun = new TextRun(run.text, scaledFont, run.styleIndex, run.color, run.backColor, Scale(run.underlineWidth), Scale(run.marginLeft), Scale(run.marginRight));
                                        scaledRun.startX = Scale(run.startX);
                                        scaledRun.startY = Scale(run.startY);
                                        scaledRun.endX = Scale(run.endX);
                                        scaledRun.endY = Scale(run.endY);
                                        // Replaces the entry in the copied list only.
                                        runs[ii] = scaledRun;
                                    }
                                }
                                canvas.a(runs, start, end, x, y, color);
                                break;
                            }
                        case OpCode.MultiLine:
                            {
                                int points = 0;
                                int color = 0;
                                int width = 1;
                                double x = 0;
                                double y = 0;

                                while (mCommands.RemainingOpBytes() > 0)
                                {
                                    if (mCommands.ReadInt() == 0)
                                    {
                                        color = mCommands.ReadInt();
                                        width = mCommands.ReadInt();
                                    }
                                    else
                                    {
                                        double x2 = mCommands.ReadDouble();
                                        double y2 = mCommands.ReadDouble();

                                        if (++points == 2)
                                        {
                                            // The degenerate test compares the recorded values,
                                            // and the scaled values go to the canvas.
                                            if (x2 == x && y2 == y)
                                                canvas.l();
                                            else
                                                canvas.b(Scale(x), Scale(y), Scale(x2), Scale(y2), Scale(width));
                                        }
                                        else if (points > 2)
                                            canvas.b(Scale(x), Scale(y), Scale(x2), Scale(y2), color, Scale(width));

                                        x = x2;
                                        y = y2;
                                    }
                                }
                                break;
                            }
                        case OpCode.Shape:
                            {
                                canvas.edges.a();
                                int color = mCommands.ReadInt();
                                bool border_only = mCommands.ReadBool();
                                bool width_scaled = mCommands.ReadBool();

                                while (mCommands.RemainingOpBytes() > 0)
                                {
                                    var path_type = (ShapePathBuilder.PathSegmentKind)mCommands.ReadInt();
                                    switch (path_type)
                                    {
                                        case ShapePathBuilder.PathSegmentKind.Line2:
                                            {
                                                double x1 = mCommands.ReadDouble();
                                                double y1 = mCommands.ReadDouble();
                                                double x2 = mCommands.ReadDouble();
                                                double y2 = mCommands.ReadDouble();
                                                int width = mCommands.ReadInt();
                                                bool endPoint = mCommands.ReadBool();
                                                // Coordinates are scaled; the width is passed as
                                                // recorded.
                                                canvas.edges.a(Scale(x1), Scale(y1), Scale(x2), Scale(y2), width, endPoint);
                                                break;
                                            }
                                        case ShapePathBuilder.PathSegmentKind.Arc:
                                            {
                                                double centerx = mCommands.ReadDouble();
                                                double centery = mCommands.ReadDouble();
                                                double radiusx = mCommands.ReadDouble();
                                                double radiusy = mCommands.ReadDouble();
                                                double startx = mCommands.ReadDouble();
                                                double starty = mCommands.ReadDouble();
                                                double endx = mCommands.ReadDouble();
                                                double endy = mCommands.ReadDouble();
                                                int width = mCommands.ReadInt();
                                                // All eight arc values are scaled; the width is
                                                // passed as recorded.
                                                canvas.edges.a(Scale(centerx), Scale(centery), Scale(radiusx), Scale(radiusy), Scale(startx), Scale(starty), Scale(endx), Scale(endy), width);
                                                break;
                                            }
                                        case ShapePathBuilder.PathSegmentKind.BezierArc:
                                            {
                                                double p0 = mCommands.ReadDouble();
                                                double p1 = mCommands.ReadDouble();
                                                double p2 = mCommands.ReadDouble();
                                                double p3 = mCommands.ReadDouble();
                                                double p4 = mCommands.ReadDouble();
                                                double p5 = mCommands.ReadDouble();
                                                double p6 = mCommands.ReadDouble();
                                                double p7 = mCommands.ReadDouble();
                                                double p8 = mCommands.ReadDouble();
                                                double p9 = mCommands.ReadDouble();
                                                int width = mCommands.ReadInt();
                                                bool endPoint = mCommands.ReadBool();
                                                // p4 and p5 are passed unscaled, unlike the other
                                                // eight values.
                                                canvas.edges.a(Scale(p0), Scale(p1), Scale(p2), Scale(p3), p4, p5, Scale(p6), Scale(p7), Scale(p8), Scale(p9), width, endPoint);
                                                break;
                                            }
                                        default:
                                            canvas.b(SkipOpDescription("Unknown path type", (int)path_type, mCommands));
                                            break;
                                    }
                                }
                                canvas.edges.a(canvas, color, border_only, width_scaled);
                                break;
                            }
                        case OpCode.DefineSymbol:
                            {
                                int symbol_id = mCommands.ReadInt();

                                DrawOpRecorder symbol = (DrawOpRecorder)mSymbols[symbol_id];
                                // As in RenderDirect, the symbol's DrawArea produces its result
                                // while this recorder is active for it, and the result is cached
                                // by id.
                                DrawOpRecorder old = symbol.SwapActiveRecorder(this);
                                canvas.canvasCache[symbol_id] = symbol.mDrawArea.i();
                                symbol.SwapActiveRecorder(old);
                                break;
                            }
                        case OpCode.MergeWithScaling:
                            {
                                int symbol_id = mCommands.ReadInt();
                                int newx = mCommands.ReadInt();
                                int newy = mCommands.ReadInt();
                                int width = mCommands.ReadInt();
                                int height = mCommands.ReadInt();
                                int alignment = mCommands.ReadInt();
                                // The width is taken as the scaled right edge minus the scaled
                                // left edge. Neighboring merges then share edges, which scaling
                                // the width on its own would not guarantee.
                                if (mBoost != 1)
                                { // Apply upscaling to the x - y - width - height coordinates
                                    int oldx = Scale(newx);
                                    width = Scale(newx + width) - oldx;
                                    int oldy = Scale(newy);
                                    height = Scale(newy + height) - oldy;
                                    newx = oldx;
                                    newy = oldy;
                                }
                                canvas.a(canvas.canvasCache[symbol_id], newx, newy, width, height, alignment);
                                break;
                            }
                        case OpCode.MergeWithRotation:
                            {
                                int symbol_id = mCommands.ReadInt();
                                double newx = mCommands.ReadDouble();
                                double newy = mCommands.ReadDouble();
                                double angle = mCommands.ReadDouble();
                                // The position is scaled; the angle is not.
                                canvas.b(canvas.canvasCache[symbol_id], Scale(newx), Scale(newy), angle);
                                break;
                            }
                        case OpCode.MergeBitMap:
                            {
                                int[] bmp = (int[])mSymbols[mCommands.ReadInt()];
                                int bmpWidth = mCommands.ReadInt();
                                int xpos = mCommands.ReadInt();
                                int ypos = mCommands.ReadInt();
                                if (mBoost != 1)
                                { // Apply upscaling to the bitmap
                                    // The height comes from the array length. For example, 600
                                    // pixels at width 30 gives 20 rows.
                                    int height = bmp.Length / bmpWidth;
                                    int width = Math.Max(1, Scale(bmpWidth));
                                    int height2 = Math.Max(1, Scale(height));
                                    // The bitmap is resampled through RasterCanvas.a only when
                                    // either scaled dimension differs.
                                    if (width != bmpWidth || height2 != height)
                                    {
                                        bmp = RasterCanvas.a(bmp, bmpWidth, width, height2);
                                        bmpWidth = width;
                                    }
                                }
                                canvas.b(bmp, bmpWidth, Scale(xpos), Scale(ypos));
                                break;
                            }
                        case OpCode.LoadStream:
                            {
                                byte[] img = (byte[])mSymbols[mCommands.ReadInt()];
                                int alignment = mCommands.ReadInt();
                                int x = mCommands.ReadInt();
                                int y = mCommands.ReadInt();
                                // The position is scaled; decoding and alignment are left to
                                // canvas.b.
                                canvas.b(img, alignment, Scale(x), Scale(y));
                                break;
                            }
                        case OpCode.InitDynamicLayer:
                            {
                                canvas.TakeSnapshot();
                                break;
                            }
                        default:
                            canvas.b(SkipOpDescription("Unknown OpCode", (int)op, mCommands));
                            break;
                    }
                    if (mCommands.RemainingOpBytes() > 0)
                        canvas.b(SkipOpDescription("Extra bytes following OpCode", (int)op, mCommands));

                    // Stops right at the commit when a section was requested. The read position
                    // stays on the commit command for RenderSuperPixels' caller to skip.
                    if (inSuperPixels && op == OpCode.CommitSuperPixels)
                        break;
                }

                // Skipped commands also advance here, by their length word.
                mCommands.SkipOp();
            }

            // After a section, this is the commit command's position; otherwise it is the end of
            // the buffer.
            return mCommands.GetReadStart();
        }

        private double Scale(double value)
        {
            // We subtract a small offset to avoid rounding issues as the coordinates may be
            // generated from bounding boxes that will be off by epsilon
            return ChartMath.d(mBoost * value - 1E-07, 0.1);
        }

        private int Scale(int value)
        {
            // The integer form goes through ChartMath.f after the same small subtraction as the
            // double form.
            return ChartMath.f(mBoost * value - 1E-07);
        }

        private double[] Scale(double[] values)
        {
            // Rewrites the caller's array in place and returns the same array.
            for (int ii = 0; ii < values.Length; ++ii)
                values[ii] = Scale(values[ii]);

            return values;
        }

        internal int BeginDynamicLayer()
        {
            // Pending segments are written first, so they stay ahead of the layer.
            mPathJoin.Flush();
            // The position before the marker. Rewinding to it later removes the marker and
            // everything written after it.
            mInitDynamicLayerPtr = mCommands.GetWritePosition();
            // Symbols added from now on belong to the layer.
            mInitDynamicLayerResourcePos = mLayer.Count;

            // The marker is written straight to the buffer instead of through BeginOp; any
            // pending polyline has already been flushed above, before the layer.
            mCommands.BeginOpCode(OpCode.InitDynamicLayer);

            return mInitDynamicLayerPtr;
        }

        internal int EndDynamicLayer(RasterCanvas canvas)
        {
            // Without an open layer, nothing is discarded and the result is 0.
            if (mInitDynamicLayerPtr < 0)
                return 0;

            // Cached symbol renders are removed only when a canvas is given and it restores its
            // snapshot.
            bool removeFromCache = (canvas != null) && canvas.RestoreSnapshot();

            // Rewinding the write position discards the layer's commands. While the buffer is
            // deferred, SeekWrite goes to the deferral point instead.
            mCommands.SeekWrite(mInitDynamicLayerPtr);
            if (mLayer.Count > mInitDynamicLayerResourcePos)
            {
                // Walks back from the newest entry, dropping each layer symbol from the table, and
                // from the canvas cache when restored.
                for (int ii = mLayer.Count - 1; ii >= mInitDynamicLayerResourcePos; --ii)
                {
                    int id = mLayer[ii];
                    mSymbols.Remove(id);
                    if (removeFromCache)
                        canvas.canvasCache.Remove(id);
                }
                // mLayer shrinks back to its length at the start of the layer.
                mLayer.RemoveRange(mInitDynamicLayerResourcePos, mLayer.Count - mInitDynamicLayerResourcePos);
            }
            int rslt = mInitDynamicLayerPtr;
            // Closes the layer, so a second call returns 0.
            mInitDynamicLayerPtr = -1;
            return rslt;
        }

        //--------------------------------------------------------------
        // Returns the value of the style option, or null if it is not defined.
        //--------------------------------------------------------------
        internal string GetStyleOption(string key)
        {
            // A child takes every option from its parent, so options parsed into a child are not
            // read.
            if (mParent != null)
                return mParent.GetStyleOption(key);

            // The active recorder comes next; SwapActiveRecorder sets it during symbol rendering.
            if (mActiveRecorder != null)
                return mActiveRecorder.GetStyleOption(key);

            // Otherwise the value comes from this recorder's own map, with null passed as the
            // default.
            return ChartMath.a<string, string>(mTmpUpdateableColorMap, key, null);
        }

        internal double GetStyleNumber(string key, double defaultValue)
        {
            string val = GetStyleOption(key);
            double rslt;
            // Parsed with the invariant culture, so "1.5" reads the same in any locale. Text that
            // does not parse gives the default.
            if (!ChartMath.yq(val) && double.TryParse(val, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out rslt))
            {
                return rslt;
            }
            else
                return defaultValue;
        }

        internal double GetPositiveStyleNumber(string key, double defaultValue)
        {
            // A parsed value that is zero or negative falls back to the default. For example, "-2"
            // with default 1 gives 1.
            double val = GetStyleNumber(key, defaultValue);
            return (val > 0) ? val : defaultValue;
        }

        //--------------------------------------------------------------
        // Write the recording as PDF
        //--------------------------------------------------------------
        internal void ExportVector(Stream output)
        {
            // A null result means the recorder is already being rendered, and nothing is written.
            PdfWriter rslt = RenderPdfGuarded((PdfWriter)null);
            if (rslt != null)
                rslt.a(output, (int[])null);
        }

        private PdfWriter RenderPdfGuarded(PdfWriter parent)
        {
            // used to avoid infinite loop
            if (mRenderDepth > 0)
                return null;

            // Same per-recorder guard as the SVG path.
            mRenderDepth++;
            PdfWriter rslt = RenderPdf(parent);
            mRenderDepth--;
            return rslt;
        }

        private PdfWriter RenderPdf(PdfWriter parent)
        {
            // Send command
            mPathJoin.Flush();
            // Closes the last command before reading, as every replay does.
            mCommands.EndOp();

            // The parent is the enclosing PdfWriter when rendering as a symbol or a collected
            // page, and null otherwise.
            PdfWriter rslt = new PdfWriter(this, parent);

            // One render per DefineSymbol, reused by every merge of that id.
            Dictionary<int, PdfWriter> symbolTable = new Dictionary<int, PdfWriter>();
            mCommands.SeekRead(0);
            while (mCommands.HasMoreOps()) // while more to read
            {
                // The first word is always the command
                OpCode op = mCommands.ReadOpCode();
                switch (op)
                {
                    case OpCode.SetSize:
                        {
                            int width = mCommands.ReadInt();
                            int height = mCommands.ReadInt();
                            int bgColor = mCommands.ReadInt();
                            rslt.BeginPage(width, height, bgColor);
                            break;
                        }
                    case OpCode.Resize:
                        {
                            int width = mCommands.ReadInt();
                            int height = mCommands.ReadInt();
                            rslt.DrawScaledImage(width, height);
                            break;
                        }
                    case OpCode.AffineTransform:
                        {
                            double m0 = mCommands.ReadDouble();
                            double m1 = mCommands.ReadDouble();
                            double m2 = mCommands.ReadDouble();
                            double m3 = mCommands.ReadDouble();
                            double m4 = mCommands.ReadDouble();
                            double m5 = mCommands.ReadDouble();
                            int extra1 = mCommands.ReadInt();
                            int extra2 = mCommands.ReadInt();
                            double extra3 = mCommands.ReadDouble();
                            rslt.DrawRotatedRect(m0, m1, m2, m3, m4, m5, extra1, extra2, extra3);
                            break;
                        }
                    case OpCode.SetClipRect:
                        {
                            int x1 = mCommands.ReadInt();
                            int y1 = mCommands.ReadInt();
                            int x2 = mCommands.ReadInt();
                            int y2 = mCommands.ReadInt();
                            rslt.SetClipRect(x1, y1, x2, y2);
                            break;
                        }
                    case OpCode.SetBgColor:
                        {
                            int color = mCommands.ReadInt();
                            rslt.BeginPageWithColor(color);
                            break;
                        }
                    case OpCode.SetBgRoundedClip:
                        {
                            int x1 = mCommands.ReadInt();
                            int y1 = mCommands.ReadInt();
                            int x2 = mCommands.ReadInt();
                            int y2 = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            rslt.DrawClippedRect(x1, y1, x2, y2, color);
                            break;
                        }
                    case OpCode.SetBgDropShadow:
                        {
                            int param = mCommands.ReadInt();
                            int offsetX = mCommands.ReadInt();
                            int offsetY = mCommands.ReadInt();
                            int radius = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            rslt.DrawFrameBorder(param, offsetX, offsetY, radius, color);
                            break;
                        }
                    case OpCode.Line:
                        {
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            int color = mCommands.ReadInt();
                            int width = mCommands.ReadInt();
                            rslt.DrawLine(x1, y1, x2, y2, color, width);
                            break;
                        }
                    case OpCode.Polygon:
                        {
                            int fillColor = mCommands.ReadInt();
                            int edgeColor = mCommands.ReadInt();
                            double[] vert_x = mCommands.ReadDoubleArray();
                            double[] vert_y = mCommands.ReadDoubleArray();
                            rslt.DrawPolygonMask(vert_x, vert_y, fillColor, edgeColor);
                            break;
                        }
                    case OpCode.ExactPolygon:
                        {
                            int color = mCommands.ReadInt();
                            double[] vert_x = mCommands.ReadDoubleArray();
                            double[] vert_y = mCommands.ReadDoubleArray();
                            rslt.DrawPolygonMask(vert_x, vert_y, TransparentColor, color);
                            break;
                        }
                    case OpCode.RoundedRect:
                        {
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            int radius = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            int edgeColor = mCommands.ReadInt();
                            rslt.DrawBorderedRect(x1, y1, x2, y2, radius, radius, radius, radius, color, color, color, color, edgeColor);
                            break;
                        }
                    case OpCode.MultiRoundedRect:
                        {
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            int tlr = mCommands.ReadInt();
                            int trr = mCommands.ReadInt();
                            int blr = mCommands.ReadInt();
                            int brr = mCommands.ReadInt();
                            int tlc = mCommands.ReadInt();
                            int trc = mCommands.ReadInt();
                            int blc = mCommands.ReadInt();
                            int brc = mCommands.ReadInt();
                            int edgeColor = mCommands.ReadInt();
                            rslt.DrawBorderedRect(x1, y1, x2, y2, tlr, trr, blr, brr, tlc, trc, blc, brc, edgeColor);
                            break;
                        }
                    case OpCode.GouraudShadedTriangle:
                        {
                            double x1 = mCommands.ReadDouble();
                            double y1 = mCommands.ReadDouble();
                            double v1 = mCommands.ReadDouble();
                            double x2 = mCommands.ReadDouble();
                            double y2 = mCommands.ReadDouble();
                            double v2 = mCommands.ReadDouble();
                            double x3 = mCommands.ReadDouble();
                            double y3 = mCommands.ReadDouble();
                            double v3 = mCommands.ReadDouble();
                            int color = mCommands.ReadInt();
                            rslt.DrawTriangleShading(x1, y1, v1, x2, y2, v2, x3, y3, v3, color);
                            break;
                        }
                    // Handled as in the SVG replay: the section becomes one trimmed bitmap placed
                    // at its left and top.
                    case OpCode.BeginSuperPixelMode:
                        {
                            int left, top, width, height;
                            int[] pixels = RenderSuperPixels(rslt.GetWidth(), rslt.GetHeight(), out left, out top, out width, out height);
                            if (pixels != null)
                                rslt.DrawPixelImage(pixels, width, left, top);

                            // The super-pixel section has been consumed up to its commit command
                            mCommands.SkipOp();
                            // The inner replay stopped on the commit command, which the SkipOp
                            // above passes.
                            continue;
                        }
                    case OpCode.CommitSuperPixels:
                    case OpCode.InitDynamicLayer:
                        break;
                    case OpCode.SetSubDrawMode:
                        // Called when the nested-recording marker is met.
                        rslt.Seal();
                        break;
                    case OpCode.AdjustBrightness:
                        {
                            int id = mCommands.ReadInt();
                            int source = mCommands.ReadInt();
                            double brightness = mCommands.ReadDouble();
                            rslt.AddAlphaBrush(id, source, brightness);
                            break;
                        }
                    case OpCode.DashLineColor:
                        {
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            int dashPattern = mCommands.ReadInt();
                            rslt.AddPenBrush(id, color, dashPattern);
                            break;
                        }
                    case OpCode.LinearGradientColor:
                    case OpCode.RelativeLinearGradientColor:
                        {
                            bool relative = op == OpCode.RelativeLinearGradientColor;
                            double scaleX = relative ? rslt.GetWidth() : 1;
                            double scaleY = relative ? rslt.GetHeight() : 1;
                            int id = mCommands.ReadInt();
                            double x1 = mCommands.ReadDouble() * scaleX;
                            double y1 = mCommands.ReadDouble() * scaleY;
                            double x2 = mCommands.ReadDouble() * scaleX;
                            double y2 = mCommands.ReadDouble() * scaleY;
                            bool periodic = mCommands.ReadBool();
                            int[] colors = mCommands.ReadIntArray();
                            rslt.AddAxialBrush(id, x1, y1, x2, y2, colors, periodic);
                            break;
                        }
                    case OpCode.RadialGradientColor:
                        {
                            int id = mCommands.ReadInt();
                            int cx = mCommands.ReadInt();
                            int cy = mCommands.ReadInt();
                            int rx = mCommands.ReadInt();
                            int ry = mCommands.ReadInt();
                            bool periodic = mCommands.ReadBool();
                            int[] colors = mCommands.ReadIntArray();
                            rslt.a(id, cx, cy, rx, ry, colors, periodic);
                            break;
                        }
                    case OpCode.AngleGradientColor:
                        {
                            int id = mCommands.ReadInt();
                            double cx = mCommands.ReadDouble();
                            double cy = mCommands.ReadDouble();
                            double angle1 = mCommands.ReadDouble();
                            double angle2 = mCommands.ReadDouble();
                            double rx = mCommands.ReadDouble();
                            double ry = mCommands.ReadDouble();
                            int[] colors = mCommands.ReadIntArray();
                            rslt.a(id, cx, cy, angle1, angle2, rx, ry, colors);
                            break;
                        }
                    case OpCode.TransformedColor:
                    case OpCode.PreciseTransformColor:
                        {
                            int id = mCommands.ReadInt();
                            int source = mCommands.ReadInt();
                            double m0 = mCommands.ReadDouble();
                            double m1 = mCommands.ReadDouble();
                            double m2 = mCommands.ReadDouble();
                            double m3 = mCommands.ReadDouble();
                            double m4 = mCommands.ReadDouble();
                            double m5 = mCommands.ReadDouble();
                            // PDF treats both transform commands alike.
                            rslt.a(id, source, m0, m1, m2, m3, m4, m5);
                            break;
                        }
                    case OpCode.PatternColor:
                        {
                            int id = mCommands.ReadInt();
                            int offsetX = mCommands.ReadInt();
                            int offsetY = mCommands.ReadInt();
                            int width = mCommands.ReadInt();
                            int height = mCommands.ReadInt();
                            int[] pixels = mCommands.ReadIntArray();
                            rslt.AddTilingBrush(id, pixels, width, height, offsetX, offsetY);
                            break;
                        }
                    case OpCode.PatternColor2:
                        {
                            int id = mCommands.ReadInt();
                            int offsetX = mCommands.ReadInt();
                            int offsetY = mCommands.ReadInt();
                            string path = mCommands.ReadString();
                            rslt.AddTextBrush(id, path, offsetX, offsetY);
                            break;
                        }
                    case OpCode.LightingColor:
                        {
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            double p0 = mCommands.ReadDouble();
                            double p1 = mCommands.ReadDouble();
                            double p2 = mCommands.ReadDouble();
                            double p3 = mCommands.ReadDouble();
                            bool flag = mCommands.ReadBool();
                            int[] lighting = mCommands.ReadIntArray();
                            rslt.b(id, lighting, color, p0, p1, p2, p3, flag);
                            break;
                        }
                    case OpCode.LinearLightingColor:
                    case OpCode.RelativeLinearLightingColor:
                        {
                            bool relative = op == OpCode.RelativeLinearLightingColor;
                            double scaleX = relative ? rslt.GetWidth() : 1;
                            double scaleY = relative ? rslt.GetHeight() : 1;
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            double x1 = mCommands.ReadDouble() * scaleX;
                            double y1 = mCommands.ReadDouble() * scaleY;
                            double x2 = mCommands.ReadDouble() * scaleX;
                            double y2 = mCommands.ReadDouble() * scaleY;
                            bool flag = mCommands.ReadBool();
                            int[] lighting = mCommands.ReadIntArray();
                            rslt.c(id, lighting, color, x1, y1, x2, y2, flag);
                            break;
                        }
                    case OpCode.RadialLightingColor:
                        {
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            int cx = mCommands.ReadInt();
                            int cy = mCommands.ReadInt();
                            int rx = mCommands.ReadInt();
                            int ry = mCommands.ReadInt();
                            int[] lighting = mCommands.ReadIntArray();
                            rslt.a(id, lighting, color, cx, cy, rx, ry);
                            break;
                        }
                    case OpCode.BrushedTextureColor:
                        {
                            int id = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            int param = mCommands.ReadInt();
                            rslt.c(id, color, param);
                            break;
                        }
                    case OpCode.MultiLayerColor:
                        {
                            // Read to stay aligned; PDF produces nothing for multi-layer colors.
                            mCommands.ReadInt();
                            mCommands.ReadIntArray();
                            break;
                        }
                    case OpCode.ZoneColor:
                        {
                            int id = mCommands.ReadInt();
                            bool flag = mCommands.ReadBool();
                            int position = mCommands.ReadInt();
                            int color1 = mCommands.ReadInt();
                            int color2 = mCommands.ReadInt();
                            rslt.AddClipBrush(id, flag, position, color1, color2);
                            break;
                        }
                    case OpCode.RectColor:
                        {
                            mCommands.ReadInt();
                            mCommands.ReadDouble();
                            mCommands.ReadDouble();
                            mCommands.ReadDouble();
                            mCommands.ReadDouble();
                            mCommands.ReadInt();
                            break;
                        }
                    case OpCode.PolyLine:
                        {
                            int color = mCommands.ReadInt();
                            int width = mCommands.ReadInt();
                            double[] vert = mCommands.ReadDoubleArray();
                            // The first segment is handled as in the other replays.
                            if (vert[0] == vert[2] && vert[1] == vert[3])
                                rslt.ResetState();
                            else
                                rslt.NoOpPath(vert[0], vert[1], vert[2], vert[3], width);
                            for (int ii = 4; ii < vert.Length; ii += 2)
                                rslt.AddPolylinePoint(vert[ii - 2], vert[ii - 1], vert[ii], vert[ii + 1], color, width);
                            break;
                        }
                    case OpCode.Text:
                        {
                            List<TextRun> runs = (List<TextRun>)mSymbols[mCommands.ReadInt()];
                            int start = mCommands.ReadInt();
                            int end = mCommands.ReadInt();
                            int x = mCommands.ReadInt();
                            int y = mCommands.ReadInt();
                            int color = mCommands.ReadInt();
                            if (runs != null)
                                rslt.DrawTextRuns(runs, start, end, x, y, color);
                            break;
                        }
                    case OpCode.MultiLine:
                        {
                            int points = 0;
                            int color = 0;
                            int width = 1;
                            double x = 0;
                            double y = 0;

                            while (mCommands.RemainingOpBytes() > 0)
                            {
                                if (mCommands.ReadInt() == 0)
                                {
                                    color = mCommands.ReadInt();
                                    width = mCommands.ReadInt();
                                }
                                else
                                {
                                    double x2 = mCommands.ReadDouble();
                                    double y2 = mCommands.ReadDouble();

                                    if (++points == 2)
                                    {
                                        if (x2 == x && y2 == y)
                                            rslt.ResetState();
                                        else
                                            rslt.NoOpPath(x, y, x2, y2, width);
                                    }
                                    else if (points > 2)
                                        rslt.AddPolylinePoint(x, y, x2, y2, color, width);

                                    x = x2;
                                    y = y2;
                                }
                            }
                            break;
                        }
                    case OpCode.Shape:
                        {
                            // pathBuilder.a() is called before the segments and
                            // pathBuilder.a(rslt, ...) after them, as in SVG.
                            rslt.pathBuilder.a();
                            int color = mCommands.ReadInt();
                            bool border_only = mCommands.ReadBool();
                            bool width_scaled = mCommands.ReadBool();

                            while (mCommands.RemainingOpBytes() > 0)
                            {
                                var path_type = (ShapePathBuilder.PathSegmentKind)mCommands.ReadInt();
                                switch (path_type)
                                {
                                    case ShapePathBuilder.PathSegmentKind.Line2:
                                        {
                                            double x1 = mCommands.ReadDouble();
                                            double y1 = mCommands.ReadDouble();
                                            double x2 = mCommands.ReadDouble();
                                            double y2 = mCommands.ReadDouble();
                                            int width = mCommands.ReadInt();
                                            bool endPoint = mCommands.ReadBool();
                                            rslt.pathBuilder.a(x1, y1, x2, y2, width, endPoint);
                                            break;
                                        }
                                    case ShapePathBuilder.PathSegmentKind.Arc:
                                        {
                                            double centerx = mCommands.ReadDouble();
                                            double centery = mCommands.ReadDouble();
                                            double radiusx = mCommands.ReadDouble();
                                            double radiusy = mCommands.ReadDouble();
                                            double startx = mCommands.ReadDouble();
                                            double starty = mCommands.ReadDouble();
                                            double endx = mCommands.ReadDouble();
                                            double endy = mCommands.ReadDouble();
                                            int width = mCommands.ReadInt();
                                            rslt.pathBuilder.a(centerx, centery, radiusx, radiusy, startx, starty, endx, endy, width);
                                            break;
                                        }
                                    case ShapePathBuilder.PathSegmentKind.BezierArc:
                                        {
                                            double p0 = mCommands.ReadDouble();
                                            double p1 = mCommands.ReadDouble();
                                            double p2 = mCommands.ReadDouble();
                                            double p3 = mCommands.ReadDouble();
                                            double p4 = mCommands.ReadDouble();
                                            double p5 = mCommands.ReadDouble();
                                            double p6 = mCommands.ReadDouble();
                                            double p7 = mCommands.ReadDouble();
                                            double p8 = mCommands.ReadDouble();
                                            double p9 = mCommands.ReadDouble();
                                            int width = mCommands.ReadInt();
                                            bool endPoint = mCommands.ReadBool();
                                            rslt.pathBuilder.a(p0, p1, p2, p3, p4, p5, p6, p7, p8, p9, width, endPoint);
                                            break;
                                        }
                                    default:
                                        rslt.WriteComment(SkipOpDescription("Unknown path type", (int)path_type, mCommands));
                                        break;
                                }
                            }
                            rslt.pathBuilder.a(rslt, color, border_only, width_scaled);
                            break;
                        }
                    case OpCode.DefineSymbol:
                        {
                            int symbol_id = mCommands.ReadInt();
                            // The symbol renders as a nested PdfWriter. Null is stored if it is
                            // already being rendered.
                            symbolTable[symbol_id] = ((DrawOpRecorder)mSymbols[symbol_id]).RenderPdfGuarded(rslt);
                            break;
                        }
                    case OpCode.MergeWithScaling:
                        {
                            int symbol_id = mCommands.ReadInt();
                            int newx = mCommands.ReadInt();
                            int newy = mCommands.ReadInt();
                            int width = mCommands.ReadInt();
                            int height = mCommands.ReadInt();
                            int alignment = mCommands.ReadInt();
                            rslt.DrawImageRef(symbolTable[symbol_id], newx, newy, width, height, alignment);
                            break;
                        }
                    case OpCode.MergeWithRotation:
                        {
                            int symbol_id = mCommands.ReadInt();
                            double newx = mCommands.ReadDouble();
                            double newy = mCommands.ReadDouble();
                            double angle = mCommands.ReadDouble();
                            rslt.DrawRotatedImage(symbolTable[symbol_id], newx, newy, angle);
                            break;
                        }
                    case OpCode.MergeBitMap:
                        {
                            int[] bmp = (int[])mSymbols[mCommands.ReadInt()];
                            int bmpWidth = mCommands.ReadInt();
                            int xpos = mCommands.ReadInt();
                            int ypos = mCommands.ReadInt();
                            rslt.DrawPixelImage(bmp, bmpWidth, xpos, ypos);
                            break;
                        }
                    case OpCode.LoadStream:
                        {
                            byte[] img = (byte[])mSymbols[mCommands.ReadInt()];
                            int alignment = mCommands.ReadInt();
                            int x = mCommands.ReadInt();
                            int y = mCommands.ReadInt();
                            rslt.DrawEncodedImage(img, alignment, x, y);
                            break;
                        }
                    default:
                        // Problems are written with WriteComment where SVG uses ReserveLabel.
                        rslt.WriteComment(SkipOpDescription("Unknown OpCode", (int)op, mCommands));
                        break;
                }
                if (mCommands.RemainingOpBytes() > 0)
                    rslt.WriteComment(SkipOpDescription("Extra bytes following OpCode", (int)op, mCommands));

                // Moves to the next command by its length.
                mCommands.SkipOp();
            }
            return rslt;
        }

        //--------------------------------------------------------------
        // Write a readable listing of the recorded commands
        //--------------------------------------------------------------
        internal void DumpToStream(Stream output)
        {
            // used to avoid infinite loop
            if (mRenderDepth > 0)
                return;

            // Same guard as the renderers, so a cyclic symbol is dumped only once per nesting.
            mRenderDepth++;
            DumpOps(output);
            mRenderDepth--;
        }

        private void DumpOps(Stream output)
        {
            // Send command
            mPathJoin.Flush();
            // Closes the last command so its length word is valid.
            mCommands.EndOp();

            // The writer is flushed, never disposed, because disposing a StreamWriter closes the
            // stream beneath it, which the caller and nested dumps still use. UTF8Encoding(false)
            // writes no byte order mark, so nested dumps do not add one mid-stream.
            StreamWriter writer = new StreamWriter(output, new UTF8Encoding(false), 65536);

            mCommands.SeekRead(0);
            while (mCommands.HasMoreOps()) // while more to read
            {
                // The first word is always the command
                OpCode op = mCommands.ReadOpCode();
                // Enum.GetName returns null for a code the enum lacks, and writing null writes
                // nothing, so only "(" appears.
                writer.Write(Enum.GetName(typeof(OpCode), op));
                writer.Write('(');
                // Cases that print their own arguments leave format null, and WriteArgs then
                // prints nothing more.
                string format = null;
                switch (op)
                {
                    case OpCode.PolyLine:
                        // One color word, one width word, then a double array.
                        format = "xiD";
                        break;
                    case OpCode.Text:
                        {
                            // Only the joined text of the selected runs is printed, followed by
                            // start and end and then the position and color.
                            List<TextRun> runs = mSymbols[mCommands.ReadInt()] as List<TextRun>;
                            int start = mCommands.ReadInt();
                            int end = mCommands.ReadInt();
                            StringBuilder text = new StringBuilder();
                            for (int ii = start; ii < end; ++ii)
                                text.Append(runs[ii].text);
                            WriteQuoted(writer, text.ToString());
                            writer.Write(", ");
                            writer.Write(start);
                            writer.Write(", ");
                            writer.Write(end);
                            writer.Write(", ");
                            WriteArgs(writer, mCommands, "iix");
                            break;
                        }
                    case OpCode.MultiLine:
                        {
                            // first keeps ", " from coming before the first entry.
                            bool first = true;
                            while (mCommands.RemainingOpBytes() > 0)
                            {
                                if (!first)
                                    writer.Write(", ");
                                if (mCommands.ReadInt() == 0)
                                {
                                    writer.Write("style, ");
                                    WriteArgs(writer, mCommands, "xi");
                                }
                                else
                                {
                                    writer.Write("coor, ");
                                    WriteArgs(writer, mCommands, "dd");
                                }
                                first = false;
                            }
                            break;
                        }
                    case OpCode.Shape:
                        {
                            // Color and the two flags, then each segment as a name followed by its
                            // arguments.
                            WriteArgs(writer, mCommands, "xbb");
                            while (mCommands.RemainingOpBytes() > 0)
                            {
                                writer.Write(", ");
                                var path_type = (ShapePathBuilder.PathSegmentKind)mCommands.ReadInt();
                                switch (path_type)
                                {
                                    case ShapePathBuilder.PathSegmentKind.Line2:
                                        writer.Write("Line, ");
                                        WriteArgs(writer, mCommands, "ddddxb");
                                        break;
                                    case ShapePathBuilder.PathSegmentKind.Arc:
                                        writer.Write("Arc, ");
                                        WriteArgs(writer, mCommands, "ddddddddx");
                                        break;
                                    case ShapePathBuilder.PathSegmentKind.BezierArc:
                                        writer.Write("Arc2, ");
                                        WriteArgs(writer, mCommands, "ddddddddddxb");
                                        break;
                                    default:
                                        WriteDumpComment(writer, SkipOpDescription("Unknown path type", (int)path_type, mCommands));
                                        break;
                                }
                            }
                            break;
                        }
                    case OpCode.DefineSymbol:
                        {
                            // The definition line is closed and flushed before the symbol is
                            // dumped. The nested dump writes through its own writer, so this
                            // writer's buffered text must reach the stream first.
                            int symbol_id = mCommands.ReadInt();
                            writer.Write(symbol_id);
                            writer.Write(")\n");
                            writer.Flush();
                            ((DrawOpRecorder)mSymbols[symbol_id]).DumpToStream(output);
                            // Left open on purpose: the shared ")\n" written after the switch
                            // closes it.
                            writer.Write("EndDefineSymbol(" + symbol_id.ToString());
                            break;
                        }
                    case OpCode.MergeWithScaling:
                        format = "iiiiii";
                        break;
                    case OpCode.MergeWithRotation:
                        format = "iddd";
                        break;
                    case OpCode.MergeBitMap:
                        format = "iiii";
                        break;
                    case OpCode.LoadStream:
                        format = "iiii";
                        break;
                    case OpCode.InitDynamicLayer:
                        // The marker has no arguments and prints as an empty list.
                        format = null;
                        break;
                    case OpCode.SetSize:
                        format = "iix";
                        break;
                    case OpCode.Resize:
                        format = "ii";
                        break;
                    case OpCode.AffineTransform:
                        format = "ddddddxid";
                        break;
                    case OpCode.SetClipRect:
                        format = "iiii";
                        break;
                    case OpCode.SetBgColor:
                        format = "x";
                        break;
                    case OpCode.SetBgRoundedClip:
                    case OpCode.SetBgDropShadow:
                        format = "iiiix";
                        break;
                    case OpCode.Line:
                        format = "ddddxi";
                        break;
                    case OpCode.Polygon:
                        format = "xxDD";
                        break;
                    case OpCode.ExactPolygon:
                        format = "xDD";
                        break;
                    case OpCode.RoundedRect:
                        format = "ddddixx";
                        break;
                    case OpCode.MultiRoundedRect:
                        format = "ddddiiiixxxxx";
                        break;
                    case OpCode.GouraudShadedTriangle:
                        format = "dddddddddx";
                        break;
                    case OpCode.BeginSuperPixelMode:
                    case OpCode.CommitSuperPixels:
                    case OpCode.SetSubDrawMode:
                        format = "";
                        break;
                    case OpCode.AdjustBrightness:
                        format = "xxd";
                        break;
                    case OpCode.DashLineColor:
                        format = "xxi";
                        break;
                    case OpCode.LinearGradientColor:
                    case OpCode.RelativeLinearGradientColor:
                        format = "xddddbX";
                        break;
                    case OpCode.RadialGradientColor:
                        format = "xiiiibX";
                        break;
                    case OpCode.AngleGradientColor:
                        format = "xddddddX";
                        break;
                    case OpCode.TransformedColor:
                    case OpCode.PreciseTransformColor:
                        format = "xxdddddd";
                        break;
                    case OpCode.PatternColor:
                        format = "xiiiiX";
                        break;
                    case OpCode.PatternColor2:
                        format = "xiis";
                        break;
                    case OpCode.LightingColor:
                    case OpCode.LinearLightingColor:
                    case OpCode.RelativeLinearLightingColor:
                        format = "xxddddbI";
                        break;
                    case OpCode.RadialLightingColor:
                        format = "xxiiiiI";
                        break;
                    case OpCode.BrushedTextureColor:
                        format = "xxi";
                        break;
                    case OpCode.MultiLayerColor:
                        format = "xX";
                        break;
                    case OpCode.ZoneColor:
                        format = "xbixx";
                        break;
                    case OpCode.RectColor:
                        format = "xddddx";
                        break;
                    default:
                        // "?" makes WriteArgs report the unknown command and skip its words.
                        format = "?";
                        break;
                }
                WriteArgs(writer, mCommands, format);
                writer.Write(")\n");
                // Any words the format did not consume are reported and skipped.
                if (mCommands.RemainingOpBytes() > 0)
                    WriteDumpComment(writer, SkipOpDescription("Extra bytes following OpCode", (int)op, mCommands));

                // Advances by the length word, as in the replays.
                mCommands.SkipOp();
            }
            writer.Flush();
        }

        private void WriteDumpComment(StreamWriter writer, string text)
        {
            writer.Write("/*");
            writer.Write(text);
            writer.Write("*/\n");
        }

        //
        // Print function parameters according to the format string.
        //
        private void WriteArgs(StreamWriter writer, OpStream ops, string format)
        {
            // null prints nothing; the case already wrote its arguments.
            if (format == null)
                return;

            if ("?" == format)
            {
                // Word count times 4 gives the bytes skipped, as in SkipOpDescription.
                writer.Write(" *** don't know how to parse - skipping " + (ops.RemainingOpBytes() * 4).ToString() + " bytes ***");
                while (ops.RemainingOpBytes() > 0)
                    ops.ReadInt();
                return;
            }

            for (int ii = 0; ii < format.Length; ++ii)
            {
                if (ii > 0)
                    writer.Write(", ");
                int c = format[ii];
                switch (c)
                {
                    case 'i':
                        writer.Write(ops.ReadInt());
                        break;

                    case 'x':
                        WriteColor(writer, ops.ReadInt());
                        break;

                    case 'd':
                        // Doubles are formatted through ChartMath.yq.
                        writer.Write(ChartMath.yq(ops.ReadDouble()));
                        break;

                    case 'b':
                        writer.Write(ops.ReadBool()
                            ? "true"
                            : "false");
                        break;

                    case 's':
                        WriteQuoted(writer, ops.ReadString());
                        break;

                    case 'D':
                    case 'I':
                    case 'X':
                        {
                            writer.Write('[');
                            Array array;
                            if (c == 'D')
                                array = ops.ReadDoubleArray();
                            else
                                array = ops.ReadIntArray();

                            for (int kk = 0; kk < array.Length; ++kk)
                            {
                                if (kk != 0)
                                    writer.Write(", ");
                                if (c == 'I')
                                    writer.Write((int)array.GetValue(kk));
                                else
                                {
                                    if (c == 'D')
                                        writer.Write(ChartMath.yq((double)array.GetValue(kk)));
                                    else
                                        WriteColor(writer, (int)array.GetValue(kk));
                                }
                            }
                            writer.Write(']');
                            break;
                        }
                    default:
                        // An unknown letter consumes nothing, so later arguments may print from
                        // the wrong words.
                        writer.Write(" ** Unknown argument format '" + c.ToString() + "' **");
                        break;
                }
            }
        }

        //
        // Print color values.
        //
        private void WriteColor(StreamWriter writer, int color)
        {
            // Transparent is tested first, because it also has the special pattern's top bits.
            if (color == TransparentColor) // transparent
            {
                writer.Write("Chart.Transparent");
            }
            else if ((color & unchecked((int)0xff000000)) == 0)
            {
                // An alpha byte of 0 prints as six hex digits.
                writer.Write("0x{0:x6}", color);
            }
            else if ((color & unchecked((int)0xffff0000)) == unchecked((int)0xffff0000)) // special
            {
                // Values whose top 16 bits are all set are the named palette entries handled in
                // the switch, except when bit 0x8000 is set, which prints as hex.
                if ((color & 0x8000) != 0)
                {
                    writer.Write("0x{0:x6}", color);
                }
                else
                {
                    switch (color)
                    {
                        case unchecked((int)0xffff0000):
                            writer.Write("Chart.BackgroundColor");
                            break;
                        case unchecked((int)0xffff0001):
                            writer.Write("Chart.LineColor");
                            break;
                        case unchecked((int)0xffff0002):
                            writer.Write("Chart.TextColor");
                            break;
                        case unchecked((int)0xffff0004):
                        case unchecked((int)0xffff0005):
                        case unchecked((int)0xffff0006):
                            // Low values 4 to 6 print as ContextColor0 to ContextColor2.
                            writer.Write("Chart.ContextColor" + ((color & 0xffff) - 4).ToString());
                            break;
                        case unchecked((int)0xffff0007):
                            writer.Write("Chart.SameAsMainColor");
                            break;
                        default:
                            // Any other low value prints as an offset from 8. For example, a low
                            // 16-bit value of 10 prints "Chart.DataColor + 2".
                            writer.Write("Chart.DataColor + " + ((color & 0xffff) - 8).ToString());
                            break;
                    }
                }
            }
            else
            {
                // Any other alpha prints as eight hex digits.
                writer.Write("0x{0:x8}", color);
            }
        }

        //
        // Print a quoted string.
        //
        private void WriteQuoted(StreamWriter writer, string text)
        {
            if (text == null)
            {
                // A null string prints as null without quotes.
                writer.Write("null");
                return;
            }
            writer.Write('"');
            bool flag = true;
            // The first pass only checks for a quote or a control character; plain text is then
            // written in one call.
            for (int ii = 0; flag && ii < text.Length; ++ii)
                flag = text[ii] != '"' && !((text[ii] & 0xffff) < ' ');
            if (!flag)
            {
                for (int ii = 0; ii < text.Length; ++ii)
                {
                    int c = text[ii] & 0xffff;
                    if (c == '"')
                    {
                        // A quote is escaped with a backslash.
                        writer.Write("\\\"");
                    }
                    else if (c == '\n')
                    {
                        // A newline prints as \n.
                        writer.Write("\\n");
                    }
                    else if (c < ' ')
                    {
                        // Other control characters print as \x plus two hex digits; for example, a
                        // tab becomes \x09.
                        writer.Write("\\x{0:x2}", c);
                    }
                    else
                    {
                        writer.Write((char)c);
                    }
                }
            }
            else
            {
                writer.Write(text);
            }
            writer.Write('"');
        }

        internal void DrawTextRuns(List<TextRun> runs, int start, int end, int x, int y, int color)
        {
            // An empty range or null list records nothing, and no colors are resolved.
            if (start >= end || runs == null)
                return;

            // Resolve the default color and the colors of the individual runs
            int origColor = color;
            // Resolves the default color and remembers the original value that produced it.
            int resolvedColor = color = ResolveColor(color);

            for (int ii = start; ii < end; ++ii)
            {
                // Runs with color -1 are left alone; the default color passed in the command
                // covers them.
                if (runs[ii].color != -1)
                {
                    // A run matching the last original value reuses its resolved result, so runs
                    // sharing a color resolve it once.
                    if (runs[ii].color == origColor)
                        runs[ii].color = resolvedColor;
                    else
                    {
                        // A different color is resolved, and becomes the remembered pair for the
                        // runs after it.
                        origColor = runs[ii].color;
                        // The resolved color replaces the run's own color in the caller's list.
                        resolvedColor = runs[ii].color = ResolveColor(origColor);
                    }
                }
            }

            // Add the text runs to the symbol table
            int tmp_id = (int)ChartMath.a();
            // The list is stored by reference under a fresh key, so later edits to it show up in
            // the replays.
            AddSymbol(tmp_id, runs);

            // The resolved default color is stored with the range and position.
            BeginOp(OpCode.Text).WriteInt(tmp_id).WriteIntPair(start, end).WriteIntTriple(x, y, color);
        }

        //--------------------------------------------------------------
        // Collects recordings as pages of one PDF document
        //--------------------------------------------------------------
        internal class SymbolCollector
        {
            internal void CollectSymbol(DrawOpRecorder recorder)
            {
                // Each recorder renders with the shared writer as its parent; a null result means
                // it was already being rendered, and no page is added.
                PdfWriter page = recorder.RenderPdfGuarded(mWriter);
                // Keeps the value from WriteCatalogPages for each page, in collection order.
                if (page != null)
                    mPages.Add(page.WriteCatalogPages());
            }

            internal void WriteCollected(Stream output)
            {
                // Passes the collected values, in order, to mWriter.a along with the output.
                mWriter.a(output, mPages.ToArray());
            }

            /// <summary>
            /// The one writer that every collected recording renders under.
            /// </summary>
            private PdfWriter mWriter = new PdfWriter(null, null);
            private List<int> mPages = new List<int>();
        }

        //--------------------------------------------------------------
        // This is the buffer used to record the commands as op codes
        //--------------------------------------------------------------
        private class OpStream
        {
            /// <summary>
            /// The word buffer. Every command is its length in words, its op code, then its
            /// arguments.
            /// </summary>
            private int[] rc;
            /// <summary>
            /// Read position inside the command being read.
            /// </summary>
            private int mRPtr;
            /// <summary>
            /// Start of the command being read. RemainingOpBytes and SkipOp both work from its
            /// length word.
            /// </summary>
            private int _ptrInProcess;
            /// <summary>
            /// Write position, which is also where replays stop.
            /// </summary>
            private int mPtr;
            /// <summary>
            /// Start of the command being written; CloseOp stores its length there.
            /// </summary>
            private int mLastCmdPtr;

            //--- current deferred start position ---
            private int _inDyn = -1;

            //--------------------------------------------------------------
            // Extend buffer size if necessary
            //--------------------------------------------------------------
            private void EnsureCapacity(int count)
            {
                // The buffer is created on the first write with room for 10000 words.
                if (rc == null || rc.Length == 0)
                    rc = new int[10000]; // lazy init

                // The new length passed to ChartMath.a is twice the current one, repeated until
                // the write fits with at least one word to spare.
                while (mPtr + count >= rc.Length)
                    rc = ChartMath.a<int>(rc, rc.Length * 2, false);
            }

            private void CloseOp()
            {
                // While deferred, the write position goes back to the deferral point, dropping
                // whatever was just written.
                if (_inDyn >= 0)
                {
                    SeekWrite(_inDyn);
                    return;
                }

                // The length covers the header words, so the next command starts at the old start
                // plus this value. Calling this twice in a row writes nothing more, because
                // mLastCmdPtr already equals mPtr.
                if (mLastCmdPtr != mPtr)
                    rc[mLastCmdPtr] = mPtr - mLastCmdPtr;

                // The next command starts at the current write position.
                mLastCmdPtr = mPtr;
            }

            internal OpStream BeginOpCode(OpCode code)
            {
                // Fills in the previous command's length before starting this one.
                CloseOp();
                // the length is filled in when the command is closed
                WriteIntPair(0, (int)code);
                // Returned so argument writes can be chained onto the begin.
                return this;
            }

            internal OpCode ReadOpCode()
            {
                // The length word is passed over; the read position must be at a command start, as
                // set by SeekRead or SkipOp.
                mRPtr++;
                return (OpCode)rc[mRPtr++];
            }

            internal OpStream WriteInt(int value)
            {
                EnsureCapacity(1);
                rc[mPtr++] = value;
                return this;
            }

            internal int ReadInt()
            {
                // No bounds check against the command's length; RemainingOpBytes lets callers find
                // the end.
                return rc[mRPtr++];
            }

            internal OpStream WriteIntPair(int v0, int v1)
            {
                EnsureCapacity(2);
                rc[mPtr++] = v0;
                rc[mPtr++] = v1;
                return this;
            }

            internal OpStream WriteIntTriple(int v0, int v1, int v2)
            {
                EnsureCapacity(3);
                rc[mPtr++] = v0;
                rc[mPtr++] = v1;
                rc[mPtr++] = v2;
                return this;
            }

            internal OpStream WriteIntQuad(int v0, int v1, int v2, int v3)
            {
                EnsureCapacity(4);
                rc[mPtr++] = v0;
                rc[mPtr++] = v1;
                rc[mPtr++] = v2;
                rc[mPtr++] = v3;
                return this;
            }

            private void PutDouble(double value)
            {
                // Stored as two words, the high 32 bits first.
                long tmp = BitConverter.DoubleToInt64Bits(value);
                rc[mPtr++] = (int)(tmp >> 32);
                rc[mPtr++] = unchecked((int)(tmp & 0xffffffff));
            }

            private double ToDouble(int high, int low)
            {
                // The low word goes through uint so it is not sign-extended. For example, a low
                // word of -1 adds 0xFFFFFFFF rather than setting all 64 bits.
                return BitConverter.Int64BitsToDouble((long)high << 32 | unchecked((uint)low));
            }

            internal OpStream WriteDouble(double value)
            {
                EnsureCapacity(2);
                PutDouble(value);
                return this;
            }

            internal double ReadDouble()
            {
                // Read in the order PutDouble wrote them.
                int high = rc[mRPtr++];
                int low = rc[mRPtr++];
                return ToDouble(high, low);
            }

            internal OpStream WriteDoublePair(double v0, double v1)
            {
                EnsureCapacity(4);
                PutDouble(v0);
                PutDouble(v1);
                return this;
            }

            internal OpStream WriteDoubleTriple(double v0, double v1, double v2)
            {
                EnsureCapacity(6);
                PutDouble(v0);
                PutDouble(v1);
                PutDouble(v2);
                return this;
            }

            internal OpStream WriteDoubleQuad(double v0, double v1, double v2, double v3)
            {
                EnsureCapacity(8);
                PutDouble(v0);
                PutDouble(v1);
                PutDouble(v2);
                PutDouble(v3);
                return this;
            }

            internal OpStream WriteBool(bool value)
            {
                return WriteInt(value ? 1 : 0);
            }

            internal bool ReadBool()
            {
                // Any nonzero word reads as true.
                return (rc[mRPtr++] != 0);
            }

            internal OpStream WriteIntArray(int[] values)
            {
                // One length word, then one word per value.
                EnsureCapacity(1 + values.Length);
                rc[mPtr++] = values.Length;
                for (int ii = 0; ii < values.Length; ++ii)
                    rc[mPtr++] = values[ii];
                return this;
            }

            internal int[] ReadIntArray()
            {
                // The length word sizes the new array.
                int[] rslt = new int[ReadInt()];
                for (int ii = 0; ii < rslt.Length; ++ii)
                    rslt[ii] = ReadInt();

                return rslt;
            }

            internal OpStream WriteDoubleArray(double[] values)
            {
                // One length word, then two words per value.
                EnsureCapacity(1 + (values.Length * 2));
                rc[mPtr++] = values.Length;
                for (int ii = 0; ii < values.Length; ++ii)
                    PutDouble(values[ii]);
                return this;
            }

            internal double[] ReadDoubleArray()
            {
                double[] rslt = new double[ReadInt()];
                for (int ii = 0; ii < rslt.Length; ++ii)
                    rslt[ii] = ReadDouble();

                return rslt;
            }

            /// <summary>
            /// Null is stored as an empty string, so ReadString returns "" for it.
            /// </summary>
            internal OpStream WriteString(string value)
            {
                if (value == null)
                    value = "";

                // Two UTF-16 characters per word, the first in the low 16 bits. An odd final
                // character gets a word of its own. For example, "abc" takes a length word, one
                // word for "ab" and one for "c".
                EnsureCapacity(1 + ((value.Length + 1) / 2));
                rc[mPtr++] = value.Length;
                int ii;
                // jj is the length rounded down to even.
                int jj = (int)(value.Length & ~1u);
                for (ii = 0; ii < jj; ii += 2)
                    rc[mPtr++] = value[ii] & 0xffff | ((value[ii + 1] & 0xffff) << 16);
                if (jj != value.Length)
                    rc[mPtr++] = value[jj];
                return this;
            }

            internal string ReadString()
            {
                // The length word sizes the character array, mirroring WriteString.
                char[] rslt = new char[rc[mRPtr++]];
                int ii;
                int jj = (int)(rslt.Length & ~1u);
                for (ii = 0; ii < jj; ii += 2)
                {
                    int tmp = rc[mRPtr++];
                    rslt[ii] = (char)(tmp & 0xffff);
                    rslt[ii + 1] = (char)((tmp >> 16) & 0xffff);
                }
                if (jj != rslt.Length)
                    rslt[rslt.Length - 1] = (char)(rc[mRPtr++] & 0xffff);
                return new string(rslt);
            }

            internal OpStream AppendStream(OpStream other)
            {
                // Copies every word the other stream wrote, with no command headers added, so the
                // words become arguments of the command being written here.
                int tmp = other.mPtr;
                EnsureCapacity(tmp);
                Array.Copy(other.rc, 0, rc, mPtr, tmp);
                mPtr += tmp;
                return this;
            }

            internal void EndOp()
            {
                // Replays call this before reading, so the last command's length word is set.
                CloseOp();
            }

            internal void BeginDeferredOp()
            {
                // The current command is closed normally before deferral begins.
                CloseOp();
                _inDyn = mPtr;
            }

            internal bool IsDeferredOp()
            {
                return _inDyn >= 0;
            }

            internal void SeekWrite(int pos)
            {
                // While deferred, the requested position is ignored and the deferral point is used
                // instead.
                mPtr = mLastCmdPtr = (_inDyn >= 0) ? _inDyn : pos;
            }

            internal int GetReadStart()
            {
                // Position of the command currently being read. RenderSuperPixels passes it as the
                // section start, and the renders return it.
                return _ptrInProcess;
            }

            internal int GetWritePosition()
            {
                return mPtr;
            }

            internal void SeekRead(int pos)
            {
                // Both the command start and the read position move to pos, which must be a
                // command start.
                mRPtr = _ptrInProcess = pos;
            }

            internal bool HasMoreOps()
            {
                // True while the next command starts before the write position.
                return (_ptrInProcess < mPtr);
            }

            internal int RemainingOpBytes()
            {
                // Counts the command's remaining 4-byte words, not bytes: its start plus its
                // length minus the read position.
                return _ptrInProcess + rc[_ptrInProcess] - mRPtr;
            }

            internal void SkipOp()
            {
                // Jumps to the next command by the length word, whatever has been read. A length
                // of 0 would keep the position in place.
                mRPtr = _ptrInProcess += rc[_ptrInProcess];
            }
        }

        //--------------------------------------------------------------
        // Collects the segments of a shape and writes them as one Shape command
        //--------------------------------------------------------------
        internal class ShapePathBuilder
        {
            private DrawOpRecorder _owner;
            /// <summary>
            /// Holds raw segment words with no command headers; EmitShape appends them to one Shape
            /// command.
            /// </summary>
            private OpStream mCmd = new OpStream();

            internal ShapePathBuilder(DrawOpRecorder owner)
            {
                _owner = owner;
            }

            internal void Reset()
            {
                // Rewinds the segment words. EmitShape does not rewind, so segments stay until
                // this is called.
                mCmd.SeekWrite(0);
            }

            internal void AddLine(double x1, double y1, double x2, double y2, int width, bool endPoint)
            {
                // The width argument goes through the owner's ResolveColor before it is stored.
                width = _owner.ResolveColor(width);
                // Kind 0, four doubles, width, end flag: the order the Shape replays read.
                mCmd.WriteInt(0).WriteDoubleQuad(x1, y1, x2, y2).WriteInt(width).WriteBool(endPoint);
            }

            internal void AddArc(double cx, double cy, double rx, double ry, double startX, double startY, double endX, double endY,
                int width)
            {
                width = _owner.ResolveColor(width);
                // Kind 1: center, radii, start and end points, then width. There is no end flag.
                mCmd.WriteInt(1).WriteDoublePair(cx, cy).WriteDoublePair(rx, ry).WriteDoubleQuad(startX, startY, endX, endY).WriteInt(width);
            }

            internal void AddBezierArc(double p0, double p1, double p2, double p3, double p4, double p5, double p6, double p7,
                double p8, double p9, int width, bool endPoint)
            {
                width = _owner.ResolveColor(width);
                // Kind 2: ten doubles, width and end flag. The scaled raster replay leaves the
                // fifth and sixth doubles unscaled.
                mCmd.WriteInt(2).WriteDoublePair(p0, p1).WriteDoublePair(p2, p3).WriteDoublePair(p4, p5).WriteDoubleQuad(p6, p7, p8, p9).WriteInt(width).WriteBool(endPoint);
            }

            internal void EmitShape(DrawOpRecorder recorder, int color, bool border_only, bool width_scaled)
            {
                // The color is resolved on the recorder passed in, before its command begins.
                color = recorder.ResolveColor(color);
                // BeginOp flushes pending polylines first. The appended segments then fill the
                // rest of the command, and the replay's segment loop ends at its length.
                recorder.BeginOp(OpCode.Shape).WriteInt(color).WriteBool(border_only).WriteBool(width_scaled).AppendStream(mCmd);
            }

            /// <summary>
            /// The numbers written at the start of each segment; they must match the values the
            /// replays switch on.
            /// </summary>
            internal enum PathSegmentKind : int
            {
                Line2 = 0,
                Arc = 1,
                BezierArc = 2,
            }
        }

        //--------------------------------------------------------------
        // Joins connected line segments into polylines. Consecutive segments with the same color
        // and width become a PolyLine command; otherwise a MultiLine command with style changes
        // is written.
        //--------------------------------------------------------------
        private class PolylineBuilder
        {
            /// <summary>
            /// Set when the style changed partway through the path, so it must be written as
            /// MultiLine instead of PolyLine.
            /// </summary>
            private bool _lastMoveIsMulti;
            /// <summary>
            /// Last point added. AddSegmentWithColor joins a new segment only when it starts
            /// exactly here.
            /// </summary>
            private double _lastX;
            private double _lastY;
            /// <summary>
            /// Color of the current style entry; PolyLine writes it as the single color.
            /// </summary>
            private int _lastColor;
            /// <summary>
            /// Width of the current style entry; PolyLine writes it as the single width.
            /// </summary>
            private int _lastTopLeftWidth;
            private DrawOpRecorder _owner;
            /// <summary>
            /// Guards against re-entry: writing the path calls BeginOp, which would call Flush
            /// again.
            /// </summary>
            private bool mFlushing;
            /// <summary>
            /// Style entries (isMove false, x holding the color and y the width) and point entries
            /// (isMove true) in path order.
            /// </summary>
            private List<PolylinePoint> mMovecmds = new List<PolylinePoint>();

            internal PolylineBuilder(DrawOpRecorder owner)
            {
                _owner = owner;
            }

            private void AddPoint(double x, double y, int color, int width)
            {
                // The first segment is added without a color; it takes the color of the second one.
                if (this.mMovecmds.Count == 3)
                    this.mMovecmds[0] = new PolylinePoint(this.mMovecmds[0].isMove, _lastColor = color, this.mMovecmds[0].y);

                // A new style entry is added for the first point of a path and whenever the color
                // or width changes.
                if (_lastColor != color || _lastTopLeftWidth != width || this.mMovecmds.Count == 0)
                {
                    // A style change after the first entry makes the path multi-styled.
                    _lastMoveIsMulti = (this.mMovecmds.Count > 0);

                    // Style entry
                    this.mMovecmds.Add(new PolylinePoint(false, color, width));
                    _lastColor = color;
                    _lastTopLeftWidth = width;
                }

                // Every call adds one point entry after any style entry.
                this.mMovecmds.Add(new PolylinePoint(true, x, y));

                // Remembered so the next colored segment can tell whether it continues this path.
                _lastX = x;
                _lastY = y;
            }

            internal void AddSegment(double x1, double y1, double x2, double y2, int width)
            {
                // Always starts a new path, writing any pending one.
                Flush();

                // Color 0 for both points: one style entry, then the two points, three entries in
                // all.
                AddPoint(x1, y1, 0, width);
                AddPoint(x2, y2, 0, width);
            }

            internal void AddSegmentWithColor(double x1, double y1, double x2, double y2, int color, int width)
            {
                // A segment that does not start at the last point ends the current path.
                if (_lastX != x1 || _lastY != y1)
                    Flush();

                if (this.mMovecmds.Count == 0)
                    AddSegment(x1, y1, x1, y1, width); // added the start point
                // For example, after AddSegment with width 1 and a colored segment with width 1,
                // the entries are the recolored style entry, p1, p2 and p3. A colored width of 2
                // instead adds a second style entry and makes the path MultiLine.
                AddPoint(x2, y2, color, width);
            }

            internal void Flush()
            {
                // A nested call made while writing is ignored; the outer call finishes and clears
                // the list.
                if (!this.mFlushing)
                {
                    this.mFlushing = true;
                    this.WritePath();
                    // Reset even when WritePath wrote nothing, so later flushes work normally.
                    this.mFlushing = false;
                }
            }

            private void WritePath()
            {
                // Only write paths with at least one colored segment
                if (this.mMovecmds.Count > 3)
                {
                    // Multi-styled paths keep every style entry in order, tag 0 for style and tag
                    // 1 for a point.
                    if (_lastMoveIsMulti)
                    {
                        // BeginOp's own flush call returns at once, because mFlushing is set.
                        OpStream cmds = _owner.BeginOp(OpCode.MultiLine);
                        for (int ii = 0; ii < this.mMovecmds.Count; ++ii)
                        {
                            PolylinePoint tmp = this.mMovecmds[ii];
                            // Style values were stored as doubles and are written back as ints
                            // through ChartMath.f.
                            if (tmp.isMove)
                                cmds.WriteInt(1 /* line*/).WriteDoublePair(tmp.x, tmp.y);
                            else
                                cmds.WriteIntTriple(0, ChartMath.f(tmp.x), ChartMath.f(tmp.y));
                        }
                    }
                    else
                    {
                        // A single-style path has exactly one style entry, at index 0, so every
                        // other entry is a point. For example, style, p1, p2, p3 gives six
                        // doubles.
                        double[] vert = new double[(this.mMovecmds.Count - 1) * 2];
                        for (int ii = 1, jj = 0; ii < this.mMovecmds.Count; ++ii)
                        {
                            PolylinePoint tmp = this.mMovecmds[ii];
                            vert[jj++] = tmp.x;
                            vert[jj++] = tmp.y;
                        }
                        // The one style supplies the color and width for the whole path.
                        _owner.BeginOp(OpCode.PolyLine).WriteIntPair(_lastColor,
                            _lastTopLeftWidth).WriteDoubleArray(vert);
                    }
                }
                // Cleared whether or not anything was written; a lone uncolored start segment is
                // dropped here.
                this.mMovecmds.Clear();
            }

            private struct PolylinePoint
            {
                /// <summary>
                /// True for a point entry; false for a style entry, whose x and y carry the color
                /// and width.
                /// </summary>
                internal bool isMove;
                internal double x;
                internal double y;

                internal PolylinePoint(bool isMove, double x, double y)
                {
                    this.isMove = isMove;
                    this.x = x;
                    this.y = y;
                }
            }
        }

        //--------------------------------------------------------------
        // Base class of dynamic colors. Apply() is called when the color is used, so that the
        // color can record the additional commands it needs.
        //--------------------------------------------------------------
        private abstract class ColorSource
        {
            /// <summary>
            /// Called on the root recorder each time the registered color is resolved;
            /// implementations write their definition commands there, and some write them only once
            /// or only on change.
            /// </summary>
            internal abstract void Apply(DrawOpRecorder recorder);
        }

        /// <summary>
        /// Registered so that resolving an id also resolves the color or colors it is built from.
        /// It writes no command of its own.
        /// </summary>
        private class SolidColorSource : ColorSource
        {
            private int _color;
            private int[] _colorArr;

            internal SolidColorSource(int color)
            {
                this._color = color;
                this._colorArr = null;
            }

            internal SolidColorSource(int[] colors)
            {
                // The array form leaves _color at 0; Apply then uses only the array.
                this._colorArr = colors;
            }

            internal override void Apply(DrawOpRecorder recorder)
            {
                if (this._colorArr == null)
                {
                    // Resolving applies the base color's own source, if any.
                    recorder.ResolveColor(this._color);
                    return;
                }

                // Every layer color is resolved in order.
                for (int ii = 0; ii < this._colorArr.Length; ++ii)
                    recorder.ResolveColor(this._colorArr[ii]);
            }
        }

        /// <summary>
        /// Writes DashLineColor for its id on the first resolve, and again whenever the resolved
        /// base color differs from the last one written.
        /// </summary>
        private class DashLineColorSource : ColorSource
        {
            private int _id;
            private int _color;
            private int _dashPattern;
            private int _lastColor;

            internal DashLineColorSource(int id, int color, int dashPattern)
            {
                this._id = id;
                this._color = color;
                this._dashPattern = dashPattern;
                // Starting _lastColor at the id marks that nothing has been written yet.
                this._lastColor = id;
            }

            internal override void Apply(DrawOpRecorder recorder)
            {
                // The base color is resolved first, so its definition precedes the dash command.
                int col = recorder.ResolveColor(_color);

                // either first time in or color differs from the previous one.
                if (_lastColor == _id || _lastColor != col)
                {
                    _lastColor = col;
                    // Written to the recorder passed in, which ResolveColor makes the root.
                    recorder.BeginOp(OpCode.DashLineColor).WriteIntTriple(_id, col, _dashPattern);
                }
            }
        }

        /// <summary>
        /// Same write-once-or-on-change scheme as DashLineColorSource, for AdjustBrightness.
        /// </summary>
        private class BrightnessColorSource : ColorSource
        {
            private int _id;
            private int _color;
            private double _brightness;
            private int _lastColor;

            internal BrightnessColorSource(int id, int color, double brightness)
            {
                this._id = id;
                this._color = color;
                this._brightness = brightness;
                this._lastColor = id;
            }

            internal override void Apply(DrawOpRecorder recorder)
            {
                int col = recorder.ResolveColor(_color);

                // either first time in or color differs from the previous one.
                if (_lastColor == _id || _lastColor != col)
                {
                    _lastColor = col;
                    // The brightness factor is written as given.
                    recorder.BeginOp(OpCode.AdjustBrightness).WriteIntPair(_id, col).WriteDouble(_brightness);
                }
            }
        }

        /// <summary>
        /// Writes a relative linear gradient each time it is applied. Direction and length come
        /// from the angle and scale, and the offset shifts both ends along it.
        /// </summary>
        private class RotatedGradientSource : ColorSource
        {
            private int _id;
            private int[] _colorArr;
            private double _dx;
            private double _dy;
            private double _offset;

            internal RotatedGradientSource(int id, int[] colors, double angle, double scale, double offset)
            {
                // The angle passes through ChartMath.k before the sine and cosine.
                angle = ChartMath.k(angle);
                this._id = id;
                this._colorArr = colors;
                // When ChartMath.k returns 0, sin is 0 and cos is 1, so the gradient is vertical:
                // from (0, offset × scale) to (0, (1 + offset) × scale).
                this._dx = scale * Math.Sin(-angle);
                this._dy = scale * Math.Cos(-angle);
                _offset = offset;
            }

            internal override void Apply(DrawOpRecorder recorder)
            {
                // Both ends lie on one line through the origin, offset and 1 + offset times the
                // direction vector.
                recorder.DrawRelativeLinearGradient(this._id, _offset * _dx, _offset * _dy, (1 + _offset) * _dx, (1 + _offset) * _dy,
                    _colorArr, false);
            }
        }

        /// <summary>
        /// Like RotatedGradientSource, but for lighting with a base color. The sine is taken of the
        /// angle itself rather than its negative.
        /// </summary>
        private class TransformedGradientSource : ColorSource
        {
            private int _id;
            private int _col;
            private int[] _colorArr;
            private double _dx;
            private double _dy;
            private double _offset;

            internal TransformedGradientSource(int id, int[] lighting, int color, double angle, double scale, double offset)
            {
                angle = ChartMath.k(angle);
                this._id = id;
                this._col = color;
                this._colorArr = lighting;
                this._dx = scale * Math.Sin(angle);
                _dy = scale * Math.Cos(angle);
                _offset = offset;
            }

            internal override void Apply(DrawOpRecorder recorder)
            {
                // The base color is resolved first, so its definition precedes the lighting
                // command.
                recorder.ResolveColor(_col);
                recorder.DrawRelativeLinearLighting(_id, _colorArr, _col, _offset * _dx, _offset * _dy, (1 + _offset) * _dx,
                    (1 + _offset) * _dy, false);
            }
        }

        /// <summary>
        /// On the first apply, reads the axis scale's bd(), bf(value) and be() once, and may call
        /// ChartMath.a on the two colors. It writes ZoneColor then, and again whenever either
        /// resolved color changes.
        /// </summary>
        private class ZoneColorSource : ColorSource
        {
            private int _id;
            private global::AxisScale mAxisScaleObj;
            private double _value;
            private int _color1;
            private int _color2;
            private bool mInitialized = false;
            private bool mFlag;
            private int mEndPos;
            private int _lastColor2;
            private int _lastColor1;

            internal ZoneColorSource(int id, global::AxisScale scale, double value, int color1, int color2)
            {
                this._id = id;
                this.mAxisScaleObj = scale;
                this._value = value;
                this._color1 = color1;
                this._color2 = color2;
                mInitialized = false;
            }

            internal override void Apply(DrawOpRecorder recorder)
            {
                // The axis scale is read only on the first apply; later applies reuse the stored
                // flag, position and colors.
                if (!mInitialized)
                {
                    this.mFlag = this.mAxisScaleObj.bd();
                    // The position is floored to an int before it is stored.
                    this.mEndPos = (int)Math.Floor(this.mAxisScaleObj.bf(this._value));
                    if (this.mAxisScaleObj.be())
                        ChartMath.a<int>(ref _color2, ref _color1);
                }

                // Both colors are resolved on every apply, so the comparison below sees their
                // current values.
                int tmp2 = recorder.ResolveColor(_color2);
                int tmp1 = recorder.ResolveColor(_color1);
                if (!mInitialized || tmp2 != _lastColor2 || tmp1 != _lastColor1)
                {
                    _lastColor2 = tmp2;
                    _lastColor1 = tmp1;
                    // Colors are written as color 2 then color 1, after the flag and position.
                    recorder.BeginOp(OpCode.ZoneColor).WriteInt(this._id).WriteBool(this.mFlag).WriteIntTriple(this.mEndPos, tmp2,
                        tmp1);
                }
                // Set last, so the first apply always writes.
                mInitialized = true;
            }
        }

        /// <summary>
        /// Turns alternating value and color entries into one linear gradient along the axis. The
        /// gradient is built on the first apply only.
        /// </summary>
        private class SteppedColorSource : ColorSource
        {
            private int _id;
            private global::AxisScale mAxisScaleObj;
            private double[] _layout;
            private bool _built;

            internal SteppedColorSource(int id, global::AxisScale scale, double[] steps)
            {
                _id = id;
                this.mAxisScaleObj = scale;
                this._layout = steps;
                _built = false;
            }

            internal override void Apply(DrawOpRecorder recorder)
            {
                if (!this._built)
                    this.Build(recorder);

                // Later applies write nothing.
                _built = true;
            }

            //
            // Create the gradient that represents the color steps.
            //
            private void Build(DrawOpRecorder recorder)
            {
                // Odd lengths end with a value and produce hard color steps; even lengths end with
                // a color and produce one stop per value.
                bool evenLength = (this._layout.Length % 2 == 0);
                int lastValuePos = this._layout.Length - (evenLength
                    ? 2
                    : 1);
                // A first value equal to the second value marks a duplicated leading pair, which
                // is dropped. Layouts need at least three entries for this test.
                bool dropFirst = (this._layout[0] == this._layout[2]);
                // The colors for the outermost stops are taken before any pairs are dropped.
                int firstColor = ChartMath.f(this._layout[1]);
                bool dropLast = (this._layout[lastValuePos] == this._layout[lastValuePos - 2]);
                int lastColor = ChartMath.f(this._layout[this._layout.Length - (evenLength
                    ? 1
                    : 2)]);
                int start = dropFirst ? 2 : 0;
                int end = dropLast ? (this._layout.Length - 2) : this._layout.Length;
                // The array is sliced only when a pair was actually dropped.
                if ((end - start) != this._layout.Length)
                    this._layout = Chart.arraySlice<double>(this._layout, start, end - start);

                // Convert data to linear scale in the range of 0 to 999998
                double minPos = this.mAxisScaleObj.bf(this._layout[0]);
                // Positions come from the scale's bf() for the first and last values.
                double maxPos = this.mAxisScaleObj.bf(this._layout[this._layout.Length - (evenLength ? 2 : 1)]);
                // Equal positions are widened by one on each side, so the factor below stays
                // finite.
                if (minPos == maxPos) // to avoid crash if there is only 1 point in the data set
                {
                    minPos--;
                    maxPos++;
                }
                // Maps the position range onto stop units 0 to 999998. The +1 below shifts it to 1
                // to 999999, between the fixed stops at 0 and 1000000.
                double factor = 999998 / (maxPos - minPos);
                int pairs = this._layout.Length / 2;
                // Two slots per value for even layouts and four per interval for odd ones, plus
                // four for the two end stops.
                int[] array = new int[(pairs * (evenLength ? 2 : 4)) + 4];
                array[0] = 0;
                array[1] = firstColor;
                array[array.Length - 2] = 1000000;
                array[array.Length - 1] = lastColor;
                if (!evenLength)
                {
                    for (int jj = 0; jj < pairs; ++jj)
                    {
                        // For example, layout v0, c0, v1, c1, v2 gives c0 from stop 1 to v1's stop
                        // - 1, then c1 from v1's stop to 999999, a hard step at v1.
                        int val = 1 + (int)ChartMath.g((this.mAxisScaleObj.bf(this._layout[jj * 2 + 2]) - minPos) * factor);
                        int color = ChartMath.f(this._layout[jj * 2 + 1]);
                        int pos = (jj * 4) + 2;
                        // Each interval starts one unit after the previous interval's end stop.
                        array[pos] = array[pos - 2] + 1;
                        array[pos + 1] = color;
                        // Every interval except the last ends one unit early, so the next color
                        // begins exactly at its value.
                        array[pos + 2] = val - ((jj == pairs - 1) ? 0 : 1);
                        array[pos + 3] = color;
                    }
                }
                else
                {
                    for (int jj = 0; jj < this._layout.Length; jj += 2)
                    {
                        // Even layouts place one stop per value, so colors blend between values.
                        array[jj + 2] = 1 + (int)ChartMath.g((this.mAxisScaleObj.bf(this._layout[jj]) - minPos) * factor);
                        array[jj + 3] = ChartMath.f(this._layout[jj + 1]);
                    }
                }

                // The gradient covers minPos - 1/factor to maxPos + 1/factor, which is 1000000
                // units long. Stop 1 then falls on minPos and stop 999999 on maxPos.
                double lowMargin = (1 / factor);
                double highMargin = (1 / factor);
                // A true bd() draws the gradient along y; otherwise it runs along x.
                if (this.mAxisScaleObj.bd())
                    recorder.DrawLinearGradient(_id, 0, (minPos - lowMargin), 0, (maxPos + highMargin), array, false);
                else
                    recorder.DrawLinearGradient(_id, (minPos - lowMargin), 0, (maxPos + highMargin), 0, array, false);
            }
        }

        /// <summary>
        /// Builds a 4096-wide gradient raster of the mapper's levels once. DrawScaled then maps
        /// values onto it with a transformed color, adding a brightness stage when brightness is
        /// not 1.
        /// </summary>
        private class ColorScaleSource : ColorSource
        {
            private int _id;
            private IColorMapper mAxisObj;
            private bool _built;
            private double _dAxisLowerLimit;
            private double _dAxisUpperLimit;
            private int _rasterParam;
            private int _pdata;

            /// <summary>
            /// Width of the gradient raster in pixels; DrawScaled's factor and offset are derived
            /// from it.
            /// </summary>
            private const int RASTER_HEIGHT = 4096;

            internal ColorScaleSource(int id, IColorMapper mapper)
            {
                _id = id;
                this._pdata = 0;
                this.mAxisObj = mapper;
            }

            internal override void Apply(DrawOpRecorder recorder)
            {
                // Build returns at once after the first call.
                this.Build(recorder);
            }

            internal void DrawScaled(DrawOpRecorder recorder, double a, double b, double c, double brightness)
            {
                // Ensures the raster exists and the limits are known.
                this.Build(recorder);
                double unit = 0.004096;
                // A value v maps to (v - lower) × factor + offset. v = lower gives 4096 × 2 ×
                // 0.004096 and v = upper gives 4096 × 999998 × 0.004096, so the result is 4096
                // times the stop position of v scaled by 0.004096.
                double factor = ((RASTER_HEIGHT * 999996.0 / (_dAxisUpperLimit - this._dAxisLowerLimit)) * unit);
                double offset = ((2 * RASTER_HEIGHT * unit) - (this._dAxisLowerLimit * factor));
                // With brightness 1, the transform writes straight into this source's id.
                if (brightness == 1) // no brightness change
                    recorder.DrawTransformedColor(this._id, this._rasterParam, (a * factor), (b * factor), ((c * factor) + offset), -b, a, 0);
                else
                {
                    // Otherwise the transform goes to a second color id, allocated once and then
                    // reused.
                    if (this._pdata == 0)
                        this._pdata = recorder.AllocateDynamicColor();
                    recorder.DrawTransformedColor(this._pdata, this._rasterParam, (a * factor), (b * factor), ((c * factor) + offset), -b, a, 0);
                    // The brightness stage maps the intermediate color onto this source's id.
                    recorder.BeginOp(OpCode.AdjustBrightness).WriteIntPair(this._id, this._pdata).WriteDouble(brightness);
                }
            }

            private void Build(DrawOpRecorder recorder)
            {
                if (this._built) // process only once
                    return;
                // Set before the work, so a nested apply during the build returns at once.
                this._built = true;

                // levels comes from the mapper's a7(). Lower and upper are its first and last
                // entries, taken as they are even when the order is reversed.
                double[] levels = this.mAxisObj.a7();
                this._dAxisLowerLimit = levels[0];
                this._dAxisUpperLimit = levels[levels.Length - 1]; // in case of reverse axis, we don't want to swap upper and lower
                // Equal limits are widened by one on each side, so the division stays finite.
                if (this._dAxisLowerLimit == _dAxisUpperLimit) // to avoid crash if there is only 1 element
                {
                    this._dAxisLowerLimit--;
                    this._dAxisUpperLimit++;
                }
                // Maps the level range onto stop units 2 to 999998.
                double factor = (999996.0 / (_dAxisUpperLimit - this._dAxisLowerLimit));
                // Four slots per level when a9() is false and two when true, plus the two end
                // stops.
                int[] stops = new int[(levels.Length * (this.mAxisObj.a9()
                    ? 2
                    : 4)) + 4];
                stops[0] = 0;
                // The outer stops take a8() of values 1 percent of the limit beyond each end,
                // using 1 in place of a limit of 0. For example, a lower limit of 50 gives
                // a8(49.5).
                stops[1] = this.mAxisObj.a8(this._dAxisLowerLimit - (0.01 * Math.Abs((this._dAxisLowerLimit == 0)
                    ? 1
                    : this._dAxisLowerLimit)));
                stops[stops.Length - 2] = 1000000;
                stops[stops.Length - 1] = this.mAxisObj.a8(this._dAxisUpperLimit + (0.01 * Math.Abs((this._dAxisUpperLimit == 0)
                    ? 1
                    : this._dAxisUpperLimit)));
                if (!this.mAxisObj.a9())
                {
                    for (int ii = 0; ii < levels.Length; ++ii)
                    {
                        double level = levels[ii];
                        // Every level except the last has its stop placed one unit lower.
                        int val = ((ii == levels.Length - 1) ? 0 : -1) + 2 + (int)ChartMath.g((
                            level - this._dAxisLowerLimit) * factor);
                        // Each level takes four slots. The previous color runs up to the level's
                        // stop, and the level's own a8() color starts one unit later, giving a
                        // hard step.
                        int pos = ((ii * 2) + 1) * 2;
                        stops[pos] = val;
                        stops[pos + 1] = stops[pos - 1];
                        stops[pos + 2] = val + 1;
                        stops[pos + 3] = this.mAxisObj.a8(levels[ii]);
                    }
                }
                else
                {
                    for (int ii = 0; ii < levels.Length; ++ii)
                    {
                        // Two slots per level, placing a8() colors at the level stops so they
                        // blend.
                        stops[(ii * 2) + 2] = 2 + (int)ChartMath.g((levels[ii] - this._dAxisLowerLimit) * factor);
                        stops[(ii * 2) + 3] = this.mAxisObj.a8(levels[ii]);
                    }
                }

                // A new color id names the raster, so the transformed colors can refer to it.
                this._rasterParam = recorder.AllocateDynamicColor(); // allocate resource
                // The gradient runs from -0.5 to 4095.5 along x, so its 1000000 units span the
                // 4096-pixel raster width.
                recorder.DrawLinearGradient(this._rasterParam, -0.5, -0.5, 4095 + 0.5, -0.5, stops, false); // make raster
            }
        }
    }
}
