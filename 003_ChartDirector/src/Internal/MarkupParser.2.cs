/*
 * Splits a markup string into text segments, one per call to NextSegment, which reads from a
 * cursor that persists across calls. A segment ends at a newline, a br, block or img tag, a
 * closing tag, or the end of the text. SegmentKind then tells the caller which of these ended it.
 * For block and img tags, parseTag resets every attribute field and fills it from the tag, so the
 * caller should read those fields before calling NextSegment again. Any other tag is left inside
 * the returned segment text.
 */
namespace ChartDirector.Internal {

	internal class MarkupParser {
		internal const int AlignBaseline = 0;
		internal const int AlignTop = 1;
		internal const int AlignBottom = 2;
		internal const int AlignCenter = 3;
		internal const int AlignAbsCenter = 4;
		internal const int AlignLeft = 5;
		internal const int AlignRight = 6;
		internal int VerticalAlign;
		internal double Angle;
		internal int Width = -1;
		internal int Height = -1;
		internal int MaxWidth = -1;
		internal int Truncate = -1;
		internal int BackgroundColor = unchecked((int)0xff000000);
		internal int EdgeColor = -1;
		internal double LineSpacing = 1;
		internal int MarginLeft;
		internal int MarginRight;
		internal int MarginTop;
		internal int MarginBottom;
		internal int CornerRadiusTopLeft;
		internal int CornerRadiusTopRight;
		internal int CornerRadiusBottomRight;
		internal int CornerRadiusBottomLeft;
		internal int RaisedEffect;
		internal string ImagePath;
		internal int HorizontalAlign = AlignLeft;
		internal GlyphShape Direction;
		internal char SegmentKind = '>';
		/// <summary>
		/// Cursor into text. It sits just past the newline or tag that ended the last segment.
		/// </summary>
		string text;
		int pos;

		internal MarkupParser(string text) {
			this.text = text;
		}

		/// <summary>
		/// Returns the text from the cursor up to the next break, leaving out the break itself, or
		/// null once the text is used up. SegmentKind is '&gt;' at end of text or a closing tag,
		/// '\n' for a newline or br, '&lt;' for block and 'i' for img.
		/// </summary>
		virtual internal string NextSegment() {
			SegmentKind = '>';
			int begin = pos;
			int next = pos;
			while (text != null && text.Length > pos) {
				next = text.IndexOf("<*", pos);
				// A "<*" with '<' just before it is skipped, unless it sits at the segment start.
				// So "<<*" is not taken as a tag opener.
				while (-1 != next && (next != begin && text[next - 1] == '<')) {
					next = text.IndexOf("<*", next + 2);
				}
				if (next == -1) {
					next = text.Length;
				}
				pos = text.IndexOf('\n', pos);
				if (pos == -1) {
					pos = text.Length;
				}
				if (text.Length == next && text.Length == pos) {
					break;
				}
				// A newline that comes before the next tag ends the segment first. next marks the
				// newline, which is left out of the segment, and pos moves one past it.
				if (next >= pos) {
					next = pos++;
					SegmentKind = '\n';
					break;
				}
				// pos moves past the tag's closing "*>", or to the end if there is none. This lets
				// the next call resume after the tag.
				pos = text.IndexOf("*>", next);
				if (pos == -1) {
					pos = text.Length;
				}
				else {
					pos = pos + 2;
				}
				int i = ArrayUtil.findPara(text, next + 2);
				if (-1 == i) {
					next = pos = text.Length;
					break;
				}
				else if (text[i] == '/' && ((text.Length <= (i + 1)) || ("b \t*".IndexOf(text[i + 1]) != -1))) {
					break;
				}
				else if (compareTag(i, "br")) {
					SegmentKind = '\n';
					break;
				}
				else if (compareTag(i, "block")) {
					SegmentKind = '<';
					parseTag(i, pos);
					break;
				}
				else if (compareTag(i, "img")) {
					SegmentKind = 'i';
					parseTag(i, pos);
					break;
				}
				// Unrecognised tags stay in the segment, and the scan goes on from after them.
				next = pos;
			}
			return (text != null && (begin < text.Length)) ? text.Substring(begin, next - begin) : null;
		}

