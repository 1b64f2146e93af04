namespace ChartDirector.Internal;

using System;
using System.Drawing;
using System.Globalization;

/// <summary>
/// Holds the character style of a rich text string and retrieves its characters and symbols one by one.
/// </summary>
internal class TextStyle : ICloneable {
    internal TextStyle Saved;      // a linked list of styles that can be restored by <*/font*>
    private string text;           // string that holds the text of the rich text string
    private int position;          // positon of the next character and symbol to be retrieved from string text
    private string fontName;       // the current font name
    private int fontIndex;         // the current font index
    private double fontHeight;     // the current font height
    private double fontWidth;      // the current font width
    /// <summary>
    /// Null means the font must be reopened: every name, size, width or script change sets it back
    /// to null, and GetFont fills it again.
    /// </summary>
    internal FontEngine CachedFont;       // the font
    internal int Color;        // the font color
    internal int BackgroundColor;        // the background color (for highlight)
    internal int Underline;        // the underline flag
    internal int Spacing;        // the current line spacing
    internal int Advance;        // the current advance
    internal int AdvanceTo;      // the current advance to
    internal int XOffset;      // the current x offset
    internal int YOffset;      // the current y offset
    internal bool HasCombiningMarks;             // set once a character in the 0x590 - 0x8FF range has been retrieved

    /// <summary>
    /// Constructor for the style object.
    /// </summary>
    /// <param name="fontName">Font name</param>
    /// <param name="fontIndex">Font index</param>
    /// <param name="fontHeight">Font height</param>
    /// <param name="fontWidth">Font width</param>
    /// <param name="lineSpacing">Line spacing</param>
    internal TextStyle(string fontName, int fontIndex, double fontHeight, double fontWidth, int lineSpacing) {
        Saved = null;
        this.fontName = fontName;
        this.fontIndex = fontIndex;
        this.fontHeight = fontHeight;
        this.fontWidth = fontWidth;
        CachedFont = null;
        Spacing = lineSpacing;
        Color = -1;
        BackgroundColor = unchecked((int)0xff000000);
        Underline = 0;
        Advance = 0;
        AdvanceTo = 0;
        XOffset = 0;
        YOffset = 0;
        HasCombiningMarks = false;
    }
    public object Clone() {
        // The copy is shallow, so the clone shares the current Saved reference and CachedFont with
        // the original; SaveState relies on this to chain snapshots.
        return MemberwiseClone();
    }

    /// <summary>
    /// Saves a copy of the current style so that it can be restored later.
    /// </summary>
    private void SaveState() {
        // The clone carries the old Saved reference, so each snapshot points at the one before it
        // and the chain works as a stack. Three nested <*font*> commands leave a chain three deep.
        Saved = (TextStyle)Clone();
    }
    /// <summary>
    /// Restores the last saved style.
    /// </summary>
    private void RestoreState() {
        if (Saved == null) {
            return;
        }

        fontName = Saved.fontName;
        fontIndex = Saved.fontIndex;
        fontHeight = Saved.fontHeight;
        fontWidth = Saved.fontWidth;
        CachedFont = Saved.CachedFont;
        Color = Saved.Color;
        BackgroundColor = Saved.BackgroundColor;
        Underline = Saved.Underline;
        Spacing = Saved.Spacing;
        Advance = Saved.Advance;
        AdvanceTo = Saved.AdvanceTo;
        XOffset = Saved.XOffset;
        YOffset = Saved.YOffset;

        Saved = Saved.Saved;
    }

    /// <summary>
    /// Changes the font height for subscript and superscripts.
    /// </summary>
    /// <param name="superscript">True for superscript, false for subscript.</param>
    /// <returns>The change in the y coordinate.</returns>
    private int ShrinkForScript(bool superscript) {
        // The ratio that the size will change
        double ratio = 2d / 3d;

        // The size used for the offset falls back to the width when the height is zero or
        // negative. Example: height 12 shrinks to 8, which is not below 7, so it is kept; the
        // superscript offset is computed from 12 - 0.9 * 8 = 4.8 and the subscript one from 8 / 10
        // = 0.8.
        double oldSize = (fontHeight <= 0d) ? fontWidth : fontHeight;
        // Each call shrinks from the current size, so repeated sub or super commands shrink the
        // text further, and each one replaces YOffset rather than adding to it.
        fontHeight *= ratio;
        if (fontHeight < 7d) {
            // Rounding the doubled value and dividing by 2d rounds the result to a half point;
            // a doubled value rounded to 11 gives 5.5.
            fontHeight = ChartMath.g(fontHeight * 2d) / 2d;
        }

        fontWidth *= ratio;
        if (fontWidth < 7d) {
            fontWidth = ChartMath.g(fontWidth * 2d) / 2d;
        }
        CachedFont = null;

        double newSize = (fontHeight <= 0d) ? fontWidth : fontHeight;

        // Calculate the offset to adjust the y position
        return (int)ChartMath.g(superscript ? (oldSize - 9d * newSize / 10d) : (newSize / 10d));
    }

    /// <summary>
    /// Set the styled string. The next retrieved symbol will be from the start of the string.
    /// </summary>
    /// <param name="value">The styled string.</param>
    internal void SetText(string value) {
        text = value;
        position = 0;
        // Reset so the flag reflects only the new string.
        HasCombiningMarks = false;
    }

