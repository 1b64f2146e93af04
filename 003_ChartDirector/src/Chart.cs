/*
 * Constants and static helpers shared by the whole library. Colours are ARGB ints whose top byte
 * is a transparency (0 opaque, 0xff fully transparent); the 0xffff00xx values are the palette
 * entries the drawing side resolves. Alignments follow the numeric keypad: 7 8 9 on top, 4 5 6
 * in the middle, 1 2 3 at the bottom. Chart time is the count of seconds since the start of
 * 1 January of year 1, as CalendarTime counts it.
 */
using System;
using ChartDirector.Internal;

namespace ChartDirector
{
    public class Chart
    {
        public const int Transparent = unchecked((int)0xff000000);
        public const double NoValue = 1.7e+308;

        public const int BottomLeft = 1;
        public const int Bottom = 2;
        public const int BottomRight = 3;
        public const int Left = 4;
        public const int Center = 5;
        public const int Right = 6;
        public const int TopLeft = 7;
        public const int Top = 8;
        public const int TopRight = 9;

        public const int BackgroundColor = unchecked((int)0xffff0000);
        public const int LineColor = unchecked((int)0xffff0001);
        public const int TextColor = unchecked((int)0xffff0002);
        public const int DataColor = unchecked((int)0xffff0008);

        // Symbols of scatter layers (CustomSymbol draws shape 1 as a square, 7 as a circle).
        public const int SquareSymbol = 1;
        public const int CircleSymbol = 7;

        // Tree map layout methods (TreeMapNode.setLayoutMethod); 0 leaves the choice to the node's level.
        public const int TreeMapSquarify = 1;
        public const int TreeMapStrip = 2;
        public const int TreeMapStripByAverage = 3;
        public const int TreeMapBinaryByCount = 4;
        public const int TreeMapBinaryByValue = 5;
        public const int TreeMapSliceAndDice = 6;
        public const int TreeMapSliceAndDiceAlternate = 7;

        /// <summary>
        /// Converts a date to chart time. Whole seconds go through CalendarTime; the milliseconds
        /// are kept as a fraction.
        /// </summary>
        public static double CTime(DateTime t)
        {
            CalendarTime c = new CalendarTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
            return c.ToTotalSeconds() + t.Millisecond / 1000.0;
        }

        public static double[] CTime(DateTime[] t)
        {
            if (t == null)
            {
                return null;
            }
            double[] ret = new double[t.Length];
            for (int i = 0; i < t.Length; ++i)
            {
                ret[i] = CTime(t[i]);
            }
            return ret;
        }

        /// <summary>
        /// Converts chart time back to a date, to the nearest millisecond.
        /// </summary>
        public static DateTime NTime(double t)
        {
            double seconds = Math.Floor(t);
            CalendarTime c = new CalendarTime((long)seconds);
            return new DateTime(c.Year(), c.Month(), c.Day(), c.Hour(), c.Minute(), c.Second()).AddMilliseconds(Math.Round((t - seconds) * 1000.0));
        }

        public static DateTime[] NTime(double[] t)
        {
            if (t == null)
            {
                return null;
            }
            DateTime[] ret = new DateTime[t.Length];
            for (int i = 0; i < t.Length; ++i)
            {
                ret[i] = NTime(t[i]);
            }
            return ret;
        }

        /// <summary>
        /// Day of the week of a chart time: 0 is Sunday, 1 Monday ... 6 Saturday.
        /// </summary>
        public static int getChartWeekDay(double t)
        {
            return new CalendarTime((long)Math.Floor(t)).DayOfWeek();
        }

        /// <summary>
        /// Position of a value in an ascending array, as a fractional index: an exact match gives
        /// its index, a value between two entries is interpolated between their indexes, and a
        /// value outside the array gives the first or last index. An empty array gives -1.
        /// </summary>
        public static double bSearch(double[] a, int start, int end, double value)
        {
            end = Math.Min(end, ArrayUtil.LengthOf(a));
            if (end <= start)
            {
                return -1;
            }
            int i = Array.BinarySearch(a, start, end - start, value);
            if (i >= 0)
            {
                return i;
            }
            i = ~i;
            if (i >= end)
            {
                return end - 1;
            }
            if (i <= start)
            {
                return start;
            }
            return i - (a[i] - value) / (a[i] - a[i - 1]);
        }

