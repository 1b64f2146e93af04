/*
 * Builds a rich text block from markup and lays it out for drawing. The constructor walks a
 * MarkupParser into items: styled text runs, nested TextFlow panels for '<' segments and image
 * elements, each tagged with its source line number. startLayout must run before any size query or
 * drawing: it either wraps the items into lines with BreakLines or keeps them on one line, then
 * positions every item and computes the box, its margins and its rotated bounds. drawOn then draws
 * the optional background box and each item at its stored offset, going through a padded
 * off-screen buffer when the angle is non-zero.
 */
using System;
using System.Collections.Generic;
using System.Drawing;


namespace ChartDirector.Internal
{
	/// <summary>
	/// Represents a list of text but different fonts, styles and colors.
	/// </summary>
	class TextFlow : TTFText
	{		// parent drawing surface
		/// <summary>
		/// Surface used by draw(); drawOn can target any other DrawArea.
		/// </summary>
		private DrawArea drawArea;

		// Text layout parameters
		private int width;			// Box width
		private int height;			// Box height
		/// <summary>
		/// When positive it replaces the maxWidth passed to startLayout.
		/// </summary>
		private int wrapWidth;		// Max width
		/// <summary>
		/// When positive it replaces maxLines, and running out of lines is then not reported as
		/// overflow.
		/// </summary>
		private int lineLimit;		// Max lines
		/// <summary>
		/// 3 centres and 6 right-aligns each line; any other value keeps lines left-aligned.
		/// </summary>
		private int hAlign;			// Horizontal align
		/// <summary>
		/// Per item: 1 top, 2 bottom, 3 half ascender, 4 half height; other values put the item's
		/// baseline on the line's reference. Only 0 keeps a descender for the block.
		/// </summary>
		private int vAlign;			// Vertical align
		/// <summary>
		/// Non-zero makes drawOn render through a buffer and makes startLayout report the rotated
		/// bounding box.
		/// </summary>
		private double angle;		// Angle

		// Border and background
		private int bgColor;			// background color
		/// <summary>
		/// -1 means the edge is drawn in bgColor.
		/// </summary>
		private int edgeColor;			// edge color
		private int raisedEffect;		// raised effect
		private int cornerTopLeft;		// corner radius top left
		private int cornerTopRight;		// corner radius top right
		private int cornerBottomRight;	// corner radius bottom right
		private int cornerBottomLeft;	// corner radius bottom left
		private int marginTop;			// margin top
		private int marginBottom;		// margin bottom
		private int marginLeft;			// margin left
		private int marginRight;		// margin right
		private double lineSpacing;		// line spacing
		/// <summary>
		/// BidiClass.c makes DrawContent mirror the item order within each line.
		/// </summary>
		private BidiClass textDirection;	// text direction

		// Size of the layouted text block
		private int boxWidth;			// Width
		private int boxHeight;			// Height
		/// <summary>
		/// For an unrotated block this is the box height less the descender; for a rotated block it
		/// is the whole box height, with descender 0.
		/// </summary>
		private int ascender;			// Ascender
		private int descender;			// Descender
		/// <summary>
		/// innerWidth and innerHeight are the unrotated size including margins; the background box
		/// and the rotation buffer use them.
		/// </summary>
		private int innerWidth;			// getLineWidth()
		private int innerHeight;		// Height before rotation
		/// <summary>
		/// During layout this is the running top of the next line; afterwards it is the block's
		/// total line advance, or the rotated height.
		/// </summary>
		private int lineDistance;		// getLineDistance()

		// The laid out items of this rich text list. Each entry is a text block
		// with a font style, positioned within a line.
		private System.Collections.Generic.List<TextFlow.LineItem> lines;

		/// <summary>
		/// Get the text block width.
		/// </summary>
		/// <returns>The width of the text block, in pixels.</returns>
		public override int getWidth()
		{
			return boxWidth;
		}

		/// <summary>
		/// Get the text block height.
		/// </summary>
		/// <returns>The height of the text block, in pixels.</returns>
		public override int getHeight()
		{
			return boxHeight;
		}

		/// <summary>
		/// Get the width of the text block before rotation.
		/// </summary>
		/// <returns>The width of the text block before rotation, in
		/// pixels.</returns>
		internal override int getLineWidth()
		{
			return innerWidth;
		}

