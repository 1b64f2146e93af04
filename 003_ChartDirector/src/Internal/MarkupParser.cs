/*
 * Splits a rich text string into segments and leaves character styling commands inside the
 * returned text for a later pass. A segment ends at a line feed, a <*br*>, a closing "/" command,
 * or a <*block*> or <*img*> command. A caller calls NextSegment until it returns null and reads
 * LastBreak after each call to learn why the segment ended. When a block or image command ends a
 * segment, ParseBlockCommand first resets every layout field to its default and then fills the
 * fields from the command's pairs, so they describe only that block.
 */
namespace ChartDirector.Internal;

using System;

/// <summary>
/// This class represents all the formatting options of a block of rich text
/// </summary>
internal class MarkupParser {
    internal int VerticalAlign;     // the vertical alignment
    internal const int Baseline = 0;       // baseline alignment
    internal const int Top = 1;           // top alignment
    internal const int Bottom = 2;           // bottom alignment
    internal const int Middle = 3;           // center alignment
    internal const int AbsMiddle = 4;        // abscenter alignment
    internal const int Left = 5;           // left alignment
    internal const int Right = 6;          // right alignment
    internal double Angle;           // the text angle in degrees
    /// <summary>
    /// The alignment constants share one numbering, and ParseAlignment can return any of them for
    /// either direction.
    /// </summary>
    internal int HorizontalAlign = Left;    // the horizontal alignment
    internal int Width = -1;         // the width of the block (-1 for auto)
    internal int Height = -1;        // the height of the block (-1 for auto)
    internal int MaxWidth = -1;     // the maximum width before auto-wrapping occurs
    internal int Truncate = -1;       // the truncation threshold
    internal int BackgroundColor = unchecked((int)0xff000000); // the background color
    internal int EdgeColor = -1;         // the border color
    internal int RaisedEffect;           // the raised effect depth
    internal int CornerTopLeft;  // the rounded corner radii
    internal int CornerTopRight;
    internal int CornerBottomRight;
    internal int CornerBottomLeft;
    internal int MarginTop;      // the margins
    internal int MarginBottom;
    internal int MarginLeft;
    internal int MarginRight;
    internal double LineSpacing = 1;           // the line spacing
    internal string ImageSource;         // the image
    /// <summary>
    /// Set by NextSegment to '\n' for a line feed or &lt;*br*&gt;, '&lt;' for a block, 'i' for an
    /// image, and '&gt;' for a "/" closer or the end of text.
    /// </summary>
    internal char LastBreak = '>';           // the character that ended the last segment
    internal BidiClass TextDirection;      // the text direction
    private string text;           // the text string
    private int position;              // the next character to process in the text string

    /// <summary>
    /// Constructs a style object from the given text string.
    /// </summary>
    /// <param name="value">The text string formatted with the styling commands.</param>
    internal MarkupParser(string value) {
        text = value;
    }

