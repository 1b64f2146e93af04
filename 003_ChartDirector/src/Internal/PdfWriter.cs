namespace ChartDirector.Internal
{
    using ChartDirector;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Generates PDF image.
    /// </summary>
    internal class PdfWriter
    {
        // brush code used for temporary gradients and shadings
        private const int TemporaryBrushCode = -65552;

        // brush code of the shared shading mask gradient
        private const int ShadingMaskBrushCode = -65537;

        /// <summary>
        /// Key under which another writer caches the form XObject it builds from this writer's
        /// content (see imageForms in DrawImageRef and DrawRotatedImage), so drawing the same
        /// source twice reuses one form.
        /// </summary>
        private long sequenceNo;
        /// <summary>
        /// Source of numeric settings (precisetext, width, height, pagewidth, pageheight, leftx,
        /// topy, dpi) and of image decoding and loading; when null, preciseText stays on and
        /// WriteCatalogPages returns -1.
        /// </summary>
        private CommandRecorder recorder;
        /// <summary>
        /// When set, AddObject, AddPattern, AddExtGState, RegisterXObject, GetAlphaState and
        /// GetPdfFont all forward to this writer, so the numbers they return index the parent's
        /// tables rather than this writer's own.
        /// </summary>
        private PdfWriter parent;
        /// <summary>
        /// Set only by Seal; once true, FindBrush falls back to the parent's brushes for codes this
        /// writer has not registered itself.
        /// </summary>
        private bool isSealed;
        /// <summary>
        /// When true, DrawTextRunGroup sums glyph advances and inserts TJ adjustments so PDF text
        /// widths follow the measured run widths.
        /// </summary>
        private bool preciseText;
        /// <summary>
        /// Current canvas size in pixels, starting at 1 by 1; BeginPage, DrawEncodedImage,
        /// DrawFrameBorder and DrawScaledImage change it, and form bounding boxes, page size and
        /// clip tests all read it.
        /// </summary>
        private int imageWidth;
        private int imageHeight;
        /// <summary>
        /// True while a clip group opened by SetClipRect is still open in contentOps; EndClip then
        /// appends the matching Q, and WriteContent closes it if it is still open at output time.
        /// </summary>
        private bool clipActive;
        /// <summary>
        /// Next font resource number, shared by standard fonts and embedded font files;
        /// WriteDocument sizes its font id array from it, so every id handed out must stay below
        /// this count.
        /// </summary>
        private int fontCount;
        /// <summary>
        /// End point of the last segment queued by AddPolylinePoint; 1.7e+308 means nothing is
        /// pending, a value no real point equals.
        /// </summary>
        private double polylineEndX;
        private double polylineEndY;
        /// <summary>
        /// Width and color shared by all queued polyline segments; a change in either forces
        /// FlushPolyline before the next segment is queued.
        /// </summary>
        private int polylineWidth;
        private int polylineColor;
        /// <summary>
        /// Painting state set by BuildPaintOps and read by PaintWithBrush and PaintWithPattern
        /// while a brush's Paint calls back into them: the first non-zero dash met along the chain,
        /// and whether the current pass fills, strokes or both.
        /// </summary>
        private int dashPattern;
        private bool fillEnabled;
        private bool strokeEnabled;

        // the content stream operations
        private List<string> contentOps = new List<string>();
        internal PathBuilder pathBuilder = new PathBuilder();

        // collect pdf objects and write out at the end
        private List<PdfStreamObject> objects = new List<PdfStreamObject>();
        /// <summary>
        /// Object numbers of XObjects; here and in the next two lists the position is the n in the
        /// /Xn, /Gn or /Pn resource name that AppendResourceDict writes.
        /// </summary>
        private List<int> xObjects = new List<int>();
        private List<int> extGStates = new List<int>();
        private List<int> patterns = new List<int>();
        /// <summary>
        /// Caches the ready-made '/Gn gs ' operator for each combination of transparency and
        /// fill/stroke targets, keyed as built in GetAlphaState.
        /// </summary>
        private Dictionary<int, string> alphaStates = new Dictionary<int, string>();
        /// <summary>
        /// Object numbers of sampled functions keyed by their packed sample bytes; only arrays
        /// shorter than 8 bytes are cached.
        /// </summary>
        private Dictionary<long, int> sampledFunctions = new Dictionary<long, int>();
        /// <summary>
        /// Resource index of the form XObject made from another writer, keyed by that writer's
        /// sequenceNo.
        /// </summary>
        private Dictionary<long, int> imageForms = new Dictionary<long, int>();
        /// <summary>
        /// PDF font per 'name:style' key, where style adds 2 for italic and 1 for bold; fallbacks
        /// to standard fonts are cached too, so a failed lookup is not retried.
        /// </summary>
        private Dictionary<string, PdfFontBase> fonts = new Dictionary<string, PdfFontBase>();
        /// <summary>
        /// One entry per font file and face index ('path|index'), so several keys that resolve to
        /// the same file share one embedded subset and one font id.
        /// </summary>
        private Dictionary<string, FontFileEntry> fontFiles = new Dictionary<string, FontFileEntry>();
        /// <summary>
        /// Maps a brush code to its index in brushes; registering a code again points it at the
        /// newer brush, while the old one stays in the list.
        /// </summary>
        private Dictionary<int, int> brushIndex = new Dictionary<int, int>();
        private List<PdfBrush> brushes = new List<PdfBrush>();
        /// <summary>
        /// Start points of the queued polyline segments as flat x, y pairs; the final end point
        /// lives in polylineEndX/Y.
        /// </summary>
        private List<double> polylinePoints = new List<double>();

        internal PdfWriter(CommandRecorder recorder, PdfWriter parent)
        {
            sequenceNo = ChartMath.a();
            this.recorder = recorder;
            this.parent = parent;
            isSealed = false;
            // GetNumericSetting defaults to 1, so an absent setting keeps precise text on; only an
            // explicit 0 disables it.
            preciseText = recorder == null || !(recorder.GetNumericSetting("precisetext", 1d) == 0d);
            imageWidth = 1;
            imageHeight = 1;
            clipActive = false;
            // Object 0 stays null so the xref writes it as the free head entry; slots 1 and 2 hold
            // places for the Resources and Pages objects that WriteDocument fills, which lets
            // forms and pages reference '1 0 R' and '2 0 R' before those objects exist.
            objects.Add(null);      // reserved for object 0
            objects.Add(null);      // reserved for Resources object
            objects.Add(null);      // reserved for Pages object
            // Sentinel end point: the first AddPolylinePoint always sees a mismatch and flushes an
            // empty list, which does nothing.
            polylineEndX = 1.7e+308;
            polylineEndY = 1.7e+308;
            dashPattern = 0;
            fillEnabled = false;
            strokeEnabled = false;
        }

        internal void Seal()
        {
            isSealed = true;
        }

        /// <summary>
        /// Add a PDF object to the object list.
        /// </summary>
        /// <returns>The object index.</returns>
        private int AddObject(string dict, byte[] stream)
        {
            // Child writers store nothing locally, so object numbers are global across the parent
            // and all its children; in a fresh root writer the first object added gets number 3
            // because of the three reserved slots.
            if (parent != null)
                return parent.AddObject(dict, stream);

            objects.Add(new PdfStreamObject(dict, stream));
            return objects.Count - 1;
        }

        private int AddObject(string dict, string content)
        {
            // Stores the text as UTF-8 stream bytes, or no stream at all when
            // ChartMath.yq(content) is true.
            return AddObject(dict, ChartMath.yq(content) ? null : Encoding.UTF8.GetBytes(content));
        }

        private int AddObject(string dict)
        {
            return AddObject(dict, (byte[])null);
        }

        private void AddContent(string op)
        {
            // Pending polyline segments were drawn before this operator, so they are emitted first
            // to keep painting order.
            FlushPolyline();
            contentOps.Add(op);
        }

        private void ClearContent()
        {
            // EndClip resets clipActive; the Q it may append is discarded by the Clear together
            // with the q it would have matched.
            EndClip();
            contentOps.Clear();
        }

        internal void BeginPage(int width, int height, int backgroundColor)
        {
            // Closes any open clip so the new page does not inherit a clip from the old content.
            EndClip();
            imageWidth = width;
            imageHeight = height;

            // -16777216 has 255 in its top byte, the value PaintSolid treats as fully transparent,
            // so no background fill is drawn for it.
            if (backgroundColor != -16777216)
            {
                // fill the whole page with the background color
                PdfTextBuilder path = new PdfTextBuilder();
                // With zero radii this is a plain rectangle; AppendRoundedRectPath's -0.5 and
                // PathBuilder's +0.5 cancel, so it runs from 0,0 to the canvas size.
                AppendRoundedRectPath(path, 0d, 0d, GetWidth(), GetHeight(), 0, 0, 0, 0);
                // Inserted at index 0 so the background lies beneath everything already recorded;
                // the transparent stroke color makes PaintSolid emit a fill-only f*.
                contentOps.Insert(0, BuildPaintOps(path.ToString(), -16777216, backgroundColor));
            }
        }

        internal void BeginPageWithColor(int backgroundColor)
        {
            // Discards all recorded content and restarts a page of the current size with the given
            // background.
            ClearContent();
            BeginPage(imageWidth, imageHeight, backgroundColor);
        }

        internal void DrawEncodedImage(byte[] imageData, int imageType, int width, int height)
        {
            // Replaces whatever was drawn with the decoded image; the requested size stays as the
            // canvas size when decoding yields no usable pixels. The recorder must be non-null
            // here.
            ClearContent();
            imageWidth = width;
            imageHeight = height;
            int decodedWidth;
            int[] pixels = recorder.DecodeImage(imageData, imageType, out decodedWidth);
            if (ChartMath.a(pixels) < decodedWidth || decodedWidth <= 0)
                return;
            imageWidth = decodedWidth;
            // Height is the integer quotient of pixel count and width, e.g. 1000 pixels at width
            // 40 give 25 rows.
            imageHeight = pixels.Length / imageWidth;
            DrawPixelImage(pixels, decodedWidth, 0, 0);
        }

        internal void SetClipRect(int left, int top, int right, int bottom)
        {
            // A previous clip group is closed first because a PDF clip can only shrink within one
            // q/Q level.
            EndClip();
            // right and bottom arrive inclusive and become exclusive here: a clip of 0,0,99,49 on
            // a 100 by 50 canvas becomes 0,0,100,50 and needs no clip at all.
            right++;
            bottom++;
            // Only a rectangle that cuts into the canvas opens a clip group; its lower-left corner
            // in PDF space is (left, -bottom) because ToPdfY negates y, and its height is bottom -
            // top.
            clipActive = left > 0 || top > 0 || right < imageWidth || bottom < imageHeight;
            if (clipActive)
                AddContent(string.Format(CultureInfo.InvariantCulture, "q {0} {1} {2} {3} re W n ",
                    ToPdfX(left), ToPdfY(bottom), ToPdfWidth(right - left), ToPdfHeight(bottom - top)));
        }

        private void EndClip()
        {
            // clipActive always ends false, whether or not a Q was needed.
            if (clipActive)
                AddContent("Q ");
            clipActive = false;
        }

        internal void DrawClippedRect(int radiusTopLeft, int radiusTopRight, int radiusBottomRight, int radiusBottomLeft, int unused)
        {
            // Wraps all recorded content in a rounded-rectangle clip: the q, path and 'W n' go to
            // the front of contentOps and the Q to the end, so the clip covers everything drawn so
            // far but nothing drawn later. The last argument is not read.
            EndClip();
            PdfTextBuilder path = new PdfTextBuilder();
            path.AppendToken("q");
            AppendRoundedRectPath(path, 0d, 0d, GetWidth(), GetHeight(), radiusTopLeft, radiusTopRight, radiusBottomRight, radiusBottomLeft);
            path.AppendToken("W n");
            contentOps.Insert(0, path.ToString());
            AddContent("Q ");
        }

        internal void DrawFrameBorder(int color, int offsetX, int offsetY, int margin, int style)
        {
            // Each side grows by the margin moved by the offset and floored at 0; e.g. margin 5
            // with offsetX 2 gives left 3 and right 7, so the width grows by 10.
            int left = Math.Max(0, margin - offsetX);
            int top = Math.Max(0, margin - offsetY);
            int right = Math.Max(0, margin + offsetX);
            int bottom = Math.Max(0, margin + offsetY);
            imageWidth += left + right;
            imageHeight += top + bottom;

            // Existing content moves right by left and down by top through DrawRotatedRect with an
            // identity matrix, which wraps it into a form XObject; a zero shift needs no redraw.
            if (left != 0 || top != 0)
                DrawRotatedRect(1d, 0d, left, 0d, 1d, top, -16777216, 1, 1d);
        }

        internal int GetWidth()
        {
            return imageWidth;
        }

        internal int GetHeight()
        {
            return imageHeight;
        }

        internal void DrawScaledImage(int width, int height)
        {
            // An empty canvas would make the scale factors divide by zero, so it is left
            // untouched.
            if (imageWidth <= 0 || imageHeight <= 0)
                return;

            EndClip();
            // The form is built from the current content before ClearContent empties it, then
            // drawn back scaled; e.g. 200 by 100 scaled to 100 by 50 gives '0.5 0 0 0.5 0 0 cm'.
            int formId = CreateFormXObject();
            ClearContent();
            double scaleX = (double)width / imageWidth;
            double scaleY = (double)height / imageHeight;
            AddContent(string.Format(CultureInfo.InvariantCulture, "q {0} 0 0 {1} 0 0 cm /X{2} Do Q", scaleX, scaleY, formId));
            imageWidth = width;
            imageHeight = height;
        }

        internal void DrawRotatedRect(double xx, double xy, double tx, double yx, double yy, double ty, int backgroundColor, int unused, double unused2)
        {
            EndClip();
            // Converts the pixel-space matrix for the y-negated PDF space: the cross terms and ty
            // change sign, and both translations get a 0.5 correction that vanishes for an
            // identity matrix. With identity and translation (3, 4), as DrawFrameBorder passes, tx
            // stays 3 and ty becomes -4, moving content 3 pixels right and 4 down.
            xy = -xy;
            tx -= 0.5 * (xx + xy - 1d);
            yx = -yx;
            ty = -ty + 0.5 * (yx + yy - 1d);
            // The form captures the content before ClearContent; BeginPage then puts the
            // background under the transformed copy.
            int formId = CreateFormXObject();
            ClearContent();
            BeginPage(imageWidth, imageHeight, backgroundColor);
            PdfTextBuilder op = new PdfTextBuilder();
            // Operands go out in PDF order a b c d e f, i.e. xx yx xy yy tx ty, with the
            // translations rounded to three decimals. The trailing arguments are not read.
            op.AppendChar('q').AppendNumber(xx).AppendNumber(yx).AppendNumber(xy).AppendNumber(yy).AppendRounded(tx).AppendRounded(ty)
                .AppendToken("cm /X" + formId.ToString()).AppendToken("Do Q");
            AddContent(op.ToString());
        }

        internal void DrawImageRef(PdfWriter image, int x, int y, int width, int height, int transparency)
        {
            // Nothing is drawn for a missing or empty image, a non-positive target size, or
            // transparency 255, which means fully transparent.
            if (image == null || width <= 0 || height <= 0 || image.imageWidth <= 0 || image.imageHeight <= 0 || transparency >= 255)
                return;

            int formId;
            // The form XObject is built once per source writer and reused by later draws of the
            // same image.
            if (!imageForms.TryGetValue(image.sequenceNo, out formId))
                imageForms[image.sequenceNo] = formId = image.CreateFormXObject();

            AddContent("q ");
            // Transparency t gives a fill and stroke opacity of 1 - t/255, e.g. 64 gives about
            // 0.749.
            if (transparency > 0)
                AddContent(GetAlphaState(transparency, true, true));
            PdfTextBuilder scaler = new PdfTextBuilder();
            // First moves to (x, -y), where the form's top-left corner goes since its bounding box
            // spans y from -height to 0, then scales the form to the target size, e.g. a
            // 200-pixel-wide image drawn 100 wide scales by 0.5.
            scaler.AppendToken("1 0 0 1").AppendRounded(ToPdfX(x)).AppendRounded(ToPdfY(y)).AppendToken("cm")
                .AppendNumber((double)width / image.imageWidth).AppendToken("0 0").AppendNumber((double)height / image.imageHeight).AppendToken("0 0 cm")
                .AppendToken("/X" + formId.ToString()).AppendToken("Do Q");
            AddContent(scaler.ToString());
        }

        internal void DrawRotatedImage(PdfWriter image, double centerX, double centerY, double angle)
        {
            // Nothing is drawn for a missing or empty source.
            if (image == null || image.imageWidth <= 0 || image.imageHeight <= 0)
                return;

            int formId;
            if (!imageForms.TryGetValue(image.sequenceNo, out formId))
                imageForms[image.sequenceNo] = formId = image.CreateFormXObject();

            // The matrix rotates about the form's origin, its top-left corner, after moving that
            // corner to (centerX, centerY) in PDF space.
            angle = ChartMath.k(angle);
            double cosValue = Math.Cos(angle);
            double sinValue = Math.Sin(angle);
            PdfTextBuilder scaler = new PdfTextBuilder();
            scaler.AppendToken("q").AppendNumber(cosValue).AppendNumber(sinValue).AppendNumber(-sinValue).AppendNumber(cosValue)
                .AppendRounded(ToPdfX(centerX)).AppendRounded(ToPdfY(centerY)).AppendToken("cm")
                .AppendToken("/X" + formId.ToString()).AppendToken("Do Q");
            AddContent(scaler.ToString());
        }

        private double ToPdfX(double x)
        {
            return ToPdfWidth(x);
        }

        private double ToPdfY(double y)
        {
            // PDF user space here is pixel space with y negated, so pixel (10, 20) is (10, -20);
            // form and page bounding boxes span negative y to match, while sizes need no sign
            // change.
            return ToPdfHeight(-y);
        }

        private double ToPdfWidth(double x)
        {
            return x;
        }

        private double ToPdfHeight(double y)
        {
            return y;
        }

        internal void DrawPixelImage(int[] pixels, int width, int x, int y)
        {
            // Skips pixel data that fails the ChartMath.a check against width, or a non-positive
            // width.
            if (ChartMath.a(pixels) < width || width <= 0)
                return;

            // AddImageObject returns an object number; RegisterXObject then turns it into the /Xn
            // resource index used by the Do operator.
            int objId = AddImageObject(pixels, width);
            if (objId == -1)
                return;

            objId = RegisterXObject(objId);

            // An image XObject fills the unit square, so it is moved to its bottom-left corner (x,
            // -(y + height)) and scaled by width and height; a 40 by 30 image at (5, 10) gets '1 0
            // 0 1 5 -40 cm 40 0 0 30 0 0 cm'.
            int height = pixels.Length / width;
            PdfTextBuilder scaler = new PdfTextBuilder();
            scaler.Clear().AppendToken("q 1 0 0 1").AppendRounded(ToPdfX(x)).AppendRounded(ToPdfY(y + height)).AppendToken("cm")
                .AppendNumber(ToPdfWidth(width)).AppendToken("0 0").AppendNumber(ToPdfHeight(height)).AppendToken("0 0 cm")
                .AppendToken("/X" + objId.ToString()).AppendToken("Do Q");
            AddContent(scaler.ToString());
        }

        private int AddImageObject(int[] pixels, int width)
        {
            // Returns -1 for a zero width or when ChartMath.yq(pixels) is true, and callers then
            // draw nothing.
            if (width == 0 || ChartMath.yq(pixels))
                return -1;

            int height = pixels.Length / width;
            byte[] rgbBuffer = new byte[pixels.Length * 3];
            byte[] alphaBuffer = new byte[pixels.Length];
            bool hasAlpha = false;
            string dict;
            for (int i = 0; i < pixels.Length; i++)
            {
                int c = pixels[i];
                int rgbCount = i * 3;
                // The top byte is transparency, 0 opaque and 255 invisible; the soft mask needs
                // opacity, so the byte is inverted. 0x80FF0000 gives mask byte 127 and RGB 255, 0,
                // 0.
                int alpha = c >> 24 & 255;
                alphaBuffer[i] = (byte)(alpha ^ 255);
                // A soft mask is attached only if some pixel has a non-zero top byte; fully opaque
                // images keep just the RGB object.
                hasAlpha = hasAlpha || alpha != 0;
                rgbBuffer[rgbCount++] = (byte)(c >> 16 & 255);
                rgbBuffer[rgbCount++] = (byte)(c >> 8 & 255);
                rgbBuffer[rgbCount] = (byte)(c & 255);
            }

            dict = "/Subtype/Image/Width " + width.ToString() + "/Height " + height.ToString() + "/BitsPerComponent 8/Interpolate true/ColorSpace/DeviceRGB";
            if (hasAlpha)
            {
                // add the alpha channel as a soft mask
                string maskDict = "/Subtype/Image/Width " + width.ToString() + "/Height " + height.ToString() + "/BitsPerComponent 8/Interpolate true/ColorSpace/DeviceGray";
                // The mask object is added first so its number can be referenced from the image
                // dictionary's /SMask entry.
                int maskObjId = AddObject(maskDict, alphaBuffer);
                dict = dict + "/SMask " + maskObjId.ToString() + " 0 R";
            }
            return AddObject(dict, rgbBuffer);
        }

        private int AddPattern(string dict, byte[] stream)
        {
            // Pattern indices live in the root writer like objects do; the return value is the n
            // in /Pn.
            if (parent != null)
                return parent.AddPattern(dict, stream);

            patterns.Add(AddObject(dict, stream));
            return patterns.Count - 1;
        }

        private int AddPattern(string dict)
        {
            return AddPattern(dict, (byte[])null);
        }

        private int AddExtGState(string dict)
        {
            // ExtGState indices live in the root writer; the return value is the n in /Gn.
            if (parent != null)
                return parent.AddExtGState(dict);

            extGStates.Add(AddObject(dict));
            return extGStates.Count - 1;
        }

        private int AddSampledFunction(byte[] samples)
        {
            // Short sample arrays recur often (a two-stop gradient uses two samples per channel),
            // so they are cached; longer arrays get a new object each time.
            if (samples.Length < 8)
            {
                // The key starts with the length and shifts in one byte at a time, so up to 7
                // samples fit a long and {0} and {0, 0} get different keys; {0, 255} gives (2 <<
                // 16) | 255 = 131327.
                long key = samples.Length;
                int objId;
                for (int i = 0; i < samples.Length; i++)
                    key = key << 8 | (uint)(samples[i] & 255);
                if (sampledFunctions.TryGetValue(key, out objId))
                    return objId;
                return sampledFunctions[key] = CreateSampledFunction(samples);
            }
            return CreateSampledFunction(samples);
        }

        private int CreateSampledFunction(byte[] samples)
        {
            // Type 0 Function with Domain and Range being always 0 to 1
            PdfTextBuilder dict = new PdfTextBuilder();
            // With Size equal to the sample count and 8 bits per sample, the function interpolates
            // linearly through sample/255 values across the domain; two samples {a, b} form a
            // straight ramp from a/255 to b/255.
            dict.AppendToken("/FunctionType 0").AppendToken("/Domain[0 1]").AppendToken("/Range[0 1]").AppendToken("/Size[").AppendInt(samples.Length).AppendToken("]").AppendToken("/BitsPerSample 8");
            return AddObject(dict.ToString(), samples);
        }

        private string GetAlphaState(int alpha, bool applyToNonStroking, bool applyToStroking)
        {
            if (parent != null)
                return parent.GetAlphaState(alpha, applyToNonStroking, applyToStroking);

            // With neither target there is nothing to set, so no graphics state is made.
            if (!applyToNonStroking && !applyToStroking)
                return "";

            // The key keeps the transparency in bits 0 to 7 and the fill and stroke flags in bits
            // 8 and 9; transparency 128 for both gives 128 + 256 + 512 = 896.
            int key = alpha & 255 | (applyToNonStroking ? 256 : 0) | (applyToStroking ? 512 : 0);
            string ret = null;
            if (!alphaStates.TryGetValue(key, out ret))
            {
                // The opacity is 1 - alpha/255, so transparency 128 means about 0.498; /ca applies
                // it to fills and /CA to strokes.
                string alphaStr = ChartMath.yq(1d - alpha / 255d);
                if (applyToNonStroking & applyToStroking)
                    alphaStr = "/CA " + alphaStr + " /ca " + alphaStr;
                else if (applyToNonStroking)
                    alphaStr = "/ca " + alphaStr;
                else
                    alphaStr = "/CA " + alphaStr;
                // The cached operator names the ExtGState by its /Gn resource index, ready to
                // paste into content.
                return alphaStates[key] = string.Format("/G{0} gs ", AddExtGState(alphaStr));
            }
            return ret;
        }

        private int AddXObject(string dict, byte[] stream)
        {
            return RegisterXObject(AddObject(dict, stream));
        }

        private int RegisterXObject(int objId)
        {
            // XObject indices live in the root writer; the result is the n in /Xn.
            if (parent != null)
                return parent.RegisterXObject(objId);

            xObjects.Add(objId);
            return xObjects.Count - 1;
        }

        private int WriteObject(PdfStreamWriter output, int objNo)
        {
            // Null slots (object 0, or a reserved slot never filled) are not written and report
            // offset 0, which the xref turns into a free entry.
            PdfStreamObject obj = objects[objNo];
            if (obj == null)
                return 0;

            // The offset is taken before the 'n 0 obj' line because the xref must point at that
            // line.
            int ret = output.GetPosition();
            output.WriteFormat("{0} 0 obj\n", objNo);
            obj.WriteTo(output);
            output.WriteText("endobj\n");
            return ret;
        }

        private void AppendResourceDict(StringBuilder buffer, List<int> ids, string prefix)
        {
            // Produces '<</X0 7 0 R /X1 9 0 R>>' for prefix X and ids {7, 9}; the position in the
            // list is the number in the resource name.
            buffer.Append("<<");
            for (int i = 0; i < ids.Count; i++)
            {
                if (i > 0)
                    buffer.Append(' ');
                buffer.AppendFormat("/{0}{1} {2} 0 R", prefix, i, ids[i]);
            }
            buffer.Append(">>");
        }

        internal bool WriteDocument(Stream stream, int[] pageIds)
        {
            string pdfInfo = string.Format(CultureInfo.InvariantCulture, "/CreationDate(D:{0:yyyyMMddHHmmss})/Creator(ChartDirector {1}.{2})",
                DateTime.Now, Chart.getVersion() >> 24 & 255, Chart.getVersion() >> 16 & 255);
            int pdfInfoObjId = AddObject(pdfInfo);

            if (ChartMath.a(pageIds) == 0)
            {
                int rootPage = WriteCatalogPages();
                if (0 > rootPage)
                    return false;
                pageIds = new int[] { rootPage };
            }

            // add Pages object
            PdfTextBuilder kidRef = new PdfTextBuilder();
            kidRef.AppendToken("/Type/Pages/Kids[");
            for (int i = 0; i < pageIds.Length; i++)
                kidRef.AppendObjectRef(pageIds[i]);
            kidRef.AppendToken("]/Count").AppendInt(pageIds.Length);
            objects[2] = new PdfStreamObject(kidRef.ToString(), null);

            // add Catalog object
            string pdfCatalog = string.Format(CultureInfo.InvariantCulture, "/Type/Catalog/Pages {0} 0 R/OpenAction[{1} 0 R /XYZ 0 0 1]", 2, pageIds[0]);
            int pdfCatalogObjId = AddObject(pdfCatalog);

            // add Resources
            StringBuilder resources = new StringBuilder();
            resources.Append("/ProcSet[/PDF /Text /ImageB /ImageC]");
            resources.Append("/XObject");
            AppendResourceDict(resources, xObjects, "X");
            resources.Append("/ExtGState");
            AppendResourceDict(resources, extGStates, "G");
            resources.Append("/Pattern");
            AppendResourceDict(resources, patterns, "P");

            int[] fontObjIds = new int[fontCount];
            ChartMath.a<int>(fontObjIds, -1);
            foreach (PdfFontBase font in fonts.Values)
            {
                if (fontObjIds[font.GetFontId()] < 0)
                    fontObjIds[font.GetFontId()] = font.WriteFontObject(this);
            }
            resources.Append("/Font");
            AppendResourceDict(resources, new List<int>(fontObjIds), "F");
            objects[1] = new PdfStreamObject(resources.ToString(), null);

            // write the PDF file
            PdfStreamWriter output = new PdfStreamWriter(stream);
            output.WriteText("%PDF-1.4\n");
            output.WriteBytes(new byte[] { 37, 226, 227, 207, 211, 10 });

            int[] objectOffsets = new int[objects.Count];
            for (int i = 0; i < objects.Count; i++)
                objectOffsets[i] = WriteObject(output, i);

            // write the cross reference table
            int xrefOffset = output.GetPosition();
            output.WriteText("xref\n");
            output.WriteFormat("0 {0}\n", objectOffsets.Length);
            for (int i = 0; i < objectOffsets.Length; i++)
            {
                if (objectOffsets[i] == 0)
                    output.WriteText("0000000000 65535 f \n");
                else
                    output.WriteFormat("{0:D10} 00000 n \n", objectOffsets[i]);
            }

            // write the trailer
            output.WriteText("trailer\n<<\n");
            output.WriteFormat("/Size {0}\n", objectOffsets.Length);
            output.WriteFormat("/Root {0} 0 R\n", pdfCatalogObjId);
            if (pdfInfoObjId != 0)
                output.WriteFormat("/Info {0} 0 R\n", pdfInfoObjId);
            output.WriteText(">>\nstartxref\n");
            output.WriteInt(xrefOffset);
            output.WriteText("\n%%EOF");
            return true;
        }

        private int CreateFormXObject()
        {
            PdfTextBuilder content = new PdfTextBuilder();
            WriteContent(content);

            PdfTextBuilder dict = new PdfTextBuilder();
            dict.Clear().AppendToken("/Subtype/Form").AppendToken("/Resources").AppendObjectRef(1)
                .AppendToken("/Group<</S/Transparency/CS/DeviceRGB/I true>>")
                .AppendToken("/BBox[").AppendRounded(ToPdfX(imageWidth)).AppendRounded(ToPdfY(imageHeight)).AppendRounded(ToPdfX(0d)).AppendRounded(ToPdfY(0d)).AppendChar(']');
            return AddXObject(dict.ToString(), Encoding.UTF8.GetBytes(content.ToString()));
        }

        /// <summary>
        /// Add the image as a page in the PDF and returns the object id of the page.
        /// </summary>
        internal int WriteCatalogPages()
        {
            if (recorder == null)
                return -1;

            double width = recorder.GetPositiveSetting("width", imageWidth);
            double height = recorder.GetPositiveSetting("height", imageHeight);
            double pageWidth = recorder.GetPositiveSetting("pagewidth", width);
            double pageHeight = recorder.GetPositiveSetting("pageheight", height);
            double leftX = recorder.GetNumericSetting("leftx", (pageWidth - width) / 2d);
            double topY = recorder.GetNumericSetting("topy", (pageHeight - height) / 2d);
            double scale = 72d / recorder.GetPositiveSetting("dpi", 96d);

            int formId = CreateFormXObject();
            PdfTextBuilder placement = new PdfTextBuilder();
            placement.AppendNumber(ToPdfWidth(width / imageWidth) * scale).AppendToken("0 0").AppendNumber(ToPdfHeight(height / imageHeight) * scale)
                .AppendRounded(ToPdfWidth(leftX * scale)).AppendRounded(ToPdfHeight(-topY) * scale).AppendToken("cm")
                .AppendToken("/X" + formId.ToString() + " Do");
            int pageContent = AddObject((string)null, placement.ToString());

            double left = ToPdfX(0d);
            double bottom = ToPdfY(0d);
            double right = ToPdfX(pageWidth * scale);
            double top = ToPdfY(pageHeight * scale);

            string pageDict = string.Format(CultureInfo.InvariantCulture,
                "/Type/Page/MediaBox[{0} {1} {2} {3}]/Parent {4} 0 R/Resources {5} 0 R/Contents {6} 0 R/Group<</S/Transparency/CS/DeviceRGB/I true>>",
                Math.Min(left, right), Math.Min(bottom, top), Math.Max(left, right), Math.Max(bottom, top), 2, 1, pageContent);

            return AddObject(pageDict);
        }

        private void WriteContent(PdfTextBuilder output)
        {
            FlushPolyline();

            // default line width
            output.AppendToken("").AppendRounded(ToPdfWidth(1d)).AppendChar('w');

            int totalLength = 0;
            foreach (string op in contentOps)
                totalLength += op.Length;
            output.EnsureCapacity(totalLength + 100);
            foreach (string op in contentOps)
                output.AppendToken(op);
            if (clipActive)
                output.AppendToken("Q");
        }

        internal void WriteComment(string comment)
        {
        }

        internal void DrawLine(double x1, double y1, double x2, double y2, int color, int width)
        {
            // pdf draws the center of the line at the given location, so shift by half a pixel
            x1 += 0.5;
            y1 += 0.5;
            x2 += 0.5;
            y2 += 0.5;

            StringBuilder path = new StringBuilder();
            if (width > 1)
            {
                // Make horizontal and vertical lines precise
                if (y1 == y2)
                {
                    double dx = x1 <= x2 ? 0.5 : -0.5;
                    x1 -= dx;
                    x2 += dx;
                    path.Append("0 J ");
                }
                else if (x1 == x2)
                {
                    double dy = y1 <= y2 ? 0.5 : -0.5;
                    y1 -= dy;
                    y2 += dy;
                    path.Append("0 J ");
                }
            }
            path.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} m {2} {3} l {4} w ", ToPdfX(x1), ToPdfY(y1), ToPdfX(x2), ToPdfY(y2), ToPdfWidth(width));
            AddContent(BuildPaintOps(path.ToString(), color, -16777216));
        }

        internal void ResetState()
        {
        }

        internal void NoOpPath(double x1, double y1, double x2, double y2, int color)
        {
        }

        internal void AddPolylinePoint(double x1, double y1, double x2, double y2, int color, int width)
        {
            x1 += 0.5;
            y1 += 0.5;
            x2 += 0.5;
            y2 += 0.5;

            if (color != polylineColor || width != polylineWidth || x1 != polylineEndX || y1 != polylineEndY)
                FlushPolyline();

            polylinePoints.Add(x1);
            polylinePoints.Add(y1);
            polylineEndX = x2;
            polylineEndY = y2;
            polylineWidth = width;
            polylineColor = color;
        }

        private void FlushPolyline()
        {
            if (polylinePoints.Count <= 1)
                return;

            bool closed = polylineEndX == polylinePoints[0] && polylineEndY == polylinePoints[1];

            StringBuilder path = new StringBuilder(1024);
            path.AppendFormat(CultureInfo.InvariantCulture, "{0} w ", ToPdfWidth(polylineWidth));
            for (int i = 0; i < polylinePoints.Count; i += 2)
                path.AppendFormat(CultureInfo.InvariantCulture, i == 0 ? "{0} {1} m " : "{0} {1} l ", ToPdfX(polylinePoints[i]), ToPdfY(polylinePoints[i + 1]));

            if (closed)
                path.Append("h ");
            else
                path.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} l ", ToPdfX(polylineEndX), ToPdfY(polylineEndY));

            polylinePoints.Clear();
            AddContent(BuildPaintOps(path.ToString(), polylineColor, -16777216));
        }

        internal void DrawBorderedRect(double left, double top, double right, double bottom,
            int radiusTopLeft, int radiusTopRight, int radiusBottomRight, int radiusBottomLeft,
            int leftColor, int topColor, int rightColor, int bottomColor, int fillColor)
        {
            left += 0.5;
            top += 0.5;
            right += 0.5;
            bottom += 0.5;

            bool allSameColors = leftColor == topColor && topColor == rightColor && rightColor == bottomColor;

            if (allSameColors)
            {
                if (fillColor == leftColor)
                {
                    // border same as fill, so just fill a slightly larger area
                    left -= 0.5;
                    top -= 0.5;
                    right += 0.5;
                    bottom += 0.5;
                    int color = -16777216;
                    bottomColor = color;
                    rightColor = color;
                    topColor = color;
                    leftColor = color;
                }
                else if (leftColor == -16777216)
                {
                    // no border, so just fill a slightly smaller area
                    left += 0.5;
                    top += 0.5;
                    right -= 0.5;
                    bottom -= 0.5;
                    if (left >= right || top >= bottom)
                        return;
                }
            }

            if (allSameColors)
            {
                if (leftColor != -16777216 || fillColor != -16777216)
                {
                    PdfTextBuilder path = new PdfTextBuilder();
                    AppendRoundedRectPath(path, left, top, right, bottom, radiusTopLeft, radiusTopRight, radiusBottomRight, radiusBottomLeft);
                    AddContent(BuildPaintOps(path.ToString(), leftColor, fillColor));
                }
            }
            else
            {
                left -= 0.5;
                top -= 0.5;
                right -= 0.5;
                bottom -= 0.5;

                int cornerColor = 0;
                PathBuilder path = new PathBuilder();
                path.AddLine(left, bottom - radiusBottomLeft, left, top + radiusTopLeft, leftColor, true);
                if (radiusTopLeft > 0)
                {
                    cornerColor = topColor == leftColor ? leftColor : AddTwoColorAxialBrush(TemporaryBrushCode, 0d, top, 0d, top + radiusTopLeft, topColor, leftColor, false);
                    path.AddArc(left + radiusTopLeft, top + radiusTopLeft, radiusTopLeft, radiusTopLeft, left, top + radiusTopLeft, left + radiusTopLeft, top, cornerColor);
                }

                path.AddLine(left + radiusTopLeft, top, right - radiusTopRight, top, topColor, true);
                if (radiusTopRight > 0)
                {
                    if (radiusTopLeft != radiusTopRight || leftColor != rightColor)
                        cornerColor = topColor == rightColor ? topColor : AddTwoColorAxialBrush(TemporaryBrushCode - 1, 0d, top, 0d, top + radiusTopRight, topColor, rightColor, false);
                    path.AddArc(right - radiusTopRight, top + radiusTopRight, radiusTopRight, radiusTopRight, right - radiusTopRight, top, right, top + radiusTopRight, cornerColor);
                }

                path.AddLine(right, top + radiusTopRight, right, bottom - radiusBottomRight, rightColor, true);
                if (radiusBottomRight > 0)
                {
                    cornerColor = rightColor == bottomColor ? rightColor : AddTwoColorAxialBrush(TemporaryBrushCode - 2, 0d, bottom, 0d, bottom - radiusBottomRight, bottomColor, rightColor, false);
                    path.AddArc(right - radiusBottomRight, bottom - radiusBottomRight, radiusBottomRight, radiusBottomRight, right, bottom - radiusBottomRight, right - radiusBottomRight, bottom, cornerColor);
                }

                path.AddLine(right - radiusBottomRight, bottom, left + radiusBottomLeft, bottom, bottomColor, true);
                if (radiusBottomLeft > 0)
                {
                    if (radiusBottomRight != radiusBottomLeft || leftColor != rightColor)
                        cornerColor = leftColor == bottomColor ? leftColor : AddTwoColorAxialBrush(TemporaryBrushCode - 3, 0d, bottom, 0d, bottom - radiusBottomLeft, bottomColor, leftColor, false);
                    path.AddArc(left + radiusBottomLeft, bottom - radiusBottomLeft, radiusBottomLeft, radiusBottomLeft, left + radiusBottomLeft, bottom, left, bottom - radiusBottomLeft, cornerColor);
                }

                path.PaintPath(this, fillColor, true, false);
            }
        }

        private void AppendRoundedRectPath(PdfTextBuilder output, double left, double top, double right, double bottom,
            int radiusTopLeft, int radiusTopRight, int radiusBottomRight, int radiusBottomLeft)
        {
            left -= 0.5;
            right -= 0.5;
            top -= 0.5;
            bottom -= 0.5;

            PathBuilder path = new PathBuilder();
            path.AddLine(left, bottom - radiusBottomLeft, left, top + radiusTopLeft, 16777215, true);
            if (radiusTopLeft > 0)
                path.AddArc(left + radiusTopLeft, top + radiusTopLeft, radiusTopLeft, radiusTopLeft, left, top + radiusTopLeft, left + radiusTopLeft, top, 16777215);
            path.AddLine(left + radiusTopLeft, top, right - radiusTopRight, top, 16777215, true);
            if (radiusTopRight > 0)
                path.AddArc(right - radiusTopRight, top + radiusTopRight, radiusTopRight, radiusTopRight, right - radiusTopRight, top, right, top + radiusTopRight, 16777215);
            path.AddLine(right, top + radiusTopRight, right, bottom - radiusBottomRight, 16777215, true);
            if (radiusBottomRight > 0)
                path.AddArc(right - radiusBottomRight, bottom - radiusBottomRight, radiusBottomRight, radiusBottomRight, right, bottom - radiusBottomRight, right - radiusBottomRight, bottom, 16777215);
            path.AddLine(right - radiusBottomRight, bottom, left + radiusBottomLeft, bottom, 16777215, true);
            if (radiusBottomLeft > 0)
                path.AddArc(left + radiusBottomLeft, bottom - radiusBottomLeft, radiusBottomLeft, radiusBottomLeft, left + radiusBottomLeft, bottom, left, bottom - radiusBottomLeft, 16777215);
            path.WritePath(this, output, true);
        }

        /// <summary>
        /// Draw text runs, grouping the runs that share the same color, font and line.
        /// </summary>
        internal void DrawTextRuns(List<TextRun> runs, int start, int end, int x, int y, int defaultColor)
        {
            int groupStart = 0;
            double groupLeft = 0d;
            double groupTop = 0d;
            int groupColor = -16777216;
            FontEngine groupFont = null;

            for (int i = start; i < end; i++)
            {
                TextRun run = runs[i];
                int color = run.color == -1 ? defaultColor : run.color;
                if (groupColor != color || run.glyph == null || (object)groupFont != (object)run.glyph.Options || groupLeft != run.marginLeft || groupTop != run.startY + run.marginRight)
                {
                    if (groupColor != -16777216)
                        DrawTextRunGroup(runs, groupStart, i, x, y, groupColor);

                    groupStart = i;
                    groupLeft = run.marginLeft;
                    groupTop = run.startY + run.marginRight;
                    groupColor = run.glyph == null ? -16777216 : color;
                    groupFont = run.glyph == null ? null : run.glyph.Options;
                }
            }

            if (groupStart < end && groupColor != -16777216)
                DrawTextRunGroup(runs, groupStart, end, x, y, groupColor);
        }

        internal void DrawTextRunGroup(List<TextRun> runs, int start, int end, int x, int y, int color)
        {
            FontEngine font = null;
            PdfFontBase pdfFont;
            PdfTextBuilder text;
            TextRun firstRun;
            double scale;

            for (int i = start; i < end; i++)
            {
                TextRun run = runs[i];
                if (run.glyph != null)
                {
                    font = run.glyph.Options;
                    break;
                }
            }

            // if no text defined, no need to continue.
            if (font == null)
                return;

            pdfFont = GetPdfFont(font);
            text = new PdfTextBuilder();
            firstRun = runs[start];
            x += (int)ChartMath.g(firstRun.startX + firstRun.marginLeft);
            y -= (int)ChartMath.g(firstRun.startY + firstRun.marginRight);
            text.AppendToken("BT").AppendToken("1 0").AppendNumber(pdfFont.IsItalic() ? 0.25 : 0d).AppendChar('1')
                .AppendNumber(ToPdfX(x)).AppendNumber(ToPdfY(y)).AppendToken("Tm")
                .AppendToken(pdfFont.IsBold() ? "2 Tr" : "").AppendToken("/F" + pdfFont.GetFontId().ToString())
                .AppendNumber(font.Size).AppendToken("Tf").AppendRaw("[<");

            scale = 1000d / Math.Max(1d, font.Size);
            for (int i = start; i < end; i++)
            {
                TextRun run = runs[i];
                string str = run.text;
                int totalWidth;
                bool precisePositioning;

                if (ChartMath.yq(1424, (int)str[0], 2303))
                {
                    // right to left text, so reverse the string
                    char[] chars = str.ToCharArray();
                    CharClassTable.a(chars, 0, chars.Length);
                    Array.Reverse(chars);
                    int k = 0;
                    for (int j = 0; j < chars.Length; j++)
                    {
                        if (chars[j] != 65535)
                            chars[k++] = chars[j];
                    }
                    str = new string(chars, 0, k);
                }

                totalWidth = 0;
                precisePositioning = preciseText;
                for (int j = 0; j < str.Length; j++)
                {
                    int glyph = pdfFont.WriteGlyphCode(text, str[j]);
                    if (precisePositioning)
                    {
                        int glyphWidth = pdfFont.GetGlyphWidth(glyph);
                        if (glyphWidth <= -1073741823)
                            precisePositioning = false;
                        else
                            totalWidth += glyphWidth;
                    }
                }

                if (precisePositioning)
                {
                    int adjust = (int)ChartMath.g(totalWidth - run.glyph.TextWidth * scale);
                    if (adjust < -10 || adjust > 10)
                        text.AppendChar('>').AppendInt(adjust).AppendRawChar('<');
                }
            }

            text.AppendToken(">]").AppendToken("TJ").AppendToken("ET");
            AddContent(BuildPaintOps(text.ToString(), -16777216, color));
        }

        private PdfFontBase GetPdfFont(FontEngine font)
        {
            FontLookupContext context = default(FontLookupContext);
            context.owner = this;

            if (parent != null)
                return parent.GetPdfFont(font);

            string name = font.Name;
            int style = (font.Italic ? 2 : 0) + (font.Bold ? 1 : 0);
            string key = name + ":" + style.ToString();

            PdfFontBase pdfFont = null;
            if (fonts.TryGetValue(key, out pdfFont))
                return pdfFont;

            string fontPath;
            if (FontMapper.TryLookupFontWithScan(name, style, out fontPath, out context.fontFlags, out context.fontName))
            {
                if (!Path.IsPathRooted(fontPath))
                {
                    // search other locations first
                    foreach (string dir in FontEngine.SearchPaths)
                    {
                        try
                        {
                            pdfFont = LoadFontFile(Path.Combine(dir, fontPath), context.fontFlags, ref context);
                            if (pdfFont != null && ((PdfFontRef)pdfFont).IsLoaded())
                                break;
                            pdfFont = null;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                if (pdfFont == null)
                    pdfFont = LoadFontFile(fontPath, context.fontFlags, ref context);
                if (pdfFont != null && !((PdfFontRef)pdfFont).IsLoaded())
                    pdfFont = null;
            }

            if (pdfFont == null)
                pdfFont = new StandardPdfFont(fontCount++, name, style);
            fonts[key] = pdfFont;
            return pdfFont;
        }

        internal long DrawPolygonMask(double[] xs, double[] ys, int edgeColor, int fillColor)
        {
            PathBuilder path = new PathBuilder();
            double lastX = xs[xs.Length - 1];
            double lastY = ys[xs.Length - 1];
            for (int i = 0; i < xs.Length; i++)
            {
                path.AddLine(lastX, lastY, xs[i], ys[i], edgeColor, false);
                lastX = xs[i];
                lastY = ys[i];
            }
            return path.PaintPath(this, fillColor, false, false);
        }

        /// <summary>
        /// Fill a triangle with a color whose opacity varies linearly across the triangle.
        /// </summary>
        internal void DrawTriangleShading(double x0, double y0, double v0, double x1, double y1, double v1, double x2, double y2, double v2, int color)
        {
            double dx1 = x1 - x0;
            double dy1 = y1 - y0;
            double dx2 = x2 - x0;
            double dy2 = y2 - y0;
            double det = dx1 * dy2 - dx2 * dy1;
            if (Math.Abs(det) < 0.001)
                return;

            v1 -= v0;
            v2 -= v0;
            double gradientX = (v1 * dy2 - v2 * dy1) / det;
            double gradientY = (v2 * dx1 - v1 * dx2) / det;
            double offset = v0 - gradientX * x0 - gradientY * y0;
            double[] xs = new double[] { x0, x1, x2 };
            double[] ys = new double[] { y0, y1, y2 };

            if (Math.Abs(gradientX) < 1e-09 && Math.Abs(gradientY) < 1e-09)
            {
                if (v0 != 1d)
                    color = AddAlphaBrush(TemporaryBrushCode, color, v0);
                DrawPolygonMask(xs, ys, -16777216, color);
                return;
            }

            double m10 = -gradientY;
            double m11 = gradientX;
            double m12 = 0d;
            DrawPolygonMask(xs, ys, -16777216, color);
            AddTransformBrush(TemporaryBrushCode, GetShadingMaskBrush(), gradientX * 256d * 4096d, gradientY * 256d * 4096d, offset * 256d * 4096d,
                m10 * 256d * 4096d, m11 * 256d * 4096d, m12 * 256d * 4096d);
            DrawPolygonMask(xs, ys, -16777216, TemporaryBrushCode);
        }

        private int GetShadingMaskBrush()
        {
            if (FindBrush(ShadingMaskBrushCode) == null)
            {
                int[] stops = new int[] { 0, 0, 32, -16777216, 64, -2130706433, 96, 1442840575, 128, 1090519039, 160, 872415231, 192, 721420287, 224, 620756991, 256, 553648127 };
                RegisterBrush(ShadingMaskBrushCode, new LinearGradientBrush(this, 0d, 0d, 2048d, 0d, stops, false));
            }
            return ShadingMaskBrushCode;
        }

        internal int AddAlphaBrush(int code, int color, double opacity)
        {
            return RegisterBrush(code, new AlphaBrush(color, opacity));
        }

        internal int AddPenBrush(int code, int color, int dashPattern)
        {
            return RegisterBrush(code, new PenBrush(color, dashPattern));
        }

        private int AddTwoColorAxialBrush(int code, double x0, double y0, double x1, double y1, int startColor, int endColor, bool flag)
        {
            return AddAxialBrush(code, x0, y0, x1, y1, new int[] { 0, startColor, 256, endColor }, flag);
        }

        internal int AddAxialBrush(int code, double x0, double y0, double x1, double y1, int[] stops, bool flag)
        {
            return RegisterBrush(code, new LinearGradientBrush(this, x0, y0, x1, y1, stops, flag));
        }

        internal int AddLinearBrush(int code, double x0, double y0, double x1, double y1, int startColor, int endColor, bool flag)
        {
            return AddAxialBrush(code, x0, y0, x1, y1, new int[] { 0, startColor, 256, endColor }, flag);
        }

        internal int AddRadialBrush(int code, int cx, int cy, int radiusX, int radiusY, int[] stops, bool flag)
        {
            return RegisterBrush(code, new RadialGradientBrush(this, stops, cx, cy, radiusX, radiusY, flag));
        }

        internal int AddAngleGradientBrush(int code, double cx, double cy, double startAngle, double angleSpan, double minRadius, double maxRadius, int[] colors)
        {
            int x = (int)Math.Round(cx);
            int y = (int)Math.Round(cy);
            int inner = (int)Math.Max(0d, Math.Min(minRadius, maxRadius) - 4d);
            int half = (int)Math.Ceiling(Math.Max(0d, Math.Max(minRadius, maxRadius) + 4d));
            int size = half * 2;
            DrawArea area = new DrawArea();
            area.setSize(size, size, -16777216);
            int color = area.angleGradientColor(half, half, startAngle, angleSpan, minRadius, maxRadius, colors);
            area.DrawRingPlain(half, half, inner, inner, half, half, -16777216, color);
            return AddTilingBrush(code, area.GetPixelBuffer(), area.getWidth(), area.getHeight(), x - half, y - half);
        }

        internal int AddTransformBrush(int code, int brush, double xx, double xy, double tx, double yx, double yy, double ty)
        {
            xx /= 4096d;
            xy /= 4096d;
            tx /= 4096d;
            yx /= 4096d;
            yy /= 4096d;
            ty /= 4096d;
            return RegisterBrush(code, new AffineTransformBrush(this, brush, xx, xy, tx, yx, yy, ty));
        }

        internal int AddTilingBrush(int code, int[] pixels, int width, int height, int anchorX, int anchorY)
        {
            return RegisterBrush(code, new TilingPatternBrush(this, pixels, width, height, anchorX, anchorY));
        }

        internal int AddTextBrush(int code, string imagePath, int anchorX, int anchorY)
        {
            int width;
            int[] pixels = recorder.LoadImage(imagePath, out width);
            if (ChartMath.a(pixels) < width || width <= 0)
            {
                pixels = new int[] { -16777216 };
                width = 1;
            }
            return AddTilingBrush(code, pixels, width, pixels.Length / width, anchorX, anchorY);
        }

        internal int AddRotatedMultiStopBrush(int code, int[] stops, int baseColor, double angle, double scale, double x, double y, bool flag)
        {
            angle = ChartMath.k(angle);
            return AddMultiStopLinearBrush(code, stops, baseColor, x, y, x + scale * 256d * Math.Sin(angle), y + scale * 256d * Math.Cos(angle), flag);
        }

        internal int AddMultiStopLinearBrush(int code, int[] stops, int baseColor, double x0, double y0, double x1, double y1, bool flag)
        {
            return RegisterBrush(code, new MultiStopLinearBrush(this, stops, baseColor, x0, y0, x1, y1, flag));
        }

        private int AddEncodedMultiStopBrush(int code, int[] functions, int baseColor, double x0, double y0, double x1, double y1, bool flag)
        {
            return RegisterBrush(code, new MultiStopLinearBrush(functions, baseColor, x0, y0, x1, y1, flag));
        }

        internal int AddMultiStopRadialBrush(int code, int[] stops, int baseColor, int cx, int cy, int radiusX, int radiusY)
        {
            return RegisterBrush(code, new MultiStopRadialBrush(this, stops, baseColor, cx, cy, radiusX, radiusY));
        }

        internal int AddColorFillBrush(int code, int color, int unused)
        {
            return RegisterBrush(code, new ColorFillBrush(color, unused));
        }

        internal int AddClipBrush(int code, bool horizontal, int split, int farColor, int nearColor)
        {
            return RegisterBrush(code, new ClipBrush(horizontal, split, farColor, nearColor));
        }

        private int RegisterBrush(int code, PdfBrush brush)
        {
            brushIndex[code] = brushes.Count;
            brushes.Add(brush);
            return code;
        }

        private PdfBrush FindBrush(int code)
        {
            if ((code & 0xFFFF0000L) != 0xFFFE0000L)
                return null;

            int index;
            if (brushIndex.TryGetValue(code, out index))
                return brushes[index];

            if (isSealed && parent != null)
                return parent.FindBrush(code);
            return null;
        }

        /// <summary>
        /// Construct the PDF operators to stroke and/or fill a path.
        /// </summary>
        private string BuildPaintOps(string path, int strokeColor, int fillColor)
        {
            StringBuilder output = new StringBuilder();
            if (FindBrush(fillColor) == null && FindBrush(strokeColor) == null)
            {
                PaintSolid(output, path, fillColor, strokeColor, 0);
            }
            else
            {
                dashPattern = 0;
                fillEnabled = !(fillColor == -16777216);
                strokeEnabled = strokeColor == fillColor;
                if (fillEnabled)
                    PaintWithBrush(output, path, fillColor, null, 0);
                if (!strokeEnabled && strokeColor != -16777216)
                {
                    fillEnabled = false;
                    strokeEnabled = true;
                    PaintWithBrush(output, path, strokeColor, null, 0);
                }
            }
            return output.ToString();
        }

        private void PaintWithBrush(StringBuilder output, string path, int color, string matrix, int dash)
        {
            if (dashPattern == 0 && dash != 0)
                dashPattern = dash;

            PdfBrush brush = FindBrush(color);
            if (brush != null)
            {
                brush.Paint(this, output, path, matrix);
                return;
            }

            int fill = fillEnabled ? color : -16777216;
            int stroke = strokeEnabled ? color : -16777216;
            PaintSolid(output, path, fill, stroke, dashPattern);
        }

        private void PaintWithPattern(StringBuilder output, string path, int patternId)
        {
            PaintPattern(output, path, fillEnabled ? patternId : -1, strokeEnabled ? patternId : -1, dashPattern);
        }

        private void PaintSolid(StringBuilder output, string path, int fillColor, int strokeColor, int dash)
        {
            int fillAlpha = fillColor >> 24 & 255;
            int strokeAlpha = strokeColor >> 24 & 255;

            // No need to draw if both are fully transparent
            if (fillAlpha == strokeAlpha && fillAlpha == 255)
                return;

            if (fillAlpha != strokeAlpha && ChartMath.yq(1, fillAlpha, 254) && ChartMath.yq(1, strokeAlpha, 254))
            {
                PaintSolid(output, path, fillColor, -16777216, dash);
                PaintSolid(output, path, -16777216, strokeColor, dash);
                return;
            }

            output.Append("q ");
            if (255 != fillAlpha)
                AppendColor(output, fillColor, false);
            if (255 != strokeAlpha)
            {
                AppendColor(output, strokeColor, true);
                if (dash != 0)
                    AppendDash(output, dash);
            }

            output.Append(path);

            // text objects need no painting operator
            int last = path.Length - 1;
            if (last < 2 || path[last] != ' ' || path[last - 1] != 'T' || path[last - 2] != 'E')
            {
                if (fillAlpha == 255)
                    output.Append("S ");
                else if (strokeAlpha == 255)
                    output.Append("f* ");
                else
                    output.Append("B* ");
            }
            output.Append("Q ");
        }

        private void PaintPattern(StringBuilder output, string path, int fillPattern, int strokePattern, int dash)
        {
            if (fillPattern == -1 && strokePattern == -1)
                return;

            output.Append("q ");
            if (-1 != fillPattern)
                AppendPatternColor(output, fillPattern, false);
            if (-1 != strokePattern)
            {
                AppendPatternColor(output, strokePattern, true);
                if (dash != 0)
                    AppendDash(output, dash);
            }

            output.Append(path);

            int last = path.Length - 1;
            if (last < 2 || path[last] != ' ' || path[last - 1] != 'T' || path[last - 2] != 'E')
            {
                if (fillPattern == -1)
                    output.Append("S ");
                else if (strokePattern == -1)
                    output.Append("f* ");
                else
                    output.Append("B* ");
            }
            output.Append("Q ");
        }

        private void AppendColor(StringBuilder output, int color, bool stroking)
        {
            double red = (color >> 16 & 255) / 255d;
            double green = (color >> 8 & 255) / 255d;
            double blue = (color & 255) / 255d;
            string op = stroking ? "RG" : "rg";
            output.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} {3} ", red, green, blue, op);
            int alpha = color >> 24 & 255;
            if (alpha != 0)
                output.Append(GetAlphaState(alpha, !stroking, stroking));
        }

        private static void AppendPatternColor(StringBuilder output, int patternId, bool stroking)
        {
            output.AppendFormat("/Pattern {0}/P{1} {2} ", stroking ? "CS" : "cs", patternId, stroking ? "SCN" : "scn");
        }

        private void AppendDash(StringBuilder output, int pattern)
        {
            int biasOn = pattern >> 24 & 255;
            int biasOff = pattern >> 16 & 255;
            int on = pattern >> 8 & 255;
            int off = pattern & 255;

            if (biasOn == 0 || biasOff == 0 || on == 0 || off == 0)
            {
                on += biasOn;
                off += biasOff;
                biasOn = 0;
                biasOff = 0;
            }

            if (off == 0 || on == 0)
                return;

            output.Append("0 J [");
            if (biasOn != 0 && biasOff != 0)
                output.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} ", ToPdfWidth(biasOn), ToPdfWidth(biasOff));
            output.AppendFormat(CultureInfo.InvariantCulture, "{0} {1}] 0 d ", ToPdfWidth(on), ToPdfWidth(off));
        }

        /// <summary>
        /// Unicode values of the Windows ANSI characters 0x80 - 0x9F
        /// </summary>
        private static int[] winAnsiHighChars = new int[] {
            8364, 8226, 8218, 402, 8222, 8230, 8224, 8225, 710, 8240, 352, 8249, 338, 8226, 381, 8226,
            8226, 8216, 8217, 8220, 8221, 8226, 8211, 8212, 732, 8482, 353, 8250, 339, 8226, 382, 376
        };

        private PdfFontRef LoadFontFile(string path, int fontIndex, ref FontLookupContext context)
        {
            if (File.Exists(path))
            {
                string key = path + "|" + fontIndex.ToString();
                FontFileEntry entry;
                if (!fontFiles.TryGetValue(key, out entry))
                {
                    FontFileParser fontFile = FontFileParser.Load(key, path, context.fontFlags);
                    if (fontFile != null && fontFile.HasGlyphMap())
                        fontFiles[key] = entry = new FontFileEntry(fontCount++, fontFile);
                }
                return new PdfFontRef(entry, context.fontName);
            }
            return null;
        }

        /// <summary>
        /// Writes text and bytes to the output stream.
        /// </summary>
        private class PdfStreamWriter
        {
            private Stream stream;

            internal PdfStreamWriter(Stream stream)
            {
                this.stream = stream;
            }

            internal void WriteText(string s)
            {
                byte[] data = Encoding.UTF8.GetBytes(s);
                stream.Write(data, 0, data.Length);
            }

            internal void WriteFormat(string format, object arg)
            {
                WriteText(string.Format(CultureInfo.InvariantCulture, format, arg));
            }

            internal void WriteFormat(string format, object arg1, object arg2)
            {
                WriteText(string.Format(CultureInfo.InvariantCulture, format, arg1, arg2));
            }

            internal void WriteFormat(string format, object arg1, object arg2, object arg3)
            {
                WriteText(string.Format(CultureInfo.InvariantCulture, format, arg1, arg2, arg3));
            }

            internal void WriteFormat(string format, object[] args)
            {
                WriteText(string.Format(CultureInfo.InvariantCulture, format, args));
            }

            internal void WriteBytes(byte[] data, int offset, int count)
            {
                stream.Write(data, offset, count);
            }

            internal void WriteBytes(byte[] data)
            {
                stream.Write(data, 0, data.Length);
            }

            internal void WriteInt(int number)
            {
                WriteText(number.ToString());
            }

            /// <summary>
            /// Return the number of bytes written since the beginning.
            /// </summary>
            internal int GetPosition()
            {
                return (int)stream.Position;
            }
        }

        /// <summary>
        /// Builds space separated PDF content.
        /// </summary>
        internal class PdfTextBuilder
        {
            private StringBuilder buffer = new StringBuilder(1024);

            internal PdfTextBuilder Clear()
            {
                buffer.Remove(0, buffer.Length);
                return this;
            }

            internal void EnsureCapacity(int capacity)
            {
                buffer.EnsureCapacity(capacity + buffer.Length);
            }

            internal PdfTextBuilder AppendChar(char ch)
            {
                buffer.Append(ch).Append(' ');
                return this;
            }

            internal PdfTextBuilder AppendRawChar(char ch)
            {
                buffer.Append(ch);
                return this;
            }

            internal PdfTextBuilder AppendToken(string str)
            {
                buffer.Append(str).Append(' ');
                return this;
            }

            internal PdfTextBuilder AppendRaw(string str)
            {
                buffer.Append(str);
                return this;
            }

            internal PdfTextBuilder AppendInt(int num)
            {
                buffer.Append(num).Append(' ');
                return this;
            }

            internal PdfTextBuilder AppendNumber(double num)
            {
                double abs = Math.Abs(num);
                if (abs >= 0.0001)
                {
                    if (abs < 1e+10)
                        return AppendDigits(num, 10);
                    if (abs < 1e+15)
                        return AppendDigits(num, 15);
                    return AppendDigits(num, (int)ChartMath.g(Math.Log10(num)) + 1);
                }
                if (abs >= 1e-10)
                    return AppendToken(ChartMath.yq(num, 10));
                return AppendChar('0');
            }

            private PdfTextBuilder AppendDigits(double num, int digits)
            {
                return AppendToken(ChartMath.a(num, digits));
            }

            /// <summary>
            /// Append a "num 0 R" object reference.
            /// </summary>
            internal PdfTextBuilder AppendObjectRef(int num)
            {
                return AppendInt(num).AppendToken("0 R");
            }

            internal PdfTextBuilder AppendIntValue(int num)
            {
                return AppendInt(num);
            }

            internal PdfTextBuilder AppendRounded(double num)
            {
                return AppendNumber(Math.Round(num, 3));
            }

            public override string ToString()
            {
                return buffer.ToString();
            }
        }

        /// <summary>
        /// PDF Object
        /// </summary>
        private class PdfStreamObject
        {
            private string dictionary;
            private byte[] data;
            private bool compressed;

            private PdfStreamObject(string dictionary, byte[] data, bool compressed)
            {
                Initialize(dictionary, data, compressed);
            }

            internal PdfStreamObject(string dictionary, byte[] data)
            {
                Initialize(dictionary, data, false);
            }

            private void Initialize(string dictionary, byte[] data, bool compressed)
            {
                this.dictionary = dictionary != null ? dictionary : "";
                this.compressed = compressed;

                // compress the data if it makes it smaller
                if (ChartMath.a(data) > 30 && !this.compressed)
                {
                    try
                    {
                        MemoryStream output = new MemoryStream((data.Length + 1) * 105 / 100);
                        DeflateWriter deflater = new DeflateWriter(output);
                        deflater.Write(data, 0, data.Length);
                        deflater.Finish();
                        byte[] result = output.ToArray();
                        this.compressed = result.Length < data.Length;
                        if (this.compressed)
                            data = result;
                    }
                    catch (Exception)
                    {
                    }
                }
                this.data = data;
            }

            internal void WriteTo(PdfStreamWriter output)
            {
                output.WriteText("<<");
                output.WriteText(dictionary);
                if (ChartMath.a(data) > 0)
                {
                    if (compressed)
                        output.WriteText("/Filter/FlateDecode");
                    output.WriteText("/Length ");
                    output.WriteInt(data.Length);
                }
                output.WriteText(">>\n");
                if (ChartMath.a(data) > 0)
                {
                    output.WriteText("stream\n");
                    output.WriteBytes(data);
                    output.WriteText("\nendstream\n");
                }
            }

            private bool IsNameChar(char ch)
            {
                return (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_';
            }
        }

        private abstract class PdfFontBase
        {
            internal abstract int GetFontId();
            internal abstract int WriteGlyphCode(PdfTextBuilder text, char ch);
            internal abstract int WriteFontObject(PdfWriter doc);

            internal virtual bool IsItalic()
            {
                return false;
            }

            internal virtual bool IsBold()
            {
                return false;
            }

            internal virtual int GetGlyphWidth(int glyph)
            {
                return -2147483647;
            }
        }

        /// <summary>
        /// Parses TrueType / OpenType font files and writes embedded font subsets.
        /// </summary>
        internal class FontFileParser
        {
            // seconds to remember a font file that failed to load
            private const int NegativeCacheSeconds = 10;
            private const int InvalidValue = int.MaxValue;

            private bool hasSymbolCmap;
            private int hmtxOffset;
            private int numberOfHMetrics;
            private int locaOffset;
            private int locaCount;
            private bool shortLocaFormat;
            private int glyfOffset;
            private byte[] data = new byte[0];
            private int[] glyphMap = new int[65536];
            private Dictionary<int, FontTableRecord> tables = new Dictionary<int, FontTableRecord>();
            private int unitsPerEm = 2048;

            private static Dictionary<string, FontFileCacheEntry> cache = new Dictionary<string, FontFileCacheEntry>();
            private static readonly string[] copiedTables = new string[] { "head", "hhea", "maxp", "cvt ", "prep", "hmtx", "fpgm" };

            private static FontFileParser StoreInCache(string key, FontFileParser font)
            {
                FontFileCacheEntry entry = new FontFileCacheEntry();
                entry.lastUsedAt = entry.createdAt = DateTime.Now;
                entry.fontKey = key;
                entry.fontFile = font == null || !font.HasGlyphMap() ? null : font;
                cache[key] = entry;
                return entry.fontFile;
            }

            private static bool TryGetCached(string key, out FontFileParser font)
            {
                font = null;
                FontFileCacheEntry entry;
                if (!cache.TryGetValue(key, out entry))
                    return false;

                entry.lastUsedAt = DateTime.Now;
                font = entry.fontFile;
                if (font == null)
                    return Math.Abs(DateTime.Now.Subtract(entry.createdAt).TotalSeconds) < NegativeCacheSeconds;
                return true;
            }

            internal static string BuildCacheReport()
            {
                StringWriter writer = new StringWriter();
                writer.WriteLine("=========== PDF Font File Cache Report ============");
                writer.WriteLine("*** Report date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                writer.WriteLine("*** Format ==> FontFileKey, CacheSize, CreateDate, LastUsed");
                int count = 0;
                long totalSize = 0L;
                lock (typeof(FontFileCacheEntry))
                {
                    count = cache.Keys.Count;
                    foreach (string key in cache.Keys)
                    {
                        FontFileCacheEntry entry = cache[key];
                        FontFileParser font = entry.fontFile;
                        int size = font == null || font.data == null ? 0 : font.data.Length;
                        totalSize += size;
                        writer.WriteLine(key + ", " + size.ToString() + ", " + entry.createdAt.ToString("yyyy-MM-dd HH:mm:ss") + ", " + entry.lastUsedAt.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                writer.WriteLine("*** Total: " + totalSize.ToString() + " bytes in " + count.ToString() + " entries");
                writer.WriteLine("========= PDF Font File Cache Report End ==========");
                return writer.ToString();
            }

            internal static void TrimCache(long maxBytes)
            {
                lock (typeof(FontFileCacheEntry))
                {
                    FontFileCacheEntry[] entries = new FontFileCacheEntry[cache.Count];
                    cache.Values.CopyTo(entries, 0);
                    Array.Sort(entries);
                    for (int i = entries.Length - 1; i >= 0; i--)
                    {
                        FontFileParser font = entries[i].fontFile;
                        if ((maxBytes = maxBytes - (font == null || font.data == null ? 0 : font.data.Length)) < 0L)
                        {
                            // remove this and all less recently used entries
                            for (int j = i; j >= 0; j--)
                                cache.Remove(entries[j].fontKey);
                            return;
                        }
                    }
                }
            }

            internal static void RemoveExpiredFonts(int maxAgeSeconds)
            {
                lock (typeof(FontFileCacheEntry))
                {
                    List<string> expired = new List<string>();
                    foreach (string key in cache.Keys)
                    {
                        FontFileCacheEntry entry = cache[key];
                        if (Math.Abs(DateTime.Now.Subtract(entry.lastUsedAt).TotalSeconds) > maxAgeSeconds)
                            expired.Add(key);
                    }
                    for (int i = 0; i < expired.Count; i++)
                        cache.Remove(expired[i]);
                }
            }

            internal static FontFileParser Load(string key, string path, int fontIndex)
            {
                lock (typeof(FontFileCacheEntry))
                {
                    FontFileParser font;
                    if (TryGetCached(key, out font))
                        return font;
                    return StoreInCache(key, new FontFileParser(path, fontIndex));
                }
            }

            internal static FontFileParser Load(string key, byte[] fontData, int fontIndex)
            {
                lock (typeof(FontFileCacheEntry))
                {
                    FontFileParser font;
                    if (TryGetCached(key, out font))
                        return font;
                    return StoreInCache(key, new FontFileParser(fontData, fontIndex));
                }
            }

            private int TagValue(string tag, int length)
            {
                int value = 0;
                for (int i = 0; i < length; i++)
                    value = value << 8 | tag[i] & 255;
                return value;
            }

            private static int ReadBigEndian(byte[] buffer, int offset, int size)
            {
                int value = 0;
                for (int i = 0; i < size; i++)
                    value = value << 8 | buffer[offset++] & 255;
                return value;
            }

            private int Tag(string tag)
            {
                return TagValue(tag, 4);
            }

            private int ReadValue(int offset, int size)
            {
                if (data.Length <= offset + size)
                    return InvalidValue;
                return ReadBigEndian(data, offset, size);
            }

            private int ReadUInt32(int offset)
            {
                return ReadValue(offset, 4);
            }

            private int ReadUInt16(int offset)
            {
                return ReadValue(offset, 2);
            }

            private int ReadInt16(int offset)
            {
                int value = ReadUInt16(offset);
                if (value != InvalidValue && value > 32767)
                    value -= 65536;
                return value;
            }

            private void ParseCmapFormat0(int offset)
            {
                offset += 6;
                int end = Math.Min(data.Length, offset + 256);
                for (int ch = 0; offset + ch < end; ch++)
                    glyphMap[ch] = data[offset + ch] & 255;
            }

            private void ParseCmapFormat4(int offset)
            {
                offset += 6;
                int segCountX2 = ReadUInt16(offset);
                if (segCountX2 == InvalidValue)
                    return;

                int endCodes = offset + 8;
                int startCodes = endCodes + segCountX2 + 2;
                int idDeltas = startCodes + segCountX2;
                int idRangeOffsets = idDeltas + segCountX2;
                for (int i = 0; i < segCountX2; i += 2)
                {
                    int startPos = startCodes + i;
                    int endPos = endCodes + i;
                    int deltaPos = idDeltas + i;
                    int rangeOffsetPos = idRangeOffsets + i;
                    int startCode = ReadUInt16(startPos);
                    int endCode = ReadUInt16(endPos);
                    int idDelta = ReadUInt16(deltaPos);
                    int idRangeOffset = ReadUInt16(rangeOffsetPos);
                    if (endCode != InvalidValue)
                    {
                        endCode = Math.Min(endCode, 65534);
                        if (idRangeOffset == 0)
                        {
                            for (int ch = startCode; ch <= endCode; ch++)
                                glyphMap[ch] = idDelta + ch & 65535;
                        }
                        else
                        {
                            int pos = rangeOffsetPos + idRangeOffset - 2;
                            for (int ch = startCode; ch <= endCode; ch++)
                                glyphMap[ch] = ReadUInt16(pos = pos + 2);
                        }
                    }
                }
            }

            private void ParseCmapFormat6(int offset)
            {
                offset += 6;
                int firstCode = ReadUInt16(offset);
                int entryCount = ReadUInt16(offset + 2);
                if (firstCode == InvalidValue || entryCount == InvalidValue)
                    return;

                int end = Math.Min(glyphMap.Length, firstCode + entryCount);
                int pos = offset + 2;
                for (int ch = firstCode; ch < end; ch++)
                    glyphMap[ch] = ReadUInt16(pos = pos + 2);
            }

            private void ParseCmapFormat12(int offset)
            {
                offset += 12;
                int groupCount = ReadUInt32(offset);
                if (!ChartMath.yq(0, groupCount, 1000000))
                    return;

                for (int i = 0; i < groupCount; i++)
                {
                    int group = offset + 4 + i * 12;
                    int startChar = ReadUInt32(group);
                    int endChar = ReadUInt32(group + 4);
                    int glyph = ReadUInt32(group + 8);
                    if (startChar != InvalidValue && endChar != InvalidValue && glyph != InvalidValue)
                    {
                        endChar = Math.Min(endChar, 65534);
                        for (int ch = startChar; ch <= endChar; ch++)
                            glyphMap[ch] = glyph++;
                    }
                }
            }

            private void ParseCmapSubtable(int offset)
            {
                switch (ReadUInt16(offset))
                {
                    case 0:
                        ParseCmapFormat0(offset);
                        return;
                    case 4:
                        ParseCmapFormat4(offset);
                        return;
                    case 6:
                        ParseCmapFormat6(offset);
                        return;
                    case 12:
                        ParseCmapFormat12(offset);
                        return;
                }
            }

            private void ReadTableDirectory(int fontIndex)
            {
                int offset = 0;
                int version;
                if (ReadUInt32(0) == Tag("ttcf"))
                {
                    // font collection
                    int fontCount = ReadUInt32(8);
                    if (fontIndex >= fontCount)
                        fontIndex = 0;
                    offset = 12 + 4 * fontIndex;
                    if (!ChartMath.yq(4, offset = ReadUInt32(offset), data.Length - 4))
                        return;
                }

                version = ReadUInt32(offset);
                if (version == Tag("true") || version == Tag("\0\u0001\0\0") || version == Tag("OTTO"))
                {
                    int tableCount = ReadUInt16(offset + 4);
                    if (!ChartMath.yq(0, tableCount, 1000))
                        return;

                    for (int i = 0; i < tableCount; i++)
                    {
                        int recordPos = offset + 12 + i * 16;
                        int tag = ReadUInt32(recordPos);
                        FontTableRecord record;
                        record.checksum = ReadUInt32(recordPos + 4);
                        record.offset = ReadUInt32(recordPos + 8);
                        record.length = ReadUInt32(recordPos + 12);
                        if (ChartMath.yq(0, record.offset, data.Length) && record.length > 0 && record.length != InvalidValue)
                            tables[tag] = record;
                    }
                }
            }

            private void ReadCmap()
            {
                FontTableRecord record;
                if (!tables.TryGetValue(Tag("cmap"), out record))
                    return;

                int cmap = record.offset;
                int subtableCount = ReadUInt16(cmap + 2);
                if (!ChartMath.yq(0, subtableCount, 10000))
                    return;

                int macRoman = 0;
                int windowsUnicode = 0;
                for (int i = 0; i < subtableCount; i++)
                {
                    int recordPos = cmap + 4 + i * 8;
                    int platformEncoding = ReadUInt32(recordPos);
                    int subtableOffset = ReadUInt32(recordPos + 4);
                    if (platformEncoding == 196608)
                        hasSymbolCmap = true;
                    else if (platformEncoding == 196609)
                        windowsUnicode = cmap + subtableOffset;
                    else if (platformEncoding == 65536)
                        macRoman = cmap + subtableOffset;
                }

                if (windowsUnicode != 0)
                {
                    ParseCmapSubtable(windowsUnicode);
                    return;
                }
                if (macRoman != 0)
                    ParseCmapSubtable(macRoman);
            }

            private void ReadMetrics()
            {
                bool found;
                FontTableRecord record;
                found = tables.TryGetValue(Tag("head"), out record);
                unitsPerEm = found ? ReadUInt16(record.offset + 18) : 2048;
                found = tables.TryGetValue(Tag("hhea"), out record);
                int hhea = found ? record.offset : 0;
                found = tables.TryGetValue(Tag("hmtx"), out record);
                hmtxOffset = found ? record.offset : 0;
                if (hhea != 0 && hmtxOffset != 0)
                    numberOfHMetrics = ReadUInt16(hhea + 34);
            }

            private string ReadName(int platformEncoding, int language, int nameId)
            {
                FontTableRecord record;
                if (!tables.TryGetValue(Tag("name"), out record))
                    return "";

                int nameTable = record.offset;
                int count = ReadUInt16(nameTable + 2);
                int stringStorage = ReadUInt16(nameTable + 4);
                for (int i = 0; i < count; i++)
                {
                    int recordPos = i * 12 + nameTable + 6;
                    if (nameId == ReadUInt16(recordPos + 6))
                    {
                        if (platformEncoding == -1 || platformEncoding == ReadUInt32(recordPos))
                        {
                            if (language == -1 || language == ReadUInt16(recordPos + 4))
                            {
                                int length = ReadUInt16(recordPos + 8);
                                int offset = nameTable + stringStorage + ReadUInt16(recordPos + 10);
                                if (offset >= 0 && offset + length <= data.Length)
                                {
                                    if (platformEncoding == 196609)
                                    {
                                        // UTF-16 big endian
                                        char[] chars = new char[length / 2];
                                        for (int j = 0; j < chars.Length; j++)
                                        {
                                            int high = data[j * 2 + offset] << 8 & 65280;
                                            int low = data[j * 2 + 1 + offset] & 255;
                                            chars[j] = (char)(high | low);
                                        }
                                        return new string(chars);
                                    }
                                    char[] bytes = new char[length];
                                    for (int j = 0; j < length; j++)
                                        bytes[j] = (char)data[j + offset];
                                    return new string(bytes);
                                }
                            }
                        }
                    }
                }
                return "";
            }

            private string GetFamilyName()
            {
                string name = ReadName(65536, 0, 6);
                if (name.Length == 0)
                    name = ReadName(196609, 1033, 6);
                if (name.Length != 0)
                    return name;
                return "Unknown-Font";
            }

            private int ReadScaled(int offset, int scale)
            {
                int value = ReadInt16(offset);
                if (value != InvalidValue)
                    value = (int)ChartMath.g(value * 1000d / scale);
                return value;
            }

            internal FontFileParser(string path, int fontIndex)
            {
                hasSymbolCmap = false;
                if (ChartMath.yq(path))
                    return;

                Stream stream = null;
                try
                {
                    stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                    int length = (int)stream.Length;
                    if (ChartMath.yq(10, length, 100000000))
                    {
                        data = new byte[length];
                        if (stream.Read(data, 0, length) == length)
                        {
                            ReadTableDirectory(fontIndex);
                            ReadCmap();
                            ReadMetrics();
                        }
                    }
                }
                catch (Exception)
                {
                }
                if (stream != null)
                {
                    try
                    {
                        stream.Close();
                    }
                    catch
                    {
                    }
                }
            }

            internal FontFileParser(byte[] fontData, int fontIndex)
            {
                try
                {
                    data = fontData;
                    ReadTableDirectory(fontIndex);
                    ReadCmap();
                    ReadMetrics();
                }
                catch (Exception)
                {
                }
            }

            internal bool HasGlyphMap()
            {
                for (int i = 0; i < glyphMap.Length; i++)
                {
                    if (glyphMap[i] != 0)
                        return true;
                }
                return false;
            }

            internal int GetGlyphIndex(char ch)
            {
                return ChartMath.a<int>(glyphMap, (int)ch, 0);
            }

            internal int GetGlyphAdvance(int glyph)
            {
                if (numberOfHMetrics <= 0)
                    return -2147483647;

                int width = ReadScaled(hmtxOffset + Math.Min(glyph, numberOfHMetrics - 1) * 4, unitsPerEm);
                if (width >= 0)
                    return width;
                return width + 65536;
            }

            private int WriteToUnicodeCMap(PdfWriter owner, int[] usedGlyphs, int lastGlyph)
            {
                int remaining = 0;
                StringBuilder cmap;
                int blockCount;

                for (int i = 1; i <= lastGlyph; i++)
                {
                    if (usedGlyphs[i] >= 0)
                        remaining++;
                }
                if (remaining <= 0)
                    return -1;

                cmap = new StringBuilder();
                cmap.Append("/CIDInit /ProcSet findresource begin\n").Append("12 dict begin\n").Append("begincmap\n").Append("/CIDSystemInfo\n")
                    .Append("<< /Registry (Adobe)\n").Append("/Ordering (UCS)\n").Append("/Supplement 0\n").Append(">> def\n")
                    .Append("/CMapName /Adobe-Identity-UCS def\n").Append("/CMapType 2 def\n").Append("1 begincodespacerange\n")
                    .Append("<0000><FFFF>\n").Append("endcodespacerange\n");

                blockCount = 0;
                for (int i = 1; i <= lastGlyph; i++)
                {
                    if (blockCount == 0)
                    {
                        if (remaining == 0)
                            break;
                        blockCount = Math.Min(100, remaining);
                        remaining -= blockCount;
                        if (i != 1)
                            cmap.Append("endbfchar\n");
                        cmap.Append(blockCount).Append(" beginbfchar\n");
                    }
                    if (usedGlyphs[i] >= 0)
                    {
                        cmap.Append('<').Append(i.ToString("X4")).Append("> <").Append(usedGlyphs[i].ToString("X4")).Append(">\n");
                        blockCount--;
                    }
                }
                cmap.Append("endbfchar\n");
                cmap.Append("endcmap\n").Append("CMapName currentdict /CMap defineresource pop\n").Append("end\n").Append("end");
                return owner.AddObject((string)null, Encoding.UTF8.GetBytes(cmap.ToString()));
            }

            internal int WriteFontObjects(PdfWriter owner, int[] usedGlyphs)
            {
                int xMin = 0;
                int yMin = -200;
                int xMax = 1000;
                int yMax = 1000;
                int ascent = 1000;
                int descent = -200;
                int capHeight = 750;
                int italicAngle = 0;
                bool italic = false;
                bool fixedPitch = false;
                bool embeddable = true;
                int lastGlyph = usedGlyphs.Length - 1;
                for (; lastGlyph >= 0; lastGlyph--)
                {
                    if (usedGlyphs[lastGlyph] >= 0)
                        break;
                }

                FontTableRecord record;
                int head = tables.TryGetValue(Tag("head"), out record) ? record.offset : 0;
                int scale = head == 0 ? 2048 : ReadUInt16(head + 18);
                bool hasOs2 = tables.TryGetValue(Tag("OS/2"), out record);
                int os2 = hasOs2 ? record.offset : 0;
                int os2Length = hasOs2 ? record.length : 0;
                int hhea = tables.TryGetValue(Tag("hhea"), out record) ? record.offset : 0;
                int post = tables.TryGetValue(Tag("post"), out record) ? record.offset : 0;

                if (head != 0)
                {
                    // font bounding box
                    xMin = ReadScaled(head + 36, scale);
                    yMin = ReadScaled(head + 38, scale);
                    xMax = ReadScaled(head + 40, scale);
                    yMax = ReadScaled(head + 42, scale);
                }

                if (os2Length >= 72)
                {
                    ascent = ReadScaled(os2 + 68, scale);
                    descent = ReadScaled(os2 + 70, scale);
                }
                else if (hhea != 0)
                {
                    ascent = ReadScaled(hhea + 4, scale);
                    descent = ReadScaled(hhea + 6, scale);
                }
                if (descent > 0)
                    descent = -descent;
                if (os2Length >= 86)
                    capHeight = ReadScaled(os2 + 84, scale);

                PdfTextBuilder dict;
                int fontFileId, flags;
                string fontFileRef, fontName;
                int descriptorId, descendantId, toUnicodeId, hmtx;

                if (post != 0)
                {
                    italicAngle = (int)ChartMath.g(ReadUInt32(post + 4) / 65536d);
                }
                else if (hhea != 0)
                {
                    double run = ReadInt16(hhea + 18);
                    italicAngle = -(int)ChartMath.g(ChartMath.j(Math.Atan2(ReadInt16(hhea + 20), run)));
                }

                if (head != 0)
                    italic = (ReadUInt16(head + 44) & 2) != 0;
                if (post != 0)
                    fixedPitch = ReadUInt32(post + 12) != 0;
                if (os2 != 0)
                    embeddable = !((ReadUInt16(os2 + 8) & 14) == 2);

                dict = new PdfTextBuilder();
                fontFileId = 0;
                // CFF outlines go in an OpenType font file (FontFile3) of a CIDFontType0 font.
                bool cff = !tables.ContainsKey(Tag("glyf")) && tables.ContainsKey(Tag("CFF "));
                if (embeddable)
                {
                    byte[] fontData = null;
                    if (tables.ContainsKey(Tag("glyf")))
                        fontData = BuildTrueTypeSubset(usedGlyphs, lastGlyph);
                    else if (cff)
                        fontData = BuildCffSubset(usedGlyphs);
                    if (fontData != null)
                    {
                        if (cff)
                            dict.Clear().AppendToken("/Subtype/OpenType");
                        else
                            dict.Clear().AppendToken("/Length1").AppendInt(fontData.Length);
                        fontFileId = owner.AddObject(dict.ToString(), fontData);
                    }
                }

                flags = 0;
                if (fixedPitch)
                    flags |= 1;
                if (italic)
                    flags |= 64;
                flags |= hasSymbolCmap ? 4 : 32;

                fontFileRef = "";
                if (fontFileId != 0)
                    fontFileRef = dict.Clear().AppendToken(cff ? "/FontFile3" : "/FontFile2").AppendObjectRef(fontFileId).ToString();

                fontName = GetFamilyName();
                if (fontFileId != 0)
                {
                    // subset fonts are prefixed with a 6 letter tag
                    char[] subsetTag = new char[6];
                    Random random = new Random((int)ChartMath.a());
                    for (int i = 0; i < subsetTag.Length; i++)
                        subsetTag[i] = (char)random.Next(65, 91);
                    fontName = new string(subsetTag) + "+" + fontName;
                }

                dict.Clear().AppendToken("/Type/FontDescriptor").AppendToken("/FontName").AppendToken("/" + fontName).AppendToken("/Flags").AppendInt(flags)
                    .AppendToken("/FontBBox[").AppendInt(xMin).AppendInt(yMin).AppendInt(xMax).AppendInt(yMax).AppendChar(']')
                    .AppendToken("/Ascent").AppendInt(ascent).AppendToken("/Descent").AppendInt(descent).AppendToken("/CapHeight").AppendInt(capHeight)
                    .AppendToken("/ItalicAngle").AppendInt(italicAngle).AppendToken("/StemV 0").AppendToken(fontFileRef);
                descriptorId = owner.AddObject(dict.ToString());

                // descendant font
                dict.Clear().AppendToken("/Type/Font").AppendToken(cff ? "/Subtype/CIDFontType0" : "/Subtype/CIDFontType2").AppendToken("/BaseFont").AppendToken("/" + fontName)
                    .AppendToken("/FontDescriptor").AppendObjectRef(descriptorId)
                    .AppendToken("/CIDSystemInfo<</Registry (Adobe)/Ordering (Identity)/Supplement 0>>");
                hmtx = tables.TryGetValue(Tag("hmtx"), out record) ? record.offset : 0;
                if (hhea != 0 && hmtx != 0)
                {
                    int hMetricCount = ReadUInt16(hhea + 34);
                    dict.AppendToken("/W[");
                    for (int i = 0; i < usedGlyphs.Length; i++)
                    {
                        if (usedGlyphs[i] >= 0)
                        {
                            int width = ReadScaled(hmtx + Math.Min(i, hMetricCount - 1) * 4, scale);
                            if (width < 0)
                                width += 65536;
                            if (width != 1000)
                                dict.AppendToken(i.ToString() + "[" + width.ToString() + "]");
                        }
                    }
                    dict.AppendToken("]");
                }
                descendantId = owner.AddObject(dict.ToString());

                // type 0 font
                dict.Clear().AppendToken("/Type/Font").AppendToken("/Subtype/Type0").AppendToken("/BaseFont").AppendToken("/" + fontName)
                    .AppendToken("/Encoding/Identity-H").AppendToken("/DescendantFonts[").AppendObjectRef(descendantId).AppendChar(']');
                toUnicodeId = WriteToUnicodeCMap(owner, usedGlyphs, lastGlyph);
                if (toUnicodeId >= 0)
                    dict.AppendToken("/ToUnicode").AppendObjectRef(toUnicodeId);
                return owner.AddObject(dict.ToString());
            }

            private int GetGlyphOffset(int glyph)
            {
                if (locaCount == 0)
                {
                    FontTableRecord record;
                    if (!tables.TryGetValue(Tag("glyf"), out record))
                        return 0;
                    glyfOffset = record.offset;
                    if (!tables.TryGetValue(Tag("head"), out record) || record.length < 52)
                        return glyfOffset;
                    shortLocaFormat = ReadUInt16(record.offset + 50) == 0;
                    if (!tables.TryGetValue(Tag("loca"), out record))
                        return glyfOffset;
                    locaOffset = record.offset;
                    locaCount = record.length / (shortLocaFormat ? 2 : 4);
                }

                if (0 > glyph || glyph >= locaCount - 1)
                    return glyfOffset;
                if (shortLocaFormat)
                    return glyfOffset + ReadUInt16(locaOffset + glyph * 2) * 2;
                return glyfOffset + ReadUInt32(locaOffset + glyph * 4);
            }

            private int Align4(int value)
            {
                return value + 3 & -4;
            }

            private byte[] BuildTrueTypeSubset(int[] usedGlyphs, int lastGlyph)
            {
                byte[] glyf, loca;
                BuildGlyfAndLoca(CollectGlyphs(usedGlyphs, lastGlyph), out glyf, out loca);
                int tableCount = 2;
                int totalSize = Align4(glyf.Length) + Align4(loca.Length);
                byte[] result;
                int pos, dataOffset;

                for (int i = 0; i < copiedTables.Length; i++)
                {
                    FontTableRecord record;
                    if (tables.TryGetValue(Tag(copiedTables[i]), out record) && record.offset >= 0 && record.length >= 0)
                    {
                        tableCount++;
                        totalSize += Align4(record.length);
                    }
                }

                result = new byte[totalSize + 12 + 16 * tableCount];
                ChartMath.a<byte>(result, (byte)0);
                pos = 0;
                pos = WriteUInt32(result, pos, 65536);
                pos = WriteUInt16(result, pos, tableCount);
                for (int i = 0; i < 24; i++)
                {
                    if (1 << (i + 1) > tableCount)
                    {
                        pos = WriteUInt16(result, pos, (1 << i) * 16);
                        pos = WriteUInt16(result, pos, i);
                        pos = WriteUInt16(result, pos, (tableCount - (1 << i)) * 16);
                        break;
                    }
                }

                dataOffset = 12 + 16 * tableCount;
                for (int i = 0; i < copiedTables.Length; i++)
                {
                    FontTableRecord record;
                    if (tables.TryGetValue(Tag(copiedTables[i]), out record) && record.offset >= 0 && record.length >= 0)
                    {
                        pos = WriteUInt32(result, pos, Tag(copiedTables[i]));
                        pos = WriteUInt32(result, pos, record.checksum);
                        pos = WriteUInt32(result, pos, dataOffset);
                        pos = WriteUInt32(result, pos, record.length);
                        dataOffset += Align4(record.length);
                    }
                }

                pos = WriteUInt32(result, pos, Tag("glyf"));
                pos = WriteUInt32(result, pos, Checksum(glyf, 0, glyf.Length));
                pos = WriteUInt32(result, pos, dataOffset);
                pos = WriteUInt32(result, pos, glyf.Length);
                dataOffset += Align4(glyf.Length);

                pos = WriteUInt32(result, pos, Tag("loca"));
                pos = WriteUInt32(result, pos, Checksum(loca, 0, loca.Length));
                pos = WriteUInt32(result, pos, dataOffset);
                pos = WriteUInt32(result, pos, loca.Length);
                dataOffset += Align4(loca.Length);

                for (int i = 0; i < copiedTables.Length; i++)
                {
                    FontTableRecord record;
                    if (tables.TryGetValue(Tag(copiedTables[i]), out record) && record.offset >= 0 && record.length >= 0)
                    {
                        Array.Copy(data, record.offset, result, pos, record.length);
                        pos += Align4(record.length);
                    }
                }
                Array.Copy(glyf, 0, result, pos, glyf.Length);
                pos += Align4(glyf.Length);
                Array.Copy(loca, 0, result, pos, loca.Length);
                pos += Align4(loca.Length);
                return result;
            }

            private byte[] BuildCffSubset(int[] usedGlyphs)
            {
                FontTableRecord cffRecord;
                if (!tables.TryGetValue(Tag("CFF "), out cffRecord))
                    return null;

                int cffStart = cffRecord.offset;
                CffIndexBuilder builder = new CffIndexBuilder();
                int headerSize = ReadValue(cffStart + 2, 1);
                builder.Add(new FontDataSlice(data, cffStart, headerSize));
                int pos = cffStart + headerSize;

                // name index
                builder.AddIndex(data, ref pos);

                CffIndex topDictIndex = new CffIndex(data, ref pos);
                CharStringDictionary topDict = new CharStringDictionary(topDictIndex.GetItem(0));
                topDictIndex.SetDict(0, topDict);
                builder.AddStructure(topDictIndex);

                // string index and global subroutines
                builder.AddIndex(data, ref pos);
                builder.AddIndex(data, ref pos);

                if (!topDict.Contains(17))
                    return null;

                // replace unused char strings with endchar
                CffIndex charStrings = new CffIndex(data, cffStart + topDict.GetInt(17));
                byte[] endChar = new byte[] { 14 };
                FontDataSlice emptyGlyph = new FontDataSlice(endChar, 0, 1);
                int lastGlyph;
                byte[] charset;
                int tableCount, totalSize;
                byte[] result;
                int outPos, dataOffset, cffRecordPos;

                for (int i = charStrings.Count() - 1; i > 0; i--)
                {
                    if (usedGlyphs[i] < 0)
                        charStrings.SetItem(i, emptyGlyph);
                }
                topDict.SetInt(17, builder.AddStructure(charStrings));

                lastGlyph = charStrings.Count() - 2;
                charset = new byte[] { 2, 0, 1, (byte)(255 & lastGlyph >> 8), (byte)(255 & lastGlyph) };
                topDict.SetInt(15, builder.Add(new FontDataSlice(charset, 0, 5)));

                if (topDict.Contains(3109))
                {
                    // FDSelect
                    int fdSelect = cffStart + topDict.GetInt(3109);
                    int size = data[fdSelect] == 3 ? 5 + 3 * ReadBigEndian(data, fdSelect + 1, 2) : 1 + charStrings.Count();
                    topDict.SetInt(3109, builder.Add(new FontDataSlice(data, fdSelect, size)));
                }

                if (topDict.Contains(65554))
                {
                    // Private dictionary
                    int privateSize = topDict.GetInt(18);
                    int privateOffset = topDict.GetInt(65554);
                    CharStringDictionary privateDict = new CharStringDictionary(new FontDataSlice(data, cffStart + privateOffset, privateSize));
                    int newOffset = builder.AddStructure(privateDict);
                    int newSize = builder.GetTotalSize() - newOffset;
                    topDict.SetInt(18, newSize);
                    topDict.SetInt(65554, newOffset);
                    if (privateDict.Contains(19))
                    {
                        int subrs = cffStart + (privateOffset + privateDict.GetInt(19));
                        privateDict.SetInt(19, newSize);
                        builder.SetStructure(builder.Count() - 1, privateDict);
                        builder.AddIndex(data, ref subrs);
                    }
                }

                if (topDict.Contains(3108))
                {
                    // FDArray
                    CffIndex fontDicts = new CffIndex(data, cffStart + topDict.GetInt(3108));
                    for (int i = 0; i < fontDicts.Count(); i++)
                    {
                        CharStringDictionary fontDict = new CharStringDictionary(fontDicts.GetItem(i));
                        if (fontDict.Contains(65554))
                        {
                            int privateSize = fontDict.GetInt(18);
                            int privateOffset = fontDict.GetInt(65554);
                            CharStringDictionary privateDict = new CharStringDictionary(new FontDataSlice(data, cffStart + privateOffset, privateSize));
                            int newOffset = builder.AddStructure(privateDict);
                            int newSize = builder.GetTotalSize() - newOffset;
                            fontDict.SetInt(18, newSize);
                            fontDict.SetInt(65554, newOffset);
                            fontDicts.SetDict(i, fontDict);
                            if (privateDict.Contains(19))
                            {
                                int subrs = cffStart + (privateOffset + privateDict.GetInt(19));
                                privateDict.SetInt(19, newSize);
                                builder.SetStructure(builder.Count() - 1, privateDict);
                                builder.AddIndex(data, ref subrs);
                            }
                        }
                    }
                    topDict.SetInt(3108, builder.AddStructure(fontDicts));
                }

                topDictIndex.SetDict(0, topDict);
                builder.SetStructure(2, topDictIndex);

                // wrap the CFF data into an OpenType font
                tableCount = 1;
                totalSize = Align4(builder.GetTotalSize());
                for (int i = 0; i < copiedTables.Length; i++)
                {
                    FontTableRecord record;
                    if (tables.TryGetValue(Tag(copiedTables[i]), out record) && record.offset >= 0 && record.length >= 0)
                    {
                        tableCount++;
                        totalSize += Align4(record.length);
                    }
                }

                result = new byte[totalSize + 12 + 16 * tableCount];
                outPos = 0;
                outPos = WriteUInt32(result, outPos, Tag("OTTO"));
                outPos = WriteUInt16(result, outPos, tableCount);
                for (int i = 0; i < 24; i++)
                {
                    if (1 << (i + 1) > tableCount)
                    {
                        outPos = WriteUInt16(result, outPos, (1 << i) * 16);
                        outPos = WriteUInt16(result, outPos, i);
                        outPos = WriteUInt16(result, outPos, (tableCount - (1 << i)) * 16);
                        break;
                    }
                }

                dataOffset = 12 + 16 * tableCount;
                for (int i = 0; i < copiedTables.Length; i++)
                {
                    FontTableRecord record;
                    if (tables.TryGetValue(Tag(copiedTables[i]), out record) && record.offset >= 0 && record.length >= 0)
                    {
                        outPos = WriteUInt32(result, outPos, Tag(copiedTables[i]));
                        outPos = WriteUInt32(result, outPos, record.checksum);
                        outPos = WriteUInt32(result, outPos, dataOffset);
                        outPos = WriteUInt32(result, outPos, record.length);
                        dataOffset += Align4(record.length);
                    }
                }

                cffRecordPos = WriteUInt32(result, outPos, Tag("CFF "));
                outPos = WriteUInt32(result, cffRecordPos, 0);
                outPos = WriteUInt32(result, outPos, dataOffset);
                outPos = WriteUInt32(result, outPos, builder.GetTotalSize());
                dataOffset += Align4(builder.GetTotalSize());

                for (int i = 0; i < copiedTables.Length; i++)
                {
                    FontTableRecord record;
                    if (tables.TryGetValue(Tag(copiedTables[i]), out record) && record.offset >= 0 && record.length >= 0)
                    {
                        Array.Copy(data, record.offset, result, outPos, record.length);
                        outPos += Align4(record.length);
                    }
                }

                for (int i = 0; i < builder.Count(); i++)
                {
                    FontDataSlice item = builder.GetItem(i);
                    Array.Copy(item.data, item.offset, result, outPos, item.length);
                    outPos += item.length;
                }

                // fill in the checksum of the CFF table
                outPos -= builder.GetTotalSize();
                WriteUInt32(result, cffRecordPos, Checksum(result, outPos, builder.GetTotalSize()));
                outPos += Align4(builder.GetTotalSize());
                return result;
            }

            private int[] CollectGlyphs(int[] usedGlyphs, int lastGlyph)
            {
                Dictionary<int, int> glyphs = new Dictionary<int, int>();
                AddGlyphWithComponents(0, glyphs);
                int[] result;
                for (int i = 1; i <= lastGlyph; i++)
                {
                    if (usedGlyphs[i] >= 0)
                        AddGlyphWithComponents(i, glyphs);
                }
                result = new int[glyphs.Count];
                glyphs.Keys.CopyTo(result, 0);
                return result;
            }

            private void AddGlyphWithComponents(int glyph, Dictionary<int, int> glyphs)
            {
                glyphs[glyph] = 1;
                int pos = GetGlyphOffset(glyph);
                if (pos >= GetGlyphOffset(glyph + 1))
                    return;

                // simple glyph has no components
                if (ReadInt16(pos) >= 0)
                    return;

                pos += 10;
                while (true)
                {
                    int flags = ReadUInt16(pos);
                    int component = ReadUInt16(pos + 2);
                    glyphs[component] = 1;
                    if ((flags & 32) == 0)
                        break;

                    pos += (flags & 1) != 0 ? 8 : 6;
                    if ((flags & 8) != 0)
                        pos += 2;
                    else if ((flags & 64) != 0)
                        pos += 4;
                    else if ((flags & 128) != 0)
                        pos += 8;
                }
            }

            private int Checksum(byte[] buffer, int offset, int length)
            {
                int sum = 0;
                int end = offset + length / 4 * 4;
                int remaining;
                for (int i = offset; i < end; i += 4)
                    sum += ReadBigEndian(buffer, i, 4);

                remaining = offset + length - end;
                if (remaining > 0)
                {
                    byte[] last = new byte[4];
                    for (int i = 0; i < remaining; i++)
                        last[i] = buffer[end + i];
                    sum += ReadBigEndian(last, 0, 4);
                }
                return sum;
            }

            private int WriteUInt16(byte[] buffer, int pos, int value)
            {
                buffer[pos++] = (byte)(value >> 8);
                buffer[pos++] = (byte)value;
                return pos;
            }

            private int WriteUInt32(byte[] buffer, int pos, int value)
            {
                buffer[pos++] = (byte)(value >> 24);
                buffer[pos++] = (byte)(value >> 16);
                buffer[pos++] = (byte)(value >> 8);
                buffer[pos++] = (byte)value;
                return pos;
            }

            private void BuildGlyfAndLoca(int[] glyphs, out byte[] glyf, out byte[] loca)
            {
                int[] sorted = (int[])glyphs.Clone();
                Array.Sort(sorted);
                int[] offsets = new int[locaCount];
                int next = 0;
                int nextGlyph = sorted[next];
                int offset = 0;
                for (int i = 0; i < locaCount; i++)
                {
                    offsets[i] = offset;
                    if (i == nextGlyph)
                    {
                        offset += GetGlyphOffset(i + 1) - GetGlyphOffset(i);
                        next++;
                        nextGlyph = next < sorted.Length ? sorted[next] : -1;
                    }
                }

                glyf = new byte[offset];
                for (int i = 0; i < sorted.Length; i++)
                {
                    int glyph = sorted[i];
                    int source = GetGlyphOffset(glyph);
                    int target = offsets[glyph];
                    int length = offsets[glyph + 1] - target;
                    Array.Copy(data, source, glyf, target, length);
                }

                if (shortLocaFormat)
                {
                    loca = new byte[offsets.Length * 2];
                    for (int i = 0; i < offsets.Length; i++)
                        WriteUInt16(loca, i * 2, offsets[i] / 2);
                    return;
                }

                loca = new byte[offsets.Length * 4];
                for (int i = 0; i < offsets.Length; i++)
                    WriteUInt32(loca, i * 4, offsets[i]);
            }

            private class FontFileCacheEntry : IComparable<FontFileCacheEntry>
            {
                internal string fontKey;
                internal FontFileParser fontFile;
                internal DateTime createdAt;
                internal DateTime lastUsedAt;

                public int CompareTo(FontFileCacheEntry rhs)
                {
                    return lastUsedAt.CompareTo(rhs.lastUsedAt);
                }
            }

            /// <summary>
            /// A slice of a byte array. If data is null, length holds an integer value.
            /// </summary>
            private struct FontDataSlice
            {
                internal byte[] data;
                internal int offset;
                internal int length;

                internal FontDataSlice(byte[] data, int offset, int length)
                {
                    this.data = data;
                    this.offset = offset;
                    this.length = length;
                }

                internal byte GetByte(int index)
                {
                    return data[index + offset];
                }

                internal void SetByte(int index, byte value)
                {
                    data[index + offset] = value;
                }

                internal byte[] ToArray()
                {
                    byte[] result = new byte[length];
                    Array.Copy(data, offset, result, 0, length);
                    return result;
                }
            }

            /// <summary>
            /// A CFF dictionary.
            /// </summary>
            private class CharStringDictionary : IFontCharStringWriter
            {
                private List<FontDataSlice> operands = new List<FontDataSlice>();
                private Dictionary<int, FontDataSlice> entries = new Dictionary<int, FontDataSlice>();

                internal CharStringDictionary(FontDataSlice dict)
                {
                    Parse(dict);
                }

                private double ParseReal(FontDataSlice value)
                {
                    StringBuilder text = new StringBuilder(value.length * 4 + 4);
                    for (int i = 0; i < value.length * 2; i++)
                    {
                        byte b = value.GetByte(i / 2);
                        char ch = NibbleChar((i % 2 == 0 ? b >> 4 : b) & 15);
                        if (ch == '?')
                            break;
                        text.Append(ch);
                        if (ch == 'e')
                            text.Append('-');
                    }
                    text.Append('\0');
                    return ChartMath.f(text.ToString());
                }

                private char NibbleChar(int nibble)
                {
                    if (nibble >= 0 && nibble <= 9)
                        return (char)(nibble + 48);
                    if (nibble == 10)
                        return '.';
                    if (nibble == 11)
                        return 'E';
                    if (nibble == 12)
                        return 'e';
                    if (nibble == 14)
                        return '-';
                    return '?';
                }

                private FontDataSlice ReadOperand(byte[] buffer, ref int pos)
                {
                    int b0 = buffer[pos++];
                    if (28 == b0)
                    {
                        b0 = buffer[pos] << 8 | buffer[pos + 1];
                        pos = pos + 2;
                        if (b0 > 32767)
                            b0 -= 65536;
                        return new FontDataSlice(null, 0, b0);
                    }
                    if (29 == b0)
                    {
                        b0 = buffer[pos] << 24 | buffer[pos + 1] << 16 | buffer[pos + 2] << 8 | buffer[pos + 3];
                        pos = pos + 4;
                        return new FontDataSlice(null, 0, b0);
                    }
                    if (30 == b0)
                    {
                        // real number
                        int start = pos;
                        int b;
                        do
                        {
                            b = buffer[pos++];
                        } while ((b & 15) != 15 && (b & 240) != 240);
                        return new FontDataSlice(buffer, start, pos - start);
                    }
                    if (b0 >= 32 && b0 <= 246)
                        return new FontDataSlice(null, 0, b0 - 139);
                    if (b0 >= 247 && b0 <= 250)
                        return new FontDataSlice(null, 0, (b0 - 247) * 256 + buffer[pos++] + 108);
                    if (b0 >= 251 && b0 <= 254)
                        return new FontDataSlice(null, 0, -(b0 - 251) * 256 - buffer[pos++] - 108);

                    // not an operand
                    pos = pos - 1;
                    return new FontDataSlice(buffer, 0, -1);
                }

                private void ReadOperands(byte[] buffer, ref int pos)
                {
                    operands.Clear();
                    while (true)
                    {
                        FontDataSlice operand = ReadOperand(buffer, ref pos);
                        if (operand.data == buffer && operand.length < 0)
                            break;
                        operands.Add(operand);
                    }
                }

                private int ReadOperator(byte[] buffer, ref int pos)
                {
                    int op = buffer[pos++];
                    if (op == 12)
                        op = op * 256 + buffer[pos++];
                    return op;
                }

                private void Parse(FontDataSlice dict)
                {
                    int pos = dict.offset;
                    while (pos < dict.offset + dict.length)
                    {
                        ReadOperands(dict.data, ref pos);
                        int op = ReadOperator(dict.data, ref pos);
                        for (int i = 0; i < operands.Count; i++)
                            entries[op + (i << 16)] = operands[i];
                    }
                }

                internal bool Contains(int key)
                {
                    return entries.ContainsKey(key);
                }

                internal int GetInt(int key)
                {
                    FontDataSlice value = entries[key];
                    if (value.data == null)
                        return value.length;
                    return (int)ParseReal(value);
                }

                internal void SetInt(int key, int value)
                {
                    entries[key] = new FontDataSlice(null, 0, value);
                }

                private void WriteOperand(List<byte> output, FontDataSlice value)
                {
                    if (value.data != null)
                    {
                        output.Add((byte)30);
                        output.AddRange(value.ToArray());
                        return;
                    }
                    output.Add((byte)29);
                    output.Add((byte)(value.length >> 24 & 255));
                    output.Add((byte)(value.length >> 16 & 255));
                    output.Add((byte)(value.length >> 8 & 255));
                    output.Add((byte)(value.length & 255));
                }

                private void WriteEntry(List<byte> output, int key)
                {
                    if (!Contains(key))
                        return;

                    for (int i = 0; Contains(key | i << 16); i++)
                        WriteOperand(output, entries[key | i << 16]);
                    if (key > 255)
                        output.Add((byte)(key >> 8 & 255));
                    output.Add((byte)(key & 255));
                }

                public void WriteTo(List<byte> output)
                {
                    // these operators must come first
                    int[] leadingKeys = new int[] { 3092, 3102 };
                    for (int i = 0; i < leadingKeys.Length; i++)
                        WriteEntry(output, leadingKeys[i]);

                    foreach (KeyValuePair<int, FontDataSlice> entry in entries)
                    {
                        if (entry.Key >> 16 == 0)
                        {
                            bool written = false;
                            for (int i = 0; i < leadingKeys.Length; i++)
                            {
                                if (entry.Key == leadingKeys[i])
                                {
                                    written = true;
                                    break;
                                }
                            }
                            if (!written)
                                WriteEntry(output, entry.Key);
                        }
                    }
                }
            }

            /// <summary>
            /// A CFF INDEX structure.
            /// </summary>
            private class CffIndex : IFontCharStringWriter
            {
                private List<FontDataSlice> items = new List<FontDataSlice>();

                internal CffIndex(byte[] buffer, int pos)
                {
                    Parse(buffer, pos);
                }

                internal CffIndex(byte[] buffer, ref int pos)
                {
                    Parse(buffer, pos);
                    pos = pos + GetSize(buffer, pos);
                }

                internal FontDataSlice GetItem(int index)
                {
                    return items[index];
                }

                internal void SetItem(int index, FontDataSlice item)
                {
                    items[index] = item;
                }

                internal void SetDict(int index, CharStringDictionary dict)
                {
                    List<byte> bytes = new List<byte>();
                    dict.WriteTo(bytes);
                    SetItem(index, new FontDataSlice(bytes.ToArray(), 0, bytes.Count));
                }

                internal int Count()
                {
                    return items.Count;
                }

                private void Parse(byte[] buffer, int pos)
                {
                    int count = ReadBigEndian(buffer, pos, 2);
                    pos += 2;
                    if (count > 0)
                    {
                        int offSize = ReadBigEndian(buffer, pos++, 1);
                        int dataStart = pos + (count + 1) * offSize - 1;
                        int prev = ReadBigEndian(buffer, pos, offSize);
                        for (int i = 0; i < count; i++)
                        {
                            int next = ReadBigEndian(buffer, pos = pos + offSize, offSize);
                            items.Add(new FontDataSlice(buffer, dataStart + prev, next - prev));
                            prev = next;
                        }
                    }
                }

                internal static int GetSize(byte[] buffer, int pos)
                {
                    int count = ReadBigEndian(buffer, pos, 2);
                    if (count == 0)
                        return 2;
                    int offSize = ReadBigEndian(buffer, pos + 2, 1);
                    return 3 + (count + 1) * offSize + ReadBigEndian(buffer, pos + 3 + count * offSize, offSize) - 1;
                }

                private void WriteOffset(List<byte> output, int value, int size)
                {
                    for (int shift = (size - 1) * 8; shift >= 0; shift -= 8)
                        output.Add((byte)(value >> shift & 255));
                }

                private void WriteUInt32(List<byte> output, int value)
                {
                    WriteOffset(output, value, 4);
                }

                private void WriteUInt16(List<byte> output, int value)
                {
                    WriteOffset(output, value, 2);
                }

                public void WriteTo(List<byte> output)
                {
                    int count = Count();
                    int lastOffset = 1;
                    for (int i = 0; i < count; i++)
                        lastOffset += GetItem(i).length;

                    output.Capacity = output.Count + (count + 2) * 4 + lastOffset;
                    WriteUInt16(output, count);
                    if (count > 0)
                    {
                        int offSize = 1;
                        while ((lastOffset = lastOffset >> 8) > 0)
                            offSize++;
                        output.Add((byte)offSize);

                        lastOffset = 1;
                        WriteOffset(output, lastOffset, offSize);
                        for (int i = 0; i < count; i++)
                            WriteOffset(output, lastOffset = lastOffset + GetItem(i).length, offSize);
                        for (int i = 0; i < count; i++)
                        {
                            FontDataSlice item = GetItem(i);
                            output.AddRange(item.ToArray());
                        }
                    }
                }
            }

            /// <summary>
            /// Collects the parts of the output CFF data.
            /// </summary>
            private class CffIndexBuilder
            {
                private int totalSize;
                private List<FontDataSlice> items = new List<FontDataSlice>();

                internal int Add(FontDataSlice item)
                {
                    items.Add(item);
                    return AdvanceOffset();
                }

                internal void Set(int index, FontDataSlice item)
                {
                    items[index] = item;
                }

                internal int AddStructure<T>(T structure) where T : IFontCharStringWriter
                {
                    List<byte> bytes = new List<byte>();
                    structure.WriteTo(bytes);
                    items.Add(new FontDataSlice(bytes.ToArray(), 0, bytes.Count));
                    return AdvanceOffset();
                }

                internal void SetStructure<T>(int index, T structure) where T : IFontCharStringWriter
                {
                    List<byte> bytes = new List<byte>();
                    structure.WriteTo(bytes);
                    items[index] = new FontDataSlice(bytes.ToArray(), 0, bytes.Count);
                }

                internal int AddIndex(byte[] buffer, ref int pos)
                {
                    FontDataSlice index = new FontDataSlice(buffer, pos, CffIndex.GetSize(buffer, pos));
                    pos = pos + index.length;
                    return Add(index);
                }

                private int AdvanceOffset()
                {
                    int offset = totalSize;
                    totalSize += items[items.Count - 1].length;
                    return offset;
                }

                internal FontDataSlice GetItem(int index)
                {
                    return items[index];
                }

                internal int GetTotalSize()
                {
                    return totalSize;
                }

                internal int Count()
                {
                    return items.Count;
                }
            }

            private struct FontTableRecord
            {
                internal int offset;
                internal int length;
                internal int checksum;
            }

            internal interface IFontCharStringWriter
            {
                void WriteTo(List<byte> output);
            }
        }

        /// <summary>
        /// A font embedded from a font file.
        /// </summary>
        private class PdfFontRef : PdfFontBase
        {
            private FontFileEntry fontFile;
            private int styleFlags;

            internal PdfFontRef(FontFileEntry fontFile, int styleFlags)
            {
                this.fontFile = fontFile;
                this.styleFlags = styleFlags;
            }

            internal override int GetFontId()
            {
                return fontFile.fontId;
            }

            internal override bool IsItalic()
            {
                return (styleFlags & 2) != 0;
            }

            internal override bool IsBold()
            {
                return (styleFlags & 1) != 0;
            }

            internal bool IsLoaded()
            {
                return fontFile != null && fontFile.fontFile.HasGlyphMap();
            }

            internal override int WriteGlyphCode(PdfTextBuilder text, char ch)
            {
                int glyph = fontFile.GetGlyphIndex(ch);
                if (0 > glyph)
                    text.AppendRaw("0000");
                else
                    text.AppendRaw(glyph.ToString("X4"));
                return glyph;
            }

            internal override int GetGlyphWidth(int glyph)
            {
                return fontFile.fontFile.GetGlyphAdvance(glyph);
            }

            internal override int WriteFontObject(PdfWriter doc)
            {
                return fontFile.WriteEmbeddedFont(doc);
            }
        }

        /// <summary>
        /// One of the standard PDF fonts.
        /// </summary>
        private class StandardPdfFont : PdfFontBase
        {
            private int fontId;
            private string baseFont;

            internal StandardPdfFont(int fontId, string fontName, int fontStyle)
            {
                this.fontId = fontId;
                baseFont = MapFontName(fontName, fontStyle);
            }

            private string MapFontName(string fontName, int fontStyle)
            {
                string str = fontName.Trim().ToLower();
                if (str.IndexOf("times") >= 0)
                    return "Times" + StyleSuffix(fontStyle, "Bold", "Italic");
                if (str.IndexOf("courier") >= 0)
                    return "Courier" + StyleSuffix(fontStyle, "Bold", "Oblique");
                if (str.IndexOf("helvetica") >= 0 || str.IndexOf("arial") >= 0)
                    return "Helvetica" + StyleSuffix(fontStyle, "Bold", "Oblique");
                if (str.IndexOf("symbol") >= 0)
                    return "Symbol";
                if (str.IndexOf("zapf") >= 0)
                    return "ZapfDingbats";
                return "Helvetica";
            }

            private string StyleSuffix(int fontStyle, string boldName, string italicName)
            {
                string s = "";
                if ((fontStyle & 1) != 0)
                    s += boldName;
                if ((fontStyle & 2) != 0)
                    s += italicName;
                if (s.Length > 0)
                    s = "-" + s;
                return s;
            }

            internal override int GetFontId()
            {
                return fontId;
            }

            internal override int WriteGlyphCode(PdfTextBuilder text, char ch)
            {
                int index;
                if (ch >= 127 && !ChartMath.yq(160, (int)ch, 255))
                {
                    // map to the Windows ANSI encoding
                    index = 0;
                    for (; index < winAnsiHighChars.Length; index++)
                    {
                        if (winAnsiHighChars[index] == ch)
                            break;
                    }
                    ch = (char)(index >= winAnsiHighChars.Length ? 0 : index + 128);
                }
                int code = ch;
                text.AppendRaw(code.ToString("X2"));
                return ch;
            }

            internal override int WriteFontObject(PdfWriter doc)
            {
                PdfTextBuilder dict = new PdfTextBuilder();
                dict.Clear().AppendToken("/Type/Font").AppendToken("/Subtype/Type1").AppendToken("/BaseFont").AppendToken("/" + baseFont)
                    .AppendToken("/Encoding").AppendToken("/WinAnsiEncoding");
                return doc.AddObject(dict.ToString());
            }
        }

        /// <summary>
        /// A font file and the glyphs used from it.
        /// </summary>
        private class FontFileEntry
        {
            internal int fontId;
            internal FontFileParser fontFile;
            private int[] usedGlyphs = new int[65536];

            internal FontFileEntry(int fontId, FontFileParser fontFile)
            {
                this.fontId = fontId;
                this.fontFile = fontFile;
                ChartMath.a<int>(usedGlyphs, -1);
            }

            internal int GetGlyphIndex(char ch)
            {
                int glyph = fontFile.GetGlyphIndex(ch);
                if (0 > glyph || glyph >= usedGlyphs.Length)
                    return -1;
                usedGlyphs[glyph] = ch;
                return glyph;
            }

            /// <summary>
            /// Embed a subset of the font based on the characters used.
            /// </summary>
            internal int WriteEmbeddedFont(PdfWriter doc)
            {
                return fontFile.WriteFontObjects(doc, usedGlyphs);
            }
        }

        /// <summary>
        /// The colour painted over a base colour to change its brightness: white that lets 1/b of
        /// the base through to brighten by b, black that lets b through to darken, or Transparent
        /// when the change is too small to show. The SVG paints use it too.
        /// </summary>
        internal static int BrightnessOverlay(double opacity)
        {
            int alphaColor = -16777216;
            if (opacity > 1d)
            {
                int alpha = (int)ChartMath.g(255d / opacity);
                if (alpha < 255)
                    alphaColor = alpha << 24 | 16777215;
            }
            else
            {
                int alpha = (int)ChartMath.g(opacity * 255d);
                if (alpha < 255)
                    alphaColor = alpha << 24;
            }
            return alphaColor;
        }

        /// <summary>
        /// A lighting table (position, brightness x 1024, ...) as the stops of an overlay over the
        /// base colour: a position, then the overlay's opacity in bits 8 to 15 and its grey level
        /// in bits 0 to 7 (255 white to brighten, 0 black to darken). At a brightness of exactly 1
        /// the overlay switches between black and white instead of blending through grey.
        /// Positions are scaled by 1024 when the last is below 800. The SVG paints use it too.
        /// </summary>
        internal static List<int> LightingStops(int[] stops)
        {
            int shift = 0;
            if (ChartMath.a(stops) >= 2 && stops[stops.Length - 2] < 800)
                shift = 10;

            List<int> points = new List<int>();
            for (int i = 0; i < stops.Length; i += 2)
            {
                int value = stops[i + 1];
                int position = stops[i] << shift;
                if (value == 1024)
                {
                    // step change
                    if (i > 1)
                    {
                        int prevValue = stops[i - 1];
                        if (prevValue > 1024)
                            AddStop(points, position, 1.001);
                        if (prevValue < 1024)
                            AddStop(points, position, 0.999);
                    }
                    if (i + 3 < stops.Length)
                    {
                        int nextValue = stops[i + 3];
                        if (nextValue > 1024)
                            AddStop(points, position + 1, 1.001);
                        if (nextValue < 1024)
                            AddStop(points, position + 1, 0.999);
                    }
                }
                else
                {
                    AddStop(points, position, value / 1024d);
                }
            }
            return points;
        }

        private static void AddStop(List<int> points, int position, double multiplier)
        {
            points.Add(position);
            int white = multiplier >= 1d ? 255 : 0;
            int level = (int)ChartMath.g((multiplier >= 1d ? 1d - 1d / multiplier : 1d - multiplier) * 255d);
            points.Add(level << 8 | white);
        }

        private abstract class PdfBrush
        {
            internal abstract void Paint(PdfWriter owner, StringBuilder output, string path, string matrix);
        }

        private class AlphaBrush : PdfBrush
        {
            private int baseColor;
            private int alphaColor;

            internal AlphaBrush(int baseColor, double opacity)
            {
                this.baseColor = baseColor;
                alphaColor = BrightnessOverlay(opacity);
            }

            internal override void Paint(PdfWriter owner, StringBuilder output, string path, string matrix)
            {
                owner.PaintWithBrush(output, path, baseColor, matrix, 0);
                if (alphaColor != -16777216)
                    owner.PaintWithBrush(output, path, alphaColor, matrix, 0);
            }
        }

        private class PenBrush : PdfBrush
        {
            private int color;
            private int dashPattern;

            internal PenBrush(int color, int dashPattern)
            {
                this.color = color;
                this.dashPattern = dashPattern;
            }

            internal override void Paint(PdfWriter owner, StringBuilder output, string path, string matrix)
            {
                owner.PaintWithBrush(output, path, color, matrix, dashPattern);
            }
        }

        private class TilingPatternBrush : PdfBrush
        {
            private string patternDict;
            private byte[] content;
            private double anchorX;
            private double anchorY;
            private int patternId;

            internal TilingPatternBrush(PdfWriter owner, int[] pixels, int width, int height, int anchorX, int anchorY)
            {
                Initialize(owner, pixels, width, height, anchorX, anchorY);
            }

            private void Initialize(PdfWriter owner, int[] pixels, int width, int height, int anchorX, int anchorY)
            {
                patternId = -1;
                int imageId = owner.AddImageObject(pixels, width);
                if (imageId == -1)
                    return;

                PdfTextBuilder dict = new PdfTextBuilder();
                dict.Clear().AppendToken("/PatternType 1").AppendToken("/PaintType 1").AppendToken("/TilingType 2")
                    .AppendToken("/Resources <</ProcSet[/PDF /Text /ImageB /ImageC]/XObject<</X0").AppendObjectRef(imageId).AppendToken(">>>>")
                    .AppendToken("/BBox[0 0").AppendRounded(owner.ToPdfWidth(width)).AppendRounded(owner.ToPdfHeight(height)).AppendChar(']')
                    .AppendToken("/XStep").AppendRounded(owner.ToPdfWidth(width)).AppendToken("/YStep").AppendRounded(owner.ToPdfHeight(height));
                patternDict = dict.ToString();
                this.anchorX = anchorX;
                this.anchorY = anchorY;

                dict.Clear().AppendChar('q').AppendRounded(owner.ToPdfWidth(width)).AppendToken("0 0").AppendRounded(owner.ToPdfHeight(height))
                    .AppendNumber(-owner.ToPdfX(0d)).AppendNumber(-owner.ToPdfY(0d)).AppendToken("cm /X0 Do Q");
                content = Encoding.UTF8.GetBytes(dict.ToString());
            }

            internal override void Paint(PdfWriter owner, StringBuilder output, string path, string matrix)
            {
                PdfTextBuilder dict;
                if (ChartMath.yq(matrix))
                {
                    if (patternId == -1)
                    {
                        dict = new PdfTextBuilder();
                        dict.AppendToken(patternDict).AppendToken("/Matrix[1 0 0 1").AppendRounded(owner.ToPdfX(anchorX)).AppendRounded(owner.ToPdfY(anchorY)).AppendChar(']');
                        patternId = owner.AddPattern(dict.ToString(), content);
                    }
                    owner.PaintWithPattern(output, path, patternId);
                    return;
                }

                string[] parts = matrix.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                double m00 = ChartMath.f(parts[0]);
                double m01 = ChartMath.f(parts[1]);
                double m10 = ChartMath.f(parts[2]);
                double m11 = ChartMath.f(parts[3]);
                double m20 = ChartMath.f(parts[4]);
                double m21 = ChartMath.f(parts[5]);
                PdfTextBuilder transformed = new PdfTextBuilder();
                transformed.AppendToken(patternDict).AppendToken("/Matrix[").AppendNumber(m00).AppendNumber(m01).AppendNumber(m10).AppendNumber(m11)
                    .AppendNumber(m20 + m00 * anchorX + m10 * anchorY).AppendNumber(m21 + m01 * anchorX + m11 * anchorY).AppendChar(']');
                owner.PaintWithPattern(output, path, owner.AddPattern(transformed.ToString(), content));
            }
        }

        private class AffineTransformBrush : PdfBrush
        {
            private string transform;
            private int brushId;

            internal AffineTransformBrush(PdfWriter owner, int brushId, double xx, double xy, double tx, double yx, double yy, double ty)
            {
                transform = InvertMatrix(owner, xx, xy, tx, yx, yy, ty);
                this.brushId = brushId;
            }

            private string InvertMatrix(PdfWriter owner, double xx, double xy, double tx, double yx, double yy, double ty)
            {
                double det = xx * yy - xy * yx;
                if (det == 0d)
                    return "";

                double m00 = yy / det;
                double m01 = -xy / det;
                double m02 = (ty * xy - tx * yy) / det;
                double m10 = -yx / det;
                double m11 = xx / det;
                double m12 = (tx * yx - ty * xx) / det;

                m01 = -m01;
                double u = m01 != 0d ? -m01 : 1e-100;
                m02 = u * owner.ToPdfY(-m02 / u);
                m10 = -m10;
                u = 1d - m11 != 0d ? 1d - m11 : 1e-100;
                m12 = u * owner.ToPdfY(m12 / u);

                PdfTextBuilder ret = new PdfTextBuilder();
                ret.AppendNumber(m00).AppendNumber(m10).AppendNumber(m01).AppendNumber(m11).AppendNumber(m02).AppendNumber(m12);
                return ret.ToString().Trim();
            }

            internal override void Paint(PdfWriter owner, StringBuilder output, string path, string matrix)
            {
                if (!ChartMath.yq(matrix))
                    matrix = matrix.Trim();
                if (ChartMath.yq(matrix))
                {
                    owner.PaintWithBrush(output, path, brushId, transform, 0);
                    return;
                }
                if (ChartMath.yq(transform))
                {
                    owner.PaintWithBrush(output, path, brushId, matrix, 0);
                    return;
                }

                string[] outer = matrix.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                double a00 = ChartMath.f(outer[0]);
                double a01 = ChartMath.f(outer[1]);
                double a10 = ChartMath.f(outer[2]);
                double a11 = ChartMath.f(outer[3]);
                double a20 = ChartMath.f(outer[4]);
                double a21 = ChartMath.f(outer[5]);

                string[] inner = transform.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                double b00 = ChartMath.f(inner[0]);
                double b01 = ChartMath.f(inner[1]);
                double b10 = ChartMath.f(inner[2]);
                double b11 = ChartMath.f(inner[3]);
                double b20 = ChartMath.f(inner[4]);
                double b21 = ChartMath.f(inner[5]);

                double t00 = a00 * b00 + a10 * b01;
                double t10 = a00 * b10 + a10 * b11;
                double t20 = a00 * b20 + a10 * b21 + a20;
                double t01 = a01 * b00 + a11 * b01;
                double t11 = a01 * b10 + a11 * b11;
                double t21 = a01 * b20 + a11 * b21 + a21;

                PdfTextBuilder combined = new PdfTextBuilder();
                combined.AppendNumber(t00).AppendNumber(t01).AppendNumber(t10).AppendNumber(t11).AppendNumber(t20).AppendNumber(t21);
                owner.PaintWithBrush(output, path, brushId, combined.ToString(), 0);
            }
        }

        private abstract class ShadingPatternBase : PdfBrush
        {
            protected string shadingDictionary;
            protected string secondaryShadingDictionary;
            protected string alphaDictionary;
            private int shadingPatternId;
            private int maskPatternId;

            internal ShadingPatternBase()
            {
                shadingDictionary = "";
                secondaryShadingDictionary = "";
                alphaDictionary = "";
                shadingPatternId = -1;
                maskPatternId = -1;
            }

            internal override void Paint(PdfWriter owner, StringBuilder output, string path, string matrix)
            {
                if (ChartMath.yq(matrix))
                {
                    if (!ChartMath.yq(alphaDictionary))
                    {
                        path = alphaDictionary + path;
                    }
                    else if (!ChartMath.yq(secondaryShadingDictionary))
                    {
                        if (maskPatternId == -1)
                            maskPatternId = owner.AddPattern(secondaryShadingDictionary);
                        path = CreateSoftMask(owner, path, maskPatternId) + path;
                    }
                    if (shadingPatternId == -1)
                        shadingPatternId = owner.AddPattern(shadingDictionary);
                    owner.PaintWithPattern(output, path, shadingPatternId);
                    return;
                }

                string pattern;
                if (!ChartMath.yq(alphaDictionary))
                {
                    path = alphaDictionary + path;
                }
                else if (!ChartMath.yq(secondaryShadingDictionary))
                {
                    string maskPattern = secondaryShadingDictionary + "/Matrix[" + matrix + "]";
                    path = CreateSoftMask(owner, path, owner.AddPattern(maskPattern)) + path;
                }
                pattern = shadingDictionary + "/Matrix[" + matrix + "]";
                owner.PaintWithPattern(output, path, owner.AddPattern(pattern));
            }

            private string CreateSoftMask(PdfWriter owner, string path, int patternId)
            {
                PdfTextBuilder dict = new PdfTextBuilder();
                dict.Clear().AppendToken("/Subtype/Form").AppendToken("/Resources 1 0 R").AppendToken("/BBox[")
                    .AppendRounded(owner.ToPdfX(owner.GetWidth())).AppendRounded(owner.ToPdfY(owner.GetHeight())).AppendRounded(owner.ToPdfX(0d)).AppendRounded(owner.ToPdfY(0d))
                    .AppendToken("]").AppendToken("/Group<</S/Transparency/CS/DeviceGray/I true>>");
                string formDict = dict.ToString();

                dict.Clear().AppendToken("0 J").AppendNumber(owner.ToPdfWidth(1d)).AppendChar('w')
                    .AppendToken("/Pattern cs").AppendToken("/P" + patternId.ToString()).AppendToken("scn")
                    .AppendToken("/Pattern CS").AppendToken("/P" + patternId.ToString()).AppendToken("SCN")
                    .AppendToken(path).AppendToken("B*");
                int formId = owner.AddObject(formDict, dict.ToString());

                dict.Clear().AppendToken("/SMask<</S/Luminosity/G").AppendObjectRef(formId).AppendToken(">>");
                int stateId = owner.AddExtGState(dict.ToString());
                return dict.Clear().AppendToken("/G" + stateId.ToString()).AppendToken("gs").ToString();
            }
        }

        private class AxialShadingBase : ShadingPatternBase
        {
            protected int[] colorStops;
            protected double x0;
            protected double y0;
            protected double x1;
            protected double y1;

            internal override void Paint(PdfWriter owner, StringBuilder output, string path, string matrix)
            {
                if (ChartMath.yq(shadingDictionary))
                {
                    double startX = owner.ToPdfX(x0);
                    double startY = owner.ToPdfY(y0);
                    double endX = owner.ToPdfX(x1);
                    double endY = owner.ToPdfY(y1);
                    PdfTextBuilder dict = new PdfTextBuilder();
                    dict.Clear().AppendToken("/ShadingType 2").AppendToken("/Coords[").AppendRounded(startX).AppendRounded(startY).AppendRounded(endX).AppendRounded(endY)
                        .AppendToken("]").AppendToken("/Extend[true true]");
                    if (colorStops.Length < 4)
                        dict.AppendToken("/ColorSpace/DeviceGray").AppendToken("/Function").AppendObjectRef(colorStops[1]);
                    else
                        dict.AppendToken("/ColorSpace/DeviceRGB").AppendToken("/Function[").AppendObjectRef(colorStops[1]).AppendObjectRef(colorStops[2]).AppendObjectRef(colorStops[3]).AppendChar(']');
                    int shadingId = owner.AddObject(dict.ToString());
                    dict.Clear().AppendToken("/PatternType 2").AppendToken("/Shading").AppendObjectRef(shadingId);
                    shadingDictionary = dict.ToString();

                    int alpha = colorStops[0];
                    if (alpha < 0)
                        alphaDictionary = owner.GetAlphaState(-alpha, true, true);
                    if (alpha > 0)
                    {
                        dict.Clear().AppendToken("/ShadingType 2").AppendToken("/Coords[").AppendRounded(startX).AppendRounded(startY).AppendRounded(endX).AppendRounded(endY)
                            .AppendToken("]").AppendToken("/ColorSpace/DeviceGray").AppendToken("/Extend[true true]").AppendToken("/Function").AppendObjectRef(alpha);
                        shadingId = owner.AddObject(dict.ToString());
                        dict.Clear().AppendToken("/PatternType 2").AppendToken("/Shading").AppendObjectRef(shadingId);
                        secondaryShadingDictionary = dict.ToString();
                    }
                }
                base.Paint(owner, output, path, matrix);
            }
        }

        private class LinearGradientBrush : AxialShadingBase
        {
            internal LinearGradientBrush(PdfWriter owner, double x0, double y0, double x1, double y1, int[] stops, bool flag)
            {
                this.x0 = x0 + 0.5;
                this.y0 = y0 + 0.5;
                this.x1 = x1 + 0.5;
                this.y1 = y1 + 0.5;
                colorStops = BuildColorFunctions(owner, stops);
            }

            /// <summary>
            /// Returns the alpha function (or negative constant alpha) followed by the red, green and blue functions.
            /// </summary>
            internal static int[] BuildColorFunctions(PdfWriter owner, int[] stops)
            {
                int[] functions = new int[4];
                int identityFunction;
                PdfTextBuilder dict;
                bool sameAlpha;
                int lastPos;
                double factor;
                string header;

                if (stops.Length <= 4)
                {
                    int startColor = stops[1];
                    int endColor = stops[3];
                    if (endColor == -16777216)
                        endColor |= startColor & 16777215;
                    if (startColor == -16777216)
                        startColor |= endColor & 16777215;

                    functions[1] = CreateChannelFunction(owner, startColor, endColor, 16);
                    functions[2] = CreateChannelFunction(owner, startColor, endColor, 8);
                    functions[3] = CreateChannelFunction(owner, startColor, endColor, 0);
                    if ((startColor & 0xFF000000L) == (endColor & 0xFF000000L))
                        functions[0] = -(startColor >> 24 & 255);
                    else
                        functions[0] = CreateChannelFunction(owner, startColor, endColor, 24);
                    return functions;
                }

                // stitching function made of linear segments
                identityFunction = owner.AddSampledFunction(new byte[] { 0, 255 });
                dict = new PdfTextBuilder();
                sameAlpha = true;
                dict.AppendToken("/FunctionType 3/Domain[0 1]/Functions[");
                for (int i = 2; i < stops.Length; i += 2)
                {
                    sameAlpha = sameAlpha && (stops[i - 1] & 0xFF000000L) == (stops[i + 1] & 0xFF000000L);
                    dict.AppendObjectRef(identityFunction);
                }
                dict.AppendToken("]");

                lastPos = stops[stops.Length - 2];
                factor = lastPos <= 0 ? 0.00390625 : 1d / lastPos;
                dict.AppendToken("/Bounds[");
                for (int i = 2; i < stops.Length - 2; i += 2)
                    dict.AppendNumber(stops[i] * factor);
                dict.AppendToken("]");

                header = dict.ToString();
                functions[1] = owner.AddObject(header + BuildEncodeArray(dict, stops, 16));
                functions[2] = owner.AddObject(header + BuildEncodeArray(dict, stops, 8));
                functions[3] = owner.AddObject(header + BuildEncodeArray(dict, stops, 0));
                if (sameAlpha)
                    functions[0] = -(stops[1] >> 24 & 255);
                else
                    functions[0] = owner.AddObject(header + BuildEncodeArray(dict, stops, 24));
                return functions;
            }

            private static int CreateChannelFunction(PdfWriter owner, int startColor, int endColor, int shift)
            {
                byte[] samples = new byte[] { (byte)(startColor >> shift & 255), (byte)(endColor >> shift & 255) };
                if (shift == 24)
                {
                    samples[0] = (byte)(255 - samples[0]);
                    samples[1] = (byte)(255 - samples[1]);
                }
                return owner.AddSampledFunction(samples);
            }

            internal static string BuildEncodeArray(PdfTextBuilder dict, int[] stops, int shift)
            {
                dict.Clear().AppendToken("/Encode[");
                for (int i = 2; i < stops.Length; i += 2)
                {
                    int startColor = stops[i - 1];
                    int endColor = stops[i + 1];
                    if (endColor == -16777216)
                        endColor |= startColor & 16777215;
                    if (startColor == -16777216)
                        startColor |= endColor & 16777215;
                    int start = startColor >> shift & 255;
                    int end = endColor >> shift & 255;
                    if (shift == 24)
                    {
                        start = 255 - start;
                        end = 255 - end;
                    }
                    dict.AppendNumber(start / 255d).AppendNumber(end / 255d);
                }
                return dict.AppendToken("]").ToString();
            }
        }

        private class RadialShadingBase : ShadingPatternBase
        {
            protected double startX;
            protected double startY;
            protected double radius;
            protected double scaleY;
            protected int[] colorStopsRadial;

            internal override void Paint(PdfWriter owner, StringBuilder output, string path, string matrix)
            {
                if (ChartMath.yq(shadingDictionary))
                {
                    double cx = owner.ToPdfX(startX);
                    double cy = owner.ToPdfY(startY) / scaleY;
                    double r = owner.ToPdfWidth(radius);
                    PdfTextBuilder dict = new PdfTextBuilder();
                    dict.Clear().AppendToken("/ShadingType 3").AppendToken("/Coords[").AppendRounded(cx).AppendNumber(cy).AppendIntValue(0)
                        .AppendRounded(cx).AppendNumber(cy).AppendRounded(r).AppendChar(']').AppendToken("/Extend[true true]");
                    if (colorStopsRadial.Length < 4)
                        dict.AppendToken("/ColorSpace/DeviceGray").AppendToken("/Function").AppendObjectRef(colorStopsRadial[1]);
                    else
                        dict.AppendToken("/ColorSpace/DeviceRGB").AppendToken("/Function[").AppendObjectRef(colorStopsRadial[1]).AppendObjectRef(colorStopsRadial[2]).AppendObjectRef(colorStopsRadial[3]).AppendChar(']');
                    int shadingId = owner.AddObject(dict.ToString());
                    dict.Clear().AppendToken("/PatternType 2").AppendToken("/Shading").AppendObjectRef(shadingId).AppendToken("/Matrix[1 0 0").AppendNumber(scaleY).AppendToken("0 0]");
                    shadingDictionary = dict.ToString();

                    int alpha = colorStopsRadial[0];
                    if (alpha < 0)
                        alphaDictionary = owner.GetAlphaState(-alpha, true, true);
                    if (alpha > 0)
                    {
                        dict.Clear().AppendToken("/ShadingType 3").AppendToken("/Coords[").AppendRounded(cx).AppendNumber(cy).AppendIntValue(0)
                            .AppendRounded(cx).AppendNumber(cy).AppendRounded(r).AppendChar(']').AppendToken("/ColorSpace/DeviceGray")
                            .AppendToken("/Extend[true true]").AppendToken("/Function").AppendObjectRef(alpha);
                        shadingId = owner.AddObject(dict.ToString());
                        dict.Clear().AppendToken("/PatternType 2").AppendToken("/Shading").AppendObjectRef(shadingId).AppendToken("/Matrix[1 0 0").AppendNumber(scaleY).AppendToken("0 0]");
                        secondaryShadingDictionary = dict.ToString();
                    }
                }
                base.Paint(owner, output, path, matrix);
            }
        }

        private class RadialGradientBrush : RadialShadingBase
        {
            internal RadialGradientBrush(PdfWriter owner, int[] stops, int cx, int cy, int radiusX, int radiusY, bool flag)
            {
                startX = cx;
                startY = cy;
                radius = radiusX;
                scaleY = radiusY / Math.Max(0.0001, radiusX);
                colorStopsRadial = LinearGradientBrush.BuildColorFunctions(owner, stops);
            }
        }

        private class MultiStopLinearBrush : AxialShadingBase
        {
            private int baseColor;

            internal MultiStopLinearBrush(PdfWriter owner, int[] stops, int baseColor, double x0, double y0, double x1, double y1, bool flag)
            {
                Initialize(BuildStitchedFunctions(owner, stops), baseColor, x0, y0, x1, y1, flag);
            }

            internal MultiStopLinearBrush(int[] functions, int baseColor, double x0, double y0, double x1, double y1, bool flag)
            {
                Initialize(functions, baseColor, x0, y0, x1, y1, flag);
            }

            private void Initialize(int[] functions, int baseColor, double x0, double y0, double x1, double y1, bool flag)
            {
                this.x0 = x0;
                this.y0 = y0;
                this.x1 = x1;
                this.y1 = y1;
                this.baseColor = baseColor;
                colorStops = functions;
            }

            internal static int[] BuildStitchedFunctions(PdfWriter owner, int[] stops)
            {
                int[] functions = new int[2];
                List<int> points = LightingStops(stops);
                int identityFunction;
                PdfTextBuilder dict;
                int lastPos;
                double factor;
                string header;
                int[] pointArray;

                if (points.Count <= 4)
                {
                    int first = points[1];
                    int second = points[3];
                    byte[] lowBytes = new byte[] { (byte)(first & 255), (byte)(second & 255) };
                    functions[1] = owner.AddSampledFunction(lowBytes);
                    byte[] highBytes = new byte[] { (byte)(first >> 8 & 255), (byte)(second >> 8 & 255) };
                    functions[0] = owner.AddSampledFunction(highBytes);
                    return functions;
                }

                identityFunction = owner.AddSampledFunction(new byte[] { 0, 255 });
                dict = new PdfTextBuilder();
                dict.AppendToken("/FunctionType 3/Domain[0 1]/Functions[");
                for (int i = 2; i < points.Count; i += 2)
                    dict.AppendObjectRef(identityFunction);
                dict.AppendChar(']');

                lastPos = points[points.Count - 2];
                factor = lastPos <= 0 ? 0.00390625 : 1d / lastPos;
                dict.AppendToken("/Bounds[");
                for (int i = 2; i < points.Count - 2; i += 2)
                    dict.AppendNumber(points[i] * factor);
                dict.AppendChar(']');

                header = dict.ToString();
                pointArray = points.ToArray();
                functions[0] = owner.AddObject(header + LinearGradientBrush.BuildEncodeArray(dict, pointArray, 8));
                functions[1] = owner.AddObject(header + LinearGradientBrush.BuildEncodeArray(dict, pointArray, 0));
                return functions;
            }

            internal override void Paint(PdfWriter owner, StringBuilder output, string path, string matrix)
            {
                owner.PaintWithBrush(output, path, baseColor, matrix, 0);
                base.Paint(owner, output, path, matrix);
            }
        }

        private class MultiStopRadialBrush : RadialShadingBase
        {
            private int baseColor;

            internal MultiStopRadialBrush(PdfWriter owner, int[] stops, int baseColor, int cx, int cy, int radiusX, int radiusY)
            {
                startX = cx;
                startY = cy;
                radius = radiusX;
                scaleY = radiusY / Math.Max(0.0001, radiusX);
                this.baseColor = baseColor;
                colorStopsRadial = MultiStopLinearBrush.BuildStitchedFunctions(owner, stops);
            }

            internal override void Paint(PdfWriter owner, StringBuilder output, string path, string matrix)
            {
                owner.PaintWithBrush(output, path, baseColor, matrix, 0);
                base.Paint(owner, output, path, matrix);
            }
        }

        /// <summary>
        /// Paints the two sides of a split line with different colors.
        /// </summary>
        private class ClipBrush : PdfBrush
        {
            private bool horizontal;
            private int split;
            private int farColor;
            private int nearColor;
            private string farClip;
            private string nearClip;

            internal ClipBrush(bool horizontal, int split, int farColor, int nearColor)
            {
                this.horizontal = horizontal;
                this.split = split;
                this.farColor = farColor;
                this.nearColor = nearColor;
            }

            internal override void Paint(PdfWriter owner, StringBuilder output, string path, string matrix)
            {
                if (ChartMath.yq(farClip))
                {
                    int width = owner.GetWidth();
                    int height = owner.GetHeight();
                    PdfTextBuilder clip = new PdfTextBuilder();
                    if (horizontal)
                        clip.Clear().AppendNumber(owner.ToPdfX(0d)).AppendNumber(owner.ToPdfY(split)).AppendNumber(owner.ToPdfWidth(width)).AppendNumber(owner.ToPdfHeight(split)).AppendToken("re W n");
                    else
                        clip.Clear().AppendNumber(owner.ToPdfX(0d)).AppendNumber(owner.ToPdfY(height)).AppendNumber(owner.ToPdfWidth(split)).AppendNumber(owner.ToPdfHeight(height)).AppendToken("re W n");
                    nearClip = clip.ToString();

                    if (horizontal)
                        clip.Clear().AppendNumber(owner.ToPdfX(0d)).AppendNumber(owner.ToPdfY(height)).AppendNumber(owner.ToPdfWidth(width)).AppendNumber(owner.ToPdfHeight(Math.Max(0, height - split))).AppendToken("re W n");
                    else
                        clip.Clear().AppendNumber(owner.ToPdfX(split)).AppendNumber(owner.ToPdfY(height)).AppendNumber(owner.ToPdfWidth(Math.Max(0, width - split))).AppendNumber(owner.ToPdfHeight(height)).AppendToken("re W n");
                    farClip = clip.ToString();
                }
                owner.PaintWithBrush(output, farClip + path, farColor, matrix, 0);
                owner.PaintWithBrush(output, nearClip + path, nearColor, matrix, 0);
            }
        }

        private class ColorFillBrush : PdfBrush
        {
            private int color;

            internal ColorFillBrush(int color, int unused)
            {
                this.color = color;
            }

            internal override void Paint(PdfWriter owner, StringBuilder output, string path, string matrix)
            {
                owner.PaintWithBrush(output, path, color, matrix, 0);
            }
        }

        private abstract class PathSegment
        {
            internal double startX;
            internal double startY;
            internal double endX;
            internal double endY;
            internal int lineId;

            internal abstract void AppendSegment(PdfWriter owner, PdfTextBuilder output);

            internal PathSegment(double startX, double startY, double endX, double endY, int lineId)
            {
                this.startX = startX;
                this.startY = startY;
                this.endX = endX;
                this.endY = endY;
                this.lineId = lineId;
            }

            internal bool IsDegenerate()
            {
                return ChartMath.g(startX * 1000d) == ChartMath.g(endX * 1000d) && ChartMath.g(startY * 1000d) == ChartMath.g(endY * 1000d);
            }

            internal void AppendMoveIfNeeded(PdfWriter owner, PdfTextBuilder output, double currentX, double currentY)
            {
                if (currentX == 1.7e+308 || currentY == 1.7e+308 || Math.Abs(startX - currentX) > 1e-05 || Math.Abs(startY - currentY) > 1e-05)
                    output.AppendRounded(owner.ToPdfX(startX)).AppendRounded(owner.ToPdfY(startY)).AppendToken("m");
                AppendSegment(owner, output);
            }

            internal void StrokeSegment(PdfWriter owner)
            {
                PdfTextBuilder path = new PdfTextBuilder();
                path.AppendToken("0 J");
                AppendMoveIfNeeded(owner, path, 1.7e+308, 1.7e+308);
                owner.AddContent(owner.BuildPaintOps(path.ToString(), lineId, -16777216));
            }
        }

        private class LineSegment : PathSegment
        {
            internal LineSegment(double startX, double startY, double endX, double endY, int lineId)
                : base(startX, startY, endX, endY, lineId)
            {
            }

            internal override void AppendSegment(PdfWriter owner, PdfTextBuilder output)
            {
                if (!IsDegenerate())
                    output.AppendRounded(owner.ToPdfX(endX)).AppendRounded(owner.ToPdfY(endY)).AppendChar('l');
            }
        }

        private class CurveSegment : PathSegment
        {
            private double centerX;
            private double centerY;
            private double radiusX;
            private double radiusY;
            private double startAngle;
            private double endAngle;
            private bool reversed;

            internal CurveSegment(double centerX, double centerY, double radiusX, double radiusY, double startAngle, double endAngle,
                double startX, double startY, double endX, double endY, int lineId, bool reversed)
                : base(startX, startY, endX, endY, lineId)
            {
                this.centerX = centerX;
                this.centerY = centerY;
                this.radiusX = radiusX;
                this.radiusY = radiusY;
                this.startAngle = startAngle;
                this.endAngle = endAngle;
                this.reversed = reversed;
            }

            // Returns (cos, -sin, (4-cos)/3, (1-cos)(3-cos)/(3 * -sin)) of the angle
            private void ComputeArcControl(double angle, out double cos, out double negSin, out double controlX, out double controlY)
            {
                double rad = ChartMath.k(angle);
                cos = Math.Cos(rad);
                negSin = -Math.Sin(rad);
                controlX = (4d - cos) / 3d;
                controlY = (1d - cos) * (3d - cos) / (3d * negSin);
            }

            internal override void AppendSegment(PdfWriter owner, PdfTextBuilder output)
            {
                double cx = owner.ToPdfX(centerX);
                double cy = owner.ToPdfY(centerY);
                double rx = owner.ToPdfWidth(radiusX);
                double ry = owner.ToPdfHeight(radiusY);
                startAngle = ChartMath.c(startAngle, 360d);
                endAngle = ChartMath.c(endAngle, 360d);
                double span = ChartMath.c(endAngle - startAngle, 360d);
                if (rx == 0d && ry == 0d || span == 0d)
                {
                    output.AppendRounded(owner.ToPdfX(endX)).AppendRounded(owner.ToPdfY(endY)).AppendChar('l');
                    return;
                }

                // approximate the arc with bezier curves of at most 35 degrees each
                List<double> points = new List<double>();
                double done = 0d;
                do
                {
                    double step = span - done < 35d ? span - done : 30d;
                    double p0x, p0y, c1x, c1y;
                    ComputeArcControl(step / 2d, out p0x, out p0y, out c1x, out c1y);
                    double c2x = c1x;
                    double c2y = -c1y;
                    double p3x = p0x;
                    double p3y = -p0y;

                    double rad = ChartMath.k(startAngle + done + step / 2d);
                    double cos = Math.Cos(rad);
                    double sin = Math.Sin(rad);
                    double rotated = p0x * cos - p0y * sin;
                    double rotatedY = p0x * sin + p0y * cos;
                    p0x = rotated;
                    p0y = rotatedY;
                    rotated = c1x * cos - c1y * sin;
                    rotatedY = c1x * sin + c1y * cos;
                    c1x = rotated;
                    c1y = rotatedY;
                    rotated = c2x * cos - c2y * sin;
                    rotatedY = c2x * sin + c2y * cos;
                    c2x = rotated;
                    c2y = rotatedY;
                    rotated = p3x * cos - p3y * sin;
                    rotatedY = p3x * sin + p3y * cos;
                    p3x = rotated;
                    p3y = rotatedY;

                    ChartMath.a<double>(ref p0x, ref p0y);
                    ChartMath.a<double>(ref c1x, ref c1y);
                    ChartMath.a<double>(ref c2x, ref c2y);
                    ChartMath.a<double>(ref p3x, ref p3y);

                    // ellipse scaling
                    p0x = cx + rx * p0x;
                    p0y = cy + ry * p0y;
                    c1x = cx + rx * c1x;
                    c1y = cy + ry * c1y;
                    c2x = cx + rx * c2x;
                    c2y = cy + ry * c2y;
                    p3x = cx + rx * p3x;
                    p3y = cy + ry * p3y;

                    if (reversed)
                    {
                        ChartMath.a<double>(ref p0x, ref p0y);
                        ChartMath.a<double>(ref c1x, ref c1y);
                        ChartMath.a<double>(ref c2x, ref c2y);
                        ChartMath.a<double>(ref p3x, ref p3y);
                    }

                    points.Add(p0x);
                    points.Add(p0y);
                    points.Add(c1x);
                    points.Add(c1y);
                    points.Add(c2x);
                    points.Add(c2y);
                    points.Add(p3x);
                    points.Add(p3y);
                    done += step;
                } while (span - done >= 2.5);

                if (reversed)
                    points.Reverse();
                for (int i = 2; i < points.Count; i += 8)
                {
                    output.AppendRounded(points[i]).AppendRounded(points[i + 1])
                        .AppendRounded(points[i + 2]).AppendRounded(points[i + 3])
                        .AppendRounded(points[i + 4]).AppendRounded(points[i + 5]).AppendChar('c');
                }
            }
        }

        /// <summary>
        /// Builds a path out of line and arc segments, each of which may have its own color.
        /// </summary>
        internal class PathBuilder
        {
            private bool uniformColor;
            private int strokeColor;
            private List<PathSegment> segments = new List<PathSegment>();

            internal void Reset()
            {
                segments.Clear();
            }

            private void TrackColor(int color)
            {
                if (segments.Count == 0)
                {
                    strokeColor = color;
                    uniformColor = true;
                }
                uniformColor = uniformColor && strokeColor == color;
            }

            internal void AddLine(double x0, double y0, double x1, double y1, int color, bool unused)
            {
                x0 += 0.5;
                y0 += 0.5;
                x1 += 0.5;
                y1 += 0.5;
                TrackColor(color);
                segments.Add(new LineSegment(x0, y0, x1, y1, color));
            }

            internal void AddArc(double cx, double cy, double radiusX, double radiusY, double x0, double y0, double x1, double y1, int color)
            {
                cx += 0.5;
                cy += 0.5;
                x0 += 0.5;
                y0 += 0.5;
                x1 += 0.5;
                y1 += 0.5;
                TrackColor(color);
                segments.Add(new CurveSegment(cx, cy, radiusX, radiusY, ChartMath.g(x0 - cx, cy - y0), ChartMath.g(x1 - cx, cy - y1), x0, y0, x1, y1, color, false));
            }

            internal void AddArc(double cx, double cy, double radiusX, double radiusY, double startAngle, double endAngle,
                double x0, double y0, double x1, double y1, int color, bool reversed)
            {
                cx += 0.5;
                cy += 0.5;
                x0 += 0.5;
                y0 += 0.5;
                x1 += 0.5;
                y1 += 0.5;
                TrackColor(color);
                segments.Add(new CurveSegment(cx, cy, radiusX, radiusY, startAngle, endAngle,
                    reversed ? x1 : x0, reversed ? y1 : y0, reversed ? x0 : x1, reversed ? y0 : y1, color, reversed));
            }

            internal void WritePath(PdfWriter owner, PdfTextBuilder output, bool close)
            {
                output.AppendToken("0 J");
                double lastX = 1.7e+308;
                double lastY = 1.7e+308;
                for (int i = 0; i < segments.Count; i++)
                {
                    PathSegment segment = segments[i];
                    segment.AppendMoveIfNeeded(owner, output, lastX, lastY);
                    lastX = segment.endX;
                    lastY = segment.endY;
                }
                if (close || ChartMath.g(lastX * 1000d) == ChartMath.g(segments[0].startX * 1000d) && ChartMath.g(lastY * 1000d) == ChartMath.g(segments[0].startY * 1000d))
                    output.AppendToken("h");
            }

            internal long PaintPath(PdfWriter owner, int fillColor, bool omitMatchingStroke, bool fillOnly)
            {
                if (segments.Count <= 0)
                    return -1L;

                if (fillColor != -16777216 || uniformColor)
                {
                    PdfTextBuilder path = new PdfTextBuilder();
                    WritePath(owner, path, !(fillColor == -16777216));
                    int stroke = uniformColor && !fillOnly && (strokeColor != fillColor || !omitMatchingStroke) ? strokeColor : -16777216;
                    owner.AddContent(owner.BuildPaintOps(path.ToString(), stroke, fillColor));
                }

                // segments of different colors are stroked one by one
                if (!(uniformColor | fillOnly))
                {
                    for (int i = 0; i < segments.Count; i++)
                        segments[i].StrokeSegment(owner);
                }
                return 0L;
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct FontLookupContext
        {
            public PdfWriter owner;
            public int fontFlags;
            public int fontName;
        }
    }
}
