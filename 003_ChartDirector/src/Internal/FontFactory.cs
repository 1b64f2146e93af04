/*
 * Opens font engines from a name string. A single name goes through LoadFont, which trims the
 * name, picks a size and asks WindowsFontEngine, returning null on any exception. A name
 * containing ';' becomes a FallbackFontList that opens its fonts one at a time as glyphs are
 * needed. DescribeFont runs the same LoadFont with a log to report the steps.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace ChartDirector.Internal
{

	class FontFactory
	{
		//
		// Describe the steps taken when opening the font
		//
		internal static string DescribeFont(string fontName, int fontIndex, double fontWidth, double fontHeight)
		{
			StringBuilder log = new StringBuilder();
			LoadFont(fontName, fontIndex, fontWidth, fontHeight, log);
			return log.ToString();
		}

		/// <summary>
		/// Load a TrueType font.
		/// </summary>
		/// <param name="fontName">The font name (such as "arial") or font file name (such as "arial.ttf" or path "c:\Windows\Fonts\arial.ttf"). Multiple fonts can be separated with ";".</param>
		/// <param name="fontIndex">The index of the TTF file if it contain multiple fonts. For a normal TTF containing one font, use 0 as the index.</param>
		/// <param name="fontWidth">The width of the font, in points (1/72 inch)</param>
		/// <param name="fontHeight">The height of the font, in points (1/72 inch)</param>
		/// <returns>The font engine representing the loaded font, or null if the font cannot be loaded.</returns>
		internal static FontEngine OpenFont(string fontName, int fontIndex, double fontWidth, double fontHeight)
		{
			// The lock on the FontFactory type serialises font opening across threads, including
			// the first font a fallback list opens in its constructor.
			lock (typeof(FontFactory))
			{
				// The list is returned only when at least one of its names opened during
				// construction; otherwise the result is null.
				if (fontName.IndexOf(';') >= 0)
				{
					// Multiple fonts
					FallbackFontList list = new FallbackFontList(fontName, fontIndex, fontWidth, fontHeight);
					return list.HasLoadedFonts() ? list : null;
				}
				else
				{
					// Normal font
					return LoadFont(fontName, fontIndex, fontWidth, fontHeight, null);
				}
			}
		}

		//
		// Load a font
		//
		// fontName - The font name or file name
		// fontIndex - The font index (use in TTC)
		// fontWidth - The font width in pts
		// fontHeight - The font height in pts (if width is 0 or negative)
		// log - Used to return diagnostic messages
		//
		// return the font engine representing the font, or null on failure
		//
		private static FontEngine LoadFont(string fontName, int fontIndex, double fontWidth, double fontHeight, StringBuilder log)
		{
			//
			// Use Arial if font name is empty
			//
			if (ChartMath.yq(fontName))
				fontName = "Arial";
			else
				fontName = fontName.Trim();
			//
			// We prefer using the width, but height may also be the given size in
			// absence of width. Use 8 if neither is set.
			//
			double size = (fontWidth <= 0) ? fontHeight : fontWidth;
			// Width wins when positive: width 0 with height 10 gives 10 pts, and both zero or
			// negative give 8.
			if (size <= 0)
				size = 8;

			if (log != null)
				log.Append("Trying to open font " + fontName + " at " + size + " pts.");

			//
			// Report the font cache status
			//
			if (log != null && fontIndex < 0)
				log.Append("\nCurrent font cache = " + WindowsFontEngine.GetCachedGlyphCount() + " bytes, number of cached fonts = " + WindowsFontEngine.GetFontCount() + ".");

			//
			// Load the font
			//
			try
			{
				if (log != null)
					log.Append("\nFont engine: " + WindowsFontEngine.GetEngineName());
				// Any exception from the engine becomes a null result, with its text appended to
				// the log when one is given.
				return WindowsFontEngine.GetFontEngine(fontName, fontIndex, size, log);
			}
			catch (Exception ex)
			{
				if (log != null)
					log.Append("\n" + ChartMath.a(ex));
				return null;
			}
		}

		// This class represents a font engine containing multiple font segments.
		private class FallbackFontList
			: FontEngine
		{
			/// <summary>
			/// Names still to try, consumed from the front; it becomes null after the last name is
			/// taken.
			/// </summary>
			private string pendingNames;

			/// <summary>
			/// Passed to LoadFont as the font index for every name.
			/// </summary>
			internal int fontFlags;
			internal double size;
			/// <summary>
			/// size and fallbackSize are the width and height handed to LoadFont, which prefers the
			/// width.
			/// </summary>
			internal double fallbackSize;
			private List<FontEngine> fonts = new List<FontEngine>();

			internal FallbackFontList(string fontName, int flags, double fontWidth, double fontHeight)
			{
				//
				// Use Arial if font is undefined
				//
				if (ChartMath.yq(fontName))
					fontName = "Arial";

				pendingNames = fontName;
				fontFlags = flags;
				this.size = fontWidth;
				this.fallbackSize = fontHeight;

				//
				// Initialize the metrics as the first segment to ensure they
				// remain stable when segments change.
				//
				FontEngine first = this.NextFont();
				// If no name opens, these metrics stay unset and OpenFont returns null instead of
				// this list.
				if (first != null)
				{
					this.Ascent = first.Ascent;
					this.Descent = first.Descent;
					this.LineSpacing = first.LineSpacing;
				}
			}

			// Whether any font segment has been loaded
			internal virtual bool HasLoadedFonts()
			{
				return fonts.Count > 0;
			}

			internal override ImageBuffer GetGlyph(string text, int flags)
			{
				//
				// Try the string with all the currently known font segments
				//
				for (int index = 0; index < fonts.Count; ++index)
				{
					// Loaded fonts are tried in list order, so an earlier name wins for any text
					// it can render.
					ImageBuffer glyph = fonts[index].GetGlyph(text, flags);
					if (glyph != null)
						return glyph;
				}

				//
				// Open additional segments in sequence (fonts are retrieved as needed
				// so we don't waste time retrieving all fonts if they are not needed).
				// Retry with each new font segment added.
				//
				for (; ; )
				{
					// Each newly opened font is kept in fonts, so later calls try it without
					// loading it again. Null is returned once every name has been tried.
					FontEngine font = this.NextFont();
					if (font == null)
						break;

					ImageBuffer glyph = font.GetGlyph(text, flags);
					if (glyph != null)
						return glyph;
				}

				return null;
			}

			// Get the font engine representing the next font segment, or
			// returns null if there are no more segments.
			private FontEngine NextFont()
			{
				while (!ChartMath.yq(pendingNames))
				{
					//
					// Get the first segment in "pendingNames". It is the first segment before ";" if there is a
					// ";" in the name, or it is the entire string if there is no ";" in the string.
					//
					int separator = pendingNames.IndexOf(";");
					// For "A;B;C", the first call takes "A" and leaves "B;C"; taking the last name
					// leaves pendingNames null.
					string name = (separator < 0) ? pendingNames : pendingNames.Substring(0, separator);

					//
					// Remove the segment just read from "pendingNames".
					//
					pendingNames = (separator < 0) ? null : pendingNames.Substring(separator + 1);

					//
					// Open the font for the segment, append to the list of font
					// segments if successful.
					//
					FontEngine font = FontFactory.LoadFont(name, fontFlags, size, fallbackSize, null);
					// A name that fails to open is dropped, and the loop moves on to the next one.
					if (font != null)
					{
						fonts.Add(font);
						return font;
					}
				}
				return null;
			}
		}
	}

}
