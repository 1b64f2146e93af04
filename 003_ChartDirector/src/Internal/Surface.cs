/*
 * Keeps one pinned pixel buffer that GDI+ and hand-written pixel loops both work on. Each drawing
 * call becomes either GDI+ calls or a loop over that buffer. Loops start with Pixels(), which
 * draws the pending polyline and flushes GDI+, and end with Written(), which rebuilds the Bitmap
 * and Graphics so GDI+ sees the new pixels. Dynamic colours live in a table of Paint objects keyed
 * by colour value and become brushes through WithBrush, which most fills and strokes go through.
 * Most drawing calls first draw the polyline that DrawLineTo collects, so drawing order is kept.
 * The output methods convert the buffer back to library colours, apply the transparent colour and
 * encode it, through a palette for GIF and paletted PNG.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace ChartDirector.Internal
{
    //
    // The raster canvas that CommandRecorder replays into and DrawArea writes images from. The
    // pixels are a 32-bit premultiplied ARGB bitmap that System.Drawing (GDI+) draws into; the
    // same memory is read and written directly where GDI+ has no equivalent (text masks, colors
    // that change brightness pixel by pixel, flood fill, blur, the sphere/cylinder/triangle/wave
    // transforms). Colors come in the library's format, 0xAARRGGBB with the alpha byte inverted
    // (0 is opaque, 0xff000000 is Transparent); 0xfffeXXXX are dynamic colors defined by the
    // Set*Color calls, each kept as a GDI+ brush.
    //
    // Coordinates are pixel centres, as in the SVG and PDF output. libgdiplus strokes lines on
    // pixel centres but fills shapes on pixel edges, so filled shapes are shifted by half a pixel.
    //
    internal class Surface
    {
        /// <summary>
        /// Equal to unchecked((int)0xff000000): alpha byte 0xff (fully transparent after inversion)
        /// and RGB 0. WithBrush, FillPath and StrokePath return on it without drawing.
        /// </summary>
        private const int Transparent = -16777216;

        //
        // A color table for paletted output (OctreeQuantizer)
        //
        internal interface IPalette
        {
            /// <summary>
            /// Takes an RGB value 0xRRGGBB (BuildPalette passes the colour with its alpha byte
            /// masked off) and returns its slot in the array from GetPalette.
            /// </summary>
            int GetPaletteIndex(int color);

            /// <summary>
            /// BuildPalette clones this array and may overwrite slot 0, so the palette object
            /// itself is left unchanged.
            /// </summary>
            int[] GetPalette();

            /// <summary>
            /// The number of slots in use; BuildPalette reports it as the colour count and raises
            /// it to at least 1.
            /// </summary>
            int GetPaletteSize();
        }

        /// <summary>
        /// ShapePath only collects segments; its Flush draws them onto this surface with the
        /// surface's fill and stroke helpers and its lineWidth.
        /// </summary>
        internal ShapePath path;
        internal Dictionary<int, Surface> surfaceCache = new Dictionary<int, Surface>();

        /// <summary>
        /// Supplies LoadImage for pattern colours and DecodeImage for LoadImageData; each returns
        /// library-format pixels and the image width.
        /// </summary>
        private CommandRecorder recorder;
        /// <summary>
        /// Consulted by FindPaint for dynamic colours not defined here, but only after
        /// EnableParentLookup has set parentLookup.
        /// </summary>
        private Surface parent;
        private bool parentLookup;
        /// <summary>
        /// width and height always match data, which holds width * height premultiplied ARGB
        /// pixels, row by row, pixel (x, y) at y * width + x.
        /// </summary>
        private int width;
        private int height;
        private int[] data;
        /// <summary>
        /// Pins data so the GDI+ Bitmap can use its address as scan0; freed in SetBuffer before a
        /// new buffer replaces it, and in the finalizer.
        /// </summary>
        private GCHandle handle;
        /// <summary>
        /// Both wrap the pinned buffer and are rebuilt together by Attach; graphics holds GDI+
        /// state such as the clip, which Attach re-applies from the clip field.
        /// </summary>
        private Bitmap bitmap;
        private Graphics graphics;
        /// <summary>
        /// Rectangle with exclusive Right and Bottom, always inside the canvas; kept here so every
        /// rebuilt Graphics gets it back and so DrawText, SetPixel and FloodPaint can test pixels
        /// against it.
        /// </summary>
        private Rectangle clip;
        /// <summary>
        /// The stroke width for FillPolygon borders, rounded rectangle edges and ShapePath edges;
        /// DrawLineClipped and DrawLineTo take their own width.
        /// </summary>
        private int lineWidth = 1;
        /// <summary>
        /// The smoothing mode to restore after CommitSuperPixels and whenever Attach builds a new
        /// Graphics.
        /// </summary>
        private bool shapeAntiAlias = true;
        private bool interlaced;
        /// <summary>
        /// Only an opaque value (alpha byte 0) has an effect, in GetOutputPixels; Transparent and
        /// -1 mean none.
        /// </summary>
        private int transparentColor = Transparent;
        /// <summary>
        /// SavePng writes a paletted image when this is 1 and true colour otherwise.
        /// </summary>
        private int encodeMode;
        /// <summary>
        /// Keyed by the full dynamic colour value, so the index passed to the Set*Color calls is
        /// the colour value that later drawing calls use.
        /// </summary>
        private Dictionary<int, Paint> paints = new Dictionary<int, Paint>();
        /// <summary>
        /// A premultiplied copy with its own size, so RestoreSnapshot can bring back an earlier
        /// canvas even after a resize.
        /// </summary>
        private int[] snapshot;
        private int snapshotWidth;
        private int snapshotHeight;
        /// <summary>
        /// Points of the line that DrawLineTo is still extending; they are drawn as one path, in
        /// polylineColor and polylineWidth, by FlushPolyline.
        /// </summary>
        private List<PointF> polyline = new List<PointF>();
        private int polylineColor;
        private int polylineWidth;

        internal Surface(CommandRecorder recorder, Surface parent)
        {
            this.recorder = recorder;
            this.parent = parent;
            path = new ShapePath();
            // Starts with a 1 x 1 transparent canvas so graphics, bitmap and handle exist before
            // the first real Initialize.
            Initialize(1, 1, Transparent);
        }

        // The bitmap and its Graphics may write to the pinned buffer until they are disposed, so
        // they go first.
        ~Surface()
        {
            // SetBuffer allocates the handle each time it builds the bitmap, so an allocated
            // handle means graphics and bitmap exist as well.
            if (handle.IsAllocated)
            {
                graphics.Dispose();
                bitmap.Dispose();
                handle.Free();
            }
        }

        //==================================================================================
        // Pixel formats
        //==================================================================================

        private static Color ToColor(int c)
        {
            // Undoes the alpha inversion for System.Drawing; for example 0x80FF0000 gives alpha
            // 255 - 128 = 127 with red 255.
            return Color.FromArgb(255 - ((c >> 24) & 0xff), (c >> 16) & 0xff, (c >> 8) & 0xff, c & 0xff);
        }

        // library color -> premultiplied pixel
        private static int ToPixel(int c)
        {
            // Premultiplies each channel by alpha with rounding: 0x80FF0000 has a = 127 and r =
            // (255 * 127 + 127) / 255 = 127, giving 0x7F7F0000.
            int a = 255 - ((c >> 24) & 0xff);
            if (a == 255)
            {
                // An opaque library colour has alpha byte 0, so setting the top byte to 0xff is
                // the whole conversion.
                return c | unchecked((int)0xff000000);
            }
            if (a == 0)
            {
                // Every fully transparent colour becomes pixel 0, so its RGB is lost; FromPixel
                // turns it back into Transparent.
                return 0;
            }
            int r = (((c >> 16) & 0xff) * a + 127) / 255;
            int g = (((c >> 8) & 0xff) * a + 127) / 255;
            int b = ((c & 0xff) * a + 127) / 255;
            return (a << 24) | (r << 16) | (g << 8) | b;
        }

        // premultiplied pixel -> library color
        private static int FromPixel(int p)
        {
            // The inverse of ToPixel, rounding by a / 2: 0x7F7F0000 gives r = (127 * 255 + 63) /
            // 127 = 255 and returns 0x80FF0000 again. Min keeps a channel above its alpha, which
            // blending can leave, at 255.
            int a = (p >> 24) & 0xff;
            if (a == 255)
            {
                return p & 0xffffff;
            }
            if (a == 0)
            {
                return Transparent;
            }
            int r = Math.Min(255, (((p >> 16) & 0xff) * 255 + a / 2) / a);
            int g = Math.Min(255, (((p >> 8) & 0xff) * 255 + a / 2) / a);
            int b = Math.Min(255, ((p & 0xff) * 255 + a / 2) / a);
            return ((255 - a) << 24) | (r << 16) | (g << 8) | b;
        }

        // source over, both premultiplied, coverage 0..255 applied to the source
        private static int Blend(int dst, int src, int coverage)
        {
            // Source over in premultiplied form; coverage scales the source alpha and channels.
            // Opaque black over opaque white at coverage 128 gives sa = 128, a = 128 + 255 * 127 /
            // 255 = 255, and each channel 255 * 127 / 255 = 127, a mid grey.
            int sa = ((src >> 24) & 0xff) * coverage / 255;
            if (sa == 0)
            {
                return dst;
            }
            int inv = 255 - sa;
            int a = sa + ((dst >> 24) & 0xff) * inv / 255;
            int r = (((src >> 16) & 0xff) * coverage + ((dst >> 16) & 0xff) * inv) / 255;
            int g = (((src >> 8) & 0xff) * coverage + ((dst >> 8) & 0xff) * inv) / 255;
            int b = ((src & 0xff) * coverage + (dst & 0xff) * inv) / 255;
            // Integer rounding can push a sum past 255, so each byte is clamped before packing.
            return (Math.Min(255, a) << 24) | (Math.Min(255, r) << 16) | (Math.Min(255, g) << 8) | Math.Min(255, b);
        }

        private static bool IsDynamic(int color)
        {
            // Masks the top 16 bits (-65536 is 0xffff0000) and compares them with 0xfffe0000
            // (-131072).
            return (color & -65536) == -131072;
        }

        /// <summary>
        /// Builds a bitmap that owns its memory, copying one row at a time because its stride may
        /// differ from w * 4. With premultiplied false the input is in library format and goes
        /// through ToPixel.
        /// </summary>
        private static Bitmap CreateBitmap(int[] pixels, int w, int h, bool premultiplied)
        {
            Bitmap image = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            BitmapData bits = image.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            int[] row = new int[w];
            for (int y = 0; y < h; ++y)
            {
                for (int x = 0; x < w; ++x)
                {
                    int c = pixels[y * w + x];
                    row[x] = premultiplied ? c : ToPixel(c);
                }
                Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, w);
            }
            image.UnlockBits(bits);
            return image;
        }

        /// <summary>
        /// Reads a bitmap back as premultiplied pixels, again row by row to skip any stride
        /// padding.
        /// </summary>
        private static int[] ReadBitmap(Bitmap image)
        {
            int w = image.Width;
            int h = image.Height;
            int[] pixels = new int[w * h];
            BitmapData bits = image.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            for (int y = 0; y < h; ++y)
            {
                Marshal.Copy(bits.Scan0 + y * bits.Stride, pixels, y * w, w);
            }
            image.UnlockBits(bits);
            return pixels;
        }

        //==================================================================================
        // Canvas
        //==================================================================================

        // Replaces the pixel buffer (premultiplied) with a new one of the given size
        private void SetBuffer(int[] pixels, int w, int h)
        {
            // graphics is null only on the call from the constructor. The Graphics and Bitmap go
            // before the handle because they still point into the old buffer.
            if (graphics != null)
            {
                graphics.Dispose();
                bitmap.Dispose();
                handle.Free();
            }
            width = w;
            height = h;
            data = pixels;
            handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            // A new buffer drops the previous clip; a canvas of another size starts with the whole
            // canvas as its clip.
            clip = new Rectangle(0, 0, w, h);
            Attach();
        }

        private void Attach()
        {
            // Wraps the pinned buffer with a stride of width * 4, so GDI+ draws straight into
            // data.
            bitmap = new Bitmap(width, height, width * 4, PixelFormat.Format32bppPArgb, handle.AddrOfPinnedObject());
            graphics = Graphics.FromImage(bitmap);
            // A fresh Graphics starts with default state, so the smoothing mode and clip are
            // applied again here.
            graphics.SmoothingMode = shapeAntiAlias ? SmoothingMode.AntiAlias : SmoothingMode.None;
            graphics.SetClip(clip);
        }

        //
        // Makes GDI+ see the pixels written directly into the buffer. Once a Graphics has drawn on a
        // bitmap, libgdiplus works on its own copy of the pixels, which it writes back to the buffer
        // on Flush but does not read again; a new Bitmap over the buffer starts from the buffer.
        //
        private void Written()
        {
            // Every method that writes data directly calls this afterwards, having called Pixels()
            // first so pending GDI+ drawing reached the buffer before it was changed.
            graphics.Dispose();
            bitmap.Dispose();
            Attach();
        }

        // Makes the pixel buffer current: draws what is pending and flushes GDI+
        private int[] Pixels()
        {
            // The pending polyline is drawn first so it lands in the buffer before a caller reads
            // or overwrites pixels.
            FlushPolyline();
            graphics.Flush();
            return data;
        }

        internal void Initialize(int w, int h, int bgColor)
        {
            // Points of a polyline from the old canvas are dropped rather than drawn onto the new
            // one.
            polyline.Clear();
            // Sizes below 1 are raised to 1, so Initialize(0, 10, c) gives a 1 x 10 canvas.
            SetBuffer(new int[Math.Max(1, w) * Math.Max(1, h)], Math.Max(1, w), Math.Max(1, h));
            FillWithColor(bgColor);
        }

        internal int GetWidth()
        {
            return width;
        }

        internal int GetHeight()
        {
            return height;
        }

        // The pixels in the library's color format
        internal int[] GetPixels()
        {
            // A converted copy, so a caller can change it without touching the canvas.
            int[] pixels = Pixels();
            int[] ret = new int[pixels.Length];
            for (int i = 0; i < pixels.Length; ++i)
            {
                ret[i] = FromPixel(pixels[i]);
            }
            return ret;
        }

        // Text comes anti-aliased (or not) in its glyph masks, so only the shape mode is kept
        internal void SetAntialias(bool shapeAntiAlias, int textAntiAlias)
        {
            this.shapeAntiAlias = shapeAntiAlias;
            // Sets the Graphics now as well as the field, so the change holds both immediately and
            // after the next Attach.
            graphics.SmoothingMode = shapeAntiAlias ? SmoothingMode.AntiAlias : SmoothingMode.None;
        }

        internal void SetInterlaced(bool interlaced)
        {
            // Passed to the PNG and GIF encoders when saving.
            this.interlaced = interlaced;
        }

        internal void SetTransparentColor(int color)
        {
            transparentColor = color;
        }

        // The palette of GIF and paletted PNG output is not dithered
        internal void SetDitherMode(int mode)
        {
        }

        internal void SetEncodeMode(int mode)
        {
            encodeMode = mode;
        }

        internal void SetLineWidth(int width)
        {
            lineWidth = width;
        }

        internal void EnableParentLookup()
        {
            parentLookup = true;
        }

        internal void ReservedHook(string comment)
        {
        }

        // Between these two, shapes are drawn without anti-aliasing, so shapes that meet edge to
        // edge (the triangles of a surface) leave no seam between them.
        internal void BeginSuperPixels()
        {
            // A pending polyline is drawn with the smoothing it was started under before
            // anti-aliasing is switched off.
            FlushPolyline();
            graphics.SmoothingMode = SmoothingMode.None;
        }

        internal void CommitSuperPixels()
        {
            FlushPolyline();
            graphics.SmoothingMode = shapeAntiAlias ? SmoothingMode.AntiAlias : SmoothingMode.None;
            // Flushes GDI+ so the shapes drawn without anti-aliasing are in the buffer.
            Pixels();
        }

        internal void SetClipRect(int left, int top, int right, int bottom)
        {
            FlushPolyline();
            // right and bottom are inclusive, so (10, 20, 109, 69) becomes Rectangle(10, 20, 100,
            // 50), then cut to the canvas; a clip wholly outside leaves an empty rectangle and
            // nothing is drawn.
            clip = Rectangle.Intersect(new Rectangle(left, top, right - left + 1, bottom - top + 1), new Rectangle(0, 0, width, height));
            graphics.SetClip(clip);
        }

        internal void FillWithColor(int color)
        {
            FlushPolyline();
            // The whole canvas is cleared regardless of the clip, then painted over transparent,
            // so a translucent or dynamic colour does not blend with the old pixels; the clip is
            // set again afterwards.
            graphics.ResetClip();
            graphics.Clear(Color.Transparent);
            WithBrush(graphics, color, delegate (Brush brush, int dash)
            {
                graphics.FillRectangle(brush, 0, 0, width, height);
            });
            graphics.SetClip(clip);
        }

        internal void SetPixel(int x, int y, int color)
        {
            // Pixels() first makes the buffer current; a dynamic colour is resolved at this pixel.
            // Each call rebuilds the Bitmap and Graphics through Written().
            int[] pixels = Pixels();
            if (x >= clip.Left && x < clip.Right && y >= clip.Top && y < clip.Bottom)
            {
                pixels[y * width + x] = ToPixel(ResolveColor(color, x, y));
                Written();
            }
        }

        internal int GetPixel(int x, int y)
        {
            // Any point outside the canvas reads as Transparent; inside, the clip does not matter.
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return Transparent;
            }
            return FromPixel(Pixels()[y * width + x]);
        }

        internal void SaveSnapshot()
        {
            // Pixels() flushes first, so the snapshot holds everything drawn so far.
            snapshot = (int[])Pixels().Clone();
            snapshotWidth = width;
            snapshotHeight = height;
        }

        internal bool RestoreSnapshot()
        {
            if (snapshot == null)
            {
                return false;
            }
            // The stored snapshot is copied again, so it can be restored more than once.
            SetBuffer((int[])snapshot.Clone(), snapshotWidth, snapshotHeight);
            return true;
        }

        //==================================================================================
        // Colors
        //==================================================================================

        //
        // A dynamic color: a brush, or colors that each cover a part of the canvas
        //
        private class Paint
        {
            /// <summary>
            /// WithBrush uses Layers if set, else Areas with AreaColors, else Brush; each Set*
            /// method fills only one of them. Dash holds the packed dash pattern for CreatePen, and
            /// Image keeps the bitmap a TextureBrush was built from.
            /// </summary>
            internal Brush Brush;
            internal int Dash;
            internal int[] Layers;
            internal RectangleF[] Areas;
            internal int[] AreaColors;
            internal Bitmap Image;
            // A transformed color: the color it is made from and the transform from the canvas to it
            internal int Source;
            internal Matrix SourceTransform;
        }

        private Paint FindPaint(int color)
        {
            // A colour defined on this surface wins; otherwise the parent is asked, and it in turn
            // asks its own parent only if its own parentLookup is set. An unknown colour gives
            // null.
            Paint paint;
            if (paints.TryGetValue(color, out paint))
            {
                return paint;
            }
            if (parentLookup && parent != null)
            {
                return parent.FindPaint(color);
            }
            return null;
        }

        //
        // Calls draw with the brush of the color (and its dash pattern), once for each brush of a
        // color made of several, with the clip narrowed to the part the brush covers.
        //
        private void WithBrush(Graphics g, int color, Action<Brush, int> draw)
        {
            // draw is never called for Transparent, so callers need no check of their own.
            if (color == Transparent)
            {
                return;
            }
            Paint paint = IsDynamic(color) ? FindPaint(color) : null;
            if (paint == null)
            {
                // Reached for non-dynamic colours and for dynamic ones with no paint; a dynamic
                // value always has a top byte of 0xff, so an undefined dynamic colour draws
                // nothing, as does any fully transparent colour.
                if ((color & unchecked((int)0xff000000)) == unchecked((int)0xff000000))
                {
                    return;
                }
                using (SolidBrush brush = new SolidBrush(ToColor(color)))
                {
                    draw(brush, 0);
                }
                return;
            }
            if (paint.Layers != null)
            {
                // Layers are drawn in array order, each through WithBrush again, so a layer may
                // itself be a dynamic colour.
                for (int i = 0; i < paint.Layers.Length; ++i)
                {
                    WithBrush(g, paint.Layers[i], draw);
                }
                return;
            }
            if (paint.Areas != null)
            {
                for (int i = 0; i < paint.Areas.Length; ++i)
                {
                    // The clip is saved before and restored after each area, so each area colour
                    // paints only inside its rectangle and later drawing sees the original clip.
                    Region saved = g.Clip;
                    g.IntersectClip(paint.Areas[i]);
                    WithBrush(g, paint.AreaColors[i], draw);
                    g.Clip = saved;
                }
                return;
            }
            if (paint.Brush != null)
            {
                draw(paint.Brush, paint.Dash);
            }
        }

        // The premultiplied pixels the color paints over the whole canvas
        private int[] Materialize(int color)
        {
            // Draws the colour over a canvas-sized scratch buffer through a temporary Bitmap on
            // the pinned array, freeing the pin even if drawing fails. Transparent or undefined
            // colours leave every pixel 0.
            int[] pixels = new int[width * height];
            GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                using (Bitmap image = new Bitmap(width, height, width * 4, PixelFormat.Format32bppPArgb, pin.AddrOfPinnedObject()))
                {
                    using (Graphics g = Graphics.FromImage(image))
                    {
                        WithBrush(g, color, delegate (Brush brush, int dash)
                        {
                            g.FillRectangle(brush, 0, 0, width, height);
                        });
                        g.Flush();
                    }
                }
            }
            finally
            {
                pin.Free();
            }
            return pixels;
        }

        // The color (library format) that the color paints at the pixel
        internal int ResolveColor(int color, int x, int y)
        {
            if (!IsDynamic(color))
            {
                return color;
            }
            // A transformed colour is read by mapping the pixel into the source colour's space and
            // resolving the source colour there, recursively if that is also transformed.
            Paint transformed = FindPaint(color);
            if (transformed != null && transformed.SourceTransform != null)
            {
                PointF[] point = new PointF[] { new PointF(x, y) };
                transformed.SourceTransform.TransformPoints(point);
                return ResolveColor(transformed.Source, (int)Math.Floor(point[0].X), (int)Math.Floor(point[0].Y));
            }
            int[] pixel = new int[1];
            GCHandle pin = GCHandle.Alloc(pixel, GCHandleType.Pinned);
            try
            {
                using (Bitmap image = new Bitmap(1, 1, 4, PixelFormat.Format32bppPArgb, pin.AddrOfPinnedObject()))
                {
                    using (Graphics g = Graphics.FromImage(image))
                    {
                        // With the shift by (-x, -y), the fill at (x, y) lands on the only pixel
                        // of the 1 x 1 bitmap while the brush still sees canvas coordinates. For x
                        // = 30, y = 40 the rectangle (30, 40, 1, 1) maps to (0, 0).
                        g.TranslateTransform(-x, -y);
                        WithBrush(g, color, delegate (Brush brush, int dash)
                        {
                            g.FillRectangle(brush, x, y, 1, 1);
                        });
                        g.Flush();
                    }
                }
            }
            finally
            {
                pin.Free();
            }
            return FromPixel(pixel[0]);
        }

        private void SetPaint(int index, Paint paint)
        {
            // Replaces any earlier definition of the index.
            paints[index] = paint;
        }

        private void SetBrush(int index, Brush brush)
        {
            Paint paint = new Paint();
            paint.Brush = brush;
            SetPaint(index, paint);
        }

        // A paint that tiles premultiplied pixels
        private Paint TexturePaint(int[] pixels, int w, int h, bool premultiplied, int offsetX, int offsetY)
        {
            Paint paint = new Paint();
            paint.Image = CreateBitmap(pixels, w, h, premultiplied);
            // offsetX and offsetY move the tile origin; an offset of 5 makes a tile start at x = 5
            // instead of 0.
            TextureBrush brush = new TextureBrush(paint.Image, WrapMode.Tile);
            brush.TranslateTransform(offsetX, offsetY);
            paint.Brush = brush;
            return paint;
        }

        // A color whose pixels are those of another color changed pixel by pixel (library format)
        private void SetDerivedPaint(int index, int baseColor, Func<int, int, int, int> change)
        {
            // A plain colour gives the same pixel everywhere, so only a dynamic colour is drawn
            // over the canvas. change receives each pixel in library format with its coordinates
            // and returns a library colour.
            int[] pixels = IsDynamic(baseColor) ? Materialize(baseColor) : null;
            int plain = ToPixel(baseColor);
            int[] result = new int[width * height];
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    int p = (pixels == null) ? plain : pixels[y * width + x];
                    result[y * width + x] = ToPixel(change(FromPixel(p), x, y));
                }
            }
            // The result is a texture the size of the current canvas at the origin; on a
            // differently sized canvas it tiles.
            SetPaint(index, TexturePaint(result, width, height, true, 0, 0));
        }

        // A brush of the color that a transform can be applied to
        private Brush CloneBrush(int color)
        {
            Paint paint = IsDynamic(color) ? FindPaint(color) : null;
            if (paint == null)
            {
                // An undefined dynamic colour becomes a transparent solid brush.
                return new SolidBrush(ToColor(IsDynamic(color) ? Transparent : color));
            }
            if (paint.Brush != null && paint.Layers == null && paint.Areas == null)
            {
                // A simple brush is cloned so a caller can change its transform without changing
                // the original colour. Layered or area colours cannot be one brush, so they are
                // flattened into a canvas-sized texture.
                return (Brush)paint.Brush.Clone();
            }
            Paint texture = TexturePaint(Materialize(color), width, height, true, 0, 0);
            return texture.Brush;
        }

        // Positions (0 to 1 at the last stop) and colors of color stops {pos, color, pos, color ...}
        private static void ReadStops(int[] stops, out double[] positions, out int[] colors)
        {
            // Needs at least one pair. Positions are divided by the last stop's position: {0, red,
            // 128, green, 256, blue} gives 0, 0.5 and 1. A last position of 0 or less divides by
            // 256 instead.
            int count = stops.Length / 2;
            positions = new double[count];
            colors = new int[count];
            double last = stops[count * 2 - 2];
            double factor = (last <= 0) ? 1.0 / 256 : 1.0 / last;
            for (int i = 0; i < count; ++i)
            {
                positions[i] = stops[i * 2] * factor;
                colors[i] = stops[i * 2 + 1];
            }
            // A transparent stop fades the color of its neighbour rather than black
            for (int i = 0; i < count; ++i)
            {
                if (colors[i] == Transparent)
                {
                    // The previous stop is used if it is not transparent, else the next one. For
                    // {red, Transparent}, the second stop becomes 0xffff0000, so the gradient
                    // changes only in alpha instead of darkening towards black.
                    int neighbour = (i > 0 && colors[i - 1] != Transparent) ? colors[i - 1] : ((i + 1 < count) ? colors[i + 1] : Transparent);
                    colors[i] = Transparent | (neighbour & 0xffffff);
                }
            }
        }

        // The value at t of values given at positions, constant beyond the ends
        private static double Interpolate(double[] positions, double[] values, double t)
        {
            // With positions {0, 0.5, 1}, values {0, 100, 50} and t = 0.75, the loop stops at i =
            // 2 and gives 100 + (50 - 100) * 0.25 / 0.5 = 75. Equal positions give the later
            // value, so a repeated position makes a step.
            if (t <= positions[0])
            {
                return values[0];
            }
            for (int i = 1; i < positions.Length; ++i)
            {
                if (t <= positions[i])
                {
                    double span = positions[i] - positions[i - 1];
                    return (span <= 0) ? values[i] : values[i - 1] + (values[i] - values[i - 1]) * (t - positions[i - 1]) / span;
                }
            }
            return values[values.Length - 1];
        }

        private static int InterpolateColor(double[] positions, int[] colors, double t)
        {
            // Each byte, including the inverted alpha byte, is interpolated on its own and
            // rounded, giving a library colour.
            double[] channel = new double[colors.Length];
            int ret = 0;
            for (int shift = 0; shift < 32; shift += 8)
            {
                for (int i = 0; i < colors.Length; ++i)
                {
                    channel[i] = (colors[i] >> shift) & 0xff;
                }
                ret |= ((int)Math.Round(Interpolate(positions, channel, t)) & 0xff) << shift;
            }
            return ret;
        }

        // A GDI+ color blend of the stops between positions lo and hi, repeated if periodic
        private static ColorBlend MakeBlend(double[] positions, int[] colors, double lo, double hi, bool periodic, bool reverse)
        {
            List<double> at = new List<double>();
            List<int> with = new List<int>();
            // Positions are in stop units where one period is 0 to 1. lo and hi can lie outside
            // that range, so the blend covers [lo, hi] with colours read at both ends, and a
            // periodic gradient repeats the stops once per whole period.
            double first = periodic ? Math.Floor(lo) : 0;
            double end = periodic ? Math.Ceiling(hi) : 1;
            at.Add(lo);
            with.Add(InterpolateColor(positions, colors, periodic ? lo - Math.Floor(lo) : lo));
            // Without periodic, the loop runs once with period 0 and the stops keep their own
            // positions; with periodic it runs from floor(lo) up to ceil(hi). For lo = -1 and hi =
            // 2 that is periods -1, 0 and 1.
            for (double period = first; period < end || (!periodic && period == first); period += 1)
            {
                for (int i = 0; i < positions.Length; ++i)
                {
                    double t = positions[i] + period;
                    // Only stops strictly inside (lo, hi) are added, as the two ends already carry
                    // interpolated colours.
                    if (t > lo && t < hi)
                    {
                        at.Add(t);
                        with.Add(colors[i]);
                    }
                }
                if (!periodic)
                {
                    break;
                }
            }
            at.Add(hi);
            with.Add(InterpolateColor(positions, colors, periodic ? hi - Math.Floor(hi) : hi));
            ColorBlend blend = new ColorBlend(at.Count);
            for (int i = 0; i < at.Count; ++i)
            {
                int k = reverse ? at.Count - 1 - i : i;
                // Positions are scaled to 0..1 across [lo, hi]. reverse lists the entries from hi
                // down and flips them, for the radial gradient whose blend runs from the ellipse
                // edge (0) to the centre (1).
                float p = (float)((at[k] - lo) / (hi - lo));
                blend.Positions[i] = reverse ? 1 - p : p;
                blend.Colors[i] = ToColor(with[k]);
            }
            // GDI+ rejects a blend that does not start at 0 and end at 1; the pass below keeps
            // rounding from leaving positions out of order.
            blend.Positions[0] = 0;
            blend.Positions[at.Count - 1] = 1;
            for (int i = 1; i < at.Count; ++i)
            {
                blend.Positions[i] = Math.Max(blend.Positions[i], blend.Positions[i - 1]);
            }
            return blend;
        }

        internal void SetBrightnessColor(int index, int color, double brightness)
        {
            // Brightness is scaled to the 1024-is-unchanged level used by DrawArea.BlendColor, so
            // 0.5 gives 512. A plain colour needs one solid brush; a dynamic one is changed pixel
            // by pixel.
            int level = (int)Math.Round(brightness * 1024);
            if (!IsDynamic(color))
            {
                SetBrush(index, new SolidBrush(ToColor(DrawArea.BlendColor(color, level))));
                return;
            }
            SetDerivedPaint(index, color, delegate (int c, int x, int y)
            {
                return DrawArea.BlendColor(c, level);
            });
        }

        internal void SetDashLineColor(int index, int color, int dashPattern)
        {
            Paint paint = new Paint();
            // CreatePen later unpacks the dash pattern from Dash; the brush is a copy, so later
            // changes to the source colour do not reach it.
            paint.Brush = CloneBrush(color);
            paint.Dash = dashPattern;
            SetPaint(index, paint);
        }

        internal void SetLinearGradient(int index, double x1, double y1, double x2, double y2, int[] stops, bool periodic)
        {
            double[] positions;
            int[] colors;
            ReadStops(stops, out positions, out colors);
            double dx = x2 - x1;
            double dy = y2 - y1;
            // This is the squared length, so t below is the projection of a point divided by it: 0
            // at (x1, y1) and 1 at (x2, y2). A zero-length gradient becomes the last stop's
            // colour.
            double length = dx * dx + dy * dy;
            if (length <= 0)
            {
                SetBrush(index, new SolidBrush(ToColor(colors[colors.Length - 1])));
                return;
            }
            // The brush spans the canvas, as GDI+ repeats a linear gradient beyond its ends
            double lo = 0;
            double hi = 1;
            for (int corner = 0; corner < 4; ++corner)
            {
                // Corners are pixel edges, so 0.5 is taken off to reach the pixel-centre
                // coordinates of x1 and y1. On a 100 x 100 canvas with (0, 0) to (50, 0), corner
                // (100, 0) gives (99.5 * 50) / 2500 = 1.99, and corner (0, 0) gives -0.01, so lo =
                // -1 and hi = 2.
                double t = (((corner & 1) * width - x1 - 0.5) * dx + ((corner >> 1) * height - y1 - 0.5) * dy) / length;
                lo = Math.Min(lo, Math.Floor(t));
                hi = Math.Max(hi, Math.Ceiling(t));
            }
            // The +0.5 puts the brush in the same half-pixel-shifted space FillPath draws shapes
            // in. In the example above the brush runs from x = -49.5 to 100.5.
            PointF start = new PointF((float)(x1 + 0.5 + lo * dx), (float)(y1 + 0.5 + lo * dy));
            PointF end = new PointF((float)(x1 + 0.5 + hi * dx), (float)(y1 + 0.5 + hi * dy));
            // Black and white are placeholders; the interpolation colours set next replace them.
            LinearGradientBrush brush = new LinearGradientBrush(start, end, Color.Black, Color.White);
            brush.InterpolationColors = MakeBlend(positions, colors, lo, hi, periodic, false);
            SetBrush(index, brush);
        }

        internal void SetRadialGradient(int index, int cx, int cy, int radiusX, int radiusY, int[] stops, bool periodic)
        {
            double[] positions;
            int[] colors;
            ReadStops(stops, out positions, out colors);
            if (radiusX <= 0 || radiusY <= 0)
            {
                SetBrush(index, new SolidBrush(ToColor(colors[colors.Length - 1])));
                return;
            }
            // The ellipse of the brush covers the canvas, as GDI+ paints nothing outside it
            double scale = 1;
            for (int corner = 0; corner < 4; ++corner)
            {
                // scale counts how many radii away the farthest corner lies, rounded up and at
                // least 1. On a 200 x 100 canvas with centre (50, 50) and radii 50, corner (200,
                // 100) gives u = 2.99 and v = 0.99, about 3.15, so scale is 4.
                double u = ((corner & 1) * width - cx - 0.5) / radiusX;
                double v = ((corner >> 1) * height - cy - 0.5) / radiusY;
                scale = Math.Max(scale, Math.Ceiling(Math.Sqrt(u * u + v * v)));
            }
            GraphicsPath ellipse = new GraphicsPath();
            ellipse.AddEllipse((float)(cx + 0.5 - radiusX * scale), (float)(cy + 0.5 - radiusY * scale), (float)(radiusX * scale * 2), (float)(radiusY * scale * 2));
            PathGradientBrush brush = new PathGradientBrush(ellipse);
            brush.CenterPoint = new PointF((float)(cx + 0.5), (float)(cy + 0.5));
            // The blend covers 0 to scale stop units from the centre out, reversed to match the
            // path gradient's edge-to-centre order.
            brush.InterpolationColors = MakeBlend(positions, colors, 0, scale, periodic, true);
            SetBrush(index, brush);
        }

        internal void SetAngleGradient(int index, double cx, double cy, double startAngle, double angleSpan, double innerRadius, double outerRadius, int[] stops)
        {
            double[] positions;
            int[] colors;
            ReadStops(stops, out positions, out colors);
            int[] result = new int[width * height];
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    // Computed per pixel. t is how far the pixel's angle lies past startAngle,
                    // taken mod 360, as a fraction of angleSpan: start 90, span 180 and angle 180
                    // give t = 0.5. A zero span gives t = 0, the first stop.
                    double angle = ArrayUtil.AngleDeg(x - cx, cy - y);
                    double t = (angleSpan == 0) ? 0 : ArrayUtil.PositiveMod(angle - startAngle, 360) / angleSpan;
                    result[y * width + x] = InterpolateColor(positions, colors, t);
                }
            }
            // InterpolateColor yields library colours, so the texture is built with premultiplied
            // false.
            SetPaint(index, TexturePaint(result, width, height, false, 0, 0));
        }

        // The color at (x, y) is that of color at ((m11 x + m12 y + dx) / 4096, (m21 x + m22 y + dy) / 4096)
        internal void SetTransformedColor(int index, int color, double m11, double m12, double dx, double m21, double m22, double dy)
        {
            if (!IsDynamic(color))
            {
                // A plain colour is the same everywhere, so the transform is dropped.
                SetBrush(index, new SolidBrush(ToColor(color)));
                return;
            }
            // GDI+ maps points as row vectors, so x' = M11 x + M21 y + dx; passing m21 and m12 in
            // swapped places makes x' = m11 x + m12 y + dx. Values are in 1/4096 units, so m11 =
            // 4096 means 1.0.
            Matrix transform = new Matrix((float)(m11 / 4096), (float)(m21 / 4096), (float)(m12 / 4096), (float)(m22 / 4096), (float)(dx / 4096), (float)(dy / 4096));
            if (!transform.IsInvertible)
            {
                // A singular transform sends every pixel onto a line or a point, so the whole
                // colour becomes the source colour at the translation point.
                SetBrush(index, new SolidBrush(ToColor(ResolveColor(color, (int)(dx / 4096), (int)(dy / 4096)))));
                return;
            }
            // A pixel p should show the source colour at T(p), so the source brush is moved by the
            // inverse of T, appended after the brush's own transform.
            Matrix inverse = transform.Clone();
            inverse.Invert();
            // GDI+ draws no brush squeezed below about 1/10000 of a pixel per unit (a gradient
            // through a thin sliver of a surface): such a color is drawn in one color, and its
            // color at a pixel is still read through the transform.
            float[] e = inverse.Elements;
            Brush brush;
            if (Math.Sqrt(e[0] * e[0] + e[1] * e[1]) < 1e-4 || Math.Sqrt(e[2] * e[2] + e[3] * e[3]) < 1e-4)
            {
                brush = new SolidBrush(ToColor(ResolveColor(color, (int)(dx / 4096), (int)(dy / 4096))));
            }
            else
            {
                brush = CloneBrush(color);
                // Only these brush types carry a transform; a solid brush looks the same under any
                // transform.
                if (brush is LinearGradientBrush)
                {
                    ((LinearGradientBrush)brush).MultiplyTransform(inverse, MatrixOrder.Append);
                }
                else if (brush is PathGradientBrush)
                {
                    ((PathGradientBrush)brush).MultiplyTransform(inverse, MatrixOrder.Append);
                }
                else if (brush is TextureBrush)
                {
                    ((TextureBrush)brush).MultiplyTransform(inverse, MatrixOrder.Append);
                }
            }
            Paint paint = new Paint();
            paint.Brush = brush;
            // Source and SourceTransform let ResolveColor find a pixel's true colour through the
            // transform, even when the brush was replaced by a solid one.
            paint.Source = color;
            paint.SourceTransform = transform;
            SetPaint(index, paint);
        }

        internal void SetPreciseTransformColor(int index, int color, double m11, double m12, double dx, double m21, double m22, double dy)
        {
            SetTransformedColor(index, color, m11, m12, dx, m21, m22, dy);
        }

        internal void FillTiles(int index, int[] pixels, int w, int h, int offsetX, int offsetY)
        {
            // Bad input removes the index, so the colour afterwards draws nothing. Pixels are in
            // library format and only the first w * h are used.
            if (pixels == null || w <= 0 || h <= 0 || pixels.Length < w * h)
            {
                paints.Remove(index);
                return;
            }
            SetPaint(index, TexturePaint(pixels, w, h, false, offsetX, offsetY));
        }

        internal void SetPatternColor2(int index, string imageFile, int offsetX, int offsetY)
        {
            int w;
            int[] pixels = recorder.LoadImage(imageFile, out w);
            // The height is the pixel count divided by the width: 1200 pixels of width 40 give 30
            // rows. A failed load gives height 0, which removes the paint.
            FillTiles(index, pixels, w, (w <= 0 || pixels == null) ? 0 : pixels.Length / w, offsetX, offsetY);
        }

        // Brightness levels (1024 = unchanged) from stops, applied to the base color
        private void SetLightingPaint(int index, int[] lighting, int baseColor, Func<int, int, double> position)
        {
            // Read like colour stops, but each value is a brightness level. position maps a pixel
            // to a stop position, and the interpolated level, constant beyond the end stops, is
            // applied to the base colour there.
            int count = lighting.Length / 2;
            double[] positions = new double[count];
            double[] levels = new double[count];
            double last = lighting[count * 2 - 2];
            double factor = (last <= 0) ? 1.0 / 256 : 1.0 / last;
            for (int i = 0; i < count; ++i)
            {
                positions[i] = lighting[i * 2] * factor;
                levels[i] = lighting[i * 2 + 1];
            }
            SetDerivedPaint(index, baseColor, delegate (int c, int x, int y)
            {
                return DrawArea.BlendColor(c, (int)Math.Round(Interpolate(positions, levels, position(x, y))));
            });
        }

        internal void SetLightingColor(int index, int[] lighting, int baseColor, double angle, double scale, double startX, double startY, bool glossy)
        {
            // Sine of the angle gives the x part and cosine the y part of the direction. The
            // position is the distance along it from (startX, startY) divided by scale * 255, so
            // with scale 1 a pixel 255 pixels along reaches the last stop.
            double dirX = ArrayUtil.SinDeg(angle);
            double dirY = ArrayUtil.CosDeg(angle);
            double length = Math.Max(1e-9, scale * 255);
            SetLightingPaint(index, lighting, baseColor, delegate (int x, int y)
            {
                return ((x - startX) * dirX + (y - startY) * dirY) / length;
            });
        }

        internal void SetLinearLightingColor(int index, int[] lighting, int baseColor, double x1, double y1, double x2, double y2, bool glossy)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            // Projection over the squared length: with (0, 0) to (100, 0), x = 50 gives 5000 /
            // 10000 = 0.5. The 1e-9 floor keeps equal end points from dividing by zero.
            double length = Math.Max(1e-9, dx * dx + dy * dy);
            SetLightingPaint(index, lighting, baseColor, delegate (int x, int y)
            {
                return ((x - x1) * dx + (y - y1) * dy) / length;
            });
        }

        internal void SetRadialLightingColor(int index, int[] lighting, int baseColor, int cx, int cy, int radiusX, int radiusY)
        {
            // The x radius is at least 1 and a missing y radius takes the x radius. The position
            // is the elliptical distance from the centre, 1 on the ellipse.
            double rx = Math.Max(1, radiusX);
            double ry = (radiusY <= 0) ? rx : radiusY;
            SetLightingPaint(index, lighting, baseColor, delegate (int x, int y)
            {
                double u = (x - cx) / rx;
                double v = (y - cy) / ry;
                return Math.Sqrt(u * u + v * v);
            });
        }

        // A brushed metal look: the brightness of the base color varies in horizontal streaks
        internal void FillGradientRay(int index, int baseColor, int texture)
        {
            // Seeded with the index, so redefining the same index gives the same streaks.
            System.Random random = new System.Random(index);
            double[] streaks = new double[height];
            double level = 0;
            for (int y = 0; y < height; ++y)
            {
                // Each row keeps half the previous level plus noise in [-0.5, 0.5), so
                // neighbouring rows are alike and every level stays between -1 and 1.
                level = level * 0.5 + (random.NextDouble() - 0.5);
                streaks[y] = level;
            }
            double[] grain = new double[width];
            for (int x = 0; x < width; ++x)
            {
                grain[x] = random.NextDouble() - 0.5;
            }
            SetDerivedPaint(index, baseColor, delegate (int c, int x, int y)
            {
                // The grain index moves 7 columns per row, so the grain runs diagonally. With
                // texture 10, streak 0.5 and grain 0 the level is 1024 + 0.5 * 80 = 1064, slightly
                // brighter.
                return DrawArea.BlendColor(c, 1024 + (int)((streaks[y] + grain[(x + y * 7) % width] * 0.3) * texture * 8));
            });
        }

        internal void SetMultiLayerColor(int index, int[] layerColors)
        {
            Paint paint = new Paint();
            // The layers are drawn over one another in array order by WithBrush, so later layers
            // cover earlier ones.
            paint.Layers = layerColors;
            SetPaint(index, paint);
        }

        // The high color on the side of higher values: above (smaller y) or right of position
        internal void SetZoneColor(int index, bool vertical, int position, int highColor, int lowColor)
        {
            // Far stands in for an unbounded edge. When vertical, the high colour covers y from
            // -Far up to position and the low colour from position down; otherwise the high colour
            // covers x from position right and the low colour the rest.
            const float Far = 1e6f;
            Paint paint = new Paint();
            if (vertical)
            {
                paint.Areas = new RectangleF[] { new RectangleF(-Far, -Far, 2 * Far, Far + position), new RectangleF(-Far, position, 2 * Far, Far) };
            }
            else
            {
                paint.Areas = new RectangleF[] { new RectangleF(position, -Far, Far, 2 * Far), new RectangleF(-Far, -Far, Far + position, 2 * Far) };
            }
            paint.AreaColors = new int[] { highColor, lowColor };
            SetPaint(index, paint);
        }

        internal void SetRectColor(int index, double x1, double y1, double x2, double y2, int color)
        {
            Paint paint = new Paint();
            // The +1 makes both end pixels part of the area: x1 = 10, x2 = 20 gives 10 to 21,
            // pixels 10 to 20. Outside the rectangle the colour paints nothing.
            paint.Areas = new RectangleF[] { RectangleF.FromLTRB((float)Math.Min(x1, x2), (float)Math.Min(y1, y2), (float)Math.Max(x1, x2) + 1, (float)Math.Max(y1, y2) + 1) };
            paint.AreaColors = new int[] { color };
            SetPaint(index, paint);
        }

        //==================================================================================
        // Shapes
        //==================================================================================

        //
        // Fills the shape even-odd as one polygon. (libgdiplus's FillPath also strokes the outline,
        // which widens a shape by a pixel to the right and bottom; FillPolygon fills exactly.) The
        // figures are joined by edges that run there and back, which cancel out.
        //
        private static void FillShape(Graphics g, Brush brush, GraphicsPath shape)
        {
            using (GraphicsPath flat = (GraphicsPath)shape.Clone())
            {
                // Flattening turns arcs into straight edges so every point can go into one
                // polygon; fewer than 3 points enclose no area.
                flat.Flatten();
                if (flat.PointCount < 3)
                {
                    return;
                }
                PointF[] points = flat.PathPoints;
                byte[] types = flat.PathTypes;
                List<PointF> polygon = new List<PointF>();
                PointF first = points[0];
                PointF figureStart = points[0];
                for (int i = 0; i < points.Length; ++i)
                {
                    // At each figure start after the first, the previous figure is closed to its
                    // own start and the path returns to the very first point before jumping to the
                    // new figure. For squares A and B the polygon is A, A0, A0, B, B0, A0, so each
                    // connecting edge is walked both ways.
                    if ((types[i] & (byte)PathPointType.PathTypeMask) == (byte)PathPointType.Start)
                    {
                        if (i > 0)
                        {
                            polygon.Add(figureStart);
                            polygon.Add(first);
                        }
                        figureStart = points[i];
                    }
                    polygon.Add(points[i]);
                }
                polygon.Add(figureStart);
                polygon.Add(first);
                g.FillPolygon(brush, polygon.ToArray(), FillMode.Alternate);
            }
        }

        // Fills the shape even-odd, moved by half a pixel (see above)
        private void FillPath(GraphicsPath shape, int color)
        {
            if (color == Transparent)
            {
                return;
            }
            // A clone is moved so the caller's path keeps pixel-centre coordinates for a later
            // stroke.
            using (GraphicsPath moved = (GraphicsPath)shape.Clone())
            {
                using (Matrix half = new Matrix())
                {
                    half.Translate(0.5f, 0.5f);
                    moved.Transform(half);
                }
                moved.FillMode = FillMode.Alternate;
                WithBrush(graphics, color, delegate (Brush brush, int dash)
                {
                    FillShape(graphics, brush, moved);
                });
            }
        }

        private Pen CreatePen(Brush brush, int dash, float width)
        {
            // Dash bytes, from the lowest, are on, off, on, off lengths in pixels. GDI+ measures
            // dashes in pen widths, so they are divided by the width: 0x0303 at width 2 gives
            // {1.5, 1.5}. The zero second pair is skipped, and a zero length in a used pair is
            // raised to 1.
            Pen pen = new Pen(brush, width);
            if (dash != 0)
            {
                List<float> pattern = new List<float>();
                for (int i = 0; i < 4; i += 2)
                {
                    int on = (dash >> (i * 8)) & 0xff;
                    int off = (dash >> (i * 8 + 8)) & 0xff;
                    if (on > 0 || off > 0)
                    {
                        pattern.Add(Math.Max(1, on) / Math.Max(1f, width));
                        pattern.Add(Math.Max(1, off) / Math.Max(1f, width));
                    }
                }
                // A pattern with no non-zero pair leaves the pen solid.
                if (pattern.Count > 0)
                {
                    pen.DashPattern = pattern.ToArray();
                }
            }
            return pen;
        }

        private void StrokePath(GraphicsPath shape, int color, float width, LineCap cap)
        {
            if (color == Transparent)
            {
                return;
            }
            WithBrush(graphics, color, delegate (Brush brush, int dash)
            {
                using (Pen pen = CreatePen(brush, dash, width))
                {
                    pen.StartCap = cap;
                    pen.EndCap = cap;
                    pen.MiterLimit = 1.42f;
                    graphics.DrawPath(pen, shape);
                }
            });
        }

        private static GraphicsPath PolygonPath(double[] xs, double[] ys)
        {
            GraphicsPath shape = new GraphicsPath();
            // Uses as many points as the shorter array; fewer than 2 give an empty path, which
            // FillShape and StrokePath draw nothing for.
            int count = Math.Min(xs.Length, ys.Length);
            if (count >= 2)
            {
                PointF[] points = new PointF[count];
                for (int i = 0; i < count; ++i)
                {
                    points[i] = new PointF((float)xs[i], (float)ys[i]);
                }
                shape.AddPolygon(points);
            }
            return shape;
        }

        internal void DrawLineClipped(double x1, double y1, double x2, double y2, int color, int width)
        {
            // A pending polyline is drawn first so that lines keep their drawing order.
            FlushPolyline();
            LineCap cap = LineCap.Square;
            if (width > 1 && (y1 == y2 || x1 == x2))
            {
                // Thick horizontal and vertical lines end half a pixel beyond their end points
                double ux = Math.Sign(x2 - x1) * 0.5;
                // Each end moves outward by half a pixel along the line; the sign is 0 on the axis
                // the line does not run along. A width 3 line from (10, 5) to (20, 5) becomes 9.5
                // to 20.5 with flat caps.
                double uy = Math.Sign(y2 - y1) * 0.5;
                x1 -= ux;
                y1 -= uy;
                x2 += ux;
                y2 += uy;
                cap = LineCap.Flat;
            }
            using (GraphicsPath shape = new GraphicsPath())
            {
                shape.AddLine((float)x1, (float)y1, (float)x2, (float)y2);
                StrokePath(shape, color, width, cap);
            }
        }

        internal void FillPolygon(double[] xs, double[] ys, int borderColor, int fillColor)
        {
            FlushPolyline();
            using (GraphicsPath shape = PolygonPath(xs, ys))
            {
                // The fill is shifted half a pixel and the border is stroked on pixel centres, so
                // the border lies over the fill's edge.
                FillPath(shape, fillColor);
                StrokePath(shape, borderColor, lineWidth, LineCap.Square);
            }
        }

        // The polygon filled exactly, without an edge
        internal void DrawPolyline(double[] xs, double[] ys, int fillColor)
        {
            FlushPolyline();
            using (GraphicsPath shape = PolygonPath(xs, ys))
            {
                FillPath(shape, fillColor);
            }
        }

        private static void AddRoundedRect(GraphicsPath shape, double x1, double y1, double x2, double y2, double r1, double r2, double r3, double r4)
        {
            // Corners go clockwise from the top-left; GDI+ joins the pieces of a figure with
            // straight edges, and a zero radius adds a zero-length line so the figure still passes
            // through that corner.
            shape.StartFigure();
            if (r1 > 0)
            {
                shape.AddArc((float)x1, (float)y1, (float)(r1 * 2), (float)(r1 * 2), 180, 90);
            }
            else
            {
                shape.AddLine((float)x1, (float)y1, (float)x1, (float)y1);
            }
            if (r2 > 0)
            {
                shape.AddArc((float)(x2 - r2 * 2), (float)y1, (float)(r2 * 2), (float)(r2 * 2), 270, 90);
            }
            else
            {
                shape.AddLine((float)x2, (float)y1, (float)x2, (float)y1);
            }
            if (r3 > 0)
            {
                shape.AddArc((float)(x2 - r3 * 2), (float)(y2 - r3 * 2), (float)(r3 * 2), (float)(r3 * 2), 0, 90);
            }
            else
            {
                shape.AddLine((float)x2, (float)y2, (float)x2, (float)y2);
            }
            if (r4 > 0)
            {
                shape.AddArc((float)x1, (float)(y2 - r4 * 2), (float)(r4 * 2), (float)(r4 * 2), 90, 90);
            }
            else
            {
                shape.AddLine((float)x1, (float)y2, (float)x1, (float)y2);
            }
            shape.CloseFigure();
        }

        //
        // A rectangle with corner radii r1 to r4 (top-left, top-right, bottom-right, bottom-left)
        // and edge colors for the left, top, right and bottom sides. A rectangle whose edge is
        // transparent fills only the pixels inside its edge; one whose edge has the fill color
        // fills every pixel from (x1, y1) to (x2, y2).
        //
        internal void DrawRoundedRectangle(double x1, double y1, double x2, double y2, int r1, int r2, int r3, int r4, int leftColor, int topColor, int rightColor, int bottomColor, int fillColor)
        {
            FlushPolyline();
            // Coordinates are pixel centres, and +0.5 moves them into the half-pixel-shifted space
            // that fills use.
            bool sameEdgeColor = (leftColor == topColor) && (topColor == rightColor) && (rightColor == bottomColor);
            double left = x1 + 0.5;
            double top = y1 + 0.5;
            double right = x2 + 0.5;
            double bottom = y2 + 0.5;
            if (sameEdgeColor)
            {
                // Edge and fill of one colour: the fill grows by half a pixel on each side to
                // cover whole pixels, and no edge is drawn. With x1 = 10 and x2 = 20 the fill runs
                // from 10 to 21, pixels 10 to 20.
                if (fillColor == leftColor)
                {
                    left -= 0.5;
                    top -= 0.5;
                    right += 0.5;
                    bottom += 0.5;
                    leftColor = Transparent;
                }
                else if (leftColor == Transparent)
                {
                    // A transparent edge: the fill shrinks to pixels x1 + 1 to x2 - 1; a rectangle
                    // one pixel wide or less has nothing inside and returns.
                    left += 0.5;
                    top += 0.5;
                    right -= 0.5;
                    bottom -= 0.5;
                    if (left >= right || top >= bottom)
                    {
                        return;
                    }
                }
            }
            if (fillColor != Transparent)
            {
                using (GraphicsPath shape = new GraphicsPath())
                {
                    AddRoundedRect(shape, left, top, right, bottom, r1, r2, r3, r4);
                    WithBrush(graphics, fillColor, delegate (Brush brush, int dash)
                    {
                        // FillShape is called directly rather than FillPath, as the coordinates
                        // already carry their half-pixel shift.
                        FillShape(graphics, brush, shape);
                    });
                }
            }
            if (sameEdgeColor)
            {
                if (leftColor != Transparent)
                {
                    using (GraphicsPath shape = new GraphicsPath())
                    {
                        // The edge is stroked on the unshifted pixel-centre coordinates.
                        AddRoundedRect(shape, x1, y1, x2, y2, r1, r2, r3, r4);
                        StrokePath(shape, leftColor, lineWidth, LineCap.Square);
                    }
                }
                return;
            }
            int[] sideColors = new int[] { leftColor, topColor, rightColor, bottomColor };
            // Each pass of the loop draws one side and the corner that follows it clockwise: left
            // with top-left, top with top-right, right with bottom-right, bottom with bottom-left.
            // The two top corners take the top colour and the two bottom corners the bottom
            // colour.
            int[] cornerColors = new int[] { topColor, topColor, bottomColor, bottomColor };
            double[] radii = new double[] { r1, r2, r3, r4 };
            for (int side = 0; side < 4; ++side)
            {
                using (GraphicsPath shape = new GraphicsPath())
                {
                    switch (side)
                    {
                        case 0:
                            // Each side runs between the points where its two corner arcs meet it.
                            shape.AddLine((float)x1, (float)(y2 - r4), (float)x1, (float)(y1 + r1));
                            break;
                        case 1:
                            shape.AddLine((float)(x1 + r1), (float)y1, (float)(x2 - r2), (float)y1);
                            break;
                        case 2:
                            shape.AddLine((float)x2, (float)(y1 + r2), (float)x2, (float)(y2 - r3));
                            break;
                        default:
                            shape.AddLine((float)(x2 - r3), (float)y2, (float)(x1 + r4), (float)y2);
                            break;
                    }
                    StrokePath(shape, sideColors[side], lineWidth, LineCap.Square);
                }
                if (radii[side] > 0)
                {
                    using (GraphicsPath corner = new GraphicsPath())
                    {
                        double r = radii[side];
                        // Pass 0 or 3 centres the arc by the left edge and pass 0 or 1 by the top
                        // edge. The start angle 180 + 90 per pass covers that corner's quarter.
                        double cx = (side == 0 || side == 3) ? x1 + r : x2 - r;
                        double cy = (side <= 1) ? y1 + r : y2 - r;
                        corner.AddArc((float)(cx - r), (float)(cy - r), (float)(r * 2), (float)(r * 2), 180 + side * 90, 90);
                        StrokePath(corner, cornerColors[side], lineWidth, LineCap.Flat);
                    }
                }
            }
        }

        //
        // A triangle whose brightness goes linearly from v1, v2 and v3 at its corners (1 is the
        // color itself).
        //
        internal void GouraudShadedTriangle(double x1, double y1, double v1, double x2, double y2, double v2, double x3, double y3, double v3, int color)
        {
            FlushPolyline();
            // Corners get the half-pixel shift of fills. Each corner's colour is resolved at that
            // corner, so a dynamic colour is sampled there.
            PointF[] corners = new PointF[] { new PointF((float)(x1 + 0.5), (float)(y1 + 0.5)), new PointF((float)(x2 + 0.5), (float)(y2 + 0.5)), new PointF((float)(x3 + 0.5), (float)(y3 + 0.5)) };
            double[] levels = new double[] { v1, v2, v3 };
            Color[] shades = new Color[3];
            for (int i = 0; i < 3; ++i)
            {
                int c = ResolveColor(color, (int)corners[i].X, (int)corners[i].Y);
                shades[i] = ToColor(DrawArea.BlendColor(c, (int)Math.Round(levels[i] * 1024)));
            }
            // The path gradient runs from its centre colour to the corners, so the centre takes
            // the average level at the centroid, matching the linear shade there.
            int center = ResolveColor(color, (int)((x1 + x2 + x3) / 3), (int)((y1 + y2 + y3) / 3));
            using (GraphicsPath shape = new GraphicsPath())
            {
                shape.AddPolygon(corners);
                using (PathGradientBrush brush = new PathGradientBrush(shape))
                {
                    brush.SurroundColors = shades;
                    brush.CenterColor = ToColor(DrawArea.BlendColor(center, (int)Math.Round((v1 + v2 + v3) / 3 * 1024)));
                    graphics.FillPolygon(brush, corners);
                }
            }
        }

        //==================================================================================
        // Polylines: segments that join end to end are drawn as one line
        //==================================================================================

        private void FlushPolyline()
        {
            // One point or none draws nothing, but the list is still cleared.
            if (polyline.Count < 2)
            {
                polyline.Clear();
                return;
            }
            PointF[] points = polyline.ToArray();
            polyline.Clear();
            using (GraphicsPath shape = new GraphicsPath())
            {
                // A ring whose last point equals its first is added as a closed polygon without
                // the repeat, so the start point gets a join instead of two capped ends.
                if (points.Length > 2 && points[0] == points[points.Length - 1])
                {
                    PointF[] closed = new PointF[points.Length - 1];
                    Array.Copy(points, closed, closed.Length);
                    shape.AddPolygon(closed);
                }
                else
                {
                    shape.AddLines(points);
                }
                StrokePath(shape, polylineColor, polylineWidth, LineCap.Square);
            }
        }

        internal void ClearLastPoint()
        {
            // Ends the current line, so the next DrawLineTo starts a new one.
            FlushPolyline();
        }

        // The segment before the polyline, which is not drawn
        internal void SetLinePoints(double x1, double y1, double x2, double y2, int width)
        {
            FlushPolyline();
        }

        internal void DrawLineTo(double x1, double y1, double x2, double y2, int color, int width)
        {
            PointF start = new PointF((float)x1, (float)y1);
            // A segment continues the line only if it has the same colour and width and starts
            // exactly where the last one ended. (0, 0)-(10, 0) followed by (10, 0)-(10, 10)
            // becomes one three-point path with a proper corner join.
            if (polyline.Count > 0 && (color != polylineColor || width != polylineWidth || polyline[polyline.Count - 1] != start))
            {
                FlushPolyline();
            }
            if (polyline.Count == 0)
            {
                polyline.Add(start);
            }
            polyline.Add(new PointF((float)x2, (float)y2));
            polylineColor = color;
            polylineWidth = width;
        }

        //==================================================================================
        // Shape paths: lines and elliptical arcs, filled even-odd, each edge with its own color
        //==================================================================================

        internal class ShapePath
        {
            private List<Segment> segments = new List<Segment>();

            private class Segment
            {
                internal double StartX;
                internal double StartY;
                internal double EndX;
                internal double EndY;
                internal int Color;
                internal bool IsArc;
                internal double CenterX;
                internal double CenterY;
                internal double RadiusX;
                internal double RadiusY;
                internal double StartAngle;
                internal double SweepAngle;

                internal void AddTo(GraphicsPath shape)
                {
                    // An arc with a zero radius is drawn as a straight line between its end
                    // points.
                    if (IsArc && RadiusX > 0 && RadiusY > 0)
                    {
                        shape.AddArc((float)(CenterX - RadiusX), (float)(CenterY - RadiusY), (float)(RadiusX * 2), (float)(RadiusY * 2), (float)StartAngle, (float)SweepAngle);
                    }
                    else
                    {
                        shape.AddLine((float)StartX, (float)StartY, (float)EndX, (float)EndY);
                    }
                }
            }

            internal void Reset()
            {
                segments.Clear();
            }

            /// <summary>
            /// Segments are kept in the order given; Flush decides from their end points which ones
            /// join into one figure.
            /// </summary>
            internal void AddLine(double x1, double y1, double x2, double y2, int color, bool connected)
            {
                Segment segment = new Segment();
                segment.StartX = x1;
                segment.StartY = y1;
                segment.EndX = x2;
                segment.EndY = y2;
                segment.Color = color;
                segments.Add(segment);
            }

            // GDI+ angle (clockwise from the x axis) of a point seen from the centre
            private static double AngleOf(double cx, double cy, double x, double y)
            {
                // Screen y points down, so the angle grows clockwise; it is in degrees, from -180
                // to 180.
                return Math.Atan2(y - cy, x - cx) * 180 / Math.PI;
            }

            private void AddArcSegment(double cx, double cy, double rx, double ry, double x1, double y1, double x2, double y2, int color, double sweep)
            {
                Segment segment = new Segment();
                segment.IsArc = true;
                segment.CenterX = cx;
                segment.CenterY = cy;
                segment.RadiusX = rx;
                segment.RadiusY = ry;
                segment.StartX = x1;
                segment.StartY = y1;
                segment.EndX = x2;
                segment.EndY = y2;
                segment.Color = color;
                segment.StartAngle = AngleOf(cx, cy, x1, y1);
                segment.SweepAngle = sweep;
                segments.Add(segment);
            }

            // The clockwise arc (up to 180 degrees) from (x1, y1) to (x2, y2)
            internal void AddArc(double cx, double cy, double rx, double ry, double x1, double y1, double x2, double y2, int color)
            {
                // The sweep is the clockwise turn from start to end, from 0 to under 360: start on
                // the right (0) and end below the centre (90) give 90. Equal angles add nothing.
                double sweep = ArrayUtil.PositiveMod(AngleOf(cx, cy, x2, y2) - AngleOf(cx, cy, x1, y1), 360);
                if (sweep == 0)
                {
                    return;
                }
                AddArcSegment(cx, cy, rx, ry, x1, y1, x2, y2, color, sweep);
            }

            // The arc from angle a1 to a2 (clockwise from 12 o'clock) through (x1, y1) and (x2, y2),
            // traced backwards if reverse
            internal void AddCurve(double cx, double cy, double rx, double ry, double a1, double a2, double x1, double y1, double x2, double y2, int color, bool reverse)
            {
                double span = ArrayUtil.PositiveMod(a2 - a1, 360);
                double sweep = ArrayUtil.PositiveMod(AngleOf(cx, cy, x2, y2) - AngleOf(cx, cy, x1, y1), 360);
                // Coinciding end points give a sweep of about 0; if a1 to a2 spans more than 180
                // degrees the curve is a full circle instead.
                if (span > 180 && sweep < 1e-6)
                {
                    sweep = 360;
                }
                if (sweep == 0)
                {
                    return;
                }
                if (reverse)
                {
                    // Reversed, the arc starts at (x2, y2), so its start angle is taken from that
                    // point, and it turns counter-clockwise by the same sweep.
                    AddArcSegment(cx, cy, rx, ry, x2, y2, x1, y1, color, -sweep);
                }
                else
                {
                    AddArcSegment(cx, cy, rx, ry, x1, y1, x2, y2, color, sweep);
                }
            }

            //
            // Fills the path with fillColor (even-odd) and draws the edges: in one go if all have
            // one color, unless omitMatchingStroke and that is the fill color; each in its color
            // otherwise. With fillOnly no edge is drawn.
            //
            internal void Flush(Surface surface, int fillColor, bool omitMatchingStroke, bool fillOnly)
            {
                // Flush does not clear the segments; Reset does.
                if (segments.Count <= 0)
                {
                    return;
                }
                surface.FlushPolyline();
                bool singleColor = true;
                for (int i = 1; i < segments.Count; ++i)
                {
                    singleColor = singleColor && segments[i].Color == segments[0].Color;
                }
                int commonColor = segments[0].Color;
                // A combined path is built when there is a fill or when one colour can stroke all
                // edges.
                if (fillColor != Transparent || singleColor)
                {
                    using (GraphicsPath shape = new GraphicsPath(FillMode.Alternate))
                    {
                        double lastX = double.MaxValue;
                        double lastY = double.MaxValue;
                        for (int i = 0; i < segments.Count; ++i)
                        {
                            Segment segment = segments[i];
                            // A segment that does not start within 1e-5 of the previous end starts
                            // a new figure, so separate loops become separate figures and even-odd
                            // filling makes holes. The MaxValue start forces a figure at the first
                            // segment.
                            if (Math.Abs(segment.StartX - lastX) > 1e-5 || Math.Abs(segment.StartY - lastY) > 1e-5)
                            {
                                shape.StartFigure();
                            }
                            segment.AddTo(shape);
                            lastX = segment.EndX;
                            lastY = segment.EndY;
                        }
                        // A path whose end lies within 1e-3 of its start is a ring and is closed,
                        // so its stroke has a join there.
                        bool closed = Math.Abs(lastX - segments[0].StartX) < 1e-3 && Math.Abs(lastY - segments[0].StartY) < 1e-3;
                        if (fillColor != Transparent || closed)
                        {
                            shape.CloseFigure();
                        }
                        surface.FillPath(shape, fillColor);
                        if (singleColor && !fillOnly && (commonColor != fillColor || !omitMatchingStroke))
                        {
                            // The combined stroke uses flat caps; edges drawn one by one below use
                            // square caps.
                            surface.StrokePath(shape, commonColor, surface.lineWidth, LineCap.Flat);
                        }
                    }
                }
                if (!(singleColor || fillOnly))
                {
                    for (int i = 0; i < segments.Count; ++i)
                    {
                        // Transparent edges are skipped; the fill above is still drawn whenever
                        // fillColor is not transparent.
                        if (segments[i].Color != Transparent)
                        {
                            using (GraphicsPath shape = new GraphicsPath())
                            {
                                segments[i].AddTo(shape);
                                surface.StrokePath(shape, segments[i].Color, surface.lineWidth, LineCap.Square);
                            }
                        }
                    }
                }
            }
        }

        //==================================================================================
        // Text
        //==================================================================================

        //
        // Draws the glyph masks of the runs from start to end. Each run is placed at
        // (x + startX + marginLeft) with its baseline at y - (startY + marginRight); a run color of
        // -1 means the given color.
        //
        internal void DrawText(List<TextRun> runs, int start, int end, int x, int y, int color)
        {
            // Glyphs are blended directly into the buffer, so Pixels() first makes it current and
            // Written() at the end lets GDI+ see the result.
            int[] pixels = Pixels();
            // Each dynamic colour is drawn over the canvas once per call and reused for every run
            // of that colour.
            Dictionary<int, int[]> painted = new Dictionary<int, int[]>();
            for (int i = start; i < end && i < runs.Count; ++i)
            {
                TextRun run = runs[i];
                ImageBuffer glyph = run.glyph;
                if (glyph == null || glyph.Pixels == null || glyph.PixelWidth <= 0 || glyph.PixelHeight <= 0)
                {
                    continue;
                }
                int runColor = (run.color == -1) ? color : run.color;
                if (runColor == Transparent)
                {
                    continue;
                }
                int[] colorPixels = null;
                if (IsDynamic(runColor) && !painted.TryGetValue(runColor, out colorPixels))
                {
                    colorPixels = Materialize(runColor);
                    painted[runColor] = colorPixels;
                }
                int plain = ToPixel(runColor);
                // Floor of the value plus 0.5 rounds halves up. glyph.Left moves the mask right
                // and glyph.Top moves it up from the baseline.
                int left = x + (int)Math.Floor(run.startX + run.marginLeft + 0.5) + glyph.Left;
                int top = y - (int)Math.Floor(run.startY + run.marginRight + 0.5) - glyph.Top;
                // The channel count comes from the mask size: a 10 x 12 mask of 360 bytes has 3
                // channels, one of 120 bytes has 1.
                int channels = glyph.Pixels.Length / (glyph.PixelWidth * glyph.PixelHeight);
                for (int row = 0; row < glyph.PixelHeight; ++row)
                {
                    int py = top + row;
                    if (py < clip.Top || py >= clip.Bottom)
                    {
                        continue;
                    }
                    for (int col = 0; col < glyph.PixelWidth; ++col)
                    {
                        int px = left + col;
                        if (px < clip.Left || px >= clip.Right)
                        {
                            continue;
                        }
                        int k = (row * glyph.PixelWidth + col) * channels;
                        int target = py * width + px;
                        // A dynamic colour takes its colour at the target pixel, so gradients run
                        // across the text as they would across a shape.
                        int source = (colorPixels == null) ? plain : colorPixels[target];
                        if (channels < 3)
                        {
                            int coverage = glyph.Pixels[k];
                            if (coverage != 0)
                            {
                                pixels[target] = Blend(pixels[target], source, coverage);
                            }
                        }
                        else
                        {
                            // ClearType: one coverage for each of red, green and blue
                            int blended = 0;
                            // Each channel blends the whole pixel with its own coverage and keeps
                            // only its byte: channel 0 is red (shift 16), 1 green, 2 blue. The
                            // alpha is taken from the green blend.
                            for (int channel = 0; channel < 3; ++channel)
                            {
                                int shift = 16 - channel * 8;
                                int mixed = Blend(pixels[target], source, glyph.Pixels[k + channel]);
                                blended |= mixed & (0xff << shift);
                                if (channel == 1)
                                {
                                    blended |= mixed & unchecked((int)0xff000000);
                                }
                            }
                            pixels[target] = blended;
                        }
                    }
                }
            }
            Written();
        }

        //==================================================================================
        // Images
        //==================================================================================

        private static InterpolationMode FilterMode(int filter)
        {
            // 0 is nearest neighbour, 1 bilinear, anything else bicubic.
            if (filter == 0)
            {
                return InterpolationMode.NearestNeighbor;
            }
            return (filter == 1) ? InterpolationMode.HighQualityBilinear : InterpolationMode.HighQualityBicubic;
        }

        internal void MergeBitMap(int[] pixels, int w, int x, int y)
        {
            FlushPolyline();
            // The pixels are in library format. Rows are the length divided by w, so 1000 pixels
            // at width 30 give 33 rows and the last 10 pixels are left out. The image is drawn at
            // its own size under the current clip.
            if (pixels == null || w <= 0 || pixels.Length < w)
            {
                return;
            }
            using (Bitmap image = CreateBitmap(pixels, w, pixels.Length / w, false))
            {
                graphics.DrawImage(image, x, y, image.Width, image.Height);
            }
        }

        // Draws source scaled to w x h at (x, y), transparency 0 (opaque) to 255 (invisible)
        internal void MergeWithScaling(Surface source, int x, int y, int w, int h, int transparency)
        {
            FlushPolyline();
            if (source == null || w <= 0 || h <= 0)
            {
                return;
            }
            // Flushes the source's pending drawing so its bitmap is current before it is read.
            source.Pixels();
            using (ImageAttributes attributes = new ImageAttributes())
            {
                if (transparency != 0)
                {
                    ColorMatrix matrix = new ColorMatrix();
                    // Scales the source alpha: transparency 64 gives 191 / 255, about 0.75. Values
                    // above 255 give 0.
                    matrix.Matrix33 = Math.Max(0, 255 - transparency) / 255f;
                    attributes.SetColorMatrix(matrix);
                }
                InterpolationMode saved = graphics.InterpolationMode;
                // An unscaled copy uses nearest neighbour so pixels are copied without softening;
                // the previous mode is restored afterwards.
                graphics.InterpolationMode = (w == source.width && h == source.height) ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(source.bitmap, new Rectangle(x, y, w, h), 0, 0, source.width, source.height, GraphicsUnit.Pixel, attributes);
                graphics.InterpolationMode = saved;
            }
        }

        // Draws source with its top-left corner at (x, y), turned counter-clockwise by angle degrees about that point
        internal void MergeWithRotation(Surface source, double x, double y, double angle)
        {
            FlushPolyline();
            if (source == null)
            {
                return;
            }
            source.Pixels();
            GraphicsState state = graphics.Save();
            graphics.TranslateTransform((float)x, (float)y);
            // GDI+ turns positive angles clockwise on a y-down canvas, hence the minus sign. Save
            // and Restore put the transform and interpolation mode back.
            graphics.RotateTransform((float)-angle);
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.DrawImage(source.bitmap, 0, 0, source.width, source.height);
            graphics.Restore(state);
        }

        // Replaces the canvas by the decoded image, scaled to w x h
        internal void LoadImageData(byte[] content, int imageType, int w, int h)
        {
            int imageWidth;
            int[] pixels = recorder.DecodeImage(content, imageType, out imageWidth);
            // The canvas is replaced and cleared to transparent before decoding is checked, so a
            // failed decode leaves an empty w x h canvas.
            Initialize(w, h, Transparent);
            if (pixels == null || imageWidth <= 0 || pixels.Length < imageWidth)
            {
                return;
            }
            int imageHeight = pixels.Length / imageWidth;
            if (imageWidth != width || imageHeight != height)
            {
                // Compared against width and height after Initialize raised them to at least 1.
                pixels = ResampleBuffer(pixels, imageWidth, width, height);
            }
            int[] target = Pixels();
            for (int i = 0; i < target.Length; ++i)
            {
                target[i] = ToPixel(pixels[i]);
            }
            Written();
        }

        internal static int[] ResampleBuffer(int[] pixels, int w, int newWidth, int newHeight)
        {
            // Takes and returns library-format pixels. TileFlipXY makes samples beyond an edge
            // mirror the image instead of reading transparency, so the border does not fade.
            using (Bitmap source = CreateBitmap(pixels, w, pixels.Length / w, false))
            {
                using (Bitmap target = new Bitmap(newWidth, newHeight, PixelFormat.Format32bppPArgb))
                {
                    using (Graphics g = Graphics.FromImage(target))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        using (ImageAttributes attributes = new ImageAttributes())
                        {
                            attributes.SetWrapMode(WrapMode.TileFlipXY);
                            g.DrawImage(source, new Rectangle(0, 0, newWidth, newHeight), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
                        }
                    }
                    int[] ret = ReadBitmap(target);
                    for (int i = 0; i < ret.Length; ++i)
                    {
                        ret[i] = FromPixel(ret[i]);
                    }
                    return ret;
                }
            }
        }

        internal void Resample(int w, int h)
        {
            // Goes through library format because ResampleBuffer works in it, then converts back
            // to premultiplied before it becomes the buffer. The clip is reset to the whole
            // canvas.
            int[] pixels = ResampleBuffer(GetPixels(), width, Math.Max(1, w), Math.Max(1, h));
            for (int i = 0; i < pixels.Length; ++i)
            {
                pixels[i] = ToPixel(pixels[i]);
            }
            SetBuffer(pixels, Math.Max(1, w), Math.Max(1, h));
        }

        // The canvas mapped by x' = a x + b y + c, y' = d x + e y + f (pixel centres), the rest bgColor
        internal void AffineTransform(double a, double b, double c, double d, double e, double f, int bgColor, int filter, double blur)
        {
            int[] old = (int[])Pixels().Clone();
            int w = width;
            int h = height;
            // The old pixels are copied before Initialize replaces the buffer and fills it with
            // bgColor, which stays wherever the transformed image does not reach.
            Initialize(w, h, bgColor);
            using (Bitmap source = CreateBitmap(old, w, h, true))
            {
                GraphicsState state = graphics.Save();
                graphics.ResetClip();
                // GDI+ takes the matrix as (a, d, b, e), giving x' = a x + b y + c. The offset
                // moves the pixel-centre mapping into pixel-edge space: x' + 0.5 = a (x + 0.5) + b
                // (y + 0.5) + c gives c - 0.5 (a + b - 1). Identity keeps c; a = 2, b = 0 gives c
                // - 0.5.
                graphics.Transform = new Matrix((float)a, (float)d, (float)b, (float)e, (float)(c - 0.5 * (a + b - 1)), (float)(f - 0.5 * (d + e - 1)));
                graphics.InterpolationMode = FilterMode(filter);
                graphics.PixelOffsetMode = PixelOffsetMode.Half;
                graphics.DrawImage(source, 0, 0, w, h);
                graphics.Restore(state);
            }
        }

        // Bilinear (or nearest) sample of premultiplied pixels at (x, y); bg outside
        private static int Sample(int[] pixels, int w, int h, double x, double y, int bg, int filter)
        {
            // Pixels cover half a pixel beyond their centres, so anything past that is background.
            if (x < -0.5 || y < -0.5 || x > w - 0.5 || y > h - 0.5)
            {
                return bg;
            }
            if (filter == 0)
            {
                int nx = Math.Min(w - 1, Math.Max(0, (int)Math.Floor(x + 0.5)));
                int ny = Math.Min(h - 1, Math.Max(0, (int)Math.Floor(y + 0.5)));
                return pixels[ny * w + nx];
            }
            // Clamping makes the half-pixel fringe repeat the edge pixels. Each byte is
            // interpolated on premultiplied values, so mixing with transparent pixels adds no dark
            // fringe. At x = 2.25 the weights are 0.75 for column 2 and 0.25 for column 3.
            x = Math.Min(w - 1, Math.Max(0, x));
            y = Math.Min(h - 1, Math.Max(0, y));
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            int x1 = Math.Min(w - 1, x0 + 1);
            int y1 = Math.Min(h - 1, y0 + 1);
            double fx = x - x0;
            double fy = y - y0;
            int ret = 0;
            for (int shift = 0; shift < 32; shift += 8)
            {
                double top = ((pixels[y0 * w + x0] >> shift) & 0xff) * (1 - fx) + ((pixels[y0 * w + x1] >> shift) & 0xff) * fx;
                double bottom = ((pixels[y1 * w + x0] >> shift) & 0xff) * (1 - fx) + ((pixels[y1 * w + x1] >> shift) & 0xff) * fx;
                ret |= ((int)Math.Round(top * (1 - fy) + bottom * fy) & 0xff) << shift;
            }
            return ret;
        }

        // Rebuilds the canvas: each pixel takes the source point that map gives (null: bgColor)
        private void MapPixels(int bgColor, int filter, Func<double, double, double[]> map)
        {
            int[] data = Pixels();
            // Sampling reads a copy, so pixels already rewritten never feed back into later ones.
            int[] old = (int[])data.Clone();
            int bg = ToPixel(bgColor);
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    double[] source = map(x, y);
                    data[y * width + x] = (source == null) ? bg : Sample(old, width, height, source[0], source[1], bg, filter);
                }
            }
            Written();
        }

        // The image seen on a sphere of the given diameters at the canvas centre
        internal void SphereTransform(int xDiameter, int yDiameter, int bgColor, int filter, double blur)
        {
            double cx = (width - 1) / 2.0;
            double cy = (height - 1) / 2.0;
            double rx = Math.Max(1, xDiameter) / 2.0;
            double ry = Math.Max(1, yDiameter) / 2.0;
            MapPixels(bgColor, filter, delegate (double x, double y)
            {
                // Pixels outside the ellipse get the background.
                double u = (x - cx) / rx;
                double v = (y - cy) / ry;
                if (u * u + v * v > 1)
                {
                    return null;
                }
                // across is the half-width of the ellipse's row. The longitude, from -pi/2 to
                // pi/2, spreads the whole image width over that row, and asin(v) spreads the whole
                // height over the rows. The centre maps to the source centre; a row's edge maps to
                // the image's left or right edge.
                double across = Math.Sqrt(1 - v * v);
                double longitude = (across <= 0) ? 0 : Math.Asin(Math.Max(-1, Math.Min(1, u / across)));
                return new double[] { cx + (width / 2.0) * longitude * 2 / Math.PI, cy + (height / 2.0) * Math.Asin(v) * 2 / Math.PI };
            });
        }

        // The image wrapped around a horizontal cylinder of the given diameter
        internal void HCylinderTransform(int yDiameter, int bgColor, int filter, double blur)
        {
            double cy = (height - 1) / 2.0;
            double ry = Math.Max(1, yDiameter) / 2.0;
            MapPixels(bgColor, filter, delegate (double x, double y)
            {
                double v = (y - cy) / ry;
                if (Math.Abs(v) > 1)
                {
                    return null;
                }
                // Columns stay put; rows follow asin, so v = 0.5 samples cy + (height / 2) / 3, as
                // asin(0.5) * 2 / pi is 1/3.
                return new double[] { x, cy + (height / 2.0) * Math.Asin(v) * 2 / Math.PI };
            });
        }

        // The image wrapped around a vertical cylinder of the given diameter
        internal void VCylinderTransform(int xDiameter, int bgColor, int filter, double blur)
        {
            double cx = (width - 1) / 2.0;
            double rx = Math.Max(1, xDiameter) / 2.0;
            MapPixels(bgColor, filter, delegate (double x, double y)
            {
                double u = (x - cx) / rx;
                if (Math.Abs(u) > 1)
                {
                    return null;
                }
                // The same mapping as the horizontal cylinder with the axes exchanged: rows stay
                // put and columns follow asin.
                return new double[] { cx + (width / 2.0) * Math.Asin(u) * 2 / Math.PI, y };
            });
        }

        // The image squeezed into a triangle with its tip at the top centre and its base tHeight below
        internal void VTriangleTransform(int tHeight, int bgColor, int filter, double blur)
        {
            double cx = (width - 1) / 2.0;
            double size = Math.Max(1, tHeight);
            MapPixels(bgColor, filter, delegate (double x, double y)
            {
                // part is how far down the triangle the row lies, 1 from its base down. With
                // tHeight 100, row 49.5 has part 0.5, so a pixel 10 right of centre samples 20
                // right. Rows near the tip sample a wide span into a few pixels.
                double part = Math.Min(1, (y + 0.5) / size);
                double u = (x - cx) / part;
                if (Math.Abs(u) > width / 2.0)
                {
                    return null;
                }
                return new double[] { cx + u, y };
            });
        }

        // The image squeezed into a triangle with its tip at the left middle and its base tWidth to the right
        internal void HTriangleTransform(int tWidth, int bgColor, int filter, double blur)
        {
            double cy = (height - 1) / 2.0;
            double size = Math.Max(1, tWidth);
            MapPixels(bgColor, filter, delegate (double x, double y)
            {
                // As in the vertical triangle, with columns and rows exchanged: part grows from
                // the left edge and the column is stretched about the middle row.
                double part = Math.Min(1, (x + 0.5) / size);
                double v = (y - cy) / part;
                if (Math.Abs(v) > height / 2.0)
                {
                    return null;
                }
                return new double[] { x, cy + v };
            });
        }

        //
        // Displaces the pixels by a sine wave of the given period (pixels) and amplitude travelling
        // in direction (degrees, 0 is along the x axis): across the direction, or along it if
        // longitudinal.
        //
        internal void WaveTransform(int period, double amplitude, double direction, double startAngle, bool longitudinal, int bgColor, int filter, double blur)
        {
            double dirX = Math.Cos(direction * Math.PI / 180);
            double dirY = Math.Sin(direction * Math.PI / 180);
            double length = Math.Max(1, period);
            MapPixels(bgColor, filter, delegate (double x, double y)
            {
                // along is the distance along the wave's direction. Period 20, amplitude 5 and
                // direction 0 give a shift of 5 sin(2 pi x / 20) in y, so each column moves up or
                // down. startAngle adds a phase in degrees.
                double along = x * dirX + y * dirY;
                double shift = amplitude * Math.Sin(2 * Math.PI * along / length + startAngle * Math.PI / 180);
                return longitudinal ? new double[] { x - shift * dirX, y - shift * dirY } : new double[] { x + shift * dirY, y - shift * dirX };
            });
        }

        //
        // Rounds the corners of the canvas with radii r1 to r4 (top-left, top-right, bottom-right,
        // bottom-left); the pixels outside get bgColor.
        //
        internal void SetBorderBrush(int r1, int r2, int r3, int r4, int bgColor)
        {
            // The shape drawn into the scratch mask is the canvas rectangle plus the rounded
            // rectangle, filled even-odd, so only the corners outside the rounding are covered.
            // The current smoothing mode is copied so the rounded edge is anti-aliased like other
            // shapes.
            int[] pixels = Pixels();
            int[] outside = new int[width * height];
            GCHandle pin = GCHandle.Alloc(outside, GCHandleType.Pinned);
            try
            {
                using (Bitmap image = new Bitmap(width, height, width * 4, PixelFormat.Format32bppPArgb, pin.AddrOfPinnedObject()))
                {
                    using (Graphics g = Graphics.FromImage(image))
                    {
                        g.SmoothingMode = graphics.SmoothingMode;
                        using (GraphicsPath shape = new GraphicsPath(FillMode.Alternate))
                        {
                            shape.AddRectangle(new Rectangle(0, 0, width, height));
                            AddRoundedRect(shape, 0, 0, width, height, r1, r2, r3, r4);
                            FillShape(g, Brushes.White, shape);
                        }
                        g.Flush();
                    }
                }
            }
            finally
            {
                pin.Free();
            }
            for (int i = 0; i < pixels.Length; ++i)
            {
                int coverage = (outside[i] >> 24) & 0xff;
                if (coverage != 0)
                {
                    // The kept pixel is reduced by the outside coverage, then the background is
                    // blended in with that coverage: coverage 255 gives pure background, 128 about
                    // half of each. The background is resolved per pixel so a dynamic colour
                    // works.
                    int kept = Blend(0, pixels[i], 255 - coverage);
                    pixels[i] = Blend(kept, ToPixel(ResolveColor(bgColor, i % width, i / width)), coverage);
                }
            }
            Written();
        }

        //
        // Enlarges the canvas to hold a shadow of it, offset by (offsetX, offsetY) and blurred by
        // blur pixels, in the given color.
        //
        internal void DrawBlurredShadow(int color, int offsetX, int offsetY, int blur, int reserved)
        {
            int[] old = (int[])Pixels().Clone();
            int oldWidth = width;
            int oldHeight = height;
            // The margins hold the blur on every side and the offset: blur 10 with offset (5, 5)
            // gives left and top 5, right and bottom 15. A negative offset moves the extra room to
            // the left or top.
            int left = Math.Max(0, blur - offsetX);
            int top = Math.Max(0, blur - offsetY);
            int right = Math.Max(0, blur + offsetX);
            int bottom = Math.Max(0, blur + offsetY);
            Initialize(oldWidth + left + right, oldHeight + top + bottom, Transparent);
            int[] data = Pixels();
            double[] alpha = new double[width * height];
            for (int y = 0; y < oldHeight; ++y)
            {
                for (int x = 0; x < oldWidth; ++x)
                {
                    // The shadow starts from the premultiplied alpha byte, 0 to 255, of each old
                    // pixel, placed at the old position plus the offset.
                    alpha[(y + top + offsetY) * width + x + left + offsetX] = (old[y * oldWidth + x] >> 24) & 0xff;
                }
            }
            // Three rounds of horizontal and vertical box blurs approximate a Gaussian blur. A
            // blur of 1 gives radius 0 and leaves the shadow sharp.
            int radius = blur / 2;
            for (int pass = 0; pass < 3 && radius > 0; ++pass)
            {
                alpha = BoxBlur(alpha, width, height, radius, true);
                alpha = BoxBlur(alpha, width, height, radius, false);
            }
            int shade = ToPixel(color);
            for (int i = 0; i < data.Length; ++i)
            {
                data[i] = Blend(0, shade, (int)Math.Round(Math.Min(255, alpha[i])));
            }
            for (int y = 0; y < oldHeight; ++y)
            {
                for (int x = 0; x < oldWidth; ++x)
                {
                    int target = (y + top) * width + x + left;
                    // The old image is laid over the shadow at (left, top), so it keeps its place
                    // relative to the new margins.
                    data[target] = Blend(data[target], old[y * oldWidth + x], 255);
                }
            }
            Written();
        }

        /// <summary>
        /// A running window sum per row or column. The divisor is always 2 * radius + 1, so samples
        /// beyond the ends count as 0 and edges fade: radius 1 over [0, 255, 0] gives 85 at the
        /// first position.
        /// </summary>
        private static double[] BoxBlur(double[] values, int w, int h, int radius, bool horizontal)
        {
            double[] ret = new double[values.Length];
            int lines = horizontal ? h : w;
            int length = horizontal ? w : h;
            int step = horizontal ? 1 : w;
            for (int line = 0; line < lines; ++line)
            {
                int origin = horizontal ? line * w : line;
                double sum = 0;
                for (int i = -radius; i <= radius; ++i)
                {
                    if (i >= 0 && i < length)
                    {
                        sum += values[origin + i * step];
                    }
                }
                for (int i = 0; i < length; ++i)
                {
                    ret[origin + i * step] = sum / (radius * 2 + 1);
                    int leaving = i - radius;
                    int entering = i + radius + 1;
                    if (leaving >= 0)
                    {
                        sum -= values[origin + leaving * step];
                    }
                    if (entering < length)
                    {
                        sum += values[origin + entering * step];
                    }
                }
            }
            return ret;
        }

        //==================================================================================
        // Flood fill
        //==================================================================================

        // Paints the pixels connected to (x, y) for which inside is true
        private void FloodPaint(int x, int y, int color, Func<int, bool> inside)
        {
            int[] pixels = Pixels();
            // A seed outside the clip or not matching inside paints nothing.
            if (!clip.Contains(x, y) || !inside(pixels[y * width + x]))
            {
                return;
            }
            bool[] done = new bool[pixels.Length];
            // A stack instead of recursion keeps large regions from running out of call depth;
            // done keeps a pixel from being taken twice. Neighbours are the four sides within the
            // canvas, and the clip is checked when a pixel is popped.
            Stack<int> pending = new Stack<int>();
            pending.Push(y * width + x);
            List<int> region = new List<int>();
            while (pending.Count > 0)
            {
                int p = pending.Pop();
                int px = p % width;
                int py = p / width;
                if (done[p] || !clip.Contains(px, py) || !inside(pixels[p]))
                {
                    continue;
                }
                done[p] = true;
                region.Add(p);
                if (px > 0)
                {
                    pending.Push(p - 1);
                }
                if (px + 1 < width)
                {
                    pending.Push(p + 1);
                }
                if (py > 0)
                {
                    pending.Push(p - width);
                }
                if (py + 1 < height)
                {
                    pending.Push(p + width);
                }
            }
            // The region is found before any pixel changes, so painting cannot alter the inside
            // test during the search.
            int[] colorPixels = IsDynamic(color) ? Materialize(color) : null;
            int plain = ToPixel(color);
            foreach (int p in region)
            {
                pixels[p] = (colorPixels == null) ? plain : colorPixels[p];
            }
            Written();
        }

        internal void FloodFill(int x, int y, int color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return;
            }
            // inside compares the stored premultiplied value, so only pixels exactly equal to the
            // seed pixel join the region.
            int seed = Pixels()[y * width + x];
            FloodPaint(x, y, color, delegate (int p)
            {
                return p == seed;
            });
        }

        internal void FloodFillBorder(int x, int y, int color, int borderColor)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return;
            }
            int border = ToPixel(borderColor);
            int fill = ToPixel(color);
            // The region stops at the border colour, and at the fill colour too, so pixels that
            // already have it are not entered again.
            FloodPaint(x, y, color, delegate (int p)
            {
                return p != border && p != fill;
            });
        }

        //==================================================================================
        // Output
        //==================================================================================

        // The pixels to write, with the transparent color (if one is set) made transparent
        private int[] GetOutputPixels()
        {
            int[] pixels = GetPixels();
            // Only an opaque transparent colour (alpha byte 0) is applied, and only to pixels
            // exactly equal to it.
            if (transparentColor != Transparent && transparentColor != -1 && (transparentColor & unchecked((int)0xff000000)) == 0)
            {
                for (int i = 0; i < pixels.Length; ++i)
                {
                    if (pixels[i] == transparentColor)
                    {
                        pixels[i] = Transparent;
                    }
                }
            }
            return pixels;
        }

        private static bool IsOpaque(int[] pixels)
        {
            for (int i = 0; i < pixels.Length; ++i)
            {
                // True only when every pixel has alpha byte 0; an empty array counts as opaque.
                if ((pixels[i] & unchecked((int)0xff000000)) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        //
        // Palette indices for the pixels: the exact colors if there are at most maxColors,
        // otherwise colors chosen by the octree quantizer. Pixels at least half transparent get
        // the index transparentIndex (-1 if there are none).
        //
        private byte[] BuildPalette(int[] pixels, int maxColors, out int[] palette, out int colorCount, out int transparentIndex)
        {
            transparentIndex = -1;
            bool hasTransparent = false;
            Dictionary<int, int> exact = new Dictionary<int, int>();
            for (int i = 0; i < pixels.Length; ++i)
            {
                int c = pixels[i];
                // Pixels at least half transparent use the reserved slot. exact stops growing one
                // past maxColors, which is enough to tell that there are too many colours.
                if (((c >> 24) & 0xff) >= 128)
                {
                    hasTransparent = true;
                }
                else if (exact.Count <= maxColors && !exact.ContainsKey(c & 0xffffff))
                {
                    // Alpha is masked off, so pixels less than half transparent are stored by RGB
                    // alone.
                    exact[c & 0xffffff] = exact.Count;
                }
            }
            int reserved = hasTransparent ? 1 : 0;
            byte[] indices = new byte[pixels.Length];
            IPalette quantizer = null;
            // With a transparent slot, the quantizer may choose one colour fewer, and its palette
            // starts one slot later.
            if (exact.Count + reserved > maxColors)
            {
                OctreeQuantizer octree = new OctreeQuantizer(maxColors - reserved, reserved);
                for (int i = 0; i < pixels.Length; ++i)
                {
                    if (((pixels[i] >> 24) & 0xff) < 128)
                    {
                        octree.AddColor(pixels[i] & 0xffffff);
                    }
                }
                quantizer = octree;
                palette = (int[])quantizer.GetPalette().Clone();
                colorCount = quantizer.GetPaletteSize();
            }
            else
            {
                // Exact colours follow the reserved slot in first-seen order: three colours plus
                // transparency give slots 1 to 3 with slot 0 for transparency and a count of 4.
                palette = new int[256];
                foreach (KeyValuePair<int, int> entry in exact)
                {
                    palette[entry.Value + reserved] = entry.Key;
                }
                colorCount = exact.Count + reserved;
            }
            if (hasTransparent)
            {
                transparentIndex = 0;
                // White stands in as the RGB of the transparent slot.
                palette[0] = 0xffffff;
            }
            for (int i = 0; i < pixels.Length; ++i)
            {
                int c = pixels[i];
                if (((c >> 24) & 0xff) >= 128)
                {
                    indices[i] = 0;
                }
                else
                {
                    indices[i] = (byte)((quantizer != null) ? quantizer.GetPaletteIndex(c & 0xffffff) : exact[c & 0xffffff] + reserved);
                }
            }
            colorCount = Math.Max(1, colorCount);
            return indices;
        }

        // Reduces the canvas to at most colorCount colors (gray levels if blackAndWhite); returns the number of colors
        internal int QuantizeColors(int colorCount, bool blackAndWhite)
        {
            int[] pixels = GetPixels();
            if (blackAndWhite)
            {
                for (int i = 0; i < pixels.Length; ++i)
                {
                    int c = pixels[i];
                    // Luminance weights 77, 150 and 29 add up to 256, so >> 8 divides by their
                    // sum: pure red gives 255 * 77 >> 8 = 76. Alpha is kept.
                    int gray = (((c >> 16) & 0xff) * 77 + ((c >> 8) & 0xff) * 150 + (c & 0xff) * 29) >> 8;
                    pixels[i] = (c & unchecked((int)0xff000000)) | (gray << 16) | (gray << 8) | gray;
                }
            }
            int[] palette;
            int count;
            int transparentIndex;
            // The colour count is kept between 2 and 256.
            byte[] indices = BuildPalette(pixels, Math.Max(2, Math.Min(256, colorCount)), out palette, out count, out transparentIndex);
            int[] data = Pixels();
            for (int i = 0; i < pixels.Length; ++i)
            {
                // The transparent slot becomes pixel 0. With no transparent slot the index is -1,
                // which no byte equals, so no pixel is cleared.
                data[i] = (indices[i] == transparentIndex) ? 0 : ToPixel(palette[indices[i]]);
            }
            Written();
            return count;
        }

        internal void SavePng(Stream output)
        {
            int[] pixels = GetOutputPixels();
            PngEncoder encoder = new PngEncoder(output);
            // Colour type 3 is a paletted PNG; the transparency entry 0 makes slot 0 fully
            // transparent when a transparent slot exists.
            if (encodeMode == 1)
            {
                int[] palette;
                int count;
                int transparentIndex;
                byte[] indices = BuildPalette(pixels, 256, out palette, out count, out transparentIndex);
                encoder.WriteHeader(width, height, 8, 3, interlaced);
                encoder.WritePalette(palette, count);
                if (transparentIndex >= 0)
                {
                    encoder.WriteTransparencyPalette(new byte[] { 0 });
                }
                encoder.WriteRawPixels(indices, 6);
            }
            else
            {
                // PNG colour type 2 is RGB and 6 is RGB with alpha, so alpha is written only when
                // some pixel needs it.
                encoder.WriteHeader(width, height, 8, IsOpaque(pixels) ? 2 : 6, interlaced);
                encoder.WritePixels(pixels, 6);
            }
            encoder.WriteEnd();
        }

        internal void SaveGif(Stream output)
        {
            int[] palette;
            int count;
            int transparentIndex;
            byte[] indices = BuildPalette(GetOutputPixels(), 256, out palette, out count, out transparentIndex);
            // A transparentIndex of -1 means the GIF has no transparent colour.
            new GifEncoder(output).WriteGif(indices, width, height, palette, count, interlaced, 0, transparentIndex);
        }

        // One bit per pixel: 1 (white) where the luminance is at least half
        internal void SaveWbmp(Stream output)
        {
            int[] pixels = GetOutputPixels();
            byte[] bits = new byte[pixels.Length];
            for (int i = 0; i < pixels.Length; ++i)
            {
                int c = pixels[i];
                int luminance = (((c >> 16) & 0xff) * 77 + ((c >> 8) & 0xff) * 150 + (c & 0xff) * 29) >> 8;
                // A pixel at least half transparent is written as 1 (white), like a bright pixel.
                bits[i] = (byte)((((c >> 24) & 0xff) >= 128 || luminance >= 128) ? 1 : 0);
            }
            VarIntBitWriter.WriteBitPackedRows(output, bits, width);
        }

        internal void SaveBmp(Stream output)
        {
            // The BMP gets an alpha channel only when some pixel is not opaque.
            using (Bitmap image = ToBitmap(!IsOpaque(GetOutputPixels())))
            {
                image.Save(output, ImageFormat.Bmp);
            }
        }

        internal void SaveJpeg(Stream output, int quality)
        {
            // JPEG has no alpha, so the canvas is flattened on white by ToBitmap.
            using (Bitmap image = ToBitmap(false))
            {
                ImageCodecInfo codec = DrawArea.FindEncoder("image/jpeg");
                if (codec == null)
                {
                    image.Save(output, ImageFormat.Jpeg);
                    return;
                }
                using (EncoderParameters parameters = new EncoderParameters(1))
                {
                    // Quality is clamped to 0..100. Without a JPEG codec the stream is saved with
                    // the default settings instead.
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(0, Math.Min(100, quality)));
                    image.Save(output, codec, parameters);
                }
            }
        }

        //
        // A copy of the canvas as a System.Drawing bitmap: 32 bits with alpha, or 24 bits on a white
        // background.
        //
        internal Bitmap ToBitmap(bool withAlpha)
        {
            int[] pixels = GetOutputPixels();
            // The caller owns and disposes the bitmap. In 24-bit form, translucent pixels are
            // composited over white by DrawImage.
            Bitmap image = new Bitmap(width, height, withAlpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
            using (Bitmap source = CreateBitmap(pixels, width, height, false))
            {
                using (Graphics g = Graphics.FromImage(image))
                {
                    if (!withAlpha)
                    {
                        g.Clear(Color.White);
                    }
                    g.DrawImage(source, 0, 0, width, height);
                }
            }
            return image;
        }

        // The pixels for WPF: int[] 0x00RRGGBB if opaque, otherwise byte[] blue, green, red, alpha
        internal Array GetPixelBytes()
        {
            int[] pixels = GetOutputPixels();
            // Opaque library colours have alpha byte 0, so the ints are already 0x00RRGGBB.
            if (IsOpaque(pixels))
            {
                return pixels;
            }
            byte[] bytes = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; ++i)
            {
                int c = pixels[i];
                bytes[i * 4] = (byte)c;
                bytes[i * 4 + 1] = (byte)(c >> 8);
                bytes[i * 4 + 2] = (byte)(c >> 16);
                // The alpha is inverted back to normal and the channels are straight, not
                // premultiplied: 0x80FF0000 gives bytes 00, 00, FF, 7F.
                bytes[i * 4 + 3] = (byte)(255 - ((c >> 24) & 0xff));
            }
            return bytes;
        }
    }
}
