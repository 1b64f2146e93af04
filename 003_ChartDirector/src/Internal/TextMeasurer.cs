/*
 * Measures label text with GDI+ on a throwaway 1×1 bitmap at 96 dpi; both branches of MeasureText
 * end in MeasureTextBitmap. MeasureTextWidth measures at a large pixel size and scales the result
 * down.
 */
namespace ChartDirector.Internal
{
    using System.Drawing;
    using System.Drawing.Text;

    class TextMeasurer
    {
        internal static System.Drawing.RectangleF MeasureText(Font font, string text, TextRenderingHint hint)
        {
            return FontEngine.UseHinting ? MeasureTextHinted(font, text, hint) : MeasureTextBitmap(font, text, hint);
        }

        /// <summary>
        /// Shared by measurement and by TextBitmap's drawing. FitBlackBox lets glyph parts overhang
        /// the layout box.
        /// </summary>
        internal static StringFormat DefaultStringFormat = new StringFormat(StringFormatFlags.FitBlackBox);

        internal static System.Drawing.RectangleF MeasureTextBitmap(Font font, string text, TextRenderingHint hint)
        {
            Bitmap bitmap = new Bitmap(1, 1);
            bitmap.SetResolution(96, 96);
            Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
            graphics.TextRenderingHint = hint;
            // The appended characters are laid out but fall outside the measured range, so they
            // affect layout without adding to the returned bounds.
            string measured = text + "0\n";
            StringFormat format = new StringFormat(DefaultStringFormat);
            format.SetMeasurableCharacterRanges(new CharacterRange[] { new CharacterRange(0, text.Length) });
            System.Drawing.RectangleF bounds = graphics.MeasureCharacterRanges(measured, font, new System.Drawing.RectangleF(0, 0, 10000, 10000), format)[0].GetBounds(graphics);
            format.Dispose();
            graphics.Dispose();
            bitmap.Dispose();
            return bounds;
        }

        private static System.Drawing.RectangleF MeasureTextHinted(Font font, string text, TextRenderingHint hint)
        {
            return MeasureTextBitmap(font, text, hint);
        }

        internal static double MeasureTextWidth(Font font, string text, TextRenderingHint hint)
        {
            // Example: if the text spans 360 units at 72 px and font.Size is 12, the returned
            // width is 360·12/72 = 60.
            Font largeFont = new Font(font.FontFamily, 72, font.Style, GraphicsUnit.Pixel);
            System.Drawing.RectangleF bounds = MeasureText(largeFont, text, hint);
            largeFont.Dispose();
            return bounds.Width * font.Size / 72;
        }
    }
}