		/// <summary>
		/// Every field is reset first, so attributes from an earlier tag never carry over. st..end
		/// spans the tag body, and a trailing "*&gt;" is trimmed off before tokenising.
		/// </summary>
		void parseTag(int st, int end) {
			Angle = 0;
			HorizontalAlign = AlignLeft;
			VerticalAlign = AlignBaseline;
			LineSpacing = 1;
			ImagePath = null;
			Width = -1;
			Height = -1;
			MaxWidth = -1;
			Truncate = -1;
			BackgroundColor = unchecked((int)0xff000000);
			EdgeColor = -1;
			RaisedEffect = 0;
			MarginLeft = MarginRight = MarginTop = MarginBottom = 0;
			CornerRadiusTopLeft = 0;
			CornerRadiusTopRight = 0;
			CornerRadiusBottomRight = 0;
			CornerRadiusBottomLeft = 0;
			Direction = GlyphShape.AUTO_DETECT;
			if (((end - st) > 1) && text[end - 2] == '*' && text[end - 1] == '>')
				end -= 2;
			TokenReader ap = new TokenReader(text.Substring(st, end - st));
			while (ap.hasNext()) {
				string attr = ap.getName().Trim().ToLower();
				string val_Renamed = ap.getValue();
				if (attr.Equals("halign")) {
					HorizontalAlign = alignNumber(val_Renamed);
				}
				else if (attr.Equals("valign")) {
					VerticalAlign = alignNumber(val_Renamed);
				}
				else if (attr.Equals("angle")) {
					Angle = ArrayUtil.parseDouble(val_Renamed);
				}
				else if (attr.Equals("linespacing")) {
					LineSpacing = ArrayUtil.parseDouble(val_Renamed);
				}
				else if (attr.Equals("img")) {
					ImagePath = val_Renamed;
					if (ImagePath.Length > 2 && ImagePath[0] == '@' && ImagePath[1] != '@' && string.IsNullOrEmpty(DrawArea.GetResourceKey(ImagePath))) {
						int p = ImagePath.IndexOf('(');
						// An '@' resource path that has no GetResourceKey entry and an unclosed
						// '(' is rejoined. A comma and the next value, read up to ')', are
						// appended to it, then the ')' itself.
						if (p > 0 && ImagePath.IndexOf(')', p) <= p) {
							ImagePath = ImagePath + "," + ap.getValue(')') + ")";
						}
					}
				}
				else if (attr.Equals("width")) {
					Width = ArrayUtil.parseInt(val_Renamed, 10);
				}
				else if (attr.Equals("height")) {
					Height = ArrayUtil.parseInt(val_Renamed, 10);
				}
				else if (attr.Equals("size")) {
					Width = Height = ArrayUtil.parseInt(val_Renamed, 10);
				}
				else if (attr.Equals("maxwidth")) {
					MaxWidth = ArrayUtil.parseInt(val_Renamed, 10);
				}
				else if (attr.Equals("truncate")) {
					Truncate = ArrayUtil.parseInt(val_Renamed, 10);
				}
				else if (attr.Equals("bgcolor") || attr.Equals("color")) {
					BackgroundColor = ArrayUtil.parseInt(val_Renamed, 16);
				}
				else if (attr.Equals("edgecolor")) {
					EdgeColor = ArrayUtil.parseInt(val_Renamed, 16);
				}
				else if (attr.Equals("margin")) {
					double[] l = parseDoubleArray(val_Renamed);
					if (ArrayUtil.arrayLength(l) <= 1) {
						MarginLeft = MarginRight = MarginBottom = MarginTop = (ArrayUtil.arrayLength(l) == 1) ? (int)ArrayUtil.floor(l[0]) : 0;
					}
					else {
						MarginLeft = (int)ArrayUtil.floor(l[0]);
						MarginRight = (int)ArrayUtil.floor(l[1]);
						MarginTop = (l.Length > 2) ? (int)ArrayUtil.floor(l[2]) : 0;
						MarginBottom = (l.Length > 3) ? (int)ArrayUtil.floor(l[3]) : 0;
					}
				}
				else if (attr.Equals("roundedcorners")) {
					double[] l = parseDoubleArray(val_Renamed);
					// With up to three values, all four corners take the first one (0 if there are
					// none). Only four or more values set the corners one by one, clockwise from
					// top-left.
					if (ArrayUtil.arrayLength(l) <= 3) {
						CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = (ArrayUtil.arrayLength(l) >= 1) ? (int)ArrayUtil.floor(l[0]) : 0;
					}
					else {
						CornerRadiusTopLeft = (int)ArrayUtil.floor(l[0]);
						CornerRadiusTopRight = (int)ArrayUtil.floor(l[1]);
						CornerRadiusBottomRight = (int)ArrayUtil.floor(l[2]);
						CornerRadiusBottomLeft = (int)ArrayUtil.floor(l[3]);
					}
				}
				else if (attr.Equals("raisedeffect")) {
					RaisedEffect = ArrayUtil.parseInt(val_Renamed, 10);
				}
				else if (attr.Equals("rtl")) {
					int isRTL = ArrayUtil.parseInt(val_Renamed, 10);
					// 0 means left-to-right, any positive value means right-to-left, and a
					// negative value means auto-detect.
					if (isRTL == 0)
						Direction = GlyphShape.LEFT_TO_RIGHT;
					else if (isRTL > 0)
						Direction = GlyphShape.RIGHT_TO_LEFT;
					else
						Direction = GlyphShape.AUTO_DETECT;
				}
			}
			// If maxwidth is not given, it falls back to Width, which may itself be -1.
			if (MaxWidth == -1) {
				MaxWidth = Width;
			}
		}

