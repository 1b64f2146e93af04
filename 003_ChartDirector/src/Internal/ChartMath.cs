/*
 * The helpers of ArrayUtil under the names one generation of files calls. A few short names mean
 * something else here than in ArrayUtil (ChartMath.yq(lo, v, hi) is ArrayUtil.b, ChartMath.f(dx,
 * dy) is a length where ArrayUtil.f rounds), so the two classes stay apart. Helpers that only
 * this generation calls hold their logic here; the rest forward to ArrayUtil.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ChartDirector.Internal
{
    internal static class ChartMath
    {
        internal static long a()
        {
            return ArrayUtil.NewId();
        }

        internal static int a(Array a)
        {
            return ArrayUtil.LengthOf(a);
        }

        internal static string a(Exception ex)
        {
            return ArrayUtil.ExceptionMessage(ex);
        }

        internal static bool a(double[] a, int index)
        {
            return ArrayUtil.a(ArrayUtil.LengthOf(a), index);
        }

        internal static void a<T>(T[] a, T value)
        {
            ArrayUtil.Fill(a, value);
        }

        /// <summary>
        /// A copy of the array. Callers name the element type, a&lt;double&gt;(x): T cannot be
        /// inferred from an Array, so a(x) without it stays the length.
        /// </summary>
        internal static T[] a<T>(Array a)
        {
            return ArrayUtil.CopyOf((T[])a);
        }

        internal static T[] a<T>(T[] a, int n, bool alwaysCopy)
        {
            return ArrayUtil.Resize(a, n, alwaysCopy);
        }

        internal static T a<T>(T[] a, int index, T defaultValue)
        {
            return ArrayUtil.a(a, index, defaultValue);
        }

        internal static V a<K, V>(Dictionary<K, V> map, K key, V defaultValue)
        {
            return ArrayUtil.GetOrDefault(map, key, defaultValue);
        }

        internal static void a<T>(ref T a, ref T b)
        {
            ArrayUtil.Swap(ref a, ref b);
        }

        internal static bool a(double min, double value, double max)
        {
            return ArrayUtil.InRange(min, value, max);
        }

        /// <summary>
        /// Whether value lies in [min, max] widened on each side by tolerance times the width:
        /// with min 0, max 10 and tolerance 0.0001, 10.0005 is in and 10.002 is not.
        /// </summary>
        internal static bool a(double min, double value, double max, double tolerance)
        {
            double margin = Math.Abs(max - min) * tolerance;
            return ArrayUtil.InRange(min - margin, value, max + margin);
        }

        internal static string a(double v)
        {
            return ArrayUtil.FormatNumber(v);
        }

        internal static string a(double v, int digits)
        {
            return ArrayUtil.FormatDouble(v, digits);
        }

        /// <summary>
        /// Index of c in s at or after from, or -1.
        /// </summary>
        internal static int a(string s, char c, int from)
        {
            if (from >= s.Length)
            {
                return -1;
            }
            return s.IndexOf(c, Math.Max(0, from));
        }

        /// <summary>
        /// Index of the first of the given characters in s at or after from, or -1.
        /// </summary>
        internal static int a(string s, int from, string chars)
        {
            if (from >= s.Length)
            {
                return -1;
            }
            return s.IndexOfAny(chars.ToCharArray(), Math.Max(0, from));
        }

        /// <summary>
        /// Index of sub in s at or after from, or -1.
        /// </summary>
        internal static int a(string s, string sub, int from)
        {
            if (from > s.Length)
            {
                return -1;
            }
            return s.IndexOf(sub, Math.Max(0, from), StringComparison.Ordinal);
        }

        internal static bool a(string s1, string s2)
        {
            return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        internal static int c(int min, int value, int max)
        {
            return ArrayUtil.Clamp(min, value, max);
        }

        internal static double c(double min, double value, double max)
        {
            return ArrayUtil.Clamp(min, value, max);
        }

        internal static double c(double v, double m)
        {
            return ArrayUtil.PositiveMod(v, m);
        }

        internal static double[] c(double[] a, double noValue)
        {
            return ArrayUtil.c(a, noValue);
        }

        internal static double c(string s)
        {
            return ArrayUtil.ParseDouble(s);
        }

        internal static int c(string s, int radix)
        {
            return ArrayUtil.c(s, radix);
        }

        internal static int d(double v)
        {
            return ArrayUtil.Sign(v);
        }

        /// <summary>
        /// Rounds to the given number of decimals.
        /// </summary>
        internal static double d(double v, int decimals)
        {
            return ArrayUtil.Quantize(v, Math.Pow(10, -decimals));
        }

        /// <summary>
        /// Whether a is a whole multiple of b, within tolerance on the quotient: 10 and 2.5 give
        /// true, 10 and 3 give false.
        /// </summary>
        internal static bool d(double a, double b, double tolerance)
        {
            double q = a / b;
            return Math.Abs(q - Math.Floor(q + 0.5)) <= tolerance;
        }

        internal static int d(string s)
        {
            return ArrayUtil.d(s);
        }

        /// <summary>
        /// Square root, taking negative rounding residue as 0.
        /// </summary>
        internal static double e(double v)
        {
            return (v > 0) ? Math.Sqrt(v) : 0;
        }

        internal static double e(double dx, double dy)
        {
            return dx * dx + dy * dy;
        }

        internal static int f(double v)
        {
            return ArrayUtil.Round(v);
        }

        internal static double f(double dx, double dy)
        {
            return Math.Sqrt(e(dx, dy));
        }

        internal static double f(string s)
        {
            return ArrayUtil.ParseDouble(s);
        }

        internal static long g(double v)
        {
            return ArrayUtil.g(v);
        }

        internal static double g(double a, double b)
        {
            return ArrayUtil.AngleDeg(a, b);
        }

        internal static double h(double degrees)
        {
            return ArrayUtil.CosDeg(degrees);
        }

        internal static double i(double degrees)
        {
            return ArrayUtil.SinDeg(degrees);
        }

        internal static double j(double radians)
        {
            return ArrayUtil.ToDegrees(radians);
        }

        internal static double k(double degrees)
        {
            return ArrayUtil.ToRadians(degrees);
        }

        internal static bool yq(string s)
        {
            return ArrayUtil.IsNullOrEmpty(s);
        }

        internal static bool yq(Array a)
        {
            return ArrayUtil.b(a);
        }

        internal static bool yq(double a, double v, double b)
        {
            return ArrayUtil.b(a, v, b);
        }

        /// <summary>
        /// Index of the first entry of an ascending array that is not below v; the length when
        /// every entry is below.
        /// </summary>
        internal static int yq(double[] sorted, double v)
        {
            int lo = 0;
            int hi = sorted.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (sorted[mid] < v)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            return lo;
        }

        /// <summary>
        /// Index of the first character at or after from that is not white space, or -1.
        /// </summary>
        internal static int yq(string s, int from)
        {
            for (int i = Math.Max(0, from); i < s.Length; ++i)
            {
                if (!char.IsWhiteSpace(s[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        internal static string yq(double v)
        {
            return ArrayUtil.FormatNumber(v);
        }

        /// <summary>
        /// The number in fixed notation with at most the given decimals and no trailing zeros:
        /// 0.0000123 with 10 gives "0.0000123".
        /// </summary>
        internal static string yq(double v, int decimals)
        {
            return v.ToString("0." + new string('#', decimals), CultureInfo.InvariantCulture);
        }

        internal static int Clamp(int min, int value, int max)
        {
            return ArrayUtil.Clamp(min, value, max);
        }

        internal static bool IsInRange(int min, int value, int max)
        {
            return ArrayUtil.InRange(min, value, max);
        }

        internal static bool IsNullOrEmpty(string s)
        {
            return ArrayUtil.IsNullOrEmpty(s);
        }

        internal static long Round(double v)
        {
            return ArrayUtil.g(v);
        }

        internal static V GetValueOrDefault<K, V>(Dictionary<K, V> map, K key, V defaultValue)
        {
            return ArrayUtil.GetOrDefault(map, key, defaultValue);
        }

        internal static string FormatInteger(long v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The integer padded with leading zeros to at least width digits: 7 with 2 gives "07".
        /// </summary>
        internal static string FormatInteger(long v, int width)
        {
            string digits = Math.Abs(v).ToString(CultureInfo.InvariantCulture).PadLeft(width, '0');
            return (v < 0) ? ("-" + digits) : digits;
        }
    }
}
