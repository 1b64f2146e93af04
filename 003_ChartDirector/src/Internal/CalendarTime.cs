/*
 * Holds a Gregorian date and time in separate fields and converts it to and from a count of
 * seconds since the start of year 1. Add and Subtract change the fields by carrying and borrowing
 * rather than through that count, so month arithmetic keeps day numbers. The same file defines
 * filter kernels, each a Support radius and a Weight function of distance. It also defines
 * coordinate mappers that turn each output pixel (x, y) into values in the shared Output field.
 * Where only one coordinate matters, the mappers cache work per row or per column.
 */
using System;

namespace ChartDirector.Internal
{
	internal struct CalendarTime
	{
		private int year;

		private int month;

		private int day;

		private int hour;

		private int minute;

		private int second;

		/// <summary>
		/// Days in each month of a common year; DaysInMonth adds February's leap day.
		/// </summary>
		private static readonly int[] DaysPerMonth = new int[]
		{
			31,
			28,
			31,
			30,
			31,
			30,
			31,
			31,
			30,
			31,
			30,
			31
		};

		/// <summary>
		/// Days before the first of each month in a common year: a running sum of DaysPerMonth.
		/// </summary>
		private static readonly int[] CumulativeDays = new int[]
		{
			0,
			31,
			59,
			90,
			120,
			151,
			181,
			212,
			243,
			273,
			304,
			334
		};

		private static bool IsLeapYear(int year)
		{
			// Every fourth year, except centuries not divisible by 400: 1900 is not a leap year,
			// 2000 is.
			return year % 400 == 0 || (year % 4 == 0 && year % 100 != 0);
		}

		private static int DaysInMonth(int year, int month)
		{
			int days = CalendarTime.DaysPerMonth[month - 1];
			if (month == 2 && CalendarTime.IsLeapYear(year))
			{
				days++;
			}
			return days;
		}

		private static int DaysBeforeYear(int year)
		{
			// Counts the days and leap days in all earlier years: DaysBeforeYear(2001) = 2000 *
			// 365 + 500 - 20 + 5 = 730485, and year 1 gives 0.
			year--;
			return year * 365 + year / 4 - year / 100 + year / 400;
		}

		private static int DaysBeforeMonth(int year, int month)
		{
			int days = CalendarTime.CumulativeDays[month - 1];
			// The leap day only counts once February has passed.
			if (month > 2 && CalendarTime.IsLeapYear(year))
			{
				days++;
			}
			return days;
		}

		internal CalendarTime(int year, int month, int day, int hour, int minute, int second)
		{
			this.year = year;
			this.month = month;
			this.day = day;
			this.hour = hour;
			this.minute = minute;
			this.second = second;
		}

		internal CalendarTime(int year, int month, int day)
			: this(year, month, day, 0, 0, 0)
		{
		}

		internal CalendarTime(long totalSeconds)
		{
			// Splits off second, minute and hour; from here on totalSeconds holds whole days.
			this.second = (int)(totalSeconds % 60L);
			totalSeconds /= 60L;
			this.minute = (int)(totalSeconds % 60L);
			totalSeconds /= 60L;
			this.hour = (int)(totalSeconds % 24L);
			totalSeconds /= 24L;
			// Estimates the year from the average Gregorian year length, then corrects it upward
			// by at most one year: day 730544 gives 730544 / 365.2425 ≈ 2000.1, so year 2001 and
			// day 59 of that year.
			this.year = (int)((double)totalSeconds / 365.2425) + 1;
			totalSeconds -= (long)CalendarTime.DaysBeforeYear(this.year);
			if (CalendarTime.IsLeapYear(this.year))
			{
				if (totalSeconds >= 366L)
				{
					this.year++;
					totalSeconds -= 366L;
				}
			}
			else
			{
				if (totalSeconds >= 365L)
				{
					this.year++;
					totalSeconds -= 365L;
				}
			}
			// Finds the last month whose start is not after the remaining day: day 59 of 2001
			// passes February (31), stops at March (59), and gives day 59 - 59 + 1 = 1, so 1 March
			// 2001.
			this.month = 1;
			while (this.month < 12)
			{
				if (totalSeconds < (long)CalendarTime.DaysBeforeMonth(this.year, this.month + 1))
				{
					break;
				}
				this.month++;
			}
			this.day = (int)(totalSeconds - (long)CalendarTime.DaysBeforeMonth(this.year, this.month)) + 1;
		}