    /// <summary>
    /// The next line of rich text.
    /// </summary>
    /// <returns>The text in this line without the block styling commands.</returns>
    internal virtual string NextSegment() {
        // Terminating character
        LastBreak = '>';

        // Start position of this line of text
        int start = position;
        // If the loop below never runs because position is already at the end, start equals the
        // text length and the method returns null.
        int end = position;

        // Process until end of paragraph
        while (text != null && text.Length > position) {
            // Find the first styling command as the end point of this line
            end = text.IndexOf("<*", position);

            // "<<*" is for escaping "<*" as the literal "<" and "&lt;" cannot be used. So
            // "<<*" should not be treated as the start of a styling command. We need to
            // check for this in our search for "<*".
            while ((-1 != end) && (end != start) && ('<' == text[end - 1])) {
                // A "<*" preceded by '<' is an escape, so the search resumes two characters later.
                // The end != start test keeps text[end - 1] inside the segment. Example: in
                // "a<<*b", "<*" is found at 2 and text[1] is '<', so the search goes on and end
                // becomes the text length.
                end = text.IndexOf("<*", end + 2);
            }

            if (-1 == end) {
                end = text.Length;
            }

            // Find the end point of this line based on where ends with a line feed
            position = text.IndexOf('\n', position);
            // position is reused here and now holds the next line feed, searched from the old
            // position.
            if (-1 == position) {
                position = text.Length;
            }

            // If they are both end of string, we are done.
            if ((text.Length == end) && (text.Length == position)) {
                break;
            }

            // If a line feed occur before the next styling command, that line feed is the
            // end of line
            if (end >= position) {
                // The line feed itself is left out of the segment, and position skips past it.
                // Example: "ab\ncd" gives "ab" on the first call, "cd" on the second and null on
                // the third.
                end = position++;
                LastBreak = '\n';
                break;
            }

            // Since this segment of text contain ends with a styling command. First, process
            // that styling command.

            // Get the end of the styling command
            position = text.IndexOf("*>", end);
            if (-1 == position) {
                // unterminated styling command - this is not a proper styling command. Treat
                // the remaining text as normal text.
                position = text.Length;
            } else {
                position += 2;
            }

            // When ChartMath.yq gives -1 for the text after "<*", the whole remainder joins this
            // segment.
            int commandStart = ChartMath.yq(text, end + 2);
            if (-1 == commandStart) {
                position = end = text.Length;
                break;
            }

            // a command starting with "/" ends the segment
            if (('/' == text[commandStart]) && ((text.Length <= commandStart + 1) || ("b \t*".IndexOf(text[commandStart + 1]) != -1))) {
                break;
            }

            // For br, block and img, end also stays at the "<*", so the command is excluded from
            // the returned text and the next call starts after it.
            if (IsCommand(commandStart, "br")) {
                // "<*br*>" cause line break
                LastBreak = '\n';
                break;
            } else if (IsCommand(commandStart, "block")) {
                // Call back into drawText to handle the embedded block
                LastBreak = '<';
                // The block's settings are parsed before returning, so they are ready when the
                // caller sees LastBreak '<'.
                ParseBlockCommand(commandStart, position);
                break;
            } else if (IsCommand(commandStart, "img")) {
                // Block is an image
                LastBreak = 'i';
                // The command text begins with "img", so the parser's first pair is the img key
                // and sets ImageSource.
                ParseBlockCommand(commandStart, position);
                break;
            } else {
                // Other styling commands stay in the text of this line
                end = position;
            }
        }

        // Line is all text
        if ((text != null) && (start < text.Length)) {
            // Styling commands other than the ones handled above remain in this text.
            return text.Substring(start, end - start);
        }

        // End of paragraph
        return null;
    }

