/*
 * Parses a font description into a name, style bits and size: trailing " Bold" and " Italic" words
 * set bits 1 and 2, and then a '|' suffix replaces the size. ToString writes the style words back
 * after the name.
 */
namespace ChartDirector.Internal
{
	/// <summary>
	/// A font name with its style flags and size.
	/// </summary>
	class FontSpec
	{		// font name
		internal string FontName;

		internal int Style;

		internal int Size;

		internal FontSpec(string name, int size, int style)
		{
			Size = size;
			Style = style;

			//
			// Decode the style appended to the font name
			//			
			for (; ; )
			{
				// Suffixes match case-insensitively and repeat, so "Arial bold italic" gives
				// "Arial" with Style 3. Style words must follow the size: "Arial Bold|12" keeps
				// "Arial Bold" as the name.
				if ((name.Length > 5) && (string.Compare(name, name.Length - 5,
					" Bold", 0, 5, true) == 0))
				{
					name = name.Substring(0, name.Length - 5).Trim();
					Style |= 1;
				}
				else if ((name.Length > 7) && (string.Compare(name, name.Length -
					7, " Italic", 0, 7, true) == 0))
				{
					name = name.Substring(0, name.Length - 7).Trim();
					Style |= 2;
				}
				else
					break;
			}

			//
			// Decode the font size appended to the font name (if any)
			//
			int bar = name.IndexOf('|');
			if (bar != -1)
			{
				Size = ChartMath.c(name.Substring(bar + 1), 0);
				name = name.Substring(0, bar).Trim();
			}

			FontName = name;
		}

		internal virtual void ApplyStyle(string name, int style)
		{
			FontName = name;
			// Style bits are only added here, never cleared.
			Style |= style;
		}

		public override string ToString()
		{
			string text = FontName;
			if ((Style & 1) != 0)
				text += " Bold";
			if ((Style & 2) != 0)
				text += " Italic";
			return text;
		}
	}
}