		internal int Year()
		{
			return this.year;
		}

		internal int Month()
		{
			return this.month;
		}

		internal int Day()
		{
			return this.day;
		}

		/// <summary>
		/// Day 0, 1 January of year 1, yields 1, and results cycle through 0 to 6.
		/// </summary>
		internal int DayOfWeek()
		{
			return (int)((this.ToTotalSeconds() / 86400L + 1L) % 7L);
		}

		internal int Hour()
		{
			return this.hour;
		}

		internal int Minute()
		{
			return this.minute;
		}

		internal int Second()
		{
			return this.second;
		}

		/// <summary>
		/// Inverse of the seconds constructor; day numbers are one-based, so day - 1 is added.
		/// </summary>
		internal long ToTotalSeconds()
		{
			return ((long)CalendarTime.DaysBeforeYear(this.year) + (long)CalendarTime.DaysBeforeMonth(this.year, this.month) + (long)this.day - 1L) * 86400L + (long)(this.hour * 3600) + (long)(this.minute * 60) + (long)this.second;
		}

		internal void Add(int years, int months, int days, int hours, int minutes, int seconds)
		{
			// Months are normalised first, so a day past the end of the new month rolls on later:
			// 31 January 2001 plus one month becomes 31 February, which the loop below turns into
			// 3 March.
			this.month += months;
			if (this.month > 12)
			{
				this.year += (this.month - 1) / 12;
				this.month = (this.month - 1) % 12 + 1;
			}
			this.year += years;
			this.second += seconds;
			// Only overflow is carried; negative amounts are not normalised here, so going back is
			// done with Subtract.
			if (this.second >= 60)
			{
				this.minute += this.second / 60;
				this.second %= 60;
			}
			this.minute += minutes;
			if (this.minute >= 60)
			{
				this.hour += this.minute / 60;
				this.minute %= 60;
			}
			this.hour += hours;
			if (this.hour >= 24)
			{
				this.day += this.hour / 24;
				this.hour %= 24;
			}
			this.day += days;
			// Moves forward one month at a time, using the current year's month lengths, until the
			// day fits.
			while (this.day > CalendarTime.DaysInMonth(this.year, this.month))
			{
				this.day -= CalendarTime.DaysInMonth(this.year, this.month);
				this.month++;
				if (this.month > 12)
				{
					this.year++;
					this.month = 1;
				}
			}
		}

		internal void Add(int years, int months, int days)
		{
			this.Add(years, months, days, 0, 0, 0);
		}

		/// <summary>
		/// Borrows in the opposite order to Add: time fields first, then days, and months and years
		/// last.
		/// </summary>
		internal void Subtract(int years, int months, int days, int hours, int minutes, int seconds)
		{
			this.second -= seconds;
			if (this.second < 0)
			{
				// Borrows enough minutes to bring second back into 0 to 59: second -5 takes 1
				// minute and becomes 59 - 4 = 55; second -61 takes 2 and becomes 59.
				this.minute -= (-this.second - 1) / 60 + 1;
				this.second = 59 - (-this.second - 1) % 60;
			}
			this.minute -= minutes;
			if (this.minute < 0)
			{
				this.hour -= (-this.minute - 1) / 60 + 1;
				this.minute = 59 - (-this.minute - 1) % 60;
			}
			this.hour -= hours;
			if (this.hour < 0)
			{
				this.day -= (-this.hour - 1) / 24 + 1;
				this.hour = 23 - (-this.hour - 1) % 24;
			}
			this.day -= days;
			// Borrows whole previous months, using the length of the month being entered.
			while (this.day < 1)
			{
				this.month--;
				if (this.month < 1)
				{
					this.year--;
					this.month = 12;
				}
				this.day += CalendarTime.DaysInMonth(this.year, this.month);
			}
			// Months change only after days are settled: March minus 5 gives month -2, so year
			// drops by 2 / 12 + 1 = 1 and month becomes 12 - 2 = 10.
			this.month -= months;
			if (this.month < 1)
			{
				this.year -= -this.month / 12 + 1;
				this.month = 12 - -this.month % 12;
			}
			this.year -= years;
		}

		internal void Subtract(int years, int months, int days)
		{
			this.Subtract(years, months, days, 0, 0, 0);
		}
	}

