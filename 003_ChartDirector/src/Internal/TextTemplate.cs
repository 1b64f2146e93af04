/*
 * Scans a label template for brace tokens, and with flag 4 also for tokens bounded by '&'. For
 * each token it returns the name and the parameter after its bar, and it tracks whether scanning
 * is inside a "{=" dynamic field. Callers use ReadDirective to consume escape directives and reach
 * the next real token, then ReplaceCurrent to splice in its text; that text is escaped per the
 * current flags, and scanning resumes after the insertion. SubstituteValues is a separate pass
 * that formats every "{=...}" field with a ValueFormatter. The template text is rewritten in
 * place, so every stored index refers only to the current text.
 */
using System;
using System.Text;

namespace ChartDirector.Internal
{
    // CDML Parser
    internal class TextTemplate {
        /// <summary>
        /// Working copy of the template; NextToken and ReplaceRange rewrite it, so every index in
        /// this class points into this string as it is now.
        /// </summary>
        private string text;
        /// <summary>
        /// Bit set made of EscapeHtmlFlag, EscapeUrlFlag, ScanEntitiesFlag and EscapeJsFlag;
        /// directives in the text can change it partway through a pass.
        /// </summary>
        private int flags;
        /// <summary>
        /// When true, "&lt;*...*&gt;" markup in replacement text is removed; it starts true
        /// whenever any escaping flag is set.
        /// </summary>
        private bool stripCdml;
        /// <summary>
        /// Index of the opening '{' or '&amp;' of the current token; ReplaceCurrent replaces from
        /// here.
        /// </summary>
        private int tokenStart;
        /// <summary>
        /// Index where the next search starts, or -1 once the text is used up.
        /// </summary>
        private int position;
        /// <summary>
        /// Text after the token's bar, with a leading 0x0001 character inside a dynamic field; null
        /// for a token with no bar outside a field.
        /// </summary>
        private string currentValue;
        /// <summary>
        /// True while tokens are read from inside a "{=...}" field; ReplaceRange then inserts
        /// values without stripping or escaping.
        /// </summary>
        private bool inDynamicField;

        //
        // Creates a new CDML Parser
        //
        internal TextTemplate(string template, int options) {
            this.Reset(template, options);
        }

        //
        // Revises a CDML Parser
        //
        internal void Reset(string template, int options) {
            // A null template is treated as empty, so later scans never see null.
            text = (template == null) ? "" : template;
            flags = options;
            tokenStart = 0;
            position = 0;
            // CDML stripping starts on whenever the output is escaped for HTML, URL or JavaScript.
            stripCdml = ((options & EscapeHtmlFlag) != 0) || ((options & EscapeUrlFlag) != 0) || ((options & EscapeJsFlag) != 0);
            currentValue = null;
            inDynamicField = false;
            // A template that starts with "javascript:" (any case) under URL escaping is switched
            // to HTML escaping, so the script text is not percent-encoded; 11 is the length of
            // that prefix.
            if (((options & EscapeUrlFlag) != 0) && (text.Length >= 11)) {
                if (text.Substring(0, 11).ToLower().Equals("javascript:"))
                    flags = (flags & ~EscapeUrlFlag) | EscapeHtmlFlag;
            }
        }
        
        //
        // Find the matching "&" from the given position
        //
        private int FindEntityStart(int from) {
            // An '&' opens an entity token only when another '&' follows it with no '{' in
            // between. For example, "&x&" is a token but "&{a}&" is not, and an '&' on the last
            // character never is.
            int start = ChartMath.a(text, '&', from);
            if ((start == -1) || (start + 1 >= text.Length))
                return -1;
            int end = ChartMath.a(text, '&', start + 1);
            if (end == -1)
                return -1;
            int brace = ChartMath.a(text, '{', start + 1);
            if ((brace != -1) && (brace < end))
                return -1;
            return start;
        }