		/// <summary>
		/// Get the height of the first (top) line of the text
		/// </summary>
		/// <returns>The height of the first line of the text, in
		/// pixels.</returns>
		public override int getLineHeight()
		{
			// lines is null until startLayout has run, so this, drawing and ToString all need a
			// layout first. An empty block falls back to the box height.
			if (lines.Count > 0)
				return lines[0].text.getLineHeight();
			return boxHeight;
		}

		/// <summary>
		/// Get the distance to the next line down.
		/// </summary>
		/// <returns>The distance to the next line down from the current
		/// line, in pixels.</returns>
		public override int getLineDistance()
		{
			return lineDistance;
		}

		/// <summary>
		/// Get how far the text goes up above the baseline.
		/// </summary>
		/// <returns>The number of pixels the text goes above the
		/// baseline.</returns>
		public override int getAscender()
		{
			return ascender;
		}

		/// <summary>
		/// Get how far the text goes down below the baseline.
		/// </summary>
		/// <returns>The number of pixels the text goes below the
		/// baseline.</returns>
		public override int getDescender()
		{
			return descender;
		}

		/// <summary>
		/// Draw the text string.
		/// </summary>
		/// <param name="x">The x position of the text.</param>
		/// <param name="y">The y position of the text.</param>
		/// <param name="color">The color of the text.</param>
		/// <param name="alignment">The alignment of the text relative to (x, y).</param>
		public override void draw(int x, int y, int color, int alignment)
		{
			// Draws onto the surface given at construction.
			drawOn(drawArea, x, y, color, alignment);
		}

		/// <summary>
		/// Draw the text string onto a DrawArea.
		/// Used internally. Do not call directly.
		/// </summary>
		/// <param name="d">The DrawArea to draw onto.</param>
		/// <param name="x">The x position of the text.</param>
		/// <param name="y">The y position of the text.</param>
		/// <param name="color">The color of the text.</param>
		/// <param name="alignment">The alignment of the text relative to (x, y).</param>
		internal override void drawOn(DrawArea d, int x, int y, int color, int alignment)
		{
			// When angled, boxWidth and boxHeight are the rotated bounds here, so the alignment
			// applies to the rotated block.
			x -= DrawArea.AlignOffsetX(boxWidth, alignment);
			y -= DrawArea.AlignOffsetY(boxHeight, alignment);

			if (0 != angle)
			{
				//
				// If the text is angled, we have to create an bitmap to draw the
				// text first, then merge it into the parent DrawArea with the
				// specified angle.
				//
				int padLeft = 5;
				int padRight = 5;
				int padTop = 5;
				int padBottom = 5;

				// The buffer holds the unrotated block, innerWidth by innerHeight, with padding on
				// every side, and the content is drawn at the padding offset.
				DrawArea buffer = d.CreateDynamicLayer(innerWidth + padLeft + padRight, innerHeight + padTop + padBottom);
				// The alignment is passed on so the per-line offsets inside the buffer match the
				// unrotated case.
				DrawContent(buffer, padLeft, padTop, color, alignment);

				// x, y is the current location, which corresponds to TopLeft
				// because it has been adjusted by the alignment parameter. The
				// padding of the bitmap needs to be taken into account when
				// performing rotation.

				double ihRad = ChartMath.k(angle);
				double ihSin = Math.Sin(ihRad);
				double ihCos = Math.Cos(ihRad);
				// ihX and ihY add up the padding sides according to the signs of the cosine and
				// sine, and are subtracted from (x, y) when the buffer is merged. With sine 1 and
				// cosine 0, ihX = padTop = 5 and ihY = padRight = 5, so the buffer is placed 5
				// pixels up and left of (x, y).
				double ihX = (padLeft) * Math.Max(0, ihCos) + (padRight) * Math.Max(0,
					-ihCos);
				double ihY = (padLeft) * Math.Max(0, -ihSin) + (padRight) * Math.Max(0,
					ihSin);

				ihX = ihX + (padTop) * Math.Max(0, ihSin) + (padBottom) * Math.Max(0,
					-ihSin);
				ihY = ihY + (padTop) * Math.Max(0, ihCos) + (padBottom) * Math.Max(0,
					-ihCos);

				// By definition, the rotation point is Top+Left. We need to
				// get the x, y coordinate of the bitmap's rotation point in its
				// own coordinate system.
				buffer.mergeParent(x - ihX, y - ihY, angle);
				return;
			}

			// Unrotated text draws straight onto the target at the adjusted top-left.
			DrawContent(d, x, y, color, alignment);
		}

