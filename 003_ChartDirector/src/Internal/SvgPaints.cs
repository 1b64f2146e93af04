/*
 * Paint objects for SVG output, each a ChartElement whose Draw writes itself into a MarkupWriter
 * through the SvgCanvas it is given. Plain paints (solid, brightness overlay, dashed, textured,
 * affine-mapped) call SvgCanvas.WriteFill directly. Gradients and image tiles pass an element name
 * and a transform attribute name to DrawWithLink, and supply their definition markup through
 * GetLinkTarget, keyed by GetCreationStamp. The stop writers and the ellipse helpers are static
 * and shared between classes. DashFill builds its two clip rectangles on its first Draw and reuses
 * their ids afterwards.
 */
using System;
using System.Collections.Generic;

namespace ChartDirector.Internal
{
    /// <summary>
    /// A colour with its brightness changed: the colour, then black (darker) or white (brighter)
    /// over it with the opacity that gives the brightness.
    /// </summary>
    internal class OpacityFill : ChartElement
    {
        private int baseColor;
        private int overlayColor;

        internal OpacityFill(int baseColor, double brightness)
        {
            this.baseColor = baseColor;
            // The overlay is black or white at an opacity set by the brightness; when
            // BrightnessOverlay returns Chart.Transparent, Draw paints the base colour alone.
            overlayColor = PdfWriter.BrightnessOverlay(brightness);
        }

        internal override void Draw(SvgCanvas sink, MarkupWriter writer, long hint, string link)
        {
            // The base goes first so the overlay is painted on top of it; reversing the calls
            // would hide the brightness change.
            sink.WriteFill(writer, hint, baseColor, link, 0);
            if (overlayColor != Chart.Transparent)
            {
                sink.WriteFill(writer, hint, overlayColor, link, 0);
            }
        }
    }

    /// <summary>
    /// A colour drawn with a dash pattern.
    /// </summary>
    internal class ColorFill : ChartElement
    {
        private int color;
        private int dashPattern;

        internal ColorFill(int color, int dashPattern)
        {
            this.color = color;
            this.dashPattern = dashPattern;
        }

        internal override void Draw(SvgCanvas sink, MarkupWriter writer, long hint, string link)
        {
            // Only this paint passes a non-zero dash pattern as WriteFill's last argument; the
            // others pass 0.
            sink.WriteFill(writer, hint, color, link, dashPattern);
        }
    }

    /// <summary>
    /// A linear gradient from (x1, y1) to (x2, y2); periodic repeats it beyond the ends.
    /// </summary>
    internal class GradientFill : ChartElement
    {
        private double x1;
        private double y1;
        private double x2;
        private double y2;
        private int[] stops;
        private bool periodic;

        internal GradientFill(SvgCanvas canvas, double x1, double y1, double x2, double y2, int[] stops, bool periodic)
        {
            // Each end point is moved half a unit right and down before use; RotatedGradient keeps
            // its end points unshifted.
            this.x1 = x1 + 0.5;
            this.y1 = y1 + 0.5;
            this.x2 = x2 + 0.5;
            this.y2 = y2 + 0.5;
            this.stops = stops;
            this.periodic = periodic;
        }

        internal override void Draw(SvgCanvas sink, MarkupWriter writer, long hint, string link)
        {
            DrawWithLink(sink, writer, hint, link, "linearGradient", "gradientTransform");
        }

        internal override string GetLinkTarget(SvgCanvas sink)
        {
            MarkupWriter writer = new MarkupWriter();
            // userSpaceOnUse makes x1..y2 drawing coordinates rather than fractions of the filled
            // shape's bounding box.
            writer.OpenElementWithId("linearGradient", GetCreationStamp()).WriteAttribute("gradientUnits", "userSpaceOnUse")
                .WriteDoubleAttributeValue("x1", x1).WriteDoubleAttributeValue("y1", y1).WriteDoubleAttributeValue("x2", x2).WriteDoubleAttributeValue("y2", y2);
            if (periodic)
            {
                writer.WriteAttribute("spreadMethod", "repeat");
            }
            WriteColorStops(writer, stops);
            return writer.ToString();
        }

