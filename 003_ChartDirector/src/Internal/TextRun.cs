/*
 * Holds one drawable token: its text, font metrics, colours, underline width and cached glyph,
 * plus the start and end coordinates that layout sets. A run with a glyph advances by the glyph's
 * size, while a glyphless run such as a spacer advances by its margins.
 */
using System;

namespace ChartDirector.Internal
{
	internal class TextRun
	{
		internal TextRun(string text, FontEngine font, int styleIndex, int color, int backColor, int underlineWidth, int marginLeft, int marginRight)
		{
			// originX and originY hold the font's ascent and descent, and advance holds the line
			// spacing beyond the ascent. All three are zero without a font.
			this.originX = ((font == null) ? 0 : font.Ascent);
			this.originY = ((font == null) ? 0 : font.Descent);
			this.advance = ((font == null) ? 0 : font.LineSpacing) - this.originX;
			this.text = ((ChartMath.yq(text) ? "\0" : text));
			this.font = font;
			this.styleIndex = styleIndex;
			this.glyph = null;
			// setText runs before the margins are assigned, so the zeroing it does for a first
			// glyph does not affect the margins passed in.
			this.setText(text);
			this.color = color;
			this.backColor = backColor;
			this.underlineWidth = underlineWidth;
			this.marginLeft = marginLeft;
			this.marginRight = marginRight;
		}

		internal void setText(string value)
		{
			// Does nothing without a font or with null or empty text, so such runs keep a null
			// glyph. If the font has no glyph for the text, the glyph for "\0" is used instead.
			if (this.font != null && value != null && value.Length > 0)
			{
				this.text = value;
				if (this.glyph == null)
				{
					this.marginLeft = 0;
					this.marginRight = 0;
				}
				if ((this.glyph = this.font.GetGlyph(value, this.styleIndex)) == null)
				{
					this.glyph = this.font.GetGlyph("\0", this.styleIndex);
				}
			}
		}

		internal void layout(int cursor, double x, double y)
		{
			if (this.glyph != null)
			{
				this.startX = x;
				this.startY = y;
				this.endX = x + (double)this.glyph.TextWidth;
				this.endY = y + (double)this.glyph.OffsetX;
				return;
			}
			// A glyphless run moves x forward by marginLeft but to at least marginRight minus
			// cursor, and moves y down to match. For example, cursor 10, x 0, marginLeft 5 and
			// marginRight 40 give endX 30.
			this.startX = x;
			this.startY = y;
			this.endX = (double)this.marginLeft + x;
			this.endY = y - (double)this.marginLeft;
			this.endX = Math.Max(this.endX, (double)(this.marginRight - cursor));
			this.endY = Math.Min(this.endY, (double)(-(double)this.marginRight));
		}

		internal BidiClass getBidiClass()
		{
			// A glyphless run gets class a. Otherwise the class comes from the first character
			// through CharClassTable.a.
			if (this.glyph == null)
			{
				return BidiClass.a;
			}
			return CharClassTable.a((int)this.text[0]);
		}

		internal string text;

		internal FontEngine font;

		internal int styleIndex;

		internal ImageBuffer glyph;

		internal int originX;

		internal int originY;

		internal int advance;

		internal int color;

		internal int backColor;

		internal int underlineWidth;

		internal double startX;

		internal double startY;

		internal double endX;

		internal double endY;

		internal int marginLeft;

		internal int marginRight;
	}
}