        public static double bSearch(Array a, object value)
        {
            double[] d = a as double[];
            if ((d == null) && (a != null))
            {
                d = new double[a.Length];
                for (int i = 0; i < d.Length; ++i)
                {
                    d[i] = Convert.ToDouble(a.GetValue(i));
                }
            }
            return bSearch(d, 0, ArrayUtil.LengthOf(d), Convert.ToDouble(value));
        }

        /// <summary>
        /// A copy of len entries of a starting at start, cut short at the end of the array.
        /// </summary>
        public static T[] arraySlice<T>(T[] a, int start, int len)
        {
            if (a == null)
            {
                return null;
            }
            start = Math.Max(0, Math.Min(start, a.Length));
            len = Math.Max(0, Math.Min(len, a.Length - start));
            T[] ret = new T[len];
            Array.Copy(a, start, ret, 0, len);
            return ret;
        }

        //
        // Drawing helpers (DrawArea, CustomSymbol, the text stack)
        //

        /// <summary>
        /// The library version: major version in the top byte, minor version in the next.
        /// </summary>
        public static int getVersion()
        {
            return 0x07000000;
        }

        /// <summary>
        /// A resource by name: with nativeResource, the embedded resource of the application's
        /// assembly whose name is id or ends with "." + id, as a stream; otherwise null.
        /// </summary>
        internal static object GetResource(string id, bool nativeResource)
        {
            if (!nativeResource || string.IsNullOrEmpty(id))
            {
                return null;
            }
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
            if (assembly == null)
            {
                return null;
            }
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (name == id || name.EndsWith("." + id))
                {
                    return assembly.GetManifestResourceStream(name);
                }
            }
            return null;
        }

        /// <summary>
        /// Text anti-alias modes: 0 none, 1 gray, 2 automatic (by font size), 3 ClearType; the
        /// ClearType modes below carry a gamma (x 100) in bits 8 and up.
        /// </summary>
        public static int ClearTypeMono(double gamma)
        {
            return 4 | (ArrayUtil.Clamp(0, (int)Math.Round(gamma * 100), 0xffff) << 8);
        }

        public static int ClearTypeColor(double gamma)
        {
            return 5 | (ArrayUtil.Clamp(0, (int)Math.Round(gamma * 100), 0xffff) << 8);
        }

        public static int ClearTypeColor()
        {
            return ClearTypeColor(0);
        }

        /// <summary>
        /// The glyph mode the font engine renders a text anti-alias mode with: 0 none, 1 gray,
        /// 4 and 5 ClearType, anything else chosen by font size.
        /// </summary>
        internal static int TextRenderMode(int mode)
        {
            switch (mode & 0xff)
            {
                case 0:
                    return 0;
                case 1:
                    return 1;
                case 3:
                case 5:
                    return 5;
                case 4:
                    return 4;
                default:
                    return 2;
            }
        }

        // Box effects (DrawArea.rect): the effect's depth is in bits 0 to 11, its shading and
        // direction in bits 16 to 19; a flat border and a lighting effect are flagged here.
        private const int FlatStyleFlag = 0x4000;
        private const int LightingStyleFlag = 0x40000000;

        /// <summary>
        /// A box effect of a flat border of the given thickness.
        /// </summary>
        public static int flatBorder(int thickness)
        {
            return FlatStyleFlag | ArrayUtil.Clamp(0, thickness, 4095);
        }

        internal static bool IsFlatStyle(int effect)
        {
            return (Math.Abs(effect) & FlatStyleFlag) != 0;
        }

        internal static bool IsLightingStyle(int effect)
        {
            return (Math.Abs(effect) & LightingStyleFlag) != 0;
        }