	/// <summary>
	/// Weight 1 on the half-open interval [-0.5, 0.5), so a sample exactly between two pixels
	/// counts once.
	/// </summary>
	internal struct BoxKernel : IFilterKernel
	{
		public double Support()
		{
			return 0.5;
		}

		public double Weight(double x)
		{
			if (x >= -0.5 && x < 0.5)
			{
				return 1.0;
			}
			return 0.0;
		}
	}

	/// <summary>
	/// Linear tent: weight falls from 1 at 0 to 0 at distance 1.
	/// </summary>
	internal struct TriangleKernel : IFilterKernel
	{
		public double Support()
		{
			return 1.0;
		}

		public double Weight(double x)
		{
			if (x < 0.0)
			{
				x = -x;
			}
			if (x < 1.0)
			{
				return 1.0 - x;
			}
			return 0.0;
		}
	}

	/// <summary>
	/// Both pieces give 0.5 at distance 0.5, and the outer piece reaches 0 at 1.5.
	/// </summary>
	internal struct QuadraticSplineKernel : IFilterKernel
	{
		public double Support()
		{
			return 1.5;
		}

		public double Weight(double x)
		{
			if (x < 0.0)
			{
				x = -x;
			}
			if (x < 0.5)
			{
				return 0.75 - x * x;
			}
			if (x < 1.5)
			{
				x -= 1.5;
				return 0.5 * x * x;
			}
			return 0.0;
		}
	}

	/// <summary>
	/// Gives 2/3 at 0, 1/6 at distance 1 from both pieces and 0 at 2, and is never negative.
	/// </summary>
	internal struct CubicSplineKernel : IFilterKernel
	{
		public double Support()
		{
			return 2.0;
		}

		public double Weight(double x)
		{
			if (x < 0.0)
			{
				x = -x;
			}
			if (x < 1.0)
			{
				return (0.5 * x - 1.0) * x * x + 0.6666666666666666;
			}
			if (x < 2.0)
			{
				x = 2.0 - x;
				return x * x * x / 6.0;
			}
			return 0.0;
		}
	}

	/// <summary>
	/// Computes 2x³ - 3x² + 1: 1 at 0, 0 at 1, with zero slope at both ends.
	/// </summary>
	internal struct SmoothstepKernel : IFilterKernel
	{
		public double Support()
		{
			return 1.0;
		}

		public double Weight(double x)
		{
			if (x < 0.0)
			{
				x = -x;
			}
			if (x < 1.0)
			{
				return (2.0 * x - 3.0) * x * x + 1.0;
			}
			return 0.0;
		}
	}

	/// <summary>
	/// Weight 1 at 0 and 0 at distances 1 and 2, dipping negative between them, for example -0.0625
	/// at 1.5.
	/// </summary>
	internal struct KeysCubicKernel : IFilterKernel
	{
		public double Support()
		{
			return 2.0;
		}

		public double Weight(double x)
		{
			if (x < 0.0)
			{
				x = -x;
			}
			if (x < 1.0)
			{
				return 0.5 * (2.0 + x * x * (-5.0 + x * 3.0));
			}
			if (x < 2.0)
			{
				return 0.5 * (4.0 + x * (-8.0 + x * (5.0 - x)));
			}
			return 0.0;
		}
	}

	/// <summary>
	/// The inner piece gives 8/9 at 0, both pieces give 1/18 at distance 1, and the outer piece
	/// reaches 0 at 2.
	/// </summary>
	internal struct MitchellKernel : IFilterKernel
	{
		public double Support()
		{
			return 2.0;
		}

		public double Weight(double x)
		{
			if (x < 0.0)
			{
				x = -x;
			}
			if (x < 1.0)
			{
				return (1.1666666666666667 * x - 3.0 + 0.6666666666666666 + 0.3333333333333333) * x * x + 1.0 - 0.1111111111111111;
			}
			if (x < 2.0)
			{
				return ((-0.38888888888888884 * x + 1.9999999999999998) * x + -3.333333333333333) * x + 0.4444444444444444 + 1.3333333333333333;
			}
			return 0.0;
		}
	}

	internal struct SincKernel : IFilterKernel
	{
		public double Support()
		{
			return 4.0;
		}

		/// <summary>
		/// Support is 4, but Weight does not cut off there.
		/// </summary>
		public double Weight(double x)
		{
			return SincKernel.Sinc(x);
		}