		// Draws the object onto a DrawArea at a defined position.
		// left - The x coordinate of the drawing position
		// top - The y coordinate of the drawing position
		private void DrawContent(DrawArea area, int left, int top, int color, int alignment)
		{
			// reversed mirrors each line and aligned turns on per-line offsets, so a TopLeft call
			// with non-reversed text uses the stored x3 unchanged.
			bool reversed = (textDirection == BidiClass.c);
			bool aligned = (alignment != Chart.TopLeft);

			//
			// Draw the background border of the text
			//

			int currentLine = 0, lineOffset = 0, lineEnd = 0;

			// The box is drawn when either a background colour or a real edge colour is set.
			if ((bgColor != Chart.Transparent) || (edgeColor != Chart.Transparent && edgeColor !=
				-1))
			{
				area.DrawBoxStyled(left, top, left + innerWidth - 1, top + innerHeight - 1, cornerTopLeft, cornerTopRight, cornerBottomRight, cornerBottomLeft,
					edgeColor == -1 ? bgColor : edgeColor, bgColor, raisedEffect);
			}

			//
			// Draw each of the text items
			//
			for (int index = 0; index < lines.Count; index++)
			{
				TextFlow.LineItem item = lines[index];

				//
				// Calculate the horizontal line positions (for alignment and
				// reversed text)
				//
				int itemX;
				if (aligned || reversed)
				{
					// currentLine starts at 0 while laid-out lines are numbered from 1, so the
					// first item always triggers the width scan. Because the items of a line are
					// contiguous, the scan runs once per line.
					if (item.lineNo != currentLine)
					{
						currentLine = item.lineNo;

						//
						// For each line, calculate lineWidth, the width of the
						// line.
						//
						int lineWidth = 0;
						for (int next = index; next < lines.Count; ++next)
						{
							TextFlow.LineItem nextItem = lines[next];
							if (nextItem.lineNo != item.lineNo)
								break;
							lineWidth += nextItem.text.getWidth();
						}

						if (aligned)
							lineOffset = DrawArea.AlignOffsetX(innerWidth - lineWidth + 1, alignment);

						// lineEnd is twice the first item's x3 plus the line width, so lineEnd -
						// x3 - width mirrors each item inside the line's span. With items at x3 0
						// (width 30) and x3 30 (width 20), lineEnd is 50 and they draw at 20 and
						// 0.
						if (reversed)
							lineEnd = item.x3 * 2 + lineWidth;
					}
				}

				// Item positions are relative to the content area, so the left and top margins are
				// added here, and every item is drawn anchored at its top-left.
				itemX = left + lineOffset + (reversed ? lineEnd - item.x3 - item.text.getWidth() : item.x3);
				item.text.drawOn(area, itemX + marginLeft, top + item.y3 + marginTop, color, Chart.TopLeft);
			}
		}

