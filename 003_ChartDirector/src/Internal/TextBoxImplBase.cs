using System;

namespace ChartDirector.Internal
{
    /// <summary>
    /// The implementation of every text box: the text with its font, color and angle, an optional
    /// background and border, margins, and the position of the box. The text is laid out by
    /// DrawArea.CreateText on the box's DrawArea (or on the area it is painted on) and kept until
    /// a setter invalidates it. The box is placed with setOrigin: the origin is the point of the
    /// box named by the origin alignment; the text itself sits inside the box by p().
    /// Public because the public Mark and LegendBox derive from it.
    /// </summary>
    public class TextBoxImpl2 : TextBox
    {
        /// <summary>
        /// Marks an unset width or an angle that is not set.
        /// </summary>
        private const int Unset = -2147483647;

        private const int Transparent = unchecked((int)0xff000000);

        /// <summary>
        /// The box whose settings stand when a box has none of its own (getDefault).
        /// </summary>
        private static readonly TextBoxImpl2 Root = new TextBoxImpl2(null);

        /// <summary>
        /// The area the text is laid out on; null until the box is painted or given an area.
        /// </summary>
        internal DrawArea drawArea;

        // Font: name or alias, font index in a collection, height and width in points.
        internal string k = "normal";
        internal int l;
        internal double n = 8;
        internal double m = 8;

        /// <summary>
        /// Maximum width of the text before it wraps; 0 or less is no limit.
        /// </summary>
        internal int pf;

        /// <summary>
        /// Fixed width of the box, or Unset.
        /// </summary>
        internal int om = Unset;

        private int fixedHeight = Unset;
        private string text;
        private int fontColor = Chart.TextColor;
        private double fontAngle;
        private int bgColor = Transparent;
        private int edgeColor = Transparent;
        private int margin;
        private int alignment = Chart.TopLeft;
        private TextBoxModes compactMode = TextBoxModes.Left;
        private int originX, originY;
        private int originAlignment = Chart.TopLeft;
        private TTFText block;
        private DrawArea blockArea;

        internal TextBoxImpl2(DrawArea d)
        {
            drawArea = d;
        }

        /// <summary>
        /// A copy with the same settings and position; the copy lays out its own text.
        /// </summary>
        internal virtual TextBoxImpl2 Clone()
        {
            TextBoxImpl2 copy = (TextBoxImpl2)MemberwiseClone();
            copy.block = null;
            copy.blockArea = null;
            return copy;
        }

        /// <summary>
        /// The box whose settings this box falls back on.
        /// </summary>
        internal virtual TextBoxImpl2 getDefault()
        {
            return (this == Root) ? this : Root;
        }

        internal virtual string getText()
        {
            return text;
        }

        /// <summary>
        /// Drops the laid-out text, so the next measure or paint lays it out again.
        /// </summary>
        internal virtual void invalidate()
        {
            block = null;
            blockArea = null;
        }

        /// <summary>
        /// The width at which the text wraps: the maximum width, else the fixed width less the
        /// margins, else 0 (no limit).
        /// </summary>
        internal virtual int getMaxWidth()
        {
            if (pf > 0)
                return pf;
            if (om != Unset)
                return Math.Max(1, om - 2 * margin);
            return 0;
        }

        internal virtual double getTextAngle()
        {
            return fontAngle;
        }

        /// <summary>
        /// The fixed width of the box, or 0 when it has none.
        /// </summary>
        internal int t()
        {
            return (om == Unset) ? 0 : om;
        }

        /// <summary>
        /// The alignment of the text in the box; -1 leaves it to the caller.
        /// </summary>
        internal int p()
        {
            return alignment;
        }

        /// <summary>
        /// The font color.
        /// </summary>
        internal int q()
        {
            return fontColor;
        }

        /// <summary>
        /// The box as a rectangle {left, top, right, bottom}, for image map areas.
        /// </summary>
        internal int[] r()
        {
            int left = getLeftX();
            int top = getTopY();
            return new int[] { left, top, left + getWidth(), top + getHeight() };
        }