		/// <summary>
		/// Computes sin(πx)/(πx), returning the limit 1 at x = 0 instead of dividing 0 by 0.
		/// </summary>
		internal static double Sinc(double x)
		{
			if (0.0 == x)
			{
				return 1.0;
			}
			x *= 3.141592653589793;
			return Math.Sin(x) / x;
		}
	}

	internal struct LanczosKernel : IFilterKernel
	{
		public double Support()
		{
			return 3.0;
		}

		/// <summary>
		/// Multiplies by a sinc three times wider, so weight is 1 at 0, 0 at every other integer,
		/// and 0 from 3 on.
		/// </summary>
		public double Weight(double x)
		{
			if (x < 0.0)
			{
				x = -x;
			}
			if (x < 3.0)
			{
				return SincKernel.Sinc(x) * SincKernel.Sinc(x / 3.0);
			}
			return 0.0;
		}
	}

	internal struct GaussianKernel : IFilterKernel
	{
		public double Support()
		{
			return 1.25;
		}

		/// <summary>
		/// Not cut off at Support: weight is about 0.798 at 0 and about 0.035 at 1.25.
		/// </summary>
		public double Weight(double x)
		{
			double scale = Math.Sqrt(0.6366197723675814);
			return Math.Exp(-2.0 * x * x) * scale;
		}
	}

	internal struct HanningKernel : IFilterKernel
	{
		public double Support()
		{
			return 1.0;
		}

		/// <summary>
		/// Gives 1 at 0 and 0 at ±1; nothing cuts it off, so it repeats beyond Support.
		/// </summary>
		public double Weight(double x)
		{
			return 0.5 + 0.5 * Math.Cos(x * 3.141592653589793);
		}
	}

	internal struct HammingKernel : IFilterKernel
	{
		public double Support()
		{
			return 1.0;
		}

		/// <summary>
		/// Gives 1 at 0 but 0.08 at ±1.
		/// </summary>
		public double Weight(double x)
		{
			return 0.54 + 0.46 * Math.Cos(x * 3.141592653589793);
		}
	}

	internal struct BlackmanKernel : IFilterKernel
	{
		public double Support()
		{
			return 1.0;
		}

		/// <summary>
		/// Gives 0.42 + 0.5 + 0.08 = 1 at 0 and 0.42 - 0.5 + 0.08 = 0 at ±1.
		/// </summary>
		public double Weight(double x)
		{
			x *= 3.141592653589793;
			return 0.42 + 0.5 * Math.Cos(x) + 0.08 * Math.Cos(2.0 * x);
		}
	}

	internal struct JincKernel : IFilterKernel
	{
		public double Support()
		{
			return 3.2383;
		}

		/// <summary>
		/// Rational approximation of J1(x)/x for |x| below 8; both polynomials in x² are evaluated
		/// by Horner's rule from the highest coefficient down.
		/// </summary>
		private static double BesselJ1Small(double x)
		{
			double[] numeratorCoefficients = new double[]
			{
				5.811993540016061E+20,
				-6.672106568924916E+19,
				2.3164335806340024E+18,
				-3.588817569910106E+16,
				2.9087952638347756E+14,
				-1.3229834803321265E+12,
				3413234182.3017006,
				-4695753.530642996,
				2701.1227108923235
			};
			double[] denominatorCoefficients = new double[]
			{
				1.1623987080032122E+21,
				1.185770712190321E+19,
				6.092061398917522E+16,
				2.0816612213076075E+14,
				5.2437102621676495E+11,
				1013863514.358674,
				1501793.5949985855,
				1606.9315734814877,
				1.0
			};
			double numerator = numeratorCoefficients[8];
			double denominator = denominatorCoefficients[8];
			for (int i = 7; i >= 0; i--)
			{
				double square = x * x;
				numerator = numerator * square + numeratorCoefficients[i];
				denominator = denominator * square + denominatorCoefficients[i];
			}
			return numerator / denominator;
		}

		/// <summary>
		/// Amplitude term of the large-argument form used in BesselJ1, a rational function of 64 /
		/// x²; BesselQ1 has the same shape.
		/// </summary>
		private static double BesselP1(double x)
		{
			double[] numeratorCoefficients = new double[]
			{
				35224.66491336798,
				62758.84524716128,
				31353.963110915956,
				4985.4832060594335,
				211.15291828539623,
				1.2571716929145342
			};
			double[] denominatorCoefficients = new double[]
			{
				35224.66491336798,
				62694.34695935605,
				31240.406381904104,
				4930.396490181089,
				203.07751891347593,
				1.0
			};
			double numerator = numeratorCoefficients[5];
			double denominator = denominatorCoefficients[5];
			for (int i = 4; i >= 0; i--)
			{
				double square = 64.0 / (x * x);
				numerator = numerator * square + numeratorCoefficients[i];
				denominator = denominator * square + denominatorCoefficients[i];
			}
			return numerator / denominator;
		}