    /// <summary>
    /// Gets the next character and symbol from the styled string. Also interprets the styling
    /// commands inside the styled string and converts then into style changes.
    /// </summary>
    /// <returns>The next character in the string. Null if end of string is reached.</returns>
    internal string NextToken() {
        // Stop if at end of the string.
        if (text == null || position >= text.Length) {
            return null;
        }

        // Process the styling commands in front of the next character.
        while ((position + 1) < text.Length && ('<' == text[position]) && ('*' == text[position + 1])) {
            // All consecutive commands are consumed before a token is returned, so style changes
            // apply to the character that follows them.
            ProcessCommand();
        }
        // A string that ends in commands yields null here rather than an empty token.
        if (position >= text.Length) {
            return null;
        }

        // Get next character
        string token = StringInfo.GetNextTextElement(text, position);

        // No text element found - use a single character
        if (ChartMath.yq(token)) {
            return text[position++].ToString();
        }

        // in "<<*" (for "<*" escape), treat as char 60
        if (("<" == token) && (position + 2 < text.Length) && ('<' == text[position + 1]) && ('*' == text[position + 2])) {
            // For the escape "<<*", the extra step here plus token.Length below consumes "<<",
            // returning "<" now and leaving "*" as the next token. The output is therefore the
            // literal "<*".
            position++;
        }

        // otherwise should be normal text or custom character
        position += token.Length;

        // keep the Thai SARA AM with the preceding character
        if (position < text.Length && text[position] == 0xe33) {
            token = token + text[position++].ToString();
        }

        if (ChartMath.yq(0x590, token[token.Length - 1], 0x8ff)) {
            HasCombiningMarks = true;

            // Keep appending all consecutive characters of this range to the character.
            while (position < text.Length && ChartMath.yq(0x590, text[position], 0x8ff)) {
                token += text[position++].ToString();
            }
        }

        return token;
    }

    internal FontEngine GetFont(DrawArea area) {
        if (CachedFont == null) {
            // A zero or negative height opens no font, so the cache stays null and the open is
            // retried on every call. The font name goes through area.ResolveFontAlias before it is opened.
            CachedFont = fontHeight <= 0d ? null : FontFactory.OpenFont(area.ResolveFontAlias(fontName), fontIndex, fontHeight, fontWidth);
        }
        return CachedFont;
    }

    /// <summary>
    /// Interprets the styling command at the current position and converts it into
    /// style changes.
    /// </summary>
    private void ProcessCommand() {
        // Find the command and end of command
        int start = position + 2;
        // Without a closing "*>", the rest of the string is taken as the command and position
        // moves to the end, so no text after an unterminated "<*" is returned.
        int end = text.IndexOf("*>", start);
        if (-1 == end) {
            position = end = text.Length;
        }
        else {
            position = end + 2;
        }

        // Parse the command into style commands and options and execute the commands
        KeyValueParser parser = new KeyValueParser(text.Substring(start, end - start));
        // One command may set several keys. The pairs are applied in order, so a later key
        // overrides an earlier one, and unknown keys are ignored.
        while (parser.ReadPair()) {

            // The key is lower-cased, so command names match without regard to case.
            string key = parser.GetKey().Trim().ToLower();
            string value = parser.GetValue().Trim();

            if ("color" == key) {
                // <*color=xxxxxx*> - change the font color
                Color = ChartMath.c(value, 16);
            } else if ("bgcolor" == key) {
                // <*bgcolor=xxxxxx*> - change background (for highlight)
                BackgroundColor = ChartMath.c(value, 16);
            } else if ("size" == key) {
                // <*size=xxx*> - change the font size. Set width to default ratio.
                fontHeight = ChartMath.c(value);
                fontWidth = 0d;
                CachedFont = null;
            } else if ("height" == key) {
                // <*height=xxx*> - change the font height.
                fontHeight = ChartMath.c(value);
                CachedFont = null;
            } else if ("width" == key) {
                // <*width=xxx*> - change the font width.
                fontWidth = ChartMath.c(value);
                CachedFont = null;
            } else if ("font" == key) {
                // <*font=xxx*> - save the current style and optionally change to a new font
                SaveState();

                if (0 < value.Length) {
                    fontName = value;
                    CachedFont = null;
                }
            } else if ("/font" == key) {
                // restore previous font
                RestoreState();
            } else if ("underline" == key) {
                // change the underline mode
                Underline = ChartMath.c(value, 0);
            } else if ("advance" == key) {
                Advance = ChartMath.c(value, 0);
            } else if ("advanceto" == key) {
                // "<*advanceTo=xxx*>" - advance to the absolute position specified.
                AdvanceTo = ChartMath.c(value, 0);
            } else if (@"xoffset" == key) {
                // change the x offset
                XOffset = ChartMath.c(value, 0);
            } else if (@"yoffset" == key) {
                // change the yoffset
                YOffset = ChartMath.c(value, 0);
            } else if ("sub" == key) {
                // subscript
                YOffset = -ShrinkForScript(false);
            } else if ("super" == key) {
                // superscript
                YOffset = ShrinkForScript(true);
            }
        }
    }
}