        //
        // Parse the next CDML token
        //
        private string NextToken() {
            // -1 means an earlier call already reached the end of the text.
            if (position == -1)
                return null;

            char closeChar = '\0';
            int equalPos;
            // The loop steps past each "{=" opener, so tokens nested inside a dynamic field are
            // returned one by one.
            for (;;) {
                tokenStart = ChartMath.a(text, '{', position);
                if (tokenStart == -1) {
                    // With flag 4 the earlier of the next '{' and the next entity '&' is taken.
                    if ((flags & 4) != 0)
                        tokenStart = FindEntityStart(position);
                } else {
                    if ((flags & 4) != 0) {
                        int entityStart = FindEntityStart(position);
                        if (entityStart != -1)
                            tokenStart = Math.Min(tokenStart, entityStart);
                    }
                }
                // A start on the last character cannot be followed by a closing mark, so it also
                // ends the scan.
                if ((tokenStart == -1) || (tokenStart >= text.Length - 1)) {
                    inDynamicField = false;
                    position = -1;
                    return null;
                }

                // Leaving a dynamic field is detected when a '}' lies between the current position
                // and the next token.
                if (inDynamicField && (ChartMath.a(text, '}', position) < tokenStart))
                    inDynamicField = false;

                equalPos = ChartMath.yq(text, tokenStart + 1);
                // When the character at equalPos is '=', the token opens a dynamic field and
                // scanning continues inside it; otherwise the loop ends and the token is parsed
                // below.
                if ((equalPos == -1) || (text[equalPos] != '='))
                    break;

                // An '=' found after other characters is moved next to the brace and its old place
                // is blanked, so "{ =x}" becomes "{= x}", which SubstituteValues can find by "{=".
                if (equalPos != tokenStart + 1) {
                    StringBuilder sb = new StringBuilder(text);
                    sb[tokenStart + 1] = '=';
                    sb[equalPos] = ' ';
                    text = sb.ToString();
                }

                // Scanning restarts just inside the brace, so the field's own content is searched
                // for nested tokens.
                inDynamicField = true;
                position = tokenStart + 1;
            }

            // A '{' token closes at '}' and an '&' token at the next '&'.
            closeChar = (text[tokenStart] == '{') ? '}' : '&';
            position = ChartMath.a(text, closeChar, tokenStart + 1);
            // An unclosed token stops parsing; position stays -1, so later calls also return null.
            if (position == -1)
                return null;
            // A bar counts only when it lies before the closing mark. For example, "{label|abc}"
            // gives the name "label" and the value "abc".
            int barPos = ChartMath.a(text, '|', tokenStart);
            if ((barPos == -1) || (barPos > position))
                barPos = position;
            if (position > barPos + 1) {
                currentValue = text.Substring(barPos + 1, position - (barPos + 1));
                if (inDynamicField)
                    currentValue = "\x0001" + currentValue;
            } else
                currentValue = inDynamicField ? "\x0001" : null;

            // position moves past the closing mark, or becomes -1 when the mark was the last
            // character.
            if (position >= text.Length - 1)
                position = -1;
            else
                ++position;

            // A token with nothing before the bar, such as "{|x}", has a null name.
            if (barPos > tokenStart + 1)
                return text.Substring(tokenStart + 1, barPos - (tokenStart + 1));
            else
                return null;
        }

        //
        // Escapes the given characters as HTML entities (mode 0), URL codes (mode 1) or
        // JavaScript escapes (mode 2)
        //
        internal static string EscapeChars(string value, string chars, int mode) {
            // Text between matches is copied unchanged, and each listed character becomes
            // "&#code;", "%hex" or a backslash escape. For example, "a b" in mode 1 gives "a%20b",
            // '>' in mode 0 gives "&#62;", and a newline in mode 2 gives a backslash and 'n'. When
            // pos starts at -1 the input is returned as it is.
            int pos = ChartMath.a(value, 0, chars);
            if (pos == -1)
                return value;

            StringBuilder buffer = new StringBuilder();
            int start = 0;
            while (pos != -1) {

                buffer.Append(value.Substring(start, pos - start));
                int ch = value[pos];

                switch (mode) {
                case 0:
                    buffer.Append('&');
                    buffer.Append('#');
                    buffer.Append(Convert.ToString(ch));
                    buffer.Append(';');
                    break;

                case 1:
                    buffer.Append('%');
                    // Codes below 16 get a leading zero, so every URL escape has two lowercase hex
                    // digits.
                    if (ch < 16)
                        buffer.Append('0');
                    buffer.Append(Convert.ToString(ch, 16));
                    break;

                case 2:
                    buffer.Append('\\');
                    buffer.Append((char)((ch == 10) ? 'n' : ch));
                    break;
                }

                start = pos + 1;
                pos = ChartMath.a(value, start, chars);
            }

            buffer.Append(value.Substring(start));
            return buffer.ToString();
        }

        //
        // Processes the escaping directives and returns the next token that is not a directive
        //
        internal string ReadDirective() {
            // Directive tokens carry no bar value; each recognized one updates the flags and is
            // cut from the text before the next token is read. The first token with a value or an
            // unknown name is returned for the caller to replace.
            string ret = NextToken();
            while ((ret != null) && (currentValue == null)) {

                if (ret.Equals("escape_html"))
                    this.flags |= 1;
                else if (ret.Equals("noescape_html")) {
                    // Turning HTML escaping off also clears JavaScript escaping.
                    this.flags &= ~1;
                    this.flags &= ~8;
                }
                else if (ret.Equals("escape_url"))
                    this.flags |= 2;
                else if (ret.Equals("noescape_url"))
                    this.flags &= ~2;
                else if (ret.Equals("escape_cdml"))
                    this.stripCdml = true;
                else if (ret.Equals("noescape_cdml"))
                    this.stripCdml = false;
                else if (ret.Equals("escape_js"))
                    flags |= 8;
                else if (ret.Equals("noescape_js"))
                    flags &= ~8;
                else
                    break;

                // drop out the processed token
                ReplaceCurrent(null);
                ret = NextToken();
            }
            return ret;
        }