		private static double BesselQ1(double x)
		{
			double[] numeratorCoefficients = new double[]
			{
				351.17519143035526,
				721.0391804904475,
				425.98730116544425,
				83.18989576738508,
				4.568171629551227,
				0.03532840052740124
			};
			double[] denominatorCoefficients = new double[]
			{
				7491.737417180912,
				15414.177339265098,
				9152.231701516992,
				1811.1867005523513,
				103.81875854621337,
				1.0
			};
			double numerator = numeratorCoefficients[5];
			double denominator = denominatorCoefficients[5];
			for (int i = 4; i >= 0; i--)
			{
				double square = 64.0 / (x * x);
				numerator = numerator * square + numeratorCoefficients[i];
				denominator = denominator * square + denominatorCoefficients[i];
			}
			return numerator / denominator;
		}

		/// <summary>
		/// J1 is odd: below 8 the sign comes from multiplying by original, and above 8 the result
		/// is negated for negative input.
		/// </summary>
		private static double BesselJ1(double x)
		{
			if (x == 0.0)
			{
				return 0.0;
			}
			double original = x;
			if (x < 0.0)
			{
				x = -x;
			}
			if (x < 8.0)
			{
				return original * JincKernel.BesselJ1Small(x);
			}
			double sin = Math.Sin(x);
			double cos = Math.Cos(x);
			double result = (JincKernel.BesselP1(x) * (sin - cos) + 8.0 / x * JincKernel.BesselQ1(x) * (sin + cos)) / Math.Sqrt(3.141592653589793 * x);
			if (original < 0.0)
			{
				result = -result;
			}
			return result;
		}

		/// <summary>
		/// Returns J1(πx) / (2x); at 0 it returns the limit π/4, since J1(z) behaves like z/2 near
		/// 0.
		/// </summary>
		public double Weight(double x)
		{
			if (0.0 == x)
			{
				return 0.7853981633974483;
			}
			return JincKernel.BesselJ1(3.141592653589793 * x) / (2.0 * x);
		}
	}

	/// <summary>
	/// Each Map call writes into Output and returns it, so fields that are not rewritten keep
	/// earlier values; subclasses set c and d in the constructor when they never change.
	/// </summary>
	internal abstract class CoordinateMapper
	{
		internal MappedPoint Output;

		internal abstract MappedPoint Map(int x, int y);
	}

	internal class AffineMapper : CoordinateMapper
	{
		private double m11;

		private double m12;

		private double dx;

		private double m21;

		private double m22;

		private double dy;

		internal AffineMapper(double m11, double m12, double dx, double m21, double m22, double dy)
		{
			this.m11 = m11;
			this.m12 = m12;
			this.dx = dx;
			this.m21 = m21;
			this.m22 = m22;
			this.dy = dy;
			// c and d are the lengths of the matrix rows, the same for every pixel: a pure
			// rotation gives 1 and a uniform scale by 2 gives 2.
			base.Output.c = Math.Sqrt(m11 * m11 + m12 * m12);
			base.Output.d = Math.Sqrt(m21 * m21 + m22 * m22);
		}

		internal override MappedPoint Map(int x, int y)
		{
			base.Output.a = this.m11 * x + this.m12 * y + this.dx;
			base.Output.b = this.m21 * x + this.m22 * y + this.dy;
			return base.Output;
		}
	}

	/// <summary>
	/// Source row and row half-width depend only on y and are cached per row; columns are then
	/// placed by arcsine across that half-width.
	/// </summary>
	internal class ArcMapper : CoordinateMapper
	{
		private double radiusX;

		private double radiusY;

		private double centerX;

		private double centerY;

		private double scaleY;

		private double scaleX;

		private int lastRow;

		private double rowRadius;

		private double rowSourceY;