    /// Interprets the styling command between the given positions into the attributes of this
    /// object.
    private void ParseBlockCommand(int start, int end) {
        // Default values
        Angle = 0;
        // Every field is reset first, so a block inherits nothing from an earlier block in the
        // same string.
        HorizontalAlign = Left;
        VerticalAlign = Baseline;
        LineSpacing = 1;
        ImageSource = null;
        Width = -1;
        Height = -1;
        MaxWidth = -1;
        Truncate = -1;
        BackgroundColor = unchecked((int)0xff000000);
        EdgeColor = -1;
        RaisedEffect = 0;
        CornerTopLeft = CornerTopRight = CornerBottomRight = CornerBottomLeft = 0;
        MarginTop = 0;
        MarginBottom = 0;
        MarginLeft = 0;
        MarginRight = 0;
        TextDirection = BidiClass.a;

        // If the command is terminated by "*>", strip it off.
        if ((1 < end - start) && ('*' == text[end - 2]) && ('>' == text[end - 1])) {
            // The end passed in lies past "*>", so the two closing characters are trimmed. A
            // command that reaches the end of text without "*>" is used as it stands.
            end -= 2;
        }

        // Parse the command into styles and options
        KeyValueParser parser = new KeyValueParser(text.Substring(start, end - start));
        while (parser.ReadPair()) {
            string key = parser.GetKey().Trim().ToLower();
            // Only the key is trimmed; the value is used exactly as read.
            string value = parser.GetValue();

            if ("halign" == key) {
                // <*halign=xx*> - sets horizontal alignment
                HorizontalAlign = ParseAlignment(value);
            } else if ("valign" == key) {
                // <*valign=xx*> - sets vertical alignment
                VerticalAlign = ParseAlignment(value);
            } else if ("angle" == key) {
                // <*angle=xx*> - sets rotation angle
                Angle = ChartMath.c(value);
            } else if ("linespacing" == key) {
                // <*linespacing=xx*> - sets line spacing
                LineSpacing = ChartMath.c(value);
            } else if ("img" == key) {
                // <*img=xx*> - sets inline iamge
                ImageSource = value;
                // A value starting with a single '@' for which DrawArea.GetResourceKey gives an empty result is
                // treated as a symbol with arguments. If its '(' has no ')' after it, the text the
                // parser reads up to ')' is appended after a comma and the bracket is closed. For
                // example, "@arrow(90" with "1" read back becomes "@arrow(90,1)".
                if (ImageSource.Length > 2 && ImageSource[0] == '@' && ImageSource[1] != '@' && string.IsNullOrEmpty(DrawArea.GetResourceKey(ImageSource))) {
                    //check if unclosed bracket
                    int bracket = ImageSource.IndexOf('(');
                    if (bracket > 0 && ImageSource.IndexOf(')', bracket) <= bracket) {
                        ImageSource = ImageSource + "," + parser.ReadToken(')') + ")";
                    }
                }
            } else if ("width" == key) {
                // <*width=xx*> - sets width
                Width = ChartMath.c(value, 10);
            } else if ("height" == key) {
                // <*height=xx*> - sets height
                Height = ChartMath.c(value, 10);
            } else if ("size" == key) {
                // <*size=xx*> - sets width and height
                Width = Height = ChartMath.c(value, 10);
            } else if ("maxwidth" == key) {
                // <*maxwidth=xx*> - sets max width before wrapping
                MaxWidth = ChartMath.c(value, 10);
            } else if ("truncate" == key) {
                // <*truncate=xx*> - sets truncation threshold
                Truncate = ChartMath.c(value, 10);
            } else if (("bgcolor" == key) || ("color" == key)) {
                // <*bgcolor=xxxxxx*> - sets background color
                BackgroundColor = ChartMath.c(value, 16);
            } else if ("edgecolor" == key) {
                // <*edgecolor=xxxxxx*> - sets edge color
                EdgeColor = ChartMath.c(value, 16);
            } else if ("margin" == key) {
                // <*margin=value[ value...]*> - sets margins
                double[] margins = ParseNumbers(value);
                // In the else branch, values are taken in left, right, top, bottom order, and
                // sides beyond the list are set to 0. For example, "4 8" takes left from 4 and
                // right from 8 and sets top and bottom to 0.
                if (ChartMath.a((Array)margins) <= 1) {
                    // one margin value for all sides
                    MarginLeft = MarginRight = MarginTop = MarginBottom = (ChartMath.a((Array)margins) == 1) ? (int)ChartMath.g(margins[0]) : 0;
                } else {
                    // left, right, top and bottom margin values
                    MarginLeft = (int)ChartMath.g(margins[0]);
                    MarginRight = (int)ChartMath.g(margins[1]);
                    MarginTop = (margins.Length > 2) ? (int)ChartMath.g(margins[2]) : 0;
                    MarginBottom = (margins.Length > 3) ? (int)ChartMath.g(margins[3]) : 0;
                }
            } else if ("roundedcorners" == key) {
                // <*roundedcorners=value[ value...]*> - sets rounded corner radius
                double[] radii = ParseNumbers(value);
                // The first branch applies radii[0] to all four corners. The other branch assigns
                // top-left, top-right, bottom-right and bottom-left from the first four values, in
                // that order.
                if (ChartMath.a((Array)radii) <= 3) {
                    CornerTopLeft = CornerTopRight = CornerBottomRight = CornerBottomLeft = (ChartMath.a((Array)radii) >= 1) ? (int)ChartMath.g(radii[0]) : 0;
                } else {
                    // one value for each corner
                    CornerTopLeft = (int)ChartMath.g(radii[0]);
                    CornerTopRight = (int)ChartMath.g(radii[1]);
                    CornerBottomRight = (int)ChartMath.g(radii[2]);
                    CornerBottomLeft = (int)ChartMath.g(radii[3]);
                }
            } else if ("raisedeffect" == key) {
                // <*raisedEffect=xx*> - sets raised effect depth
                RaisedEffect = ChartMath.c(value, 10);
            } else if ("rtl" == key) {
                // <*RTL=xx*> - sets text direction
                int direction = ChartMath.c(value, 10);
                // Zero, positive and negative values each select a different BidiClass member; a
                // negative value selects the same member as the reset default above.
                if (0 == direction) {
                    TextDirection = BidiClass.b;
                } else if (0 < direction) {
                    TextDirection = BidiClass.c;
                } else {
                    TextDirection = BidiClass.a;
                }
            }
        }

        // If the max width is not set, set it to the block width
        if (-1 == MaxWidth) {
            // A block with a fixed width but no maxwidth wraps at that width; with neither set,
            // MaxWidth stays -1.
            MaxWidth = Width;
        }
    }