		/// <summary>
		/// Lay out the text block to a maximum width and maximum height.
		/// </summary>
		/// <param name="cursor">Not used. Just let it be 0.</param>
		/// <param name="maxWidth">The maximum width of the layouted text
		/// block, in pixels. Text will be auto-wrapped to fit within the maximum
		/// width. You can use a very large value, like int.MaxValue to
		/// indicate no limit.</param>
		/// <param name="maxLines">The maximum number of lines to lay out.
		/// You can use a very large value, like int.MaxValue to indicate no
		/// limit.</param>
		/// <returns>True if text overflows (i.e. still contains un-laid text
		/// when the maximum limits are reached). False if the text block can
		/// completely fit within the limits, or the line limit is set by the
		/// text itself.</returns>
		internal override bool startLayout(int cursor, int maxWidth, int
			maxLines)
		{
			// A line limit set by the text itself never yields overflow: the BreakLines result is
			// masked whenever lineLimit is positive.
			bool overflow = false;

			//
			// Layout the text block
			//
			if (wrapWidth > 0 || ChartMath.yq(1, maxWidth, 268435456))
			{
				// Have a width limit (either explicit maxWidth limit, or the text's own width limit) - break
				// into multiple lines
				overflow = BreakLines(wrapWidth > 0 ? wrapWidth : maxWidth, lineLimit > 0 ? lineLimit : maxLines) && !(lineLimit > 0);
			}
			else
			{
				// No width limit - the panel is a single line
				LayoutSingleLine();
			}

			//
			// Calculate width and height of the text block
			//
			boxWidth = width <= 0 ? 0 : width;
			// A positive width or height from the markup fixes the box size; otherwise the size is
			// measured from the laid-out text below.
			boxHeight = (height <= 0) ? 0 : height;
			ascender = 0;
			descender = 0;
			lineDistance = 0;
			innerWidth = 0;
			innerHeight = 0;

			// Horizontal extents of line
			int minX = 0;
			int maxX = 0;

			// Height of a line including decenders
			int textHeight = 0;

			// Each pass handles one output line. The items sharing a lineNo are contiguous, so end
			// stops at the first item of the next line.
			for (int start = 0; start < lines.Count;)
			{
				// Get the horizontal segment of the line
				int lineNo = lines[start].lineNo;
				int lineWidth = 0;
				int end;
				for (end = start; end < lines.Count; ++end)
				{
					TextFlow.LineItem item = lines[end];
					if (item.lineNo != lineNo)
						break;
					lineWidth += item.text.getWidth();
				}

				// Horizontal align
				int itemX;
				switch (hAlign)
				{
					case 3:		// center
						itemX = -lineWidth / 2;
						break;

					case 6:		// right
						itemX = -lineWidth;
						break;

					default:
						itemX = 0;
						break;
				}
				minX = Math.Min(minX, itemX);
				maxX = Math.Max(maxX, itemX + lineWidth);

				// Layout the segment vertically
				int minY = 0;
				int maxY = 0;
				int nextLine = 0;
				for (int index = start; index < end; ++index)
				{
					TextFlow.LineItem item = lines[index];
					TTFText text = item.text;
					item.x3 = itemX;
					itemX += text.getWidth();
					// Within a line, each item's y3 is relative to a shared reference, which by
					// default is the baseline, so items of different sizes share one baseline.
					switch (vAlign)
					{
						default:
							item.y3 = -text.getAscender();
							break;

						case 1:		// top
							item.y3 = 0;
							break;

						case 2:		// bottom
							item.y3 = -text.getHeight();
							break;

						case 3:		// middle of ascender
							item.y3 = -text.getAscender() / 2;
							break;

						case 4:		// middle of height
							item.y3 = -text.getHeight() / 2;
							break;
					}
					minY = Math.Min(minY, item.y3);
					maxY = Math.Max(maxY, item.y3 + text.getHeight());
					// The largest item y3 plus its scaled line distance sets the advance to the
					// next line.
					nextLine = Math.Max(nextLine, item.y3 + (int)Math.Round(text.
						getLineDistance() * lineSpacing));
				}

				// Move the line in the user coordinate
				for (int index = start; index < end; ++index)
					lines[index].y3 += lineDistance - minY;

				// Update text bounding rectangle
				textHeight = lineDistance + maxY - minY;
				// textHeight is overwritten on every line, so it ends as the last line's top plus
				// its height. One item with ascender 12, height 16 and line distance 18 at spacing
				// 1 gets y3 -12, so minY is -12, maxY is 4 and nextLine is 6. The item moves to y3
				// 0, textHeight becomes 16 and the next line starts at 18.
				lineDistance += nextLine - minY;

				// Only the last line's part below the baseline counts as the block's descender,
				// and only for vAlign 0.
				descender = (vAlign == 0) ? maxY : 0;
				start = end;
			}

			//
			// Adjust left line for horizontal alignment
			//

			// Horizontal offset from left of line
			int offsetX = 0;

			// Without a fixed width, the leftmost line is shifted to 0 and the width spans all
			// lines: in the example above, offsetX 50 puts the 60-wide line at 20. With a fixed
			// width, lines are placed from the box's left edge, centre or right edge.
			if (width <= 0)
			{
				// No horizontal limit - fix to left and width is line width
				offsetX = -minX;
				boxWidth = maxX - minX;
			}
			else
			{
				// Horizontal alignment
				switch (hAlign)
				{
					default:
						break;

					case 3:		// center
						offsetX = boxWidth / 2;
						break;

					case 6:		// right
						offsetX = boxWidth;
						break;
				}
			}

			int offsetY = 0;

			// The text starts at the top unless a fixed height is set. Bottom and middle alignment
			// then push it down by all or half of the spare height, which is negative when the
			// text is taller than the box.
			if (height <= 0)
			{
				// No vertical limit - fix to top and height is text height
				boxHeight = textHeight;
			}
			else
			{
				// The vertical alignment
				switch (vAlign)
				{
					case 2:		// bottom
						offsetY = boxHeight - textHeight;
						break;

					case 3:
					case 4:		// middle
						offsetY = (boxHeight - textHeight) / 2;
						break;

					default:
						break;
				}
			}

			// Adjust the text item positions
			for (int index = 0; index < lines.Count; ++index)
			{
				TextFlow.LineItem item = lines[index];
				item.x3 = item.x3 + offsetX;
				item.y3 = item.y3 + offsetY;
			}

			// This is computed before the margins are added, so ascender and descender exclude
			// them. The one-line example gives 16 - 4 = 12.
			ascender = boxHeight - descender;

			// Apply margin
			boxWidth += marginLeft + marginRight;
			boxHeight += marginTop + marginBottom;

			// innerWidth and innerHeight keep the unrotated size with margins for drawing, while
			// boxWidth and boxHeight become the rotated bounding box.
			innerWidth = boxWidth;
			innerHeight = boxHeight;

			// Apply rotation
			if (0 != angle)
			{
				double ihRad = ChartMath.k(angle);
				double ihCos = Math.Cos(ihRad);
				double ihSin = Math.Sin(ihRad);
				// Subtracting 0.1 keeps rounding noise from adding a pixel. With sine 1 and cosine
				// 0, a 100 by 20 block gives 20 by 100, rather than 21 from a tiny cosine term.
				boxWidth = (int)(Math.Ceiling(Math.Abs(innerHeight * ihSin) + Math.Abs(ihCos * innerWidth) - 0.1));
				boxHeight = (int)(Math.Ceiling(Math.Abs(innerHeight * ihCos) + Math.Abs(ihSin * innerWidth) - 0.1));
				// A rotated block is treated as a single line with no descender.
				ascender = boxHeight;
				lineDistance = boxHeight;
				descender = 0;
			}

			return overflow;
		}