        internal static void WriteStop(MarkupWriter writer, double offset, int color)
        {
            // The colour's low 24 bits become the hex stop-color, for example 0xff0000 gives
            // "#ff0000".
            writer.OpenTag("stop").WriteFormattedAttribute("offset", offset, 6).WriteAttribute("stop-color", "#" + (color & 0xffffff).ToString("x6"));
            // The top byte is inverted transparency: 0 is opaque and writes no stop-opacity; 0x80
            // gives (255 - 128) / 255 ≈ 0.498 and 0xff gives 0.
            int alpha = (color >> 24) & 255;
            if (alpha != 0)
            {
                writer.WriteFormattedAttribute("stop-opacity", (255 - alpha) / 255.0, 4);
            }
            writer.CloseElement();
        }

        /// <summary>
        /// The stops (position, colour, position, colour, ...) with positions relative to the last
        /// one. A fully transparent stop takes the RGB of the stops beside it, so a fade to
        /// transparent keeps its colour.
        /// </summary>
        internal static void WriteColorStops(MarkupWriter writer, int[] stops)
        {
            // stops must hold at least one position and colour pair, since the last position is
            // read first; a trailing odd entry is never read by the loop.
            int lastPos = stops[stops.Length - 2];
            // Example: a last position of 200 gives factor 0.005, so a stop at 100 gets offset
            // 0.5; a last position of zero or less falls back to a 1/256 scale.
            double factor = (lastPos <= 0) ? (1 / 256.0) : (1.0 / lastPos);
            for (int i = 0; i + 1 < stops.Length; i += 2)
            {
                double offset = stops[i] * factor;
                int color = stops[i + 1];
                if (color != Chart.Transparent)
                {
                    WriteStop(writer, offset, color);
                    continue;
                }
                // A transparent stop between two colours writes two stops at the same offset, the
                // first with the previous stop's RGB ORed in and the second with the next one's.
                // With {0, red, 128, Transparent, 256, blue} the gradient fades red out to offset
                // 0.5 and then blue in from there.
                if (i >= 2)
                {
                    WriteStop(writer, offset, color | (stops[i - 1] & 0xffffff));
                }
                if (i + 3 < stops.Length)
                {
                    WriteStop(writer, offset, color | (stops[i + 3] & 0xffffff));
                }
            }
        }
    }

    /// <summary>
    /// A radial gradient centred at (cx, cy) with radii rx, ry; periodic repeats it outwards.
    /// </summary>
    internal class TiledPattern : ChartElement
    {
        private int[] stops;
        private double cx;
        private double cy;
        private double radius;
        private double scaleY;
        private bool periodic;

        internal TiledPattern(SvgCanvas canvas, int[] stops, int cx, int cy, int rx, int ry, bool periodic)
        {
            this.stops = stops;
            this.cx = cx;
            this.cy = cy;
            radius = rx;
            // The y scale turns the circle of radius rx into an ellipse; Math.Max keeps rx = 0
            // from dividing by zero. Example: rx 50, ry 25 gives scaleY 0.5.
            scaleY = ry / Math.Max(0.0001, rx);
            this.periodic = periodic;
        }

        internal override void Draw(SvgCanvas sink, MarkupWriter writer, long hint, string link)
        {
            // A non-null link gets the y scale appended after a space, the same way AffineGradient
            // appends its matrix; a null link stays null.
            DrawWithLink(sink, writer, hint, (link == null) ? null : (link + " " + ScaleTransform(scaleY)), "radialGradient", "gradientTransform");
        }

        internal override string GetLinkTarget(SvgCanvas sink)
        {
            MarkupWriter writer = new MarkupWriter();
            OpenEllipseGradient(writer, GetCreationStamp(), cx, cy, radius, scaleY);
            if (periodic)
            {
                writer.WriteAttribute("spreadMethod", "repeat");
            }
            GradientFill.WriteColorStops(writer, stops);
            return writer.ToString();
        }