    /// <summary>
    /// Matches the name at index without regard to case and requires it to be followed by the end
    /// of the text, a blank, a tab, '*', ',' or '='. So "br*&gt;" and "img=" match, but "bright"
    /// does not match "br".
    /// </summary>
    private bool IsCommand(int index, string command) {
        return (string.Compare(text, index, command, 0, command.Length, true) == 0) &&
            ((text.Length <= index + command.Length) || !(" \t*,=".IndexOf(text[index + command.Length]) == -1));
    }
    private bool StartsWithIgnoreCase(string value, string prefix) {
        // Only a prefix is compared, so "topleft" counts as top, and a value shorter than the
        // prefix does not match.
        return string.Compare(value, 0, prefix, 0, prefix.Length, true) == 0;
    }
    private double[] ParseNumbers(string value) {
        if (ChartMath.yq(value)) {
            return new double[0];
        }

        // Numbers are separated by single blanks. count tracks how many parts were converted, and
        // only that many are passed on with the array.
        string[] parts = value.Split(' ');
        double[] numbers = new double[parts.Length];
        int count = 0;
        for (int index = 0; index < parts.Length; ++index) {
            if (!ChartMath.yq(parts[index])) {
                numbers[count++] = ChartMath.c(parts[index]);
            }
        }
        return ChartMath.a(numbers, count, false);
    }

    /// <summary>
    /// The first matching prefix wins, tested in this order. center and middle map to Middle,
    /// abscenter and absmiddle map to AbsMiddle, and any unmatched value, including an empty one,
    /// gives Baseline.
    /// </summary>
    private int ParseAlignment(string value) {
        if (StartsWithIgnoreCase(value, "top")) {
            return Top;
        }
        if (StartsWithIgnoreCase(value, "bottom")) {
            return Bottom;
        }
        if (StartsWithIgnoreCase(value, "center")) {
            return Middle;
        }
        if (StartsWithIgnoreCase(value, "middle")) {
            return Middle;
        }
        if (StartsWithIgnoreCase(value, "abscenter")) {
            return AbsMiddle;
        }
        if (StartsWithIgnoreCase(value, "absmiddle")) {
            return AbsMiddle;
        }
        if (StartsWithIgnoreCase(value, "baseline")) {
            return Baseline;
        }
        if (StartsWithIgnoreCase(value, "left")) {
            return Left;
        }
        if (StartsWithIgnoreCase(value, "right")) {
            return Right;
        }
        return Baseline;
    }
}