		/// <summary>
		/// Get the next line of text.
		/// </summary>
		/// <returns>The next Text object that represents the next line of
		/// text.</returns>
		internal override TTFText getNextLine()
		{
			// A TextFlow never continues onto another line, so the continuation loop in BreakLines
			// stops at once for a nested panel.
			return null;
		}

		// The text entries called text elements, or just elements, or text items.
		// Each element represents a text block with a style that does not wrap
		// by itself into this list; wrapped continuation lines are added during
		// layout.
		private System.Collections.Generic.List<TextFlow.LineItem> items = new
			System.Collections.Generic.List<LineItem>();

		internal TextFlow(DrawArea area, string text, string fontName, int fontIndex, double
			fontWidth, double fontHeight, double angle, bool flag, int layoutMode, TextBoxModes mode)
		{
			// The angle is stored on the parser, and Init reads it back from there.
			MarkupParser parser = new MarkupParser(text);
			parser.Angle = angle;
			TextStyle style;
			if ((int)mode == 0)
			{
				double remainder = ChartMath.c(angle, 90.0);
				if ((remainder > 0.1) && (remainder < 89.9))
					// Angle not a multiple of 90 degrees
					mode = TextBoxModes.c;
			}
			// These tests use an exact %: 90.05 % 90.0 is 0.05, so layout mode 2 drops to 1 for
			// that angle.
			if ((layoutMode == 2) && ((angle % 90.0) != 0))
				layoutMode = 1;
			if ((layoutMode == 5) && ((angle % 360.0) != 0 || mode == TextBoxModes.c || mode ==
				TextBoxModes.d))
				layoutMode = 4;
			// One style object is reused for every segment through SetText; nested panels get a
			// clone, so their changes stay local.
			style = new TextStyle(fontName, fontIndex, fontWidth, fontHeight, layoutMode);
			Init(area, parser, style, flag, mode);
		}