        /// <summary>
        /// The side a lighting effect comes from (Chart.Left or Chart.Top; anything else means by
        /// the shape of the box), kept in bits 24 to 27.
        /// </summary>
        internal static int LightingDirection(int effect)
        {
            return (Math.Abs(effect) >> 24) & 0xf;
        }

        /// <summary>
        /// The brightness stops (position, level with 1024 = unchanged) of a lighting effect across
        /// size pixels: brighter at the lit side, darker at the far side, by the intensity in the
        /// effect's low byte (0 means 64); offset moves the stops.
        /// </summary>
        internal static int[] LightingGradient(int effect, int size, int offset)
        {
            int intensity = Math.Abs(effect) & 0xff;
            if (intensity == 0)
            {
                intensity = 64;
            }
            size = Math.Max(1, size);
            return new int[] { offset, 1024 + intensity * 4, offset + size, 1024, offset + size * 2, 1024 - intensity * 2 };
        }

        /// <summary>
        /// Colors 0xff8xxxxx stand for colors that a DrawArea makes on demand; none is defined, so
        /// they resolve to Transparent.
        /// </summary>
        internal static int ResolveColor(DrawArea d, int c)
        {
            return Transparent;
        }

        //
        // Symbol shapes (CustomSymbol, the <*img=@shape*> text markup). A shape id is one of the
        // built-in shapes 1 to 17 or a kind in bits 24 to 27 with its parameters below.
        //
        private const int StarKind = 1 << 24;
        private const int PolygonKind = 2 << 24;
        private const int Polygon2Kind = 3 << 24;
        private const int CrossKind = 4 << 24;
        private const int Cross2Kind = 5 << 24;
        private const int ArrowKind = 6 << 24;

        public static int StarShape(int side)
        {
            return StarKind | ArrayUtil.Clamp(3, side, 100);
        }

        public static int PolygonShape(int side)
        {
            return PolygonKind | ArrayUtil.Clamp(3, side, 100);
        }

        public static int Polygon2Shape(int side)
        {
            return Polygon2Kind | ArrayUtil.Clamp(3, side, 100);
        }

        // width: the width of the arms as a fraction of the symbol (0 to 1)
        public static int CrossShape(double width)
        {
            return CrossKind | ArrayUtil.Clamp(0, (int)Math.Round(width * 1000), 1000);
        }

        public static int CrossShape()
        {
            return CrossShape(0.5);
        }

        public static int Cross2Shape(double width)
        {
            return Cross2Kind | ArrayUtil.Clamp(0, (int)Math.Round(width * 1000), 1000);
        }

        public static int Cross2Shape()
        {
            return Cross2Shape(0.5);
        }

        // angle in degrees (clockwise from up); widthRatio the width of the head over its length
        // (0 to 4); stemWidth and stemLength fractions of the head width and of the length
        public static int ArrowShape(double angle, double widthRatio, double stemWidth, double stemLength)
        {
            int a = (int)Math.Round(ArrayUtil.PositiveMod(angle, 360)) % 360;
            int w = ArrayUtil.Clamp(0, (int)Math.Round(widthRatio * 31 / 4), 31);
            int sw = ArrayUtil.Clamp(0, (int)Math.Round(stemWidth * 31), 31);
            int sl = ArrayUtil.Clamp(0, (int)Math.Round(stemLength * 31), 31);
            return ArrowKind | (sl << 19) | (sw << 14) | (w << 9) | a;
        }

        /// <summary>
        /// The width of a symbol size: the low 16 bits if a height is packed in the high 16 bits,
        /// otherwise the size itself.
        /// </summary>
        internal static int h(int size)
        {
            return ((size >> 16) != 0) ? (size & 0xffff) : size;
        }

        /// <summary>
        /// The height of a symbol size (see h).
        /// </summary>
        internal static int g(int size)
        {
            return ((size >> 16) != 0) ? (size >> 16) : size;
        }