        /// <summary>
        /// True when there is nothing to show: no text, or text in a transparent color.
        /// </summary>
        internal bool j()
        {
            return ChartMath.yq(getText()) || (fontColor == Transparent);
        }

        internal void setCompactMode(TextBoxModes mode)
        {
            compactMode = mode;
            invalidate();
        }

        internal override double getFontHeight()
        {
            return n;
        }

        internal double getFontWidth()
        {
            return m;
        }

        internal override void setOrigin(int x, int y, int alignment)
        {
            originX = x;
            originY = y;
            originAlignment = (alignment == -1) ? Chart.Center : alignment;
        }

        internal int getLeftX()
        {
            return originX - DrawArea.AlignOffsetX(getWidth(), originAlignment);
        }

        internal int getTopY()
        {
            return originY - DrawArea.AlignOffsetY(getHeight(), originAlignment);
        }

        /// <summary>
        /// Lays out the text on the box's area, or on d when the box has none.
        /// </summary>
        private TTFText GetBlock(DrawArea d)
        {
            DrawArea area = drawArea ?? d;
            if (area == null)
                return null;
            if ((block == null) || (blockArea != area))
            {
                string s = getText();
                block = ChartMath.yq(s) ? null : area.CreateText(s, k, l, n, m, getTextAngle(), false, getMaxWidth(),
                    Int32.MaxValue, compactMode);
                blockArea = area;
            }
            return block;
        }

        public override int getWidth()
        {
            TTFText b = GetBlock(null);
            int w = (b == null) ? 0 : b.getWidth() + 2 * margin;
            return (om == Unset) ? w : om;
        }

        public override int getHeight()
        {
            TTFText b = GetBlock(null);
            int h = (b == null) ? 0 : b.getHeight() + 2 * margin;
            return (fixedHeight == Unset) ? h : fixedHeight;
        }

        internal override void paint(DrawArea d)
        {
            a(d, alignment);
        }

        /// <summary>
        /// Paints the box at its origin, with the text placed in it by textAlignment.
        /// </summary>
        internal void a(DrawArea d, int textAlignment)
        {
            if (drawArea == null)
                drawArea = d;
            if (textAlignment == -1)
                textAlignment = Chart.Center;
            int width = getWidth();
            int height = getHeight();
            int left = getLeftX();
            int top = getTopY();
            if (((bgColor != Transparent) || (edgeColor != Transparent)) && (width > 0) && (height > 0))
                d.rect(left, top, left + width - 1, top + height - 1, edgeColor, bgColor);

            TTFText b = GetBlock(d);
            if ((b == null) || (fontColor == Transparent))
                return;

            // The reference point is the point of the area inside the margins named by the
            // alignment, and the text is drawn with that same point of its own box there.
            int innerWidth = width - 2 * margin;
            int innerHeight = height - 2 * margin;
            int x = left + margin + DrawArea.AlignOffsetX(innerWidth, textAlignment);
            int y = top + margin + DrawArea.AlignOffsetY(innerHeight, textAlignment);
            b.drawOn(d, x, y, fontColor, textAlignment);
        }

        public override void setText(string text)
        {
            this.text = text;
            invalidate();
        }

        public override void setFontStyle(string font)
        {
            k = font;
            invalidate();
        }

        public override void setFontSize(double fontSize)
        {
            n = fontSize;
            m = fontSize;
            invalidate();
        }

        public override void setFontColor(int fontColor)
        {
            this.fontColor = fontColor;
        }

        public override void setFontAngle(double angle)
        {
            fontAngle = angle;
            invalidate();
        }

        public override void setAlignment(int alignment)
        {
            this.alignment = alignment;
        }

        public override void setBackground(int color, int edgeColor)
        {
            bgColor = color;
            this.edgeColor = edgeColor;
        }

        public override void setMargin(int m)
        {
            margin = m;
            invalidate();
        }

        public override void setWidth(int width)
        {
            om = width;
            invalidate();
        }

        public override void setHeight(int height)
        {
            fixedHeight = height;
        }
    }
}