		/// <summary>
		/// Used for '&lt;' segments. It shares the caller's parser, so it consumes markup until a
		/// '&gt;' ends its own parse loop.
		/// </summary>
		private TextFlow(DrawArea area, MarkupParser parser, TextStyle style, bool flag, TextBoxModes mode)
		{
			Init(area, parser, style, flag, mode);
		}

		private void Init(DrawArea area, MarkupParser parser, TextStyle style, bool flag, TextBoxModes mode)
		{
			drawArea = area;

			//
			// Text layout parameters
			//
			width = parser.Width;			// Box width
			height = parser.Height;			// Box height
			wrapWidth = parser.MaxWidth;	// Max width
			lineLimit = parser.Truncate;	// Max lines
			// The angle comes from the parser after ChartMath.c with 360, not from the constructor
			// argument.
			angle = ChartMath.c(parser.Angle, 360);		// Angle
			vAlign = parser.VerticalAlign;		// Vertical align
			hAlign = parser.HorizontalAlign;	// Horizontal align

			// Border and background
			bgColor = parser.BackgroundColor;
			edgeColor = parser.EdgeColor;
			raisedEffect = parser.RaisedEffect;
			cornerTopLeft = parser.CornerTopLeft;
			cornerTopRight = parser.CornerTopRight;
			cornerBottomRight = parser.CornerBottomRight;
			cornerBottomLeft = parser.CornerBottomLeft;
			marginTop = parser.MarginTop;
			marginBottom = parser.MarginBottom;
			marginLeft = parser.MarginLeft;
			marginRight = parser.MarginRight;
			lineSpacing = parser.LineSpacing;
			textDirection = parser.TextDirection;

			//
			// Parse the string
			//
			int lineNo = 1;
			// Source lines are numbered from 1. lineStart marks where the current line's items
			// begin, so an empty line can be detected.
			int lineStart = items.Count;
			do
			{
				// LastBreak decides what happens after each segment: '<' nests a panel, 'i' adds
				// an image, and '\n' or '>' closes the line, with '>' also ending the loop.
				string segment = parser.NextSegment();
				if (!ChartMath.yq(segment))
				{
					style.SetText(segment);

					// Add the text segment to the item list
					items.Add(new TextFlow.LineItem(lineNo, new WrappedTextLine(area, style, textDirection, flag, mode ==
						TextBoxModes.d || (mode == TextBoxModes.c && parser.LastBreak == '>'))));
				}

				if (parser.LastBreak == '<')
				{
					// Create the super/sub script as a sub-panel
					items.Add(new TextFlow.LineItem(lineNo, new TextFlow(area, parser, (TextStyle
						)style.Clone(), flag, (mode == TextBoxModes.d ? (TextBoxModes)mode :
						(TextBoxModes)(-1)))));
					// The nested panel stopped on its own '>'; resetting LastBreak keeps that '>'
					// from also ending this loop.
					parser.LastBreak = ' ';
				}
				else if (parser.LastBreak == 'i')
				{
					// Create the icon
					items.Add(new TextFlow.LineItem(lineNo, new ImageTextElement(area, parser.ImageSource, parser.Width, parser.Height, parser.BackgroundColor, parser.EdgeColor)));
				}
				else if (parser.LastBreak == '\n' || parser.LastBreak == '>')
				{
					// We have complete a line
					if (lineStart == items.Count)
					{
						// The line is empty - so we need a space
						style.SetText(" ");
						// An empty line still gets a single-space run, so it keeps a line height.
						items.Add(new TextFlow.LineItem(lineNo, new WrappedTextLine(area, style, textDirection, flag, mode ==
							TextBoxModes.d)));
					}

					lineNo++;
					lineStart = items.Count;
				}
			}
			while ((char)parser.LastBreak != '>');
		}

