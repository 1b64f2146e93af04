/*
 * Turns a styled string into a list of text runs: one run per token, each with its own font,
 * colours and glyph, plus spacer runs wherever the style asks for an advance. When the style
 * reports combining marks, each run gets a bidirectional level, and single-character brackets at
 * odd levels are swapped for their partner. startLayout must be called before drawing or size
 * queries: it picks where this line ends, positions and measures the runs, and reorders them by
 * level. getNextLine then returns a new line object that shares the same run list and levels and
 * starts after the break and any spaces, so successive lines walk one shared list.
 */
using System;
using System.Collections.Generic;

namespace ChartDirector.Internal
{
	internal class WrappedTextLine : TTFText
    {
        public override int getWidth()
        {
            return this.width;
        }

        public override int getHeight()
        {
            return this.height;
        }

        public override int getLineDistance()
        {
            return this.lineDistance;
        }

        public override int getAscender()
        {
            return this.ascender;
        }

        public override int getDescender()
        {
            return this.descender;
        }

        /// <summary>
        /// Builds every run from the style. levels stays null when there are no combining marks,
        /// and startLayout then skips reordering. useGlyphBounds is taken only here; lines made by
        /// getNextLine always have it false.
        /// </summary>
        internal WrappedTextLine(DrawArea area, TextStyle style, BidiClass baseDirection, bool vertical, bool useGlyphBounds)
		{
			this.area = area;
			this.buildRuns(style);
			if (style.HasCombiningMarks)
			{
				this.resolveBidiLevels(baseDirection);
				this.mirrorBrackets();
			}
			else
			{
				this.levels = null;
			}
			this.startIndex = 0;
			this.vertical = vertical;
			this.useGlyphBounds = useGlyphBounds;
		}

		/// <summary>
		/// Used by getNextLine. It keeps references to the same run list and level array, so
		/// reordering done by startLayout on one line is seen by every line built from it.
		/// </summary>
		private WrappedTextLine(DrawArea area, List<TextRun> runs, int[] levels, int startIndex, bool vertical)
		{
			this.area = area;
			this.runs = runs;
			this.levels = levels;
			this.startIndex = startIndex;
			this.vertical = vertical;
			this.useGlyphBounds = false;
		}

		/// <summary>
		/// A spacer is checked before every token and once after the last, so an advance requested
		/// after the final token still produces a run.
		/// </summary>
		private void buildRuns(TextStyle style)
		{
			this.runs = new List<TextRun>();
			string token;
			while ((token = style.NextToken()) != null)
			{
				this.addSpacer(style);
				this.addRun(style, token);
			}
			this.addSpacer(style);
		}

		private void addSpacer(TextStyle style)
		{
			// The pending advance is cleared after use, so it yields exactly one spacer. Spacer
			// runs have null text and keep no glyph, so TextRun.layout moves them by Advance and
			// AdvanceTo instead.
			if (style.Advance > 0 || style.AdvanceTo > 0)
			{
				this.runs.Add(new TextRun(null, style.GetFont(this.area), style.Spacing, style.Color, style.BackgroundColor, style.Underline, style.Advance, style.AdvanceTo));
				style.Advance = 0;
				style.AdvanceTo = 0;
			}
		}

		private void addRun(TextStyle style, string text)
		{
			this.runs.Add(new TextRun(text, style.GetFont(this.area), style.Spacing, style.Color, style.BackgroundColor, style.Underline, style.XOffset, style.YOffset));
		}