        /// <summary>
        /// A circle of the radius scaled vertically by scaleY gives the ellipse.
        /// </summary>
        internal static void OpenEllipseGradient(MarkupWriter writer, long id, double cx, double cy, double radius, double scaleY)
        {
            // cy is divided by scaleY because gradientTransform scales the centre as well.
            // Example: cy 100 and scaleY 0.5 write cy 200, which the scale(1,0.5) maps back to
            // 100, while r 50 becomes 50 across and 25 down.
            writer.OpenElementWithId("radialGradient", id).WriteAttribute("gradientUnits", "userSpaceOnUse")
                .WriteDoubleAttribute("cx", cx).WriteDoubleAttribute("cy", cy / scaleY).WriteDoubleAttribute("r", radius)
                .WriteAttribute("gradientTransform", ScaleTransform(scaleY));
        }

        internal static string ScaleTransform(double scaleY)
        {
            // Only y is scaled, so x coordinates and the radius stay in drawing units.
            return "scale(1," + ArrayUtil.FormatDouble(scaleY) + ")";
        }
    }

    /// <summary>
    /// Another paint seen through an affine map: the colour at (x, y) is the other paint's colour
    /// at (a x + b y + c, d x + e y + f).
    /// </summary>
    internal class AffineGradient : ChartElement
    {
        private int paintId;
        private string transform;

        internal AffineGradient(int paintId, double a, double b, double c, double d, double e, double f)
        {
            this.paintId = paintId;
            double det = a * e - b * d;
            // A zero determinant means the map cannot be inverted; transform then stays null and
            // Draw paints the paint with no matrix.
            if (det != 0)
            {
                // SVG transforms map the paint's space onto the drawing, so the map is inverted.
                double[] m = { e / det, -d / det, -b / det, a / det, (b * f - c * e) / det, (c * d - a * f) / det };
                string[] parts = new string[6];
                for (int i = 0; i < 6; ++i)
                {
                    parts[i] = ArrayUtil.FormatDouble(m[i]);
                }
                transform = "matrix(" + string.Join(" ", parts) + ")";
            }
        }

        internal override void Draw(SvgCanvas sink, MarkupWriter writer, long hint, string link)
        {
            if (transform != null)
            {
                // The matrix follows any transform already in link, separated by a space.
                link = (link == null) ? transform : (link + " " + transform);
            }
            // paintId is handed on through WriteFill's colour argument, so the mapped paint is
            // drawn by whatever that id selects.
            sink.WriteFill(writer, hint, paintId, link, 0);
        }
    }

    /// <summary>
    /// An image repeated over the plane, with a tile's top left corner at (x, y).
    /// </summary>
    internal class ImageFill : ChartElement
    {
        private int x;
        private int y;
        private int width;
        private int height;
        private string mimeType;
        private string data;

        internal ImageFill(SvgCanvas canvas, int[] pixels, int width, int height, int x, int y)
        {
            // The pixel array is encoded as PNG and embedded as base64 with the given tile size.
            Initialize(x, y, width, height, "image/png", SvgCanvas.EncodePngBase64(pixels, width));
        }

        /// <summary>
        /// The image file, embedded as it is; a file that cannot be read or recognised gives one
        /// transparent pixel.
        /// </summary>
        internal ImageFill(SvgCanvas canvas, string path, int x, int y)
        {
            byte[] content = null;
            try
            {
                // A missing resource (null stream) or any exception while reading leaves content
                // null.
                using (System.IO.Stream stream = canvas.GetResourceStream(path))
                {
                    if (stream != null)
                    {
                        System.IO.MemoryStream buffer = new System.IO.MemoryStream();
                        stream.CopyTo(buffer);
                        content = buffer.ToArray();
                    }
                }
            }
            catch (Exception)
            {
            }
            int imageType = DrawArea.DetectImageType(content);
            // The size is packed with the width in the high 32 bits and the height in the low 32
            // bits.
            long size = DrawArea.ReadImageSize(content);
            int imageWidth = (int)(size >> 32);
            int imageHeight = (int)size;
            // An unknown type or a non-positive width or height falls back to a 1x1 PNG of
            // Chart.Transparent, so a pattern is still defined.
            if ((imageType < 0) || (imageWidth <= 0) || (imageHeight <= 0))
            {
                Initialize(x, y, 1, 1, "image/png", SvgCanvas.EncodePngBase64(new int[] { Chart.Transparent }, 1));
                return;
            }
            // The file bytes are embedded unchanged, tagged with the MIME type of the detected
            // format.
            Initialize(x, y, imageWidth, imageHeight, DrawArea.ImageMimeType(imageType), Convert.ToBase64String(content));
        }