		// Break the elements into lines according to the maxWidth limit, and
		// also the number of lines limit.
		//
		// Returns true if the text overflows beyond the line number limit.
		private bool BreakLines(int maxWidth, int maxLines)
		{
			// lines is reused across layouts, so a repeated layout starts from an empty list.
			if (lines == null || lines == items)
				lines = new System.Collections.Generic.List<LineItem>();
			else
				lines.Clear();
			int lineNo = 0;

			// lastLine tracks the source line of the previous item, while lineNo counts output
			// lines from 1.
			int lastLine = -1;
			int x = 0;
			int index = 0;
			for (; index < items.Count; index++)
			{
				TextFlow.LineItem item = items[index];
				// Each new source line also starts a new output line and resets x.
				if (item.lineNo != lastLine)
				{
					//
					// It is a new line (because a \n in the text)
					//
					if (++lineNo > maxLines)
						// Exceeds the maximum number of lines, so stop
						// completely.
						break;

					lastLine = item.lineNo;
					x = 0;
				}

				//
				// Layout the text in the cell
				//
				bool done = item.text.startLayout(x, maxWidth, maxLines - lineNo + 1);
				// The item was laid out from the current x with the remaining line budget;
				// maxLines - lineNo + 1 counts the current line.
				int itemWidth = item.text.getWidth();

				//
				// Break into lines to fit the maxWidth and maxLines
				//
				if ((x != 0) && (x + itemWidth > maxWidth))
				{
					// The element must go to a new line as horizontal limit is
					// reached
					if (++lineNo > maxLines)
						// Exceeds the maximum number of lines, so stop.
						break;
					// An item that starts a line is never moved, even when it is wider than
					// maxWidth. Otherwise, with maxWidth 100 and x at 70, a 40-wide item moves to
					// the next line at x 0.
					x = 0;
				}

				// The item's source line number is overwritten with its output line.
				item.lineNo = lineNo;
				x += itemWidth;
				lines.Add(item);

				// It may need other lines if the text block has been
				// split (layout can run out of space with hasRemaining
				// true), or has line wrapped
				TTFText text = item.text;
				// Continuation pieces from getNextLine each take a new line, with a budget one
				// below the current line. The loop runs while startLayout returned false, and x
				// becomes the last piece's width.
				while (!done && ((text = text.getNextLine()) != null))
				{
					done = text.startLayout(0, maxWidth, maxLines - lineNo);
					TextFlow.LineItem continuation = new TextFlow.LineItem(++lineNo, text);
					lines.Add(continuation);
					x = continuation.text.getWidth();
				}

				if (done)
				{
					// The text could not be completely laid out within the
					// limits, so stop completely.
					break;
				}
			}

			// True whenever items are left unprocessed, whether through the line limit or an early
			// stop.
			return (index < items.Count);
		}

		// Layout the text items as a single line.
		private void LayoutSingleLine()
		{
			// Items are laid out back to back with no limits and keep their source line numbers.
			int x = 0;
			for (int index = 0; index < items.Count; ++index)
			{
				TTFText text = items[index].text;
				text.startLayout(x, int.MaxValue, int.MaxValue);
				x += text.getWidth();
			}

			// lines then refers to the same list as items, not a copy.
			lines = items;
		}

		public override string ToString()
		{
			string result = "[";
			for (int index = 0; index < lines.Count; ++index)
			{
				result += lines[index].ToString();
				if (index != lines.Count - 1)
					result += ", ";
			}
			return result + "]";
		}

		// This structure represents a chunk of text within a line in the RichText
		// object.
		private class LineItem
		{
			internal TTFText text; // text object for the text chunk
			/// <summary>
			/// x3 and y3 are offsets from the content area's top-left, before margins, set by
			/// startLayout.
			/// </summary>
			internal int x3; // x position of text chunk
			internal int y3; // y position of text chunk
			/// <summary>
			/// Holds the source line from Init until BreakLines replaces it with the output line.
			/// </summary>
			internal int lineNo; // line number of text chunk

			internal LineItem(int line, TTFText item)
			{
				lineNo = line;
				text = item;
			}

			public override string ToString()
			{
				return "(lineNo=" + lineNo + ", x=" + x3 + ", y=" + y3 + ", text=" +
				text.ToString() + ")";
			}
		}
	}
}
