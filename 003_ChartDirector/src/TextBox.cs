using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// A box of text on a chart: a title, a label, a mark or a legend. Its implementation is
    /// TextBoxImpl2; this class holds the part callers use.
    /// </summary>
    public abstract class TextBox
    {
        /// <summary>
        /// Sets the text. It may contain CDML directives and, for labels, {value}-style fields.
        /// </summary>
        public abstract void setText(string text);

        /// <summary>
        /// Sets the font by name or style alias ("normal", "bold", "italic", "bold italic").
        /// </summary>
        public abstract void setFontStyle(string font);

        /// <summary>
        /// Sets the font size in points, the same for height and width.
        /// </summary>
        public abstract void setFontSize(double fontSize);

        /// <summary>
        /// Sets the font color. Transparent hides the text.
        /// </summary>
        public abstract void setFontColor(int fontColor);

        /// <summary>
        /// Sets the angle of the text in degrees, counterclockwise.
        /// </summary>
        public abstract void setFontAngle(double angle);

        /// <summary>
        /// Sets where the text sits inside the box (TopLeft, Center, ...).
        /// </summary>
        public abstract void setAlignment(int alignment);

        /// <summary>
        /// Sets the background and border colors of the box.
        /// </summary>
        public abstract void setBackground(int color, int edgeColor);

        /// <summary>
        /// Sets the same margin on all four sides between the border and the text.
        /// </summary>
        public abstract void setMargin(int m);

        /// <summary>
        /// Sets a fixed width of the box. Text wider than this is wrapped.
        /// </summary>
        public abstract void setWidth(int width);

        /// <summary>
        /// Sets a fixed height of the box.
        /// </summary>
        public abstract void setHeight(int height);

        /// <summary>
        /// Gets the width of the box, border and margins included.
        /// </summary>
        public abstract int getWidth();

        /// <summary>
        /// Gets the height of the box, border and margins included.
        /// </summary>
        public abstract int getHeight();

        internal abstract double getFontHeight();

        internal abstract void setOrigin(int x, int y, int alignment);

        internal abstract void paint(DrawArea d);
    }
}