        private void Initialize(int x, int y, int width, int height, string mimeType, string data)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
            this.mimeType = mimeType;
            this.data = data;
        }

        internal override void Draw(SvgCanvas sink, MarkupWriter writer, long hint, string link)
        {
            DrawWithLink(sink, writer, hint, link, "pattern", "patternTransform");
        }

        internal override string GetLinkTarget(SvgCanvas sink)
        {
            MarkupWriter writer = new MarkupWriter();
            // The rect sets both where the tile starts and how far apart repeats are, here width
            // and height.
            writer.OpenElementWithId("pattern", GetCreationStamp()).WriteAttribute("patternUnits", "userSpaceOnUse").WriteRect(x, y, width, height);
            // Pattern content is laid out relative to the tile's corner, so the image at (0, 0)
            // fills exactly one tile.
            SvgCanvas.WriteImageElement(writer, 0, 0, width, height, mimeType, data);
            return writer.ToString();
        }
    }

    /// <summary>
    /// A colour under linear lighting: the lighting table runs from (x1, y1) to (x2, y2).
    /// </summary>
    internal class RotatedGradient : ChartElement
    {
        private int[] lighting;
        private int baseColor;
        private double x1;
        private double y1;
        private double x2;
        private double y2;

        internal RotatedGradient(SvgCanvas canvas, int[] lighting, int baseColor, double x1, double y1, double x2, double y2, bool glossy)
        {
            this.lighting = lighting;
            this.baseColor = baseColor;
            this.x1 = x1;
            this.y1 = y1;
            this.x2 = x2;
            this.y2 = y2;
        }

        internal override void Draw(SvgCanvas sink, MarkupWriter writer, long hint, string link)
        {
            // The base colour is painted first and the lighting gradient on top, so the white or
            // black stops brighten or darken it.
            sink.WriteFill(writer, hint, baseColor, link, 0);
            DrawWithLink(sink, writer, hint, link, "linearGradient", "gradientTransform");
        }

        internal override string GetLinkTarget(SvgCanvas sink)
        {
            MarkupWriter writer = new MarkupWriter();
            writer.OpenElementWithId("linearGradient", GetCreationStamp()).WriteAttribute("gradientUnits", "userSpaceOnUse")
                .WriteDoubleAttributeValue("x1", x1).WriteDoubleAttributeValue("y1", y1).WriteDoubleAttributeValue("x2", x2).WriteDoubleAttributeValue("y2", y2);
            WriteLightingStops(writer, lighting);
            return writer.ToString();
        }

        /// <summary>
        /// The lighting table (position, brightness x 1024, ...) as the stops of a white or black
        /// overlay over the base colour (PdfWriter.LightingStops).
        /// </summary>
        internal static void WriteLightingStops(MarkupWriter writer, int[] stops)
        {
            List<int> points = PdfWriter.LightingStops(stops);
            // With fewer than two entries nothing is written, and the gradient element has no
            // stops.
            if (points.Count < 2)
            {
                return;
            }
            int lastPos = points[points.Count - 2];
            // Positions are scaled by the last position, as in WriteColorStops, with the same
            // 1/256 fallback.
            double factor = (lastPos <= 0) ? (1 / 256.0) : (1.0 / lastPos);
            for (int i = 0; i < points.Count; i += 2)
            {
                // Each packed value holds the overlay level in bits 8..15 and the grey value in
                // bits 0..7.
                int level = (points[i + 1] >> 8) & 255;
                int white = points[i + 1] & 255;
                // The alpha byte 255 - level makes the stop's opacity level / 255, and white *
                // 0x10101 repeats the grey value in all three channels. Example: 0x80ff gives
                // white at opacity 128 / 255 ≈ 0.502, and 0x4000 gives black at about 0.251.
                GradientFill.WriteStop(writer, points[i] * factor, ((255 - level) << 24) | (white * 0x10101));
            }
        }
    }

    /// <summary>
    /// A colour under radial lighting: the lighting table runs outwards from (cx, cy) over the
    /// radii rx, ry.
    /// </summary>
    internal class PatternFill : ChartElement
    {
        private int[] lighting;
        private int baseColor;
        private double cx;
        private double cy;
        private double radius;
        private double scaleY;

        internal PatternFill(SvgCanvas canvas, int[] lighting, int baseColor, int cx, int cy, int rx, int ry)
        {
            this.lighting = lighting;
            this.baseColor = baseColor;
            this.cx = cx;
            this.cy = cy;
            radius = rx;
            scaleY = ry / Math.Max(0.0001, rx);
        }

        internal override void Draw(SvgCanvas sink, MarkupWriter writer, long hint, string link)
        {
            // As in RotatedGradient, the base colour is painted before the radial lighting
            // overlay.
            sink.WriteFill(writer, hint, baseColor, link, 0);
            // As in TiledPattern, a non-null link gets the y scale appended so the ellipse keeps
            // its shape.
            DrawWithLink(sink, writer, hint, (link == null) ? null : (link + " " + TiledPattern.ScaleTransform(scaleY)), "radialGradient", "gradientTransform");
        }

        internal override string GetLinkTarget(SvgCanvas sink)
        {
            MarkupWriter writer = new MarkupWriter();
            TiledPattern.OpenEllipseGradient(writer, GetCreationStamp(), cx, cy, radius, scaleY);
            RotatedGradient.WriteLightingStops(writer, lighting);
            return writer.ToString();
        }
    }

    /// <summary>
    /// A brushed-texture colour; vector output paints its plain colour.
    /// </summary>
    internal class StrokeFill : ChartElement
    {
        private int color;

        internal StrokeFill(int color, int texture)
        {
            this.color = color;
        }

        internal override void Draw(SvgCanvas sink, MarkupWriter writer, long hint, string link)
        {
            // Only the plain colour is written; the constructor keeps nothing else.
            sink.WriteFill(writer, hint, color, link, 0);
        }
    }

    /// <summary>
    /// A zone colour: nearColor before the split position (above it when horizontal, left of it
    /// otherwise), farColor beyond it.
    /// </summary>
    internal class DashFill : ChartElement
    {
        private bool horizontal;
        private int split;
        private int farColor;
        private int nearColor;
        /// <summary>
        /// -1 means the clip paths are not built yet; both ids are set together on the first Draw.
        /// </summary>
        private long nearClipId = -1;
        private long farClipId = -1;

        internal DashFill(bool horizontal, int split, int farColor, int nearColor)
        {
            this.horizontal = horizontal;
            this.split = split;
            this.farColor = farColor;
            this.nearColor = nearColor;
        }

        internal override void Draw(SvgCanvas sink, MarkupWriter writer, long hint, string link)
        {
            // The clip rectangles take the size of the sink seen on the first Draw and are reused
            // by later draws.
            if (nearClipId == -1)
            {
                int width = sink.GetWidth();
                int height = sink.GetHeight();
                if (horizontal)
                {
                    // When horizontal, the near clip covers rows 0 to split and the far clip
                    // covers split to the bottom. Example: a height of 300 and split 120 give
                    // 0..120 and 120..300.
                    nearClipId = AddClip(sink, 0, 0, width, split);
                    farClipId = AddClip(sink, 0, split, width, height - split);
                }
                else
                {
                    nearClipId = AddClip(sink, 0, 0, split, height);
                    farClipId = AddClip(sink, split, 0, width - split, height);
                }
            }
            // farColor is painted first, clipped to its zone, then nearColor in its own clip
            // group.
            writer.OpenTag("g").WriteReferenceAttribute("clip-path", farClipId);
            sink.WriteFill(writer, hint, farColor, link, 0);
            writer.CloseElement();
            writer.OpenTag("g").WriteReferenceAttribute("clip-path", nearClipId);
            sink.WriteFill(writer, hint, nearColor, link, 0);
            writer.CloseElement();
        }

        private static long AddClip(SvgCanvas sink, int x, int y, int width, int height)
        {
            long id = ArrayUtil.NewId();
            MarkupWriter writer = new MarkupWriter();
            // Each clip is one rect inside a clipPath with a fresh id, built in a separate writer
            // and given to the sink through AddDefs.
            writer.OpenElementWithId("clipPath", id).OpenTag("rect").WriteRect(x, y, width, height);
            sink.AddDefs(writer);
            return id;
        }
    }
}