        /// <summary>
        /// The polygon of a shape id as x, y pairs in units of 1/1000 of the symbol size, x from
        /// -500 to 500, y from 0 (bottom) to 1000 (top). Empty for the circle and unknown shapes.
        /// </summary>
        internal static int[] a(int shape)
        {
            switch (shape)
            {
                case 1:
                    return new int[] { -500, 0, 500, 0, 500, 1000, -500, 1000 };
                case 2:
                    return new int[] { 0, 0, 500, 500, 0, 1000, -500, 500 };
                case 3:
                    return new int[] { -500, 0, 500, 0, 0, 1000 };
                case 4:
                    return new int[] { -500, 0, 500, 500, -500, 1000 };
                case 5:
                    return new int[] { 500, 0, -500, 500, 500, 1000 };
                case 6:
                    return new int[] { -500, 1000, 500, 1000, 0, 0 };
            }
            int kind = shape & 0x0f000000;
            int value = shape & 0xffffff;
            switch (kind)
            {
                case StarKind:
                    return RegularPolygon(value, 0, Math.Sin(Math.PI / 10) / Math.Sin(Math.PI * 3 / 10));
                case PolygonKind:
                    return RegularPolygon(value, 0, 1);
                case Polygon2Kind:
                    return RegularPolygon(value, 180.0 / value, 1);
                case CrossKind:
                case Cross2Kind:
                    {
                        double half = value / 2.0;
                        double[] xs = new double[] { -half, half, half, 500, 500, half, half, -half, -half, -500, -500, -half };
                        double[] ys = new double[] { 500, 500, half, half, -half, -half, -500, -500, -half, -half, half, half };
                        return Turn(xs, ys, (kind == Cross2Kind) ? 45 : 0);
                    }
                case ArrowKind:
                    {
                        double widthRatio = ((value >> 9) & 31) * 4 / 31.0;
                        double stemWidth = ((value >> 14) & 31) / 31.0;
                        double stemLength = ((value >> 19) & 31) / 31.0;
                        double length = 1000 / Math.Max(1, widthRatio);
                        double headWidth = length * widthRatio;
                        double stemHalf = headWidth * stemWidth / 2;
                        double headBottom = 500 - length * (1 - stemLength);
                        double[] xs = new double[] { 0, headWidth / 2, stemHalf, stemHalf, -stemHalf, -stemHalf, -headWidth / 2 };
                        double[] ys = new double[] { 500, headBottom, headBottom, headBottom - length * stemLength, headBottom - length * stemLength, headBottom, headBottom };
                        return Turn(xs, ys, value & 511);
                    }
            }
            return new int[0];
        }

        // n corners on a circle of radius 500 around (0, 500), alternating with inner corners at
        // the given fraction of the radius (1: a plain polygon); the first corner is turned by
        // angle degrees from the top.
        private static int[] RegularPolygon(int n, double angle, double inner)
        {
            int count = (inner < 1) ? n * 2 : n;
            double[] xs = new double[count];
            double[] ys = new double[count];
            for (int i = 0; i < count; ++i)
            {
                double r = (inner < 1 && (i % 2) == 1) ? 500 * inner : 500;
                double t = (angle + i * 360.0 / count) * Math.PI / 180;
                xs[i] = r * Math.Sin(t);
                ys[i] = r * Math.Cos(t);
            }
            return Turn(xs, ys, 0);
        }

        // Points around (0, 0) turned clockwise by angle degrees, moved up by 500 and rounded
        private static int[] Turn(double[] xs, double[] ys, double angle)
        {
            double sin = Math.Sin(angle * Math.PI / 180);
            double cos = Math.Cos(angle * Math.PI / 180);
            int[] ret = new int[xs.Length * 2];
            for (int i = 0; i < xs.Length; ++i)
            {
                ret[i * 2] = (int)Math.Round(xs[i] * cos + ys[i] * sin);
                ret[i * 2 + 1] = (int)Math.Round(ys[i] * cos - xs[i] * sin + 500);
            }
            return ret;
        }
    }
}