		bool compareTag(int p, string tag) {
			// Matches the tag name case-insensitively at p. The name must then be followed by the
			// end of text, a space, a tab, '*', ',' or '='. So "<*img=..." matches img, but "brx"
			// does not match br.
			return 0 == string.Compare(text, p, tag, 0, tag.Length, true) && ((text.Length <= (p + tag.Length)) || (" \t*,=".IndexOf(text[p + tag.Length]) != -1));
		}

		bool compareString(string s1, string s2) {
			// True when s1 begins with s2, ignoring case. So "middleish" still counts as middle.
			return 0 == string.Compare(s1, 0, s2, 0, s2.Length, true);
		}

		double[] parseDoubleArray(string s) {
			if (ArrayUtil.isEmpty(s))
				return new double[0];
			// The value is split on single spaces and the empty pieces are dropped. For example,
			// "1  2" gives [1, 2], and the array is trimmed to the values actually found.
			string[] sArr = s.Split(' ');
			double[] vArr = new double[sArr.Length];
			int i = 0;
			for (int ii = 0; ii < sArr.Length; ++ii) {
				if (!ArrayUtil.isEmpty(sArr[ii])) {
					vArr[i++] = ArrayUtil.parseDouble(sArr[ii]);
				}
			}
			return ArrayUtil.copyArray<double>(vArr, i, false);
		}

		/// <summary>
		/// Any text that matches none of the names falls back to AlignBaseline.
		/// </summary>
		int alignNumber(string align) {
			if (compareString(align, "top"))
				return AlignTop;
			else if (compareString(align, "bottom"))
				return AlignBottom;
			else if (compareString(align, "center"))
				return AlignCenter;
			else if (compareString(align, "middle"))
				return AlignCenter;
			else if (compareString(align, "abscenter"))
				return AlignAbsCenter;
			else if (compareString(align, "absmiddle"))
				return AlignAbsCenter;
			else if (compareString(align, "baseline"))
				return AlignBaseline;
			else if (compareString(align, "left"))
				return AlignLeft;
			else if (compareString(align, "right"))
				return AlignRight;
			else
				return AlignBaseline;
		}
	}
} // namespace ChartDirector.Internal
