using System;
using System.Text;

namespace ChartDirector.Internal
{
    //
    // This class is used for value label and axis label formatting.
    //
    internal class ValueFormatter
    {
        //
        // Control Sequences
        //
        internal const char FormatEscape = '\x0001';

        //
        // Format Specifiers
        //
        private const char NO_CHAR = '\0';          // no character
        private const char UNSET_CHAR = '\x00ff';   // setting not configured
        private const char SPECIAL_CHAR = '~';      // explicitly no character

        //
        // Other Constants
        //
        private const char NUMBER_DECIMAL_POINT = '.';
        private const char NUMBER_MINUS_SIGN = '-';
        private const string NUMBER_EXPONENT = "eEgGpP";
        private const double NO_VALUE = 1.7E+308;

        //
        // The default names.
        //
        private static readonly string[] DEFAULT_AP = new string[] { "am", "pm" };
        private static readonly string[] DEFAULT_WDAY = new string[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
        private static readonly string[] DEFAULT_MON = new String[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

        //
        // The settings. Settings that are not configured are taken from the parent formatter.
        //
        private char thousandSep;
        private char decimalPoint;
        private char negSign;
        private string[] amPmNames;
        private string[] dayNames;
        private string[] monthNames;
        private ValueFormatter parent;
        private int defaultPrecision;

        //
        // Adjust string array to the required length
        //
        private string[] ResizeNames(string[] format, int size)
        {
            string[] result = new string[size];
            for (int i = 0; i < result.Length; ++i)
                result[i] = "";
            if (null != format)
                for (int i = 0; i < Math.Min(result.Length, format.Length); ++i)
                    result[i] = (null == format[i]) ? "" : format[i];
            return result;
        }

        /// <summary>
        /// Formats a number.
        /// </summary>
        /// <param name="numberFormat">The format string. Can be null or empty string to use default format.</param>
        /// <param name="number">The number to format.</param>
        /// <param name="rawFormat">True to ignore the configured thousand separator and decimal point, and to
        /// allow automatic scientific notation.</param>
        /// <returns>The formatted number string</returns>
        private string FormatNumber(string numberFormat, double number, bool rawFormat)
        {
            if (number == NO_VALUE)
                return null;

            int formatPtr = 0;
            char fieldSep = rawFormat ? NO_CHAR : GetThousandSeparator();
            char point = rawFormat ? NUMBER_DECIMAL_POINT : GetDecimalPoint();
            char negative = GetNegativeSign();
            char pad = NO_CHAR;

            //
            // Analyze control sequence
            //
            int precision = -1;     // not specified.
            bool fixedPrec = false;
            char expChar = NO_CHAR;
            char ch;
            if (!ChartMath.IsNullOrEmpty(numberFormat))
            {
                //
                // Get floating point format letter "eEgGpP"
                //
                ch = numberFormat[formatPtr];

                if (NUMBER_EXPONENT.IndexOf(ch) >= 0)
                {
                    expChar = ch;
                    formatPtr++;
                    if (formatPtr < numberFormat.Length)
                        ch = numberFormat[formatPtr];
                }

                if (formatPtr < numberFormat.Length)
                {
                    //
                    // Get @ if there is one.
                    //
                    if (ch == '@')
                    {
                        precision = defaultPrecision;
                        formatPtr++;
                    }
                    else if (ch >= '0' && ch <= '9')
                    {
                        //
                        // Get number of decimals
                        //
                        precision = 0;
                        while (ch >= '0' && ch <= '9')
                        {
                            precision = precision * 10 + ch - '0';

                            formatPtr++;
                            if (formatPtr >= numberFormat.Length)
                                break;
                            ch = numberFormat[formatPtr];
                        }
                    }

                    //
                    // Get thousand separator character if any
                    // 
                    if (formatPtr < numberFormat.Length)
                    {
                        if ((ch = numberFormat[formatPtr++]) != '?')
                            fieldSep = ch;

                        if (formatPtr < numberFormat.Length)
                        {
                            //
                            // Get decimal point character if any
                            //
                            if ((ch = numberFormat[formatPtr++]) != '?')
                                point = ch;

                            if (formatPtr < numberFormat.Length)
                            {
                                //
                                // Get negative sign 
                                //
                                if ((ch = numberFormat[formatPtr++]) != '?')
                                    negative = ch;

                                if (formatPtr < numberFormat.Length)
                                {
                                    //
                                    // Get leading pad character if any
                                    //
                                    if ((ch = numberFormat[formatPtr++]) != '?')
                                        pad = ch;
                                }
                            }
                        }
                    }
                }
            }

            //
            // The symbol '~' means no character.
            //
            if (SPECIAL_CHAR == fieldSep)
                fieldSep = NO_CHAR;
            if (SPECIAL_CHAR == point)
                point = NO_CHAR;
            if (SPECIAL_CHAR == negative)
                negative = NO_CHAR;
            if (SPECIAL_CHAR == pad)
                pad = NO_CHAR;

            //
            // Convert negative values to positive
            //
            bool isNegative = (number < 0);
            if (isNegative)
                number = -number;

            //
            // Determine if scientific format should be used
            //
            if (rawFormat && (NO_CHAR == expChar) && (precision < 0))
            {
                //
                // Use scientific format for numbers that are not integers or are very large.
                //
                if ((number != Math.Floor(number)) || (number > 1e25))
                {
                    expChar = 'E';
                    precision = 18;
                }
            }

            //
            // Calculate exponent for scientific format
            //
            int exponent = 0;
            if (expChar != NO_CHAR)
            {
                exponent = (number > 0) ? ((int)Math.Floor(Math.Log(number) / Math.Log(10))) : 0;

                if ((expChar == 'g') || (expChar == 'G'))
                {
                    //
                    // Use 'g' and 'G' to decide whether to use normal format or exponential format to display the
                    // number. If the exponent is less than the precision (defaulted to 4) and not less than -3,
                    // the number is written without exponential notation. Otherwise, it uses 'e' or 'E'.
                    //
                    // In addition, 'g' and 'G' strip trailing zeros.
                    //
                    fixedPrec = true;
                    int precVal = (precision < 0) ? 4 : precision;
                    if (exponent >= precVal || exponent < -3)
                    {
                        expChar = (expChar == 'g') ? 'e' : 'E';
                        precision -= 1;
                    }
                    else if (exponent >= 0)
                    {
                        precision = precVal - 1 - exponent;
                    }
                    else
                    {
                        precision = Math.Max(4, precision);
                    }
                }

                if ((expChar == 'e') || (expChar == 'E'))
                {
                    //
                    // The 'e' and 'E' displays numbers in scientific notation. Normalize the number so that
                    // there is one digit to the left of the decimal point.
                    //
                    number /= Math.Pow(10, exponent);
                    if (precision < 0)
                        precision = 3;
                }

                if ((expChar == 'p') || (expChar == 'P'))
                {
                    //
                    // The 'p' and 'P' limit the number of decimals so that the number shows the given number
                    // of significant digits (defaulted to 3), and strip trailing zeros.
                    //
                    fixedPrec = true;
                    if (precision < 0)
                        precision = 3;
                    precision = ChartMath.Clamp(0, precision - 1 - exponent, precision);
                }
            }

            //
            // Split the number into integer and decimal parts and round it.
            //
            double integerPart = Math.Floor(number);
            double decimalPart = number - integerPart;
            if (decimalPart > 1 - 1E-12)
            {
                //
                // Number ~ x.99999999999 => x+1.0
                //
                decimalPart = 0;
                ++integerPart;
            }
            else if (decimalPart < 1e-12)
            {
                //
                // Number ~ x.000000000001 => x.0
                //
                decimalPart = 0;
            }
            else
            {
                //
                // Numbers with a tiny decimal part relative to the integer part are shown without decimals
                // if no precision is specified.
                //
                if (precision < 0 && integerPart >= 1e+8 * decimalPart)
                    precision = 0;

                if (precision >= 0)
                {
                    number += Math.Pow(10, -precision) * 0.5;
                }
                else
                {
                    number += 0.5e-6;
                }

                if (integerPart != Math.Floor(number))
                {
                    integerPart = Math.Floor(number);
                    decimalPart = 0;
                }
            }

            if ((integerPart == 10) && ((expChar == 'e') || (expChar == 'E')))
            {
                //
                // Number ~ 9.99999999999e+n => 1.0e+n+1.
                //
                exponent += 1;
                integerPart = 1;
                decimalPart = decimalPart / 10;
            }
            if ((integerPart == 0) && (decimalPart == 0))
                isNegative = false;

            StringBuilder formatBuffer = new StringBuilder();
            if (NO_CHAR != pad)
                formatBuffer.Append(pad);
            formatBuffer.Append(integerPart.ToString("F0"));

            //
            // Insert the thousand separators into the integer part
            //
            if (NO_CHAR != fieldSep)
            {
                for (int j = formatBuffer.Length - 3; (NO_CHAR != pad) ? (j > 1) : (j > 0); j -= 3)
                {
                    formatBuffer.Insert(j, fieldSep);
                }
            }

            //
            // Append the decimal part
            //
            if (0 < precision && (!fixedPrec || (0 < decimalPart)) || 
                (precision < 0 && 0 < decimalPart))
            {
                int numDigits = precision > 0 ? precision : 6;
                long multiplier = (long)ChartMath.Round(Math.Pow(10, numDigits));
                string decimalStr = ChartMath.FormatInteger((long)ChartMath.Round(decimalPart * multiplier) % multiplier, numDigits);
                if (precision < 0 || fixedPrec)
                {
                    //
                    // Remove the trailing "0" if there is no specified precision or the format strips
                    // trailing zeros.
                    //
                    int endPos = decimalStr.Length - 1;
                    while ((endPos >= 0) && (decimalStr[endPos] == '0'))
                        --endPos;
                    decimalStr = decimalStr.Substring(0, endPos + 1);
                }

                if (decimalStr.Length > 0)
                {
                    formatBuffer.Append(NO_CHAR == point ? NUMBER_DECIMAL_POINT : point);
                    formatBuffer.Append(decimalStr);
                }
            }

            //
            // Add negative sign if needed
            //
            if (isNegative && NO_CHAR != negative)
            {
                //
                // If the formatBuffer contains significant digits, we insert the negative sign at the
                // beginning.
                //
                for (int i = 0; i < formatBuffer.Length; i++)
                {
                    char ch2 = formatBuffer[i];
                    if ((ch2 >= '1') && (ch2 <= '9'))
                    {
                        formatBuffer.Insert(0, negative);
                        break;
                    }
                }
            }

            //
            // Now we need to append the exponent if any
            //
            if (expChar == 'e' || expChar == 'E')
            {
                formatBuffer.Append(expChar);

                if ((exponent >= 0) && !fixedPrec)
                {
                    formatBuffer.Append('+');
                }
                formatBuffer.Append(exponent);
            }

            return formatBuffer.ToString();
        }

        /// <summary>
        /// Create an empty formatter.
        /// </summary>
        internal ValueFormatter()
        {
            thousandSep = UNSET_CHAR;
            decimalPoint = UNSET_CHAR;
            negSign = UNSET_CHAR;
            amPmNames = dayNames = monthNames = null;
            defaultPrecision = -1;
            parent = null;
        }

        /// <summary>
        /// The main formatting routine. It formats the value as a date/time if the format starts with a letter
        /// other than a number format letter, and as a number otherwise.
        /// </summary>
        /// <param name="formatStr">The format string.</param>
        /// <param name="val">The value to format.</param>
        /// <returns>The formatted value.</returns>
        internal string Format(string formatStr, double val)
        {
            //
            // A leading escape character selects the raw number format.
            //
            bool rawFormat = !ChartMath.IsNullOrEmpty(formatStr) && formatStr[0] == FormatEscape;
            if (rawFormat)
            {
                formatStr = formatStr.Substring(1);
            }

            char firstChar = ChartMath.IsNullOrEmpty(formatStr) ? '\0' : formatStr[0];
            if (NUMBER_EXPONENT.IndexOf(firstChar) < 0)
            {
                if ((firstChar >= 'A' && firstChar <= 'Z') || (firstChar >= 'a' && firstChar <= 'z'))
                {
                    //
                    // Date/time format
                    //
                    return FormatDateTime(formatStr, val);
                }
            }

            //
            // Number format
            //
            return FormatNumber(formatStr, val, rawFormat);
        }

        #region Locale And Format Settings

        internal void SetSeparators(char thousandSeparator, char decimalSign, char negativeSign)
        {
            thousandSep = thousandSeparator;
            decimalPoint = decimalSign;
            negSign = negativeSign;
        }

        internal void SetMonthNames(string[] monthFormat)
        {
            monthNames = ResizeNames(monthFormat, 12);
        }

        internal void SetDayNames(string[] weekDayFormat)
        {
            dayNames = ResizeNames(weekDayFormat, 7);
        }

        internal void SetAmPmNames(string am, string pm)
        {
            string[] format = new string[] { am, pm };
            amPmNames = ResizeNames(format, 2);
        }

        internal void SetParent(ValueFormatter baseFormatter)
        {
            parent = baseFormatter;
        }

        internal int SetDefaultPrecision(int precision)
        {
            int rc = defaultPrecision;
            defaultPrecision = precision;
            return rc;
        }

        private char GetThousandSeparator()
        {
            if (UNSET_CHAR != thousandSep)
                return thousandSep;
            if (null != parent)
                return parent.GetThousandSeparator();
            return NO_CHAR;
        }

        private char GetDecimalPoint()
        {
            if (UNSET_CHAR != decimalPoint)
                return decimalPoint;
            if (null != parent)
                return parent.GetDecimalPoint();
            return NUMBER_DECIMAL_POINT;
        }

        private char GetNegativeSign()
        {
            if (UNSET_CHAR != negSign)
                return negSign;
            if (null != parent)
                return parent.GetNegativeSign();
            return NUMBER_MINUS_SIGN;
        }

        private string[] GetMonthNames()
        {
            if (null != monthNames)
                return monthNames;
            if (null != parent)
                return parent.GetMonthNames();
            return DEFAULT_MON;
        }

        private string[] GetDayNames()
        {
            if (null != dayNames)
                return dayNames;
            if (null != parent)
                return parent.GetDayNames();
            return DEFAULT_WDAY;
        }

        private string[] GetAmPmNames()
        {
            if (null != amPmNames)
                return amPmNames;
            if (null != parent)
                return parent.GetAmPmNames();
            return DEFAULT_AP;
        }

        private bool HasAmPm(string formatStr)
        {
            char quoteChar = '\0';

            int i = 0;
            while (i < formatStr.Length)
            {
                char ch = formatStr[i++];

                if (ch == '\\')
                {
                    //
                    // Skip the literal character after the backslash
                    //
                    i++;
                }
                else if (quoteChar != '\0')
                {
                    //
                    // Within quoted string, characters are output directly
                    //
                    if (ch == quoteChar)
                        quoteChar = '\0';
                }
                else if ((ch == '\'') || (ch == '"'))
                {
                    //
                    // Quoted string begins
                    //
                    quoteChar = ch;
                }
                else if (ch == 'a')
                {
                    return true;
                }
            }

            return false;
        }

        private int SkipRepeated(string str, char formatChar, int startPos, int endPos)
        {
            if (endPos > str.Length)
                endPos = str.Length;
            while (startPos < endPos)
            {
                if (str[startPos] != formatChar)
                    break;
                ++startPos;
            }
            return startPos;
        }

        private int AppendNumber(StringBuilder result, int val, string format, int ptr, char spec)
        {
            if ((ptr < format.Length) && (format[ptr] == spec))
            {
                result.Append(ChartMath.FormatInteger(val, 2));
                return ptr + 1;
            }
            result.Append(ChartMath.FormatInteger(val));
            return ptr;
        }

        private string FormatDateTime(string formatStr, double number)
        {
            if (ChartMath.IsNullOrEmpty(formatStr) || (number == NO_VALUE))
                return null;

            StringBuilder buffer = new StringBuilder();

            long seconds = (long)(number);
            CalendarTime dateTime = new CalendarTime(seconds);
            long fraction = ChartMath.Clamp(0, (int)Math.Round((number - seconds) * 10000.0), 9999);

            //
            // Hour 1 - 12 if there is am/pm in the format, otherwise 0 - 23
            //
            int hourValue = HasAmPm(formatStr) ? ((dateTime.Hour() + 11) % 12 + 1) : dateTime.Hour();

            int i = 0;
            char quoteChar = '\0';
            while (i < formatStr.Length)
            {
                char ch = formatStr[i++];

                if (ch == '\\')
                {
                    //
                    // Backslash forces a literal - output the next char
                    //
                    if (i < formatStr.Length)
                        buffer.Append(formatStr[i++]);
                }
                else if (quoteChar != '\0')
                {
                    //
                    // Within quoted string, characters are output directly
                    //
                    if (ch != quoteChar)
                        buffer.Append(ch);
                    else
                        quoteChar = '\0';
                }
                else if ((ch == '\'') || (ch == '"'))
                {
                    quoteChar = ch;
                }
                else
                {
                    switch (ch)
                    {
                        case 'h':
                            i = AppendNumber(buffer, hourValue, formatStr, i, 'h');
                            break;

                        case 'n':
                            i = AppendNumber(buffer, dateTime.Minute(), formatStr, i, 'n');
                            break;

                        case 's':
                            i = AppendNumber(buffer, dateTime.Second(), formatStr, i, 's');
                            break;

                        case 'f':
                        {
                            //
                            // Up to 3 'f's for the number of fraction digits
                            //
                            int fSize = SkipRepeated(formatStr, 'f', i, i + 2) - i;
                            long newfraction = fraction * (long)(Math.Round(Math.Pow(10, (fSize + 1)))) / 10000L;
                            buffer.Append(ChartMath.FormatInteger(newfraction, fSize + 1));

                            i += fSize;
                            break;
                        }

                        case 'd':
                            i = AppendNumber(buffer, dateTime.Day(), formatStr, i, 'd');
                            break;

                        case 'm':
                        {
                            //
                            // Up to 3 'm's
                            //
                            int mSize = SkipRepeated(formatStr, 'm', i, i + 2) - i;
                            if (mSize == 0)
                                buffer.Append(ChartMath.FormatInteger(dateTime.Month()));
                            else if (mSize == 1)
                                buffer.Append(ChartMath.FormatInteger(dateTime.Month(), 2));
                            else if (mSize == 2)
                                buffer.Append(GetMonthNames()[dateTime.Month() - 1]);

                            i += mSize;
                            break;
                        }

                        case 'M':
                        {
                            //
                            // Up to 3 'M's for the number of upper case letters of the month name
                            //
                            int MSize = SkipRepeated(formatStr, 'M', i, i + 2) - i;

                            string longMonth = GetMonthNames()[dateTime.Month() - 1].ToUpper();
                            buffer.Append(longMonth.Substring(0, Math.Min(longMonth.Length, MSize + 1)));

                            i += MSize;
                            break;
                        }

                        case 'y':
                        {
                            //
                            // Up to 4 'y's
                            //
                            int ySize = SkipRepeated(formatStr, 'y', i, i + 3) - i;
                            if (ySize == 0)
                            {
                                buffer.Append(ChartMath.FormatInteger(dateTime.Year()));
                            }
                            else
                            {
                                //
                                // get last 2~4 digits of year
                                //
                                buffer.Append(ChartMath.FormatInteger(dateTime.Year() % (int)ChartMath.Round(Math.Pow(10, ySize + 1)), ySize + 1));
                            }
                            i += ySize;
                            break;
                        }

                        case 'w':
                            buffer.Append(GetDayNames()[dateTime.DayOfWeek()]);
                            break;

                        case 'a':
                            buffer.Append(GetAmPmNames()[dateTime.Hour() < 12 ? 0 : 1]);
                            break;

                        default:
                            buffer.Append(ch);
                            break;
                    }
                }
            }
            return buffer.ToString();
        }

        #endregion
    }
}
