/*
 * Holds one text item, its font lookup result and its computed box. TextLayout asks the FontStyle
 * passed as bounds for a FontEntry matching its text and size. SetPosition then sets the box from
 * that entry's Width and Height, or from the ascent and descent when no entry is set. FontEntry
 * only holds font fields.
 */
namespace ChartDirector.Internal;

using System;

internal class TextLayout
{
    internal String Text;
    internal FontStyle Bounds;
    internal int FontSize;
    internal FontEntry Font;
    internal int BoxLeft;
    internal int BoxTop;
    internal int BoxWidth;
    internal int OffsetX;
    internal int OffsetY;
    internal int Padding;
    internal double X;
    internal double Y;
    internal double Right;
    internal double Bottom;
    internal int Ascent;
    internal int Descent;

    internal TextLayout(String text, FontStyle bounds, int fontSize, int offsetX, int offsetY, int padding, int ascent, int 
        descent)
    {
        // With no bounds, BoxLeft, BoxTop and BoxWidth are all 0; otherwise BoxWidth is bounds.c
        // minus bounds.acw.
        this.BoxLeft = bounds == null ? 0 : bounds.acw;
        this.BoxTop = bounds == null ? 0 : bounds.b;
        this.BoxWidth = (bounds == null ? 0 : bounds.c) - this.BoxLeft;
        this.Text = ArrayUtil.b(text) ? "\0" : text;
        this.Bounds = bounds;
        this.FontSize = fontSize;
        this.Font = null;
        // SetText may zero Ascent and Descent, but both are assigned again below, so the
        // constructor's values remain.
        this.SetText(text);
        this.OffsetX = offsetX;
        this.OffsetY = offsetY;
        this.Padding = padding;
        this.Ascent = ascent;
        this.Descent = descent;
    }

    internal void SetText(String text)
    {
        // Null bounds or null or empty text leaves Text and Font as they were.
        if ((this.Bounds != null) && (text != null) && (text.Length > 0))
        {
            this.Text = text;
            if (this.Font == null)
            {
                this.Ascent = 0;
                this.Descent = 0;
            }
            // A failed lookup falls back to the entry for "\0".
            if ((this.Font = this.Bounds.a(text, this.FontSize)) == null)
            {
                this.Font = this.Bounds.a("\0", this.FontSize);
            }
        }
    }

    internal void SetPosition(int minExtent, double x, double y)
    {
        if (this.Font != null)
        {
            this.X = x;
            this.Y = y;
            this.Right = (x + this.Font.Width);
            this.Bottom = (y + this.Font.Height);
        }
        else
        {
            this.X = x;
            this.Y = y;
            // Without a font, the box comes from the metrics. For x=10, y=5, Ascent 12, Descent 3
            // and minExtent 0, Right is max(22, 3) = 22 and Bottom is min(-7, -3) = -7.
            this.Right = (this.Ascent + x);
            this.Bottom = (y - this.Ascent);
            this.Right = System.Math.Max(this.Right, (this.Descent - minExtent));
            this.Bottom = System.Math.Min(this.Bottom, -(this.Descent));
        }
    }

    internal GlyphShape GetGlyph()
    {
        if (this.Font == null)
        {
            return GlyphShape.a;
        }
        // Only the first character of Text selects the glyph.
        return GlyphTable.a(this.Text[0]);
    }
}

/// <summary>
/// Within TextLayout, only Width and Height are read, in SetPosition.
/// </summary>
internal class FontEntry
{
    internal System.Drawing.Font Typeface;
    internal double Width;
    internal double Height;
    internal int Kind;
    internal int Charset;
    internal int Offset;
    internal int Length;
    internal byte[] Data;
    internal int Stride;
    internal double Scale;
}
