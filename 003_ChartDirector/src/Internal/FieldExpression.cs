using System;
using System.Globalization;

namespace ChartDirector.Internal
{
    /// <summary>
    /// Evaluates the arithmetic of a "{=...}" field in a label template, after its directives have
    /// been replaced by numbers: for example "12.5*100" or "(3+4)/2". It knows numbers, + - * / %,
    /// unary signs and parentheses. A missing value (1.7E+308) in any operand, or text that is not
    /// such an expression, gives 1.7E+308. TextTemplate.SubstituteValues calls it as
    /// new s(text, start, end).f() on the range between "{=" and the format bar.
    /// </summary>
    internal class s
    {
        private const double NoValue = 1.7E+308;

        private readonly string text;
        private readonly int end;
        private int pos;
        private bool failed;

        internal s(string text, int start, int end)
        {
            this.text = text;
            this.pos = start;
            this.end = Math.Min(end, text.Length);
        }

        /// <summary>
        /// The value of the expression, or 1.7E+308.
        /// </summary>
        internal double f()
        {
            double v = Sum();
            SkipSpaces();
            if (failed || (pos < end) || double.IsNaN(v) || double.IsInfinity(v))
                return NoValue;
            return v;
        }

        private double Sum()
        {
            double v = Product();
            for (SkipSpaces(); (pos < end) && ((text[pos] == '+') || (text[pos] == '-')); SkipSpaces())
            {
                char op = text[pos++];
                double w = Product();
                v = ((v == NoValue) || (w == NoValue)) ? NoValue : (op == '+') ? v + w : v - w;
            }
            return v;
        }

        private double Product()
        {
            double v = Unary();
            for (SkipSpaces(); (pos < end) && ((text[pos] == '*') || (text[pos] == '/') || (text[pos] == '%')); SkipSpaces())
            {
                char op = text[pos++];
                double w = Unary();
                if ((v == NoValue) || (w == NoValue))
                    v = NoValue;
                else if (op == '*')
                    v *= w;
                else if (op == '/')
                    v /= w;
                else
                    v %= w;
            }
            return v;
        }

        private double Unary()
        {
            SkipSpaces();
            if ((pos < end) && ((text[pos] == '-') || (text[pos] == '+')))
            {
                bool negative = text[pos++] == '-';
                double v = Unary();
                return (negative && (v != NoValue)) ? -v : v;
            }
            return Primary();
        }

        private double Primary()
        {
            SkipSpaces();
            if (pos >= end)
            {
                failed = true;
                return NoValue;
            }
            if (text[pos] == '(')
            {
                ++pos;
                double v = Sum();
                SkipSpaces();
                if ((pos < end) && (text[pos] == ')'))
                    ++pos;
                else
                    failed = true;
                return v;
            }

            // A number: digits and a decimal point, with an optional exponent.
            int start = pos;
            while ((pos < end) && (char.IsDigit(text[pos]) || (text[pos] == '.')))
                ++pos;
            if ((pos < end) && (pos > start) && ((text[pos] == 'e') || (text[pos] == 'E')))
            {
                int mark = pos++;
                if ((pos < end) && ((text[pos] == '+') || (text[pos] == '-')))
                    ++pos;
                if ((pos < end) && char.IsDigit(text[pos]))
                {
                    while ((pos < end) && char.IsDigit(text[pos]))
                        ++pos;
                }
                else
                    pos = mark;
            }
            double value;
            if ((pos == start) || !double.TryParse(text.Substring(start, pos - start), NumberStyles.Float,
                CultureInfo.InvariantCulture, out value))
            {
                failed = true;
                return NoValue;
            }
            return value;
        }

        private void SkipSpaces()
        {
            while ((pos < end) && char.IsWhiteSpace(text[pos]))
                ++pos;
        }
    }
}