		internal ArcMapper(double diameterX, double diameterY, int width, int height)
		{
			this.radiusX = diameterX / 2.0;
			this.radiusY = diameterY / 2.0;
			this.centerX = (double)width / 2.0;
			this.centerY = (double)height / 2.0;
			// If the radius exceeds half the height, row 0 maps to 0: height 100 and diameter 200
			// give scaleY = 50 / asin(0.5) ≈ 95.5, so row 0 gives 50 - 95.5 * 0.5236 = 0 and row
			// 50 gives 50; otherwise angles of ±π/2 span the height.
			if (this.radiusY > this.centerY)
			{
				this.scaleY = this.centerY / Math.Asin(this.centerY / this.radiusY);
			}
			else
			{
				this.scaleY = 2.0 * this.centerY / 3.141592653589793;
			}
			if (this.radiusX > this.centerX)
			{
				this.scaleX = this.centerX / Math.Asin(this.centerX / this.radiusX);
			}
			else
			{
				this.scaleX = 2.0 * this.centerX / 3.141592653589793;
			}
			// -1 makes the first call compute its row.
			this.lastRow = -1;
			base.Output.c = 1.0;
			base.Output.d = 1.0;
		}

		internal override MappedPoint Map(int x, int y)
		{
			if (y != this.lastRow)
			{
				this.lastRow = y;
				double rowRatio = (this.centerY - (double)y) / this.radiusY;
				if (rowRatio < -1.0 || rowRatio > 1.0)
				{
					// Rows outside the ellipse get a negative b, and Map returns before setting a.
					this.rowSourceY = -1.0;
				}
				else
				{
					double angle = Math.Asin(rowRatio);
					this.rowSourceY = this.centerY - this.scaleY * angle;
					// Rows further from the centre get a narrower half-width, radiusX *
					// cos(angle).
					this.rowRadius = this.radiusX * Math.Cos(angle);
				}
			}
			if ((base.Output.b = this.rowSourceY) < 0.0)
			{
				return base.Output;
			}
			// Set to -1 first so columns outside the row's span return with a negative a.
			base.Output.a = -1.0;
			double columnRatio = (this.centerX - (double)x) / this.rowRadius;
			if (columnRatio < -1.0 || columnRatio > 1.0)
			{
				return base.Output;
			}
			base.Output.a = this.centerX - this.scaleX * Math.Asin(columnRatio);
			return base.Output;
		}
	}

	/// <summary>
	/// Vertical-only form of ArcMapper: a is always x.
	/// </summary>
	internal class CircularArcMapper : CoordinateMapper
	{
		private double radius;

		private double center;

		private double scale;

		private int lastRow;

		private double rowSourceY;

		internal CircularArcMapper(double diameter, int height)
		{
			this.radius = diameter / 2.0;
			this.center = (double)height / 2.0;
			if (this.radius > this.center)
			{
				this.scale = this.center / Math.Asin(this.center / this.radius);
			}
			else
			{
				this.scale = 2.0 * this.center / 3.141592653589793;
			}
			this.lastRow = -1;
			base.Output.c = 1.0;
			base.Output.d = 1.0;
		}

		internal override MappedPoint Map(int x, int y)
		{
			if (y != this.lastRow)
			{
				this.lastRow = y;
				double rowRatio = (this.center - (double)y) / this.radius;
				if (rowRatio < -1.0 || rowRatio > 1.0)
				{
					this.rowSourceY = -1.0;
				}
				else
				{
					this.rowSourceY = this.center - this.scale * Math.Asin(rowRatio);
				}
			}
			if ((base.Output.b = this.rowSourceY) < 0.0)
			{
				return base.Output;
			}
			base.Output.a = (double)x;
			return base.Output;
		}
	}

	/// <summary>
	/// Horizontal-only form: the result depends only on x, so all width columns are computed here
	/// once; Map indexes this table, so x must lie in 0 to width - 1.
	/// </summary>
	internal class ColumnLookupMapper : CoordinateMapper
	{
		private double[] sourceColumns;

		internal ColumnLookupMapper(double diameter, int width)
		{
			double radius = diameter / 2.0;
			double center = (double)width / 2.0;
			double scale;
			if (radius > center)
			{
				scale = center / Math.Asin(center / radius);
			}
			else
			{
				scale = 2.0 * center / 3.141592653589793;
			}
			this.sourceColumns = new double[width];
			for (int i = 0; i < width; i++)
			{
				double ratio = (center - (double)i) / radius;
				if (ratio < -1.0 || ratio > 1.0)
				{
					this.sourceColumns[i] = -1.0;
				}
				else
				{
					this.sourceColumns[i] = center - scale * Math.Asin(ratio);
				}
			}
			base.Output.c = 1.0;
			base.Output.d = 1.0;
		}

