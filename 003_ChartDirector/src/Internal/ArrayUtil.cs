/*
 * Small static helpers for arrays, numbers, angles, strings and streams. The descriptive names hold the
 * logic; the one-letter names are the same helpers under the names other files call, and
 * ChartMath forwards its own names here. Angles are in degrees unless a name says radians.
 * Number parsing follows the C library: the longest valid prefix counts, and text without one
 * gives 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ChartDirector.Internal
{
    internal static class ArrayUtil
    {
        private static long lastId;

        /// <summary>
        /// Feeds bytes into a SHA-1 digest.
        /// </summary>
        internal class ByteHasher
        {
            private MemoryStream data = new MemoryStream();

            internal void Update(byte[] bytes)
            {
                data.Write(bytes, 0, bytes.Length);
            }

            internal void Update(byte[] bytes, int offset, int length)
            {
                data.Write(bytes, offset, length);
            }

            internal byte[] Digest()
            {
                using (SHA1 sha = SHA1.Create())
                {
                    return sha.ComputeHash(data.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns the parts of a string between separators one by one, then null.
        /// </summary>
        internal class StringSplitter
        {
            private string text;
            private int position;

            internal StringSplitter(string text)
            {
                this.text = text;
            }

            internal string Next(char separator)
            {
                if ((text == null) || (position >= text.Length))
                {
                    return null;
                }
                int end = text.IndexOf(separator, position);
                if (end < 0)
                {
                    end = text.Length;
                }
                string part = text.Substring(position, end - position);
                position = end + 1;
                return part;
            }
        }

        internal static long NewId()
        {
            return Interlocked.Increment(ref lastId);
        }

        internal static int LengthOf(Array a)
        {
            return (a == null) ? 0 : a.Length;
        }

        internal static string ExceptionMessage(Exception ex)
        {
            return ex.Message;
        }

        internal static bool IsNullOrEmpty(string s)
        {
            return string.IsNullOrEmpty(s);
        }

        internal static bool IsEmpty(string s)
        {
            return IsNullOrEmpty(s);
        }

        internal static bool BytesEqual(byte[] a, byte[] b)
        {
            if ((a == null) || (b == null) || (a.Length != b.Length))
            {
                return false;
            }
            for (int i = 0; i < a.Length; ++i)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// One char per byte, and back: the licence text is plain ASCII.
        /// </summary>
        internal static string BytesToString(byte[] bytes, int offset, int length)
        {
            StringBuilder sb = new StringBuilder(length);
            for (int i = offset; i < offset + length; ++i)
            {
                sb.Append((char)bytes[i]);
            }
            return sb.ToString();
        }

        internal static byte[] StringToBytes(string s)
        {
            byte[] bytes = new byte[s.Length];
            for (int i = 0; i < s.Length; ++i)
            {
                bytes[i] = (byte)s[i];
            }
            return bytes;
        }

        internal static int Clamp(int min, int value, int max)
        {
            return Math.Max(min, Math.Min(value, max));
        }

        internal static double Clamp(double min, double value, double max)
        {
            return Math.Max(min, Math.Min(value, max));
        }

        internal static bool InRange(double min, double value, double max)
        {
            return (min <= value) && (value <= max);
        }

        internal static T[] CopyOf<T>(T[] a)
        {
            return (a == null) ? null : (T[])a.Clone();
        }

        /// <summary>
        /// An array of length n with the first entries of a. The same array comes back when it
        /// already has length n, unless alwaysCopy is set.
        /// </summary>
        internal static T[] Resize<T>(T[] a, int n, bool alwaysCopy)
        {
            if ((a != null) && (a.Length == n) && !alwaysCopy)
            {
                return a;
            }
            T[] ret = new T[n];
            if (a != null)
            {
                Array.Copy(a, ret, Math.Min(n, a.Length));
            }
            return ret;
        }

        internal static void Fill<T>(T[] a, T value)
        {
            for (int i = 0; i < a.Length; ++i)
            {
                a[i] = value;
            }
        }

        internal static void Swap<T>(ref T a, ref T b)
        {
            T t = a;
            a = b;
            b = t;
        }

        internal static V GetOrDefault<K, V>(Dictionary<K, V> map, K key, V defaultValue)
        {
            V value;
            if ((key != null) && map.TryGetValue(key, out value))
            {
                return value;
            }
            return defaultValue;
        }

        internal static V GetValue<K, V>(Dictionary<K, V> map, K key, V defaultValue)
        {
            return GetOrDefault(map, key, defaultValue);
        }

        internal static int Sign(double v)
        {
            return (v > 0) ? 1 : ((v < 0) ? -1 : 0);
        }

        /// <summary>
        /// Rounds half up to an int.
        /// </summary>
        internal static int Round(double v)
        {
            return (int)Math.Floor(v + 0.5);
        }

        internal static double Floor(double v)
        {
            return Math.Floor(v);
        }

        /// <summary>
        /// Rounds to the nearest multiple of step; a step of 0 leaves the value as it is.
        /// </summary>
        internal static double Quantize(double v, double step)
        {
            if (step <= 0)
            {
                return v;
            }
            return Math.Floor(v / step + 0.5) * step;
        }

        /// <summary>
        /// Rounds up to a multiple of step.
        /// </summary>
        internal static double Snap(double v, double step)
        {
            return Math.Ceiling(v / step) * step;
        }

        /// <summary>
        /// The remainder of v / m in [0, m): -90 modulo 360 is 270.
        /// </summary>
        internal static double PositiveMod(double v, double m)
        {
            double r = v % m;
            return (r < 0) ? (r + m) : r;
        }

        internal static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180.0;
        }

        internal static double ToDegrees(double radians)
        {
            return radians * 180.0 / Math.PI;
        }

        internal static double CosDeg(double degrees)
        {
            return Math.Cos(ToRadians(degrees));
        }

        internal static double SinDeg(double degrees)
        {
            return Math.Sin(ToRadians(degrees));
        }

        /// <summary>
        /// The angle of Atan2(a, b) in degrees, in [0, 360). With (x, y-up) it is measured
        /// clockwise from 12 o'clock; with (dy, dx) it is the slope angle of a line.
        /// </summary>
        internal static double AngleDeg(double a, double b)
        {
            return PositiveMod(ToDegrees(Math.Atan2(a, b)), 360.0);
        }

        /// <summary>
        /// The shortest text that reads back as the same number.
        /// </summary>
        internal static string FormatNumber(double v)
        {
            return v.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static string FormatDouble(double v)
        {
            return FormatNumber(v);
        }

        /// <summary>
        /// The number with at most the given count of significant digits.
        /// </summary>
        internal static string FormatDouble(double v, int digits)
        {
            return v.ToString("G" + digits, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the longest prefix of s that is a decimal number, after leading blanks: "12.5px"
        /// gives 12.5, "abc" gives 0.
        /// </summary>
        internal static double ParseDouble(string s)
        {
            if (s == null)
            {
                return 0;
            }
            int start = 0;
            while ((start < s.Length) && char.IsWhiteSpace(s[start]))
            {
                ++start;
            }
            int i = start;
            if ((i < s.Length) && ((s[i] == '+') || (s[i] == '-')))
            {
                ++i;
            }
            int digits = 0;
            while ((i < s.Length) && char.IsDigit(s[i]))
            {
                ++i;
                ++digits;
            }
            if ((i < s.Length) && (s[i] == '.'))
            {
                ++i;
                while ((i < s.Length) && char.IsDigit(s[i]))
                {
                    ++i;
                    ++digits;
                }
            }
            if (digits == 0)
            {
                return 0;
            }
            int end = i;
            if ((i < s.Length) && ((s[i] == 'e') || (s[i] == 'E')))
            {
                ++i;
                if ((i < s.Length) && ((s[i] == '+') || (s[i] == '-')))
                {
                    ++i;
                }
                if ((i < s.Length) && char.IsDigit(s[i]))
                {
                    while ((i < s.Length) && char.IsDigit(s[i]))
                    {
                        ++i;
                    }
                    end = i;
                }
            }
            return double.Parse(s.Substring(start, end - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        //
        // The same helpers under the names the other files call
        //

        internal static int a(Array a)
        {
            return LengthOf(a);
        }

        /// <summary>
        /// Whether index is a valid index for the given length.
        /// </summary>
        internal static bool a(int length, int index)
        {
            return (index >= 0) && (index < length);
        }

        internal static void a<T>(T[] a, T value)
        {
            Fill(a, value);
        }

        /// <summary>
        /// The entry at index, or defaultValue when the array is null or too short.
        /// </summary>
        internal static T a<T>(T[] a, int index, T defaultValue)
        {
            return ArrayUtil.a(LengthOf(a), index) ? a[index] : defaultValue;
        }

        internal static V a<K, V>(Dictionary<K, V> map, K key, V defaultValue)
        {
            return GetOrDefault(map, key, defaultValue);
        }

        internal static void a<T>(ref T a, ref T b)
        {
            Swap(ref a, ref b);
        }

        internal static bool b(string s)
        {
            return IsNullOrEmpty(s);
        }

        internal static bool b(Array a)
        {
            return LengthOf(a) == 0;
        }

        /// <summary>
        /// Whether v lies between a and b, in either order, ends included.
        /// </summary>
        internal static bool b(double a, double v, double b)
        {
            return (a <= b) ? InRange(a, v, b) : InRange(b, v, a);
        }

        internal static int c(int min, int value, int max)
        {
            return Clamp(min, value, max);
        }

        internal static double c(double min, double value, double max)
        {
            return Clamp(min, value, max);
        }

        internal static double c(double v, double m)
        {
            return PositiveMod(v, m);
        }

        /// <summary>
        /// Replaces NaN and infinite entries by noValue in place, and returns the array.
        /// </summary>
        internal static double[] c(double[] a, double noValue)
        {
            if (a != null)
            {
                for (int i = 0; i < a.Length; ++i)
                {
                    if (double.IsNaN(a[i]) || double.IsInfinity(a[i]))
                    {
                        a[i] = noValue;
                    }
                }
            }
            return a;
        }

        /// <summary>
        /// Reads an integer in the given base from the start of s, after leading blanks, like C's
        /// strtol: base 0 takes "0x" as hex, a leading 0 as octal, else decimal. "ff" in base 16
        /// gives 255; text with no digits gives 0. Values past 32 bits keep their low 32 bits,
        /// so "80ff0000" in base 16 is an ARGB colour.
        /// </summary>
        internal static int c(string s, int radix)
        {
            if (s == null)
            {
                return 0;
            }
            int i = 0;
            while ((i < s.Length) && char.IsWhiteSpace(s[i]))
            {
                ++i;
            }
            bool negative = false;
            if ((i < s.Length) && ((s[i] == '+') || (s[i] == '-')))
            {
                negative = s[i] == '-';
                ++i;
            }
            bool hexPrefix = (i + 1 < s.Length) && (s[i] == '0') && ((s[i + 1] == 'x') || (s[i + 1] == 'X'));
            if (radix == 0)
            {
                radix = hexPrefix ? 16 : (((i < s.Length) && (s[i] == '0')) ? 8 : 10);
            }
            if (hexPrefix && (radix == 16))
            {
                i += 2;
            }
            long value = 0;
            for (; i < s.Length; ++i)
            {
                int digit;
                if ((s[i] >= '0') && (s[i] <= '9'))
                {
                    digit = s[i] - '0';
                }
                else if ((s[i] >= 'a') && (s[i] <= 'z'))
                {
                    digit = s[i] - 'a' + 10;
                }
                else if ((s[i] >= 'A') && (s[i] <= 'Z'))
                {
                    digit = s[i] - 'A' + 10;
                }
                else
                {
                    break;
                }
                if (digit >= radix)
                {
                    break;
                }
                value = unchecked(value * radix + digit);
            }
            return unchecked((int)(negative ? -value : value));
        }

        internal static int d(double v)
        {
            return Sign(v);
        }

        internal static double d(double v, double step)
        {
            return Quantize(v, step);
        }

        internal static int d(string s)
        {
            return c(s, 10);
        }

        internal static int f(double v)
        {
            return Round(v);
        }

        internal static double f(string s)
        {
            return ParseDouble(s);
        }

        /// <summary>
        /// Reads count bytes into buffer at offset, with as many Read calls as the stream needs,
        /// and returns how many it read: fewer than count only at the end of the stream.
        /// </summary>
        internal static int ReadFully(Stream stream, byte[] buffer, int offset, int count)
        {
            int read = 0;
            for (int n; read < count && (n = stream.Read(buffer, offset + read, count - read)) > 0; read += n)
            {
            }
            return read;
        }

        /// <summary>
        /// Rounds half up to a long.
        /// </summary>
        internal static long g(double v)
        {
            return (long)Math.Floor(v + 0.5);
        }

        internal static double k(double degrees)
        {
            return ToRadians(degrees);
        }

        internal static void fill(int[] a, int value)
        {
            Fill(a, value);
        }

        internal static int floatSize(Array a)
        {
            return LengthOf(a);
        }

        internal static double floatGet(double[] a, int index, double defaultValue)
        {
            return ArrayUtil.a(a, index, defaultValue);
        }

        internal static int sign(int v)
        {
            return Sign(v);
        }

        /// <summary>
        /// A data value used as a colour: its low 32 bits, so 4294901760 (0xffff0000) is the ARGB
        /// int -65536.
        /// </summary>
        internal static int getRGBColor(double v)
        {
            return unchecked((int)(long)v);
        }
    }
}