		/// <summary>
		/// Assigns one class per run, then one level per run, in passes that each rely on the ones
		/// before. For example, the d-to-g rewrite must come before d is folded into c, or the
		/// distinction would be lost.
		/// </summary>
		private void resolveBidiLevels(BidiClass baseDirection)
		{
			BidiClass[] classes = new BidiClass[this.runs.Count];
			int defaultLevel;
			for (int i = 0; i < this.runs.Count; i++)
			{
				classes[i] = this.runs[i].getBidiClass();
			}
			// Unless the caller passed b or c, the base direction comes from the first run classed
			// b, c or d: b gives b, while c or d give c. With none found, it defaults to b.
			if (baseDirection != BidiClass.b && baseDirection != BidiClass.c)
			{
				for (int i = 0; i < classes.Length; i++)
				{
					BidiClass current = classes[i];
					if (current == BidiClass.b || current == BidiClass.c || current == BidiClass.d)
					{
						baseDirection = ((current == BidiClass.b) ? BidiClass.b : BidiClass.c);
						break;
					}
				}
				if (baseDirection != BidiClass.c)
				{
					baseDirection = BidiClass.b;
				}
			}
			// A leading e takes the base direction. Each later e copies the already-resolved class
			// to its left, so a chain of e runs all take the nearest non-e class before them.
			if (classes.Length > 0 && classes[0] == BidiClass.e)
			{
				classes[0] = baseDirection;
			}
			for (int i = 1; i < classes.Length; i++)
			{
				if (classes[i] == BidiClass.e)
				{
					classes[i] = classes[i - 1];
				}
			}
			// An f whose nearest earlier run among f, c, b and d is a d becomes g. Otherwise it is
			// left unchanged.
			for (int i = 1; i < classes.Length; i++)
			{
				if (classes[i] == BidiClass.f)
				{
					for (int j = i - 1; j >= 0; j--)
					{
						BidiClass previous = classes[j];
						if (previous == BidiClass.f || previous == BidiClass.c || previous == BidiClass.b || previous == BidiClass.d)
						{
							if (previous == BidiClass.d)
							{
								classes[i] = BidiClass.g;
								break;
							}
							break;
						}
					}
				}
			}
			for (int i = 0; i < classes.Length; i++)
			{
				if (classes[i] == BidiClass.d)
				{
					classes[i] = BidiClass.c;
				}
			}
			// Only interior runs are tested, so the first and last runs never change here. A
			// single h between two f runs becomes f. A single j between two equal f or g
			// neighbours takes their class.
			for (int i = 1; i < classes.Length - 1; i++)
			{
				BidiClass current = classes[i];
				if (current == BidiClass.h)
				{
					if (classes[i - 1] == BidiClass.f && classes[i + 1] == BidiClass.f)
					{
						classes[i] = BidiClass.f;
					}
				}
				else if (current == BidiClass.j)
				{
					current = classes[i - 1];
					if (current == classes[i + 1] && (current == BidiClass.f || current == BidiClass.g))
					{
						classes[i] = current;
					}
				}
			}
			// A whole block of consecutive i runs becomes f when an f touches it on either side;
			// for example f,i,i,b gives f,f,f,b. Setting i to end resumes the scan after the
			// block.
			for (int i = 0; i < classes.Length; i++)
			{
				if (classes[i] == BidiClass.i)
				{
					int end = i + 1;
					while (end < classes.Length && classes[end] == BidiClass.i)
					{
						end++;
					}
					if ((i > 0 && classes[i - 1] == BidiClass.f) || (end < classes.Length && classes[end] == BidiClass.f))
					{
						while (i < end)
						{
							classes[i++] = BidiClass.f;
						}
					}
					i = end;
				}
			}
			for (int i = 0; i < classes.Length; i++)
			{
				BidiClass current = classes[i];
				if (current == BidiClass.h || current == BidiClass.i || current == BidiClass.j)
				{
					classes[i] = BidiClass.a;
				}
			}
			// An f becomes b when the nearest earlier b or c is a b. With neither before it, the
			// base direction decides.
			for (int i = 0; i < classes.Length; i++)
			{
				if (classes[i] == BidiClass.f)
				{
					BidiClass strong = baseDirection;
					for (int j = i - 1; j >= 0; j--)
					{
						BidiClass previous = classes[j];
						if (previous == BidiClass.b || previous == BidiClass.c)
						{
							strong = previous;
							break;
						}
					}
					if (strong == BidiClass.b)
					{
						classes[i] = BidiClass.b;
					}
				}
			}
			// A block of a runs takes the class shared by its two neighbours, with f and g counted
			// as c and the line ends counted as the base direction. If the neighbours differ, the
			// block takes the base direction. For example c,a,f turns the a into c, while b,a,c
			// turns it into the base direction.
			for (int i = 0; i < classes.Length; i++)
			{
				if (classes[i] == BidiClass.a)
				{
					int end = i + 1;
					while (end < classes.Length && classes[end] == BidiClass.a)
					{
						end++;
					}
					BidiClass before = (i > 0) ? classes[i - 1] : baseDirection;
					BidiClass after = (end < classes.Length) ? classes[end] : baseDirection;
					if (before == BidiClass.f || before == BidiClass.g)
					{
						before = BidiClass.c;
					}
					if (after == BidiClass.f || after == BidiClass.g)
					{
						after = BidiClass.c;
					}
					if (before != after)
					{
						before = baseDirection;
					}
					while (i < end)
					{
						classes[i++] = before;
					}
				}
			}
			this.levels = new int[classes.Length];
			// c maps to 1, f and g map to 2, and everything else maps to 0 under base b or 2
			// otherwise. Reordering in startLayout relies only on the relative order and parity of
			// these values.
			defaultLevel = ((baseDirection == BidiClass.b) ? 0 : 2);
			for (int i = 0; i < this.levels.Length; i++)
			{
				BidiClass current = classes[i];
				if (current == BidiClass.c)
				{
					this.levels[i] = 1;
				}
				else if (current == BidiClass.g || current == BidiClass.f)
				{
					this.levels[i] = 2;
				}
				else
				{
					this.levels[i] = defaultLevel;
				}
			}
		}