		internal override MappedPoint Map(int x, int y)
		{
			if ((base.Output.a = this.sourceColumns[x]) < 0.0)
			{
				return base.Output;
			}
			base.Output.b = (double)y;
			return base.Output;
		}
	}

	internal class ScaleAxisMapper : CoordinateMapper
	{
		private double depth;

		private int width;

		private int height;

		internal ScaleAxisMapper(double depth, int width, int height)
		{
			this.depth = depth;
			this.height = height;
			this.width = width;
		}

		internal override MappedPoint Map(int x, int y)
		{
			double scale;
			// Positive depth gives a factor of 1 at y = height and 0 at y = height - depth;
			// negative depth gives 1 at y = 0, falling as y grows.
			if (this.depth > 0.0)
			{
				scale = (this.depth - (double)this.height + (double)y) / this.depth;
			}
			else
			{
				scale = (this.depth + (double)y) / this.depth;
			}
			if (scale < 0.0)
			{
				base.Output.a = -1.0;
			}
			else
			{
				// At factor 0 the row collapses to the centre column and c is set to the full
				// width.
				if (scale == 0.0)
				{
					base.Output.a = (double)(this.width / 2);
					base.Output.c = (double)this.width;
				}
				else
				{
					// Depth 200, height 100, width 100 and y 0 give scale 0.5, c = 2 and a = (x -
					// 25) * 2, so x 25 gives 0 and x 75 gives 100.
					base.Output.c = 1.0 / scale;
					base.Output.a = ((double)x - (double)this.width * (1.0 - scale) / 2.0) * base.Output.c;
				}
			}
			base.Output.b = (double)y;
			base.Output.d = 1.0;
			return base.Output;
		}
	}

	/// <summary>
	/// ScaleAxisMapper with the axes swapped: the factor depends on x and scales b about height /
	/// 2; positive depth gives 1 at x = 0, negative depth gives 1 at x = width.
	/// </summary>
	internal class ReverseScaleMapper : CoordinateMapper
	{
		private double depth;

		private int width;

		private int height;

		internal ReverseScaleMapper(double depth, int width, int height)
		{
			this.depth = depth;
			this.height = height;
			this.width = width;
		}

		internal override MappedPoint Map(int x, int y)
		{
			double scale;
			if (this.depth > 0.0)
			{
				scale = (this.depth - (double)x) / this.depth;
			}
			else
			{
				scale = (this.depth + (double)this.width - (double)x) / this.depth;
			}
			if (scale < 0.0)
			{
				base.Output.b = -1.0;
			}
			else
			{
				if (scale == 0.0)
				{
					base.Output.b = (double)(this.height / 2);
					base.Output.d = (double)this.height;
				}
				else
				{
					base.Output.d = 1.0 / scale;
					base.Output.b = ((double)y - (double)this.height * (1.0 - scale) / 2.0) * base.Output.d;
				}
			}
			base.Output.a = (double)x;
			base.Output.c = 1.0;
			return base.Output;
		}
	}

	/// <summary>
	/// Subtracts table entries reused by index modulo table length; sameAxis chooses whether the x
	/// shift is looked up by x or by y, and the y shift by y or by x.
	/// </summary>
	internal class OffsetTableMapper : CoordinateMapper
	{
		private double[] xOffsets;

		private double[] yOffsets;

		private bool sameAxis;

		internal OffsetTableMapper(double[] xOffsets, double[] yOffsets, bool sameAxis)
		{
			this.xOffsets = xOffsets;
			this.yOffsets = yOffsets;
			this.sameAxis = sameAxis;
			base.Output.c = 1.0;
			base.Output.d = 1.0;
		}

		internal override MappedPoint Map(int x, int y)
		{
			if (this.sameAxis)
			{
				base.Output.a = (double)x - this.xOffsets[x % this.xOffsets.Length];
				base.Output.b = (double)y - this.yOffsets[y % this.yOffsets.Length];
			}
			else
			{
				// With xOffsets {0, 3}, row 1 gives a = x - 3 for every x; an empty table makes %
				// throw DivideByZeroException.
				base.Output.a = (double)x - this.xOffsets[y % this.xOffsets.Length];
				base.Output.b = (double)y - this.yOffsets[x % this.yOffsets.Length];
			}
			return base.Output;
		}
	}
}
