/*
 * Renders a label into a pixel buffer. It measures the text, sizes a bitmap from the bounds plus
 * margins, draws the text white on black, and reads the pixels back as one byte per pixel, or
 * three for ClearType. Reading first saves the bitmap to a BMP stream and decodes it, falling back
 * to per-pixel reads. TrimMargins then crops the result to the inked area and adjusts Top and
 * Left.
 */
namespace ChartDirector.Internal
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Drawing.Text;
    using System.IO;

    class TextBitmap : ImageBuffer
    {
        /// <summary>
        /// The same stream is reused for every decode; Seek rewinds it rather than allocating a new
        /// one.
        /// </summary>
        private System.IO.MemoryStream bmpStream = new System.IO.MemoryStream();
        private BmpDecoder bmpDecoder = new BmpDecoder();

        internal TextBitmap(WindowsFontEngine engine, string text, int leftMargin, int ascent, int shiftX, int renderMode)
        {
            Options = engine;
            TextRenderingHint hint = ToRenderingHint(renderMode);
            System.Drawing.RectangleF bounds = TextMeasurer.MeasureText(engine.NativeFont, text, hint);
            this.TextWidth = bounds.Width;
            OffsetX = -shiftX;
            Left = FontEngine.UseHinting ? 0 : -leftMargin;
            this.Top = ascent + (int)ChartMath.g(bounds.Y);
            // Leaves a right margin of at least half the ascent and adds at least one extra row.
            // With ascent 16, that means at least 8 columns and exactly 2 rows.
            PixelWidth = (int)ChartMath.g(bounds.X + bounds.Width + System.Math.Max(bounds.X, ascent / 2));
            PixelHeight = (int)ChartMath.g(bounds.Y + bounds.Height) + System.Math.Max(1, ascent / 8);
            if (FontEngine.UseSubpixelRendering)
            {
                // With subpixel rendering, TextWidth comes from the scaled-up measurement, and
                // OffsetY keeps half its difference from the direct width.
                TextWidth = TextMeasurer.MeasureTextWidth(engine.NativeFont, text, hint);
                OffsetY = (TextWidth - bounds.Width) / 2;
            }
            Pixels = null;
            // Channels starts as renderMode; TrimMargins may later set it to 1.
            Channels = renderMode;
            // A zero-sized bitmap is never created. Pixels then stays null, and TrimMargins zeroes
            // the geometry.
            if (PixelWidth > 0 && PixelHeight > 0)
            {
                Bitmap bitmap = new Bitmap(PixelWidth, PixelHeight);
                bitmap.SetResolution(96, 96);
                Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
                graphics.TextRenderingHint = hint;
                // White ink on a black background means a zero byte is an uninked pixel, which is
                // what TrimMargins crops on.
                graphics.Clear(Color.Black);
                graphics.TextContrast = 0;
                System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(Color.White);
                graphics.DrawString(text + "\n", engine.NativeFont, brush, 0, 0, TextMeasurer.DefaultStringFormat);
                Pixels = DecodePixels(bitmap, graphics.TextRenderingHint);
                if (Pixels == null)
                {
                    Pixels = ReadPixels(bitmap, graphics.TextRenderingHint);
                }
                brush.Dispose();
                graphics.Dispose();
                bitmap.Dispose();
            }
            TrimMargins();
        }

        private byte[] DecodePixels(Bitmap bitmap, TextRenderingHint hint)
        {
            bmpStream.Seek(0, System.IO.SeekOrigin.Begin);
            bitmap.Save(bmpStream, ImageFormat.Bmp);
            // If the decoder rejects the stream, returning null sends the caller to ReadPixels.
            if (!bmpDecoder.Decode(bmpStream.GetBuffer(), true))
            {
                return null;
            }
            int width = bmpDecoder.GetWidth();
            int height = bmpDecoder.GetHeight();
            int[] colors = bmpDecoder.GetPixels();
            int channels = ((hint == TextRenderingHint.ClearTypeGridFit) ? 3 : 1);
            byte[] result = new byte[width * height * channels];
            for (int row=0;row<height;row++) {
                int source = row * width;
                int target = source * channels;
                for (int col=0;col<width;source++,target+=channels,col++) {
                    // Three channels take the bytes at shifts 16, 8 and 0 of each packed color.
                    // One channel keeps only the lowest byte, matching ReadPixels' use of B.
                    if (3 == channels) {
                        int color = colors[source];
                        result[target] = (byte)(color >> 16);
                        result[target + 1] = (byte)(color >> 8);
                        result[target + 2] = (byte)color;
                    } else {
                        result[target] = (byte)colors[source];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads through GetPixel into the same layout as DecodePixels: R, G, B for ClearType,
        /// otherwise B alone.
        /// </summary>
        private byte[] ReadPixels(Bitmap bitmap, TextRenderingHint hint)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            int channels = (hint == TextRenderingHint.ClearTypeGridFit) ? 3 : 1;
            byte[] result = new byte[width * height * channels];
            for (int row = 0; row < height; row++)
            {
                int target = row * width * channels;
                for (int col = 0; col < width; col++, target += channels)
                {
                    if (3 == channels)
                    {
                        Color color = bitmap.GetPixel(col, row);
                        result[target] = color.R;
                        result[target + 1] = color.G;
                        result[target + 2] = color.B;
                    }
                    else
                    {
                        result[target] = bitmap.GetPixel(col, row).B;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Mode 1 maps to grayscale antialiasing, modes 4 and 5 to ClearType, and anything else to
        /// one bit per pixel. Only ClearType produces three channels.
        /// </summary>
        private TextRenderingHint ToRenderingHint(int renderMode)
        {
            if (renderMode == 1)
            {
                return TextRenderingHint.AntiAliasGridFit;
            }
            if (renderMode == 4 || renderMode == 5)
            {
                return TextRenderingHint.ClearTypeGridFit;
            }
            return TextRenderingHint.SingleBitPerPixelGridFit;
        }
    }
}
