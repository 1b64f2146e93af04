using ChartDirector.Internal;

namespace ChartDirector
{

    /// <summary>
    /// A block of text laid out in a font, ready to be measured and drawn. DrawArea.text and its
    /// variants return it; the subclasses are the rich text block (TextFlow), one line of styled
    /// runs (WrappedTextLine) and an inline image or symbol (ImageTextElement).
    /// </summary>
    public abstract class TTFText
    {
        /// <summary>
        /// Builds the rich text block for DrawArea.CreateText and lays it out. The height is passed
        /// where TextFlow names its width: TextFlow hands that argument on to TextStyle's height,
        /// so the size reaches the font as DrawArea gave it. The anti-alias mode becomes the glyph
        /// render mode of every run. maxWidth and maxLines are startLayout's limits; a width
        /// outside 1 to 2^28 lays the text out on one line per source line.
        /// </summary>
        internal static TTFText Create(DrawArea d, string text, string font, int fontIndex, double fontHeight, double fontWidth, double angle, bool vertical, int antiAlias, int maxWidth, int maxLines, TextBoxModes mode)
        {
            TTFText t = new TextFlow(d, text, font, fontIndex, fontHeight, fontWidth, angle, vertical, antiAlias, mode);
            t.startLayout(0, maxWidth, maxLines);
            return t;
        }

        /// <summary>
        /// Get the width of the text block.
        /// </summary>
        /// <returns>The width in pixels.</returns>
        public abstract int getWidth();

        /// <summary>
        /// Get the height of the text block.
        /// </summary>
        /// <returns>The height in pixels.</returns>
        public abstract int getHeight();

        /// <summary>
        /// Get the distance from the top of this line to the top of the next.
        /// </summary>
        /// <returns>The distance in pixels.</returns>
        public abstract int getLineDistance();

        /// <summary>
        /// Get how far the text goes up above the baseline.
        /// </summary>
        /// <returns>The distance in pixels.</returns>
        public abstract int getAscender();

        /// <summary>
        /// Get how far the text goes down below the baseline.
        /// </summary>
        /// <returns>The distance in pixels.</returns>
        public abstract int getDescender();

        /// <summary>
        /// Get the height of the first line. A single line is as high as the whole text.
        /// </summary>
        /// <returns>The height in pixels.</returns>
        public virtual int getLineHeight()
        {
            return getHeight();
        }

        /// <summary>
        /// The width before rotation; only a rotated block differs from getWidth.
        /// </summary>
        internal virtual int getLineWidth()
        {
            return getWidth();
        }

        /// <summary>
        /// Draw the text on the DrawArea it was created from.
        /// </summary>
        /// <param name="x">The x coordinate of the reference point.</param>
        /// <param name="y">The y coordinate of the reference point.</param>
        /// <param name="color">The text color.</param>
        /// <param name="alignment">Where the reference point is on the text box.</param>
        public abstract void draw(int x, int y, int color, int alignment);

        /// <summary>
        /// Draw the text with its top-left corner at (x, y).
        /// </summary>
        /// <param name="x">The x coordinate of the top-left corner.</param>
        /// <param name="y">The y coordinate of the top-left corner.</param>
        /// <param name="color">The text color.</param>
        public void draw(int x, int y, int color)
        {
            draw(x, y, color, Chart.TopLeft);
        }

        internal abstract void drawOn(DrawArea d, int x, int y, int color, int alignment);

        /// <summary>
        /// Lays the text out from the cursor position within maxWidth and maxLines, and returns
        /// true when text is left over.
        /// </summary>
        internal abstract bool startLayout(int cursor, int maxWidth, int maxLines);

        /// <summary>
        /// The text that did not fit on this line, as a new line to lay out, or null.
        /// </summary>
        internal abstract TTFText getNextLine();
    }
}
