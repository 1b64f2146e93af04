/*
 * Builds compact JSON by appending to one StringBuilder through chained calls. A single flag says
 * whether the next item in the open container is its first, so commas come out right without a
 * nesting stack. Opening a container or writing a key sets the flag. Closing clears it, because
 * the container was itself an item of its parent. Example: BeginObject, WriteIntProperty("a", 1),
 * WriteIntProperty("b", 2), EndObject gives {"a":1,"b":2}.
 */
using System;
using System.Text;

namespace ChartDirector.Internal
{
    class JsonWriter
    {
        private bool isFirst = true;
        private StringBuilder buffer = new StringBuilder(65536);

        private JsonWriter AppendRaw(string text)
        {
            buffer.Append(text != null ? text : "null");
            return this;
        }

        private char HexDigit(int digit)
        {
            if (digit >= 10)
            {
                return (char)(97 + (digit - 10));
            }
            return (char)(48 + digit);
        }

        private JsonWriter AppendQuoted(string text)
        {
            if (text == null)
            {
                return this.AppendRaw((string)null);
            }

            this.AppendChar('"');
            int start = 0;
            int pos = -1;
            int length = text.Length;
            while ((pos = pos + 1) < length)
            {
                char ch = text[pos];
                if (ch < ' ' || ch > 127 || ch == '"' || ch == '\\')
                {
                    buffer.Append(text, start, pos - start);
                    if (ch == '\\' || ch == '"')
                    {
                        buffer.Append('\\').Append(ch);
                    }
                    else if (ch == '\n')
                    {
                        buffer.Append('\\').Append('n');
                    }
                    else
                    {
                        buffer.Append('\\').Append('u').Append(this.HexDigit(ch >> 12 & 15)).Append(this.HexDigit(ch >> 8 & 15)).Append(this.HexDigit(ch >> 4 & 15)).Append(this.HexDigit(ch & 15));
                    }
                    start = pos + 1;
                }
            }
            buffer.Append(text, start, length - start);
            return this.AppendChar('"');
        }

        private JsonWriter AppendChar(char ch)
        {
            buffer.Append(ch);
            return this;
        }

        private JsonWriter AppendInt(int value)
        {
            buffer.Append(value);
            return this;
        }

        /// <summary>
        /// JSON has no NaN or infinity; these and 1.7e+308, the missing-data value, are written as
        /// null.
        /// </summary>
        private JsonWriter AppendNumber(double value)
        {
            if (value == 1.7e+308 || Double.IsNaN(value) || Double.IsInfinity(value))
            {
                buffer.Append("null");
            }
            else
            {
                buffer.Append(ChartDirector.Internal.ChartMath.a(value));
            }

            return this;
        }

        private JsonWriter WriteSeparator()
        {
            if (isFirst)
            {
                isFirst = false;
            }
            else
            {
                this.AppendChar(',');
            }

            return this;
        }

        private JsonWriter MarkFirst()
        {
            isFirst = true;
            return this;
        }

        private JsonWriter MarkNotFirst()
        {
            isFirst = false;
            return this;
        }

        internal JsonWriter BeginArray()
        {
            return this.WriteSeparator().AppendChar('[').MarkFirst();
        }

        internal JsonWriter WriteStringValue(string value)
        {
            return this.WriteSeparator().AppendQuoted(value);
        }

        internal JsonWriter WriteIntValue(int value)
        {
            return this.WriteSeparator().AppendInt(value);
        }

        internal JsonWriter WriteNumberValue(double value)
        {
            return this.WriteSeparator().AppendNumber(value);
        }

        /// <summary>
        /// A null array still produces an empty pair of brackets.
        /// </summary>
        internal JsonWriter WriteArray(double[] values)
        {
            this.BeginArray();
            if (values != null)
            {
                for (int n = 0; n < values.Length; n++)
                {
                    this.WriteNumberValue(values[n]);
                }
            }

            return EndArray();
        }

        internal JsonWriter EndArray()
        {
            return this.AppendChar(']').MarkNotFirst();
        }

        internal JsonWriter BeginObject()
        {
            return this.WriteSeparator().AppendChar('{').MarkFirst();
        }

        /// <summary>
        /// The key is copied without the escaping AppendQuoted applies, and MarkFirst keeps the
        /// value that follows from getting a comma.
        /// </summary>
        internal JsonWriter WriteKey(string key)
        {
            return this.WriteSeparator().AppendChar('"').AppendRaw(key).AppendChar('"').AppendChar(':').MarkFirst();
        }

        internal JsonWriter WriteNumericKey(double key)
        {
            return this.WriteKey(ChartDirector.Internal.ChartMath.a(key));
        }

        internal JsonWriter WriteStringProperty(string key, string value)
        {
            return this.WriteKey(key).WriteStringValue(value);
        }

        internal JsonWriter WriteIntProperty(string key, int value)
        {
            return this.WriteKey(key).WriteIntValue(value);
        }

        internal JsonWriter WriteNumberProperty(string key, double value)
        {
            return this.WriteKey(key).WriteNumberValue(value);
        }

        internal JsonWriter WriteArrayProperty(string key, double[] values)
        {
            return this.WriteKey(key).WriteArray(values);
        }

        internal JsonWriter EndObject()
        {
            return this.AppendChar('}').MarkNotFirst();
        }

        public override string ToString()
        {
            return buffer.ToString();
        }
    }
}
