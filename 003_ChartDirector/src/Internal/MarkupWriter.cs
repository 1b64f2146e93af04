/*
 * Builds markup text in a StringBuilder and tracks open elements on a fixed stack of 20 levels.
 * OpenElement leaves each start tag unfinished so attributes can follow. The next content or child
 * element appends '>' and marks that level as finished. CloseElement uses that mark to choose
 * between '/>' and a full end tag. Attribute values and text are HTML-encoded, and numbers go
 * through ArrayUtil formatting. ToString closes every open element first, while GetMarkup only
 * finishes a pending start tag.
 */
using System.Web;

namespace ChartDirector.Internal
{

    internal class MarkupWriter
    {
        private const int MaxDepth = 20;

        /// <summary>
        /// These parallel arrays are indexed by depth: the tag name to close, and whether '&gt;'
        /// has already been written for that level.
        /// </summary>
        private string[] tagNames = new string[20];
        private bool[] startTagClosed = new bool[20];
        /// <summary>
        /// Index of the innermost open element; -1 means none is open.
        /// </summary>
        private int depth = -1;

        private System.Text.StringBuilder buffer = new System.Text.StringBuilder(1024);

        internal MarkupWriter Write(string text)
        {
            buffer.Append(text);
            return this;
        }

        internal MarkupWriter WriteChar(char value)
        {
            buffer.Append(value);
            return this;
        }

        internal MarkupWriter WriteInt(int value)
        {
            buffer.Append(value);
            return this;
        }

        internal MarkupWriter WriteDouble(double value)
        {
            return Write(ArrayUtil.FormatDouble(value));
        }

        internal MarkupWriter WriteDoubleFormatted(double value, int format)
        {
            return Write(ArrayUtil.FormatDouble(value, format));
        }

        internal MarkupWriter WriteIntValue(int value)
        {
            return WriteInt(value);
        }

        internal MarkupWriter WriteRoundedDouble(double value)
        {
            return WriteDouble(System.Math.Round(value, 3));
        }

        private MarkupWriter WriteContent(string text)
        {
            // The pending start tag must get its '>' before content, or the text would land among
            // its attributes.
            if (depth >= 0 && !startTagClosed[depth])
            {
                WriteChar('>');
                startTagClosed[depth] = true;
            }

            return Write(text);
        }

        internal MarkupWriter WriteText(string text)
        {
            return WriteContent(HttpUtility.HtmlEncode(text));
        }

        internal MarkupWriter OpenElement(string tagName, string id)
        {
            if (depth >= 0 && !startTagClosed[depth])
            {
                WriteChar('>');
                startTagClosed[depth] = true;
            }

            // Once 20 levels are open, this writes nothing and depth stays put, so the innermost
            // open element remains current.
            if (depth < MaxDepth - 1)
            {
                depth++;
                tagNames[depth] = tagName;
                startTagClosed[depth] = false;

                WriteChar('<').Write(tagName);
                // The id attribute is added only when ArrayUtil.IsEmpty reports the id as
                // non-empty.
                if (!ArrayUtil.IsEmpty(id))
                    WriteAttribute("id", id);
            }

            return this;
        }

        internal MarkupWriter OpenElementWithId(string tagName, long id)
        {
            // A negative id means no id attribute. Otherwise id 42 becomes id='b42', matching the
            // '#b42' that WriteReference emits.
            if (id < 0)
                return OpenTag(tagName);
            else
                return OpenElement(tagName, "b" + id);
        }

        internal MarkupWriter OpenTag(string tagName)
        {
            return OpenElement(tagName, null);
        }

        internal MarkupWriter WriteAttribute(string name, string value)
        {
            // The value is HTML-encoded and wrapped in single quotes, so name "fill" with value
            // "a&b" gives fill='a&amp;b'.
            WriteChar(' ').Write(name).WriteChar('=').WriteChar('\'').Write(HttpUtility.HtmlEncode(value)).WriteChar('\'');
            return this;
        }

        internal MarkupWriter WriteIntAttribute(string name, int value)
        {
            // Numeric attribute values are appended directly without encoding.
            WriteChar(' ').Write(name).WriteChar('=').WriteChar('\'').WriteInt(value).WriteChar('\'');
            return this;
        }

        internal MarkupWriter WriteDoubleAttribute(string name, double value)
        {
            WriteChar(' ').Write(name).WriteChar('=').WriteChar('\'').WriteDouble(value).WriteChar('\'');
            return this;
        }

        internal MarkupWriter WriteFormattedAttribute(string name, double value, int format)
        {
            WriteChar(' ').Write(name).WriteChar('=').WriteChar('\'').WriteDoubleFormatted(value, format).WriteChar('\'');
            return this;
        }

        internal MarkupWriter WriteIntAttributeValue(string name, int value)
        {
            WriteChar(' ').Write(name).WriteChar('=').WriteChar('\'').WriteIntValue(value).WriteChar('\'');
            return this;
        }

        internal MarkupWriter WriteDoubleAttributeValue(string name, double value)
        {
            // Rounds to three decimals before formatting, so 1.23456 is written via
            // ArrayUtil.FormatDouble(1.235).
            WriteChar(' ').Write(name).WriteChar('=').WriteChar('\'').WriteRoundedDouble(value).WriteChar('\'');
            return this;
        }

        internal MarkupWriter WriteHref(string href)
        {
            return WriteAttribute("xlink:href", href);
        }

        internal MarkupWriter WriteReference(long id)
        {
            return WriteHref("#b" + id);
        }

        internal MarkupWriter WriteUrlAttribute(string name, string url)
        {
            return WriteAttribute(name, "url(" + url + ")");
        }

        internal MarkupWriter WriteReferenceAttribute(string name, long id)
        {
            // For example, WriteReferenceAttribute("fill", 7) gives fill='url(#b7)'.
            return WriteUrlAttribute(name, "#b" + id);
        }

        internal MarkupWriter WriteRect(double x, double y, double width, double height)
        {
            // x and y are rounded to three decimals. Width and height are not rounded, but
            // negatives are clamped to 0.
            return WriteDoubleAttributeValue("x", x).WriteDoubleAttributeValue("y", y).WriteDoubleAttribute("width", System.Math.Max(0, width)).WriteDoubleAttribute("height", System.Math.Max(0, height));
        }

        internal MarkupWriter CloseElement()
        {
            if (depth >= 0)
            {
                // If content or children were written, a full end tag is emitted; otherwise the
                // start tag self-closes with '/>'.
                if (startTagClosed[depth])
                    WriteChar('<').WriteChar('/').Write(tagNames[depth]).WriteChar('>');
                else
                    WriteChar('/').WriteChar('>');

                // With depth at -1 the call writes nothing, so extra closes are ignored.
                depth--;
            }

            return this;
        }

        internal MarkupWriter CloseAll()
        {
            while (depth >= 0)
                CloseElement();

            return this;
        }

        public override string ToString()
        {
            // This changes the writer: after ToString no element remains open.
            CloseAll();
            return buffer.ToString();
        }

        internal string GetMarkup()
        {
            // Only the pending start tag is finished; end tags stay unwritten, so more content can
            // be appended later.
            if (depth >= 0 && !startTagClosed[depth])
            {
                WriteChar('>');
                startTagClosed[depth] = true;
            }

            return buffer.ToString();
        }
    }
}