		/// <summary>
		/// Requires levels to be set, so it runs only after resolveBidiLevels. The table holds
		/// pairs, so index ^ 1 picks the partner: "(" at 0 maps to ")" at 1 and back. setText also
		/// fetches the new glyph.
		/// </summary>
		private void mirrorBrackets()
		{
			for (int i = 0; i < this.runs.Count; i++)
			{
				if (this.levels[i] % 2 == 1)
				{
					TextRun run = this.runs[i];
					string text = run.text;
					if (text != null && text.Length == 1)
					{
						int index = "()<>[]{}��‹›≤≥".IndexOf(text[0]);
						if (index != -1 && "()<>[]{}��‹›≤≥"[index] == text[0])
						{
							run.setText("()<>[]{}��‹›≤≥".Substring(index ^ 1, 1));
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the exclusive end index of this line. It lays runs out from startIndex with x
		/// measured from the line start, against a limit of maxWidth minus cursor. lastBreak
		/// records the first space of the latest space block, and afterSpace records the run just
		/// after it.
		/// </summary>
		private int findBreak(int cursor, int maxWidth, bool truncate)
		{
			if (this.vertical)
			{
				return this.runs.Count;
			}
			double x = 0.0;
			int lastBreak = 0;
			int afterSpace = 0;
			for (int i = this.startIndex; i < this.runs.Count; i++)
			{
				TextRun run = this.runs[i];
				if (this.isSpace(run.text))
				{
					if (afterSpace != i)
					{
						lastBreak = i;
					}
					afterSpace = i + 1;
				}
				run.layout(cursor, x, 0.0);
				x = run.endX;
				// Without truncation, the line breaks at the last space block. Failing that, it
				// breaks after a leading space. Failing that, it ends at the overflowing run, but
				// always keeps at least one run so every line makes progress.
				if (x > (double)(maxWidth - cursor))
				{
					if (truncate)
					{
						// Walks back from the overflowing run, replacing each run's text with an
						// ellipsis at the same start, until one fits; the line then ends just
						// after it. Floor lets a sub-pixel overshoot pass. For example, with a
						// limit of 100 and an ellipsis 12 wide, one starting at 95 fails and one
						// starting at 80 fits. A run still glyphless after setText ends the line
						// before itself.
						for (int j = i; j > this.startIndex; j--)
						{
							TextRun candidate = this.runs[j];
							candidate.setText("...");
							if (candidate.glyph == null)
							{
								return j;
							}
							candidate.layout(cursor, candidate.startX, 0.0);
							if (Math.Floor(candidate.endX) <= (double)(maxWidth - cursor))
							{
								return j + 1;
							}
						}
						return this.startIndex + 1;
					}
					if (lastBreak > this.startIndex || cursor > 0)
					{
						return lastBreak;
					}
					if (afterSpace > this.startIndex)
					{
						return afterSpace;
					}
					return Math.Max(i, this.startIndex + 1);
				}
			}
			return this.runs.Count;
		}

		/// <summary>
		/// Returns the first non-space run at or after start, or Count when only spaces remain.
		/// </summary>
		private int skipSpaces(int start)
		{
			for (int i = start; i < this.runs.Count; i++)
			{
				if (!this.isSpace(this.runs[i].text))
				{
					return i;
				}
			}
			return this.runs.Count;
		}

		/// <summary>
		/// Returns true only when maxLines is at most 1 and runs remain after the chosen end, that
		/// is, when the text was cut.
		/// </summary>
		internal override bool startLayout(int cursor, int maxWidth, int maxLines)
		{
			this.width = 0;
			this.height = 0;
			this.lineDistance = 0;
			this.ascender = 0;
			this.descender = 0;
			this.endIndex = this.findBreak(cursor, maxWidth, maxLines <= 1);
			double x = 0.0;
			double y = 0.0;
			// The extremes start at ±32000 so the first run replaces them.
			int maxRight = -32000;
			int minLeft = 32000;
			int maxTop = -32000;
			int minBottom = 32000;
			int maxGap = 0;
			for (int i = this.startIndex; i < this.endIndex; i++)
			{
				TextRun run = this.runs[i];
				run.layout(cursor, x, y);
				if (!this.vertical)
				{
					x = run.endX;
				}
				else
				{
					y = run.endY;
				}
				// The line uses the largest font ascent, the largest descent, and the largest
				// spacing beyond ascent among its runs.
				this.ascender = Math.Max(run.originX, this.ascender);
				this.descender = Math.Max(run.originY, this.descender);
				maxGap = Math.Max(run.advance, maxGap);
				// A glyph run contributes its ink box. A glyphless run contributes only its end
				// point along the flow direction.
				if (run.glyph != null)
				{
					maxRight = Math.Max(maxRight, (int)run.startX + run.glyph.Left + run.glyph.PixelWidth);
					minLeft = Math.Min(minLeft, (int)run.startX + run.glyph.Left);
					maxTop = Math.Max(maxTop, (int)run.startY + run.glyph.Top);
					minBottom = Math.Min(minBottom, (int)run.startY + run.glyph.Top - run.glyph.PixelHeight);
				}
				else if (this.vertical)
				{
					maxTop = Math.Max(maxTop, (int)Math.Floor(run.endY));
					minBottom = Math.Min(minBottom, (int)Math.Ceiling(run.endY));
				}
				else
				{
					maxRight = Math.Max(maxRight, (int)Math.Floor(run.endX));
					minLeft = Math.Min(minLeft, (int)Math.Ceiling(run.endX));
				}
			}
			// Tight ink bounds are used only on the final line (only spaces follow). Other lines
			// use font metrics.
			if (this.useGlyphBounds && this.skipSpaces(this.endIndex) >= this.runs.Count)
			{
				this.width = maxRight - minLeft;
				this.height = maxTop - minBottom;
				this.lineDistance = this.height;
				this.ascender = this.height;
				this.descender = 0;
			}
			else
			{
				// maxTop becomes the ascender, so the shift at the end measures each startY from
				// the line top.
				maxTop = this.ascender;
				minBottom = -this.descender;
				if (!this.vertical)
				{
					this.width = (int)ChartMath.g(x);
					this.height = this.ascender + this.descender;
					this.lineDistance = this.ascender + maxGap;
				}
				else
				{
					this.width = maxRight - minLeft;
					// Vertical runs advance toward negative y, so the height is the negated final
					// y, and the ascender is what remains after the descender.
					this.height = -(int)ChartMath.g(y);
					this.ascender = this.height - this.descender;
					this.lineDistance = this.ascender + maxGap;
				}
			}
			// From the highest level down to just above the lowest, every maximal block at or
			// above that level is reversed; then the whole line is reversed if the lowest level is
			// odd. For example, levels 0,1,1,0 on runs A,B,C,D give A,C,B,D.
			if (this.levels != null && this.endIndex > this.startIndex)
			{
				int maxLevel = -2147483647;
				int minLevel = 2147483647;
				for (int i = this.startIndex; i < this.endIndex; i++)
				{
					int level = this.levels[i];
					if (level > maxLevel)
					{
						maxLevel = level;
					}
					if (level < minLevel)
					{
						minLevel = level;
					}
				}
				for (int level = maxLevel; level > minLevel; level--)
				{
					for (int i = this.startIndex; i < this.endIndex; i++)
					{
						if (this.levels[i] >= level)
						{
							int end = i + 1;
							while (end < this.endIndex && this.levels[end] >= level)
							{
								end++;
							}
							this.runs.Reverse(i, end - i);
							i = end;
						}
					}
				}
				if (minLevel % 2 != 0)
				{
					this.runs.Reverse(this.startIndex, this.endIndex - this.startIndex);
				}
				if (minLevel % 2 != 0 || maxLevel > minLevel)
				{
					// Reversal leaves start positions in the old order, so each run is moved to
					// the running sum of sizes in its new order.
					if (!this.vertical)
					{
						double position = 0.0;
						for (int i = this.startIndex; i < this.endIndex; i++)
						{
							TextRun run = this.runs[i];
							double size = run.endX - run.startX;
							run.startX = position;
							position += size;
						}
					}
					else
					{
						double position = 0.0;
						for (int i = this.startIndex; i < this.endIndex; i++)
						{
							TextRun run = this.runs[this.startIndex + i];
							double size = run.endY - run.startY;
							run.startY = position;
							position += size;
						}
					}
				}
			}
			// Shifts every run up by maxTop so its startY is relative to the top of the line box.
			for (int i = this.startIndex; i < this.endIndex; i++)
			{
				this.runs[i].startY -= (double)maxTop;
			}
			return this.endIndex < this.runs.Count && maxLines <= 1;
		}

		/// <summary>
		/// Returns null once only spaces remain. The caller must call startLayout on the returned
		/// line before using it.
		/// </summary>
		internal override TTFText getNextLine()
        {
			int next = this.skipSpaces(this.endIndex);
			if (next >= this.runs.Count)
			{
				return null;
			}
			return new WrappedTextLine(this.area, this.runs, this.levels, next, this.vertical);
		}

		/// <summary>
		/// A run counts as a space when its text is a single space, a tab, or a character passing
		/// the ChartMath.yq test.
		/// </summary>
		private bool isSpace(string text)
		{
			char c = text[0];
			return text.Length == 1 && (c == ' ' || c == '\t' || ChartMath.yq(8192, (int)c, 8203));
		}

		public override void draw(int x, int y, int color, int alignment)
        {
			this.drawOn(this.area, x, y, color, alignment);
		}

		/// <summary>
		/// Draws in three passes: backgrounds, then glyphs through d.DrawTextSpans, then underlines.
		/// Backgrounds therefore sit under the text, and underlines sit over it.
		/// </summary>
		internal override void drawOn(DrawArea d, int x, int y, int color, int alignment)
		{
			if (this.startIndex >= this.endIndex)
			{
				return;
			}
			color = d.getARGBColor(color);
			x -= DrawArea.AlignOffsetX(this.width, alignment);
			y -= DrawArea.AlignOffsetY(this.height, alignment);
			int bgLeft = 0;
			int bgTop = 0;
			int bgRight = 0;
			int bgBottom = 0;
			// -16777216 is the "none" value both for a run's backColor and for the rectangle
			// waiting to be drawn.
			int bgColor = -16777216;
			for (int i = this.startIndex; i < this.endIndex; i++)
			{
				TextRun run;
				if (((run = this.runs[i])).backColor != -16777216)
				{
					int left = x + (int)ChartMath.g(run.startX);
					int top = this.vertical ? (y - (int)ChartMath.g(run.startY) + run.originX) : y;
					int right = x + (int)ChartMath.g(run.endX) - 1;
					int bottom = y - (int)ChartMath.g(run.startY) + this.descender - 1;
					// Runs with the same colour and vertical extent merge into one rectangle when
					// the next starts one pixel after the previous ends; for example, a run ending
					// at 49 and one starting at 50 become one fill. Any other run flushes the
					// pending rectangle first.
					if (bgColor == run.backColor && bgTop == top && bgBottom == bottom && bgRight + 1 == left)
					{
						bgRight = right;
					}
					else
					{
						if (bgColor != -16777216)
						{
							d.rect(bgLeft, bgTop, bgRight, bgBottom, bgColor, bgColor);
						}
						bgColor = run.backColor;
						bgLeft = left;
						bgTop = top;
						bgRight = right;
						bgBottom = bottom;
					}
				}
			}
			if (bgColor != -16777216)
			{
				d.rect(bgLeft, bgTop, bgRight, bgBottom, bgColor, bgColor);
			}
			d.DrawTextSpans(this.runs, this.startIndex, this.endIndex, x, y, color);
			int lineColor = -16777216;
			int lineLeft = 0;
			int lineRight = 0;
			int lineY = 0;
			int lineWidth = 0;
			for (int i = this.startIndex; i < this.endIndex; i++)
			{
				TextRun run = this.runs[i];
				// A run colour of -1 means the colour passed to this call.
				int runColor = (run.color == -1) ? color : run.color;
				if (run.underlineWidth > 0)
				{
					int left = x + (int)ChartMath.g(run.startX);
					int right = x + (int)ChartMath.g(run.endX) - 1;
					// For example, height 20, descender 5 and pen width 2 give y + 15 + 1 + 1 + 1
					// = y + 18.
					int underlineY = y + this.height - this.descender + 1 + this.descender / 5 + run.underlineWidth / 2;
					// Underlines merge under the same contiguity rule as backgrounds, and they
					// must also share colour, position and pen width.
					if (runColor == lineColor && left == lineRight + 1 && underlineY == lineY && run.underlineWidth == lineWidth)
					{
						lineRight = right;
					}
					else
					{
						if (lineColor != -16777216)
						{
							d.line(lineLeft, lineY, lineRight, lineY, lineColor, lineWidth);
						}
						lineLeft = left;
						lineRight = right;
						lineY = underlineY;
						lineColor = runColor;
						lineWidth = run.underlineWidth;
					}
				}
			}
			if (lineColor != -16777216)
			{
				d.line(lineLeft, lineY, lineRight, lineY, lineColor, lineWidth);
			}
		}

		public override string ToString()
		{
			string text = "\"";
			for (int i = this.startIndex; i < this.endIndex; i++)
			{
				text += this.runs[i].text;
			}
			return text + "\"";
		}

		private DrawArea area;

		private List<TextRun> runs;

		/// <summary>
		/// Holds one level per run, parallel to runs. It is null when bidirectional processing was
		/// skipped.
		/// </summary>
		private int[] levels;

		/// <summary>
		/// This line covers runs from startIndex up to, but not including, endIndex in the shared
		/// list.
		/// </summary>
		private int startIndex;

		private int endIndex;

		private int width;

		private int height;

		private int ascender;

		private int descender;

		private int lineDistance;

		private bool vertical;

		private bool useGlyphBounds;
	}
}