        //
        // Gets the parameter of the current token
        //
        internal string CurrentValue() {
            return currentValue;
        }

        //
        // Replaces the dynamic fields with their formatted values
        //
        internal string SubstituteValues(ValueFormatter formatter) {
            if (formatter != null) {
                int start = 0;
                // Each pass handles one "{=" field; start then points just after the inserted
                // text, so the formatted value is not scanned again.
                while ((start = ChartMath.a(text, "{=", start)) != -1) {

                    // find the closing "}" and the optional format "|"
                    int end = ChartMath.a(text, '}', start);
                    if (end == -1)
                        break;

                    // As in NextToken, a bar after the closing brace is ignored, and the format
                    // text after the bar is null when the field has none.
                    int barPos = ChartMath.a(text, '|', start);
                    if ((barPos == -1) || (barPos > end))
                        barPos = end;

                    if (end > barPos + 1)
                        this.currentValue = text.Substring(barPos + 1, (end - (barPos + 1)));
                    else
                        this.currentValue = null;

                    // get the data value
                    double value = new s(text, start + 2, barPos).f();
                    string formatted = formatter.Format(currentValue, value);

                    // replace the dynamic field with its content, and stop at the end of the text
                    if ((start = ReplaceRange(formatted, start, (end >= (text.Length - 1)) ? -1 : end + 1)) < 0)
                        break;
                }
            }
            return text;
        }

        //
        // Replaces the current token with the given text
        //
        internal void ReplaceCurrent(string value) {
            // position becomes the index just after the inserted text, or stays -1 when the token
            // reached the end.
            position = ReplaceRange(value, tokenStart, position);
        }

        //
        // Replaces the given range of the text with the escaped value
        //
        internal int ReplaceRange(string value, int start, int end) {
            // A null value simply removes the range.
            if (value == null)
                value = "";

            // Inside a dynamic field the value is inserted without stripping or escaping.
            if (!this.inDynamicField) {
                // handle cdml itself
                if ((-1 != value.IndexOf("<*")) && stripCdml) {

                    StringBuilder sb = new StringBuilder(value.Length);
                    int pos = 0;
                    while (pos < value.Length) {
                        char ch = value[pos];
                        ++pos;
                        if (ch == '<') {
                            if ((pos < value.Length) && (value[pos] == '*')) {
                                // <* x *> - a CDML tag, which is removed
                                if ((pos + 4 < value.Length) && (value[pos + 1] == 'b') && (value[pos + 2] == 'r') && (value[pos + 3] == '*') && (value[pos + 4] == '>'))
                                    // <*br*> becomes a space
                                    sb.Append(' ');

                                pos = ChartMath.a(value, "*>", pos + 1);
                                // A tag with no closing "*>" drops the rest of the value.
                                if (pos == -1)
                                    break;
                                pos = pos + 2;
                                continue;

                            } else if ((pos + 1 < value.Length) && (value[pos] == '<') && (value[pos + 1] == '*'))
                                // <<* is an escaped <*
                                pos = pos + 1;
                        }

                        sb.Append(ch);
                    }

                    value = sb.ToString();
                }

                // The escapes run in a fixed order: URL, then JavaScript, then HTML.
                if ((this.flags & 2) != 0) {
                    // URL parameter escaping
                    value = EscapeChars(value, " %?&+=#", 1);
                }

                if ((this.flags & 8) != 0) {
                    // JavaScript escaping
                    value = EscapeChars(value, "'\"\n\\", 2);
                }

                // HTML escaping
                if (((this.flags & 1) != 0) || ((this.flags & 2) != 0))
                    value = EscapeChars(value, "'\">", 0);
            }

            // replace the token with its "token-free" version
            if (end == -1) {
                text = text.Substring(0, start) + value;
            } else {
                text = text.Substring(0, start) + value + text.Substring(end);
                // The returned end is the index just after the inserted value.
                end = start + value.Length;
            }
            return end;
        }

        /// <summary>
        /// Bit values for flags; ScanEntitiesFlag makes NextToken also treat "&amp;...&amp;" as
        /// tokens.
        /// </summary>
        internal const int EscapeHtmlFlag = 1;
        internal const int EscapeUrlFlag = 2;
        internal const int ScanEntitiesFlag = 4;
        internal const int EscapeJsFlag = 8;
    }
}
