/*
 * Picks the displayed range and tick positions for one axis from raw data limits. ComputeRange is
 * the entry point: it reshapes the input by mode, orders the ends and widens them with margins. A
 * linear, logarithmic or time scaler then chooses step sizes, snaps the ends to ticks when the
 * lower and upper flags allow, and fills majorTicks and minorTicks through a TickGenerator. The
 * margin, flag, mode and minimum-step setters must run before ComputeRange. GetMajorTicks and
 * GetMinorTicks return the arrays from the latest call.
 */
using System;
using ChartDirector.Internal;
namespace ChartDirector.Internal
{
	internal class AxisScaler
	{
		internal const int AxisAuto = 0;

		internal const int AxisFixed = 1;

		internal const int AxisNonNegative = 2;

		internal const int AxisSymmetric = 3;

		/// <summary>
		/// Per the switch in ComputeRange, mode 2 selects time scaling with non-negative clamping,
		/// mode 3 selects log scaling with sign handling, and any other value selects linear
		/// scaling.
		/// </summary>
		private int axisMode;

		/// <summary>
		/// 1.7E+308 means unset, in which case the matching default below applies.
		/// </summary>
		private double topMargin = 1.7E+308;

		private double bottomMargin = 1.7E+308;

		private double zeroAffinity = 1.7E+308;

		private double defaultTopMargin = 0.1;

		private double defaultBottomMargin = 0.1;

		private double defaultZeroAffinity;

		/// <summary>
		/// Ends snap to ticks according to these flags: -1 is unset, 0 is no and 1 is yes. An
		/// override, when set, wins over the default.
		/// </summary>
		private int upperOverride = -1;

		private int lowerOverride = -1;

		private int upperDefault = -1;

		private int lowerDefault = -1;

		/// <summary>
		/// Smallest step allowed for major and minor ticks; 0 places no limit.
		/// </summary>
		private double minStep;

		private double[] majorTicks;

		private double[] minorTicks;

		/// <summary>
		/// Each row lists a major time step in seconds, followed by candidate minor steps from
		/// small to large; 0 marks an empty slot. Rows rise by major step, and GetTimeStep picks
		/// the first row that covers the span.
		/// </summary>
		private static readonly int[][] timeSteps = new int[31][]
		{
			new int[4]
			{
				15,
				1,
				5,
				0
			},
			new int[4]
			{
				20,
				1,
				5,
				10
			},
			new int[4]
			{
				30,
				5,
				10,
				15
			},
			new int[4]
			{
				60,
				10,
				15,
				30
			},
			new int[4]
			{
				120,
				20,
				30,
				60
			},
			new int[4]
			{
				300,
				60,
				150,
				0
			},
			new int[4]
			{
				600,
				60,
				120,
				300
			},
			new int[4]
			{
				1200,
				120,
				300,
				600
			},
			new int[4]
			{
				1800,
				300,
				600,
				900
			},
			new int[4]
			{
				3600,
				300,
				900,
				1800
			},
			new int[4]
			{
				7200,
				900,
				1800,
				3600
			},
			new int[4]
			{
				10800,
				900,
				1800,
				3600
			},
			new int[4]
			{
				21600,
				3600,
				7200,
				10800
			},
			new int[4]
			{
				43200,
				7200,
				10800,
				21600
			},
			new int[4]
			{
				86400,
				10800,
				21600,
				43200
			},
			new int[4]
			{
				172800,
				21600,
				43200,
				86400
			},
			new int[4]
			{
				259200,
				21600,
				43200,
				86400
			},
			new int[4]
			{
				345600,
				43200,
				86400,
				172800
			},
			new int[4]
			{
				432000,
				21600,
				43200,
				86400
			},
			new int[4]
			{
				864000,
				86400,
				172800,
				432000
			},
			new int[4]
			{
				1296000,
				86400,
				259200,
				432000
			},
			new int[4]
			{
				2592000,
				432000,
				864000,
				1296000
			},
			new int[4]
			{
				5184000,
				864000,
				1296000,
				2592000
			},
			new int[4]
			{
				7776000,
				864000,
				1296000,
				2592000
			},
			new int[4]
			{
				15552000,
				2592000,
				5184000,
				7776000
			},
			new int[4]
			{
				31104000,
				5184000,
				7776000,
				15552000
			},
			new int[4]
			{
				62208000,
				15552000,
				31104000,
				0
			},
			new int[4]
			{
				93312000,
				31104000,
				0,
				0
			},
			new int[4]
			{
				124416000,
				31104000,
				62208000,
				0
			},
			new int[4]
			{
				155520000,
				31104000,
				0,
				0
			},
			new int[4]
			{
				311040000,
				31104000,
				62208000,
				155520000
			}
		};

		/// <summary>
		/// Rounds value up to the next 1, 2 or 5 times a power of ten, with a 1e-7 slack for
		/// rounding error. Example: 37 has mantissa 3.7, which becomes 5, so major is 50. The minor
		/// equals the major for one subdivision and is half of a 5-based major when fewer than five
		/// are asked. Otherwise it is the 1-2-5 step at or above major / minorCount; the recursive
		/// call passes 0 so that its Minor equals its Major.
		/// </summary>
		private TickStep GetLinearStep(double value, int minorCount)
		{
			value = Math.Log10(value);
			int exponent = (int)Math.Floor(value);
			value = Math.Pow(10.0, value - (double)exponent);
			if (value <= 1.0000001) {
				value = 1.0;
			} else if (value <= 2.0000001) {
				value = 2.0;
			} else if (value <= 5.0000001) {
				value = 5.0;
			} else {
				value = 10.0;
			}
			double major = value * Math.Pow(10.0, exponent);
			double minor;
			if (1 >= minorCount) {
				minor = major;
			} else if (5.0 == value && minorCount < 5) {
				minor = major / 2.0;
			} else {
				minor = GetLinearStep(major / (double)minorCount, 0).Minor;
			}
			return new TickStep(major, minor);
		}

		private TickStep ChooseLinearStep(double max, double min, int count, int minorCount)
		{
			// When both ends lie on one side of zero, or neither end is snapped, the span is
			// simply split into count steps.
			if (min >= 0.0 || max <= 0.0 || (GetUpperFlag() == 0 && GetLowerFlag() == 0)) {
				return GetLinearStep((max - min) / (double)count, minorCount);
			}
			if (count < 2) {
				count = 2;
			}
			// Otherwise the steps are shared between the positive and negative sides so that zero
			// falls on a tick, with each side keeping at least one step. Example: max 30, min -10
			// and count 4 give a positive share of exactly 3, so the step must cover max(30 / 3,
			// 10 / 1) = 10.
			int positiveCount = (int)ChartMath.g(max / (max - min) * (double)count);
			if (positiveCount == 0) {
				positiveCount = 1;
			} else if (positiveCount == count) {
				positiveCount--;
			}
			return GetLinearStep(Math.Max(max / (double)positiveCount, (0.0 - min) / (double)(count - positiveCount)), minorCount);
		}

		private void AddLinearMargins(AxisRange range)
		{
			// A zero-width range is widened by half its magnitude on each side, or set to 0..100
			// when it sits at zero.
			if (range.Min == range.Max) {
				range.Max += Math.Abs(range.Min / 2.0);
				range.Min -= Math.Abs(range.Min / 2.0);
				if (range.Min == 0.0) {
					range.Max = 100.0;
				}
			}
			double top = (topMargin == 1.7E+308) ? defaultTopMargin : topMargin;
			double bottom = (bottomMargin == 1.7E+308) ? defaultBottomMargin : bottomMargin;
			double affinity = (zeroAffinity == 1.7E+308) ? defaultZeroAffinity : zeroAffinity;
			// Zero affinity pulls a one-sided range to zero when its near end lies within that
			// fraction of its far end. Example: affinity 0.5 turns 40..100 into 0..100 but keeps
			// 60..100. An affinity of 0 never triggers.
			if (range.Min > 0.0 && range.Max * affinity >= range.Min) {
				range.Min = 0.0;
			} else if (range.Max < 0.0 && range.Min * affinity <= range.Max) {
				range.Max = 0.0;
			}
			// No margin is added beyond an end that is already at zero.
			if (range.Min == 0.0) {
				bottom = 0.0;
			}
			if (range.Max == 0.0) {
				top = 0.0;
			}
			if (top != 0.0 || bottom != 0.0) {
				// Margins are shares of the final axis, so the data fills 1 - top - bottom of it;
				// a sum of 1 or more would leave no room and is skipped. Example: 0..100 with top
				// 0.1 adds 100 × 0.1 / 0.9 ≈ 11.1, giving 0..111.1.
				if (top + bottom < 1.0) {
					double topExtra = (range.Max - range.Min) * top / (1.0 - top - bottom);
					double bottomExtra = (range.Max - range.Min) * bottom / (1.0 - top - bottom);
					// A margin never pushes a one-sided range across zero.
					if (range.Min >= 0.0) {
						range.Max += topExtra;
						range.Min = Math.Max(0.0, range.Min - bottomExtra);
					} else if (range.Max <= 0.0) {
						range.Max = Math.Min(0.0, range.Max + topExtra);
						range.Min -= bottomExtra;
					} else {
						range.Max += topExtra;
						range.Min -= bottomExtra;
					}
				}
			}
		}

		private void ScaleLinear(AxisRange range, int count, int minorCount)
		{
			double start;
			double major;
			double minor;
			// With one major step or fewer, the whole range becomes a single major interval
			// measured in minor steps, and minorCount sets how many minors split it.
			if (count <= 1) {
				minor = ChooseLinearStep(range.Max, range.Min, minorCount, 1).Minor;
				if (minor < minStep) {
					minor = GetLinearStep(minStep, 1).Major;
				}
				start = Math.Floor(range.Min / minor) * minor;
				major = Math.Ceiling(range.Max / minor) * minor - start;
				if (minorCount == 1) {
					minor = major;
				}
			} else {
				TickStep step = ChooseLinearStep(range.Max, range.Min, count, minorCount);
				major = step.Major;
				minor = step.Minor;
				// A major below minStep is raised to the 1-2-5 step at minStep. A minor below
				// minStep becomes minStep itself when ChartMath.d holds for major and minStep.
				// Otherwise it becomes the 1-2-5 step, and falls back to the major when
				// ChartMath.d fails for that step.
				if (major < minStep) {
					major = GetLinearStep(minStep, 1).Major;
					minor = major;
				} else if (minor < minStep) {
					if (ChartMath.d(major, minStep, 0.0001)) {
						minor = minStep;
					} else {
						minor = GetLinearStep(minStep, 1).Major;
						if (!ChartMath.d(major, minor, 0.0001)) {
							minor = major;
						}
					}
				}
				// Start is the largest multiple of major at or below min, for example 0 for min 3
				// and major 10.
				start = Math.Floor(range.Min / major) * major;
			}
			if (GetLowerFlag() != 0) {
				range.Min = start;
			}
			if (GetUpperFlag() != 0) {
				// The upper end rounds up to a whole number of steps from start. The 1e-10 slack
				// keeps a max that is already on a tick from moving one step further. Example:
				// start 0, max 47 and major 10 give 50.
				range.Max = start + Math.Ceiling((range.Max - start) / major - 1E-10) * major;
			}
			GenerateTicks(new LinearTickGenerator(), range.Min, range.Max, start, major, minor);
		}

		private void AddLogMargins(AxisRange range)
		{
			if (range.Min == range.Max) {
				range.Max += Math.Abs(range.Min / 2.0);
				range.Min -= Math.Abs(range.Min / 2.0);
				if (range.Min == 0.0) {
					range.Max = 100.0;
				}
			}
			// Logarithms need a positive minimum, so a non-positive minimum becomes four decades
			// below max.
			if (range.Min <= 0.0) {
				range.Min = range.Max / 10000.0;
			}
			double top = (topMargin == 1.7E+308) ? defaultTopMargin : topMargin;
			double bottom = (bottomMargin == 1.7E+308) ? defaultBottomMargin : bottomMargin;
			// Margins are shares of the axis in log space, using the same formula as the linear
			// case.
			if (top != 0.0 || bottom != 0.0) {
				if (top + bottom < 1.0) {
					double logMax = Math.Log(range.Max);
					double logMin = Math.Log(range.Min);
					double topExtra = (logMax - logMin) * top / (1.0 - top - bottom);
					double bottomExtra = (logMax - logMin) * bottom / (1.0 - top - bottom);
					logMax += topExtra;
					logMin -= bottomExtra;
					range.Max = Math.Exp(logMax);
					range.Min = Math.Exp(logMin);
				}
			}
		}

		/// <summary>
		/// The 125 helpers snap a log10 value down or up to the nearest 1, 2 or 5 mark of its
		/// decade. The Digit helpers snap to the nearest 1 to 9 mark. In both, tolerance absorbs
		/// rounding. Example: LogFloorDigit(log10 3.7) gives log10 3.
		/// </summary>
		private double LogFloor125(double value, double tolerance)
		{
			double whole = Math.Floor(value);
			double fraction = value - whole;
			if (fraction > 1.0 - tolerance) {
				return whole + 1.0;
			}
			if (fraction > LogTickGenerator.LogOf5 - tolerance) {
				return whole + LogTickGenerator.LogOf5;
			}
			if (fraction > LogTickGenerator.LogOf2 - tolerance) {
				return whole + LogTickGenerator.LogOf2;
			}
			return whole;
		}

		private double LogCeiling125(double value, double tolerance)
		{
			double whole = Math.Floor(value);
			double fraction = value - whole;
			if (fraction > LogTickGenerator.LogOf5 + tolerance) {
				return whole + 1.0;
			}
			if (fraction > LogTickGenerator.LogOf2 + tolerance) {
				return whole + LogTickGenerator.LogOf5;
			}
			if (fraction > tolerance) {
				return whole + LogTickGenerator.LogOf2;
			}
			return whole;
		}

		private double LogFloorDigit(double value, double tolerance)
		{
			double whole = Math.Floor(value);
			return whole + Math.Log10(Math.Floor(Math.Pow(10.0, value - whole + tolerance)));
		}

		private double LogCeilingDigit(double value, double tolerance)
		{
			double whole = Math.Floor(value);
			return whole + Math.Log10(Math.Ceiling(Math.Pow(10.0, value - whole - tolerance)));
		}

		private void ScaleLog(AxisRange range, int count, int minorCount)
		{
			// All log work is done in decades and converted back with 10^x at the end.
			double logMax = Math.Log10(range.Max);
			double logMin = Math.Log10(range.Min);
			// Ranges shorter than 0.8 decades use linear ticks. Log scaling continues only when
			// that linear pass moved min to zero.
			if (logMax - logMin < 0.8) {
				ScaleLinear(range, count, minorCount);
				if (range.Min != 0.0) {
					return;
				}
			}
			// perTick is the number of decades per major step, and it picks the tick family.
			// Example: 1..1000 with count 5 gives 0.6, so majors fall on whole decades.
			double perTick = (logMax - logMin) / (double)count;
			double step;
			double minor;
			double start;
			// Under 0.05 decades per step, majors fall on every digit mark and there are no
			// minors; minStep raises the start to its own mark.
			if (perTick < 0.05) {
				start = LogFloorDigit(logMin, 1E-06);
				if (minStep > 0.0) {
					double logStep = Math.Log10(minStep);
					if (start < logStep) {
						start = LogCeilingDigit(logStep, 1E-06);
					}
				}
				step = 1.5E+308;
				minor = 0.0;
			} else if (perTick < 0.3) {
				start = LogFloor125(logMin, 1E-06);
				if (minStep > 0.0) {
					double logStep = Math.Log10(minStep);
					if (start < logStep) {
						start = LogCeiling125(logStep, 1E-06);
					}
				}
				step = 1.6E+308;
				minor = ((minorCount * 0.3 / perTick >= 6.0) ? 1.5E+308 : 0.0);
			} else {
				start = Math.Floor(logMin);
				if (minStep > 0.0) {
					start = Math.Max(start, Math.Ceiling(Math.Log10(minStep) - 1E-06));
				}
				// Otherwise the step is a whole number of decades. A multi-decade step takes step
				// / divisor as its minor, for the first divisor below step / 2 where ChartMath.d
				// holds and the result is below minorCount. A one-decade step gets digit minors at
				// 20 or more minors per decade, and 1-2-5 minors at 3 or more. Example: 1..1000
				// with count 5 and minorCount 5 gives 8.3, so the minors follow 1, 2 and 5.
				step = Math.Ceiling(perTick);
				minor = step;
				if (step > 1.0) {
					for (int divisor = 1; (double)divisor < step / 2.0; divisor++) {
						if (ChartMath.d(step, (double)divisor, 1E-05) && step / (double)divisor < (double)minorCount) {
							minor = (long)ChartMath.g(step / (double)divisor);
							break;
						}
					}
				} else {
					double density = (double)minorCount / perTick;
					if (density >= 20.0) {
						minor = 1.5E+308;
					} else if (density >= 3.0 && minorCount > 1) {
						minor = 1.6E+308;
					}
				}
			}
			if (GetLowerFlag() != 0) {
				logMin = start;
				range.Min = Math.Pow(10.0, logMin);
			}
			// The upper end snaps to the next mark of the same family as the major step.
			if (GetUpperFlag() != 0) {
				if (step == 1.6E+308) {
					logMax = LogCeiling125(logMax, 1E-06);
				} else if (step == 1.5E+308) {
					logMax = LogCeilingDigit(logMax, 1E-06);
				} else {
					logMax = start + Math.Ceiling((logMax - start) / step) * step;
				}
				range.Max = Math.Pow(10.0, logMax);
			}
			// Ticks come out in decades and are turned back into values.
			GenerateTicks(new LogTickGenerator(), logMin, logMax, start, step, minor);
			for (int i = 0; i < majorTicks.Length; i++) {
				majorTicks[i] = Math.Pow(10.0, majorTicks[i]);
			}
			for (int i = 0; i < minorTicks.Length; i++) {
				minorTicks[i] = Math.Pow(10.0, minorTicks[i]);
			}
		}

		private TickStep GetTimeStep(double span, int minorCount)
		{
			// Spans below the smallest row are treated as plain numbers. Spans above the largest
			// row are measured in 360-day years and scaled back to seconds.
			if (span < (double)timeSteps[0][0]) {
				return GetLinearStep(span, minorCount);
			}
			if (span > (double)timeSteps[timeSteps.Length - 1][0]) {
				double years = span / 360.0 / 86400.0;
				TickStep step = GetLinearStep(years, minorCount);
				step.Major = step.Major * 31104000.0;
				step.Minor = step.Minor * 31104000.0;
				return step;
			}
			for (int i = 0; i < timeSteps.Length; i++) {
				int[] row = timeSteps[i];
				if (span <= (double)row[0]) {
					int minor = row[0];
					// minorTarget works out to span / minorCount. The minor is the first filled
					// candidate above it, or else the major. Example: span 1000 with minorCount 5
					// picks the 1200 row and a target of 200, giving minor 300.
					double minorTarget = (double)minor / (double)minorCount * span / (double)row[0];
					for (int j = 1; j < row.Length; j++) {
						if (row[j] != 0 && minorTarget < (double)row[j]) {
							minor = row[j];
							break;
						}
					}
					return new TickStep(row[0], minor);
				}
			}
			return new TickStep(span, span);
		}

		private void AddTimeMargins(AxisRange range)
		{
			// A zero-width time range is widened by 60 seconds each way, and becomes 0..120 if
			// that would go below zero.
			if (range.Min == range.Max) {
				range.Max += 60.0;
				range.Min -= 60.0;
				if (range.Min < 0.0) {
					range.Min = 0.0;
					range.Max = 120.0;
				}
			}
			// Time margins default to none, so only explicitly set margins apply, and the lower
			// end stays at zero or above.
			double top = (topMargin == 1.7E+308) ? 0.0 : topMargin;
			double bottom = (bottomMargin == 1.7E+308) ? 0.0 : bottomMargin;
			if (top != 0.0 || bottom != 0.0) {
				if (top + bottom < 1.0) {
					double span = range.Max - range.Min;
					range.Max += span * top / (1.0 - top - bottom);
					range.Min -= span * bottom / (1.0 - top - bottom);
					range.Min = Math.Max(0.0, range.Min);
				}
			}
		}

		/// <summary>
		/// Returns an anchor on a calendar boundary at or before time, plus the unit by which
		/// ScaleTime may walk that anchor back. Year steps anchor on January 1. Month, hour and
		/// minute steps anchor on the coarser boundary when the span covers three steps and that
		/// coarser unit. Otherwise they anchor on the step's own boundary, with a unit of one
		/// month, hour or minute.
		/// </summary>
		private TimeTickStep GetTimeStart(double time, double step, double span)
		{
			CalendarTime calendar = new CalendarTime((long)ChartMath.g(time));
			int year = calendar.Year();
			int month = calendar.Month();
			int day = calendar.Day();
			int hour = calendar.Hour();
			int minute = calendar.Minute();
			calendar.Second();
			if (step >= 31104000.0) {
				return new TimeTickStep(new CalendarTime(year, 1, 1).ToTotalSeconds(), 31104000.0);
			}
			if (step >= 2592000.0) {
				if (span >= 3.0 * step && span >= 31104000.0) {
					return new TimeTickStep(new CalendarTime(year, 1, 1).ToTotalSeconds(), step);
				}
				return new TimeTickStep(new CalendarTime(year, month, 1).ToTotalSeconds(), 2592000.0);
			}
			if (step >= 86400.0) {
				return new TimeTickStep(new CalendarTime(year, month, day).ToTotalSeconds(), 86400.0);
			}
			if (step >= 3600.0) {
				if (span >= 3.0 * step && span >= 86400.0) {
					return new TimeTickStep(new CalendarTime(year, month, day).ToTotalSeconds(), step);
				}
				return new TimeTickStep(new CalendarTime(year, month, day, hour, 0, 0).ToTotalSeconds(), 3600.0);
			}
			if (step >= 60.0) {
				if (span >= 3.0 * step && span >= 3600.0) {
					return new TimeTickStep(new CalendarTime(year, month, day, hour, 0, 0).ToTotalSeconds(), step);
				}
				return new TimeTickStep(new CalendarTime(year, month, day, hour, minute, 0).ToTotalSeconds(), 60.0);
			}
			if (step > 1.0) {
				return new TimeTickStep(new CalendarTime(year, month, day, hour, minute, 0).ToTotalSeconds(), step);
			}
			return new TimeTickStep(Math.Floor(time), step);
		}

		private void ScaleTime(AxisRange range, int count, int minorCount)
		{
			double span = range.Max - range.Min;
			TickStep tickStep = GetTimeStep(span / (double)count, minorCount);
			double major = tickStep.Major;
			double minor = tickStep.Minor;
			// Some steps are widened to calendar units over long spans. A 180-day step becomes a
			// 360-day year over 1080 days or more, 10- and 15-day steps become 30-day months over
			// 90 days, and 12 hours becomes a day over two days.
			if (major == 15552000.0 && span >= 93312000.0) {
				major = 31104000.0;
			} else if (major == 864000.0 && span >= 7776000.0) {
				major = 2592000.0;
			} else if (major == 1296000.0 && span >= 7776000.0) {
				major = 2592000.0;
			} else if (major == 43200.0 && span >= 172800.0) {
				major = 86400.0;
			} else if (major <= 0.0) {
				major = range.Max - range.Min;
			}
			// minStep is enforced as in ScaleLinear, but with time steps.
			if (major < minStep) {
				major = GetTimeStep(minStep, 1).Major;
				minor = major;
			} else if (minor < minStep) {
				if (ChartMath.d(major, minStep, 0.0001)) {
					minor = minStep;
				} else {
					minor = GetTimeStep(minStep, 1).Major;
					if (!ChartMath.d(major, minor, 0.0001)) {
						minor = major;
					}
				}
			}
			TimeTickStep timeStart = GetTimeStart(range.Min, major, span);
			double start = timeStart.Start;
			double unit = timeStart.Unit;
			double next;
			// Start moves forward to the last tick at or below min.
			while ((next = DateTimeUtil.AddTimeSpan(start, major)) <= range.Min) {
				start = next;
			}
			// The lower end snaps when its flag is 1, or when the flag is unset and a nonzero
			// bottom margin was set explicitly.
			if (GetLowerFlag() == 1 || (GetLowerFlag() == -1 && bottomMargin != 0.0 && bottomMargin != 1.7E+308)) {
				range.Min = start;
			}
			// Start then walks back one unit at a time while a tick from the earlier point still
			// reaches min. This gives the earliest unit-aligned start whose next major tick is at
			// or beyond min.
			if (start != range.Min && major > unit) {
				double earlier = DateTimeUtil.AddTimeSpan(start, 0.0 - unit);
				while (DateTimeUtil.AddTimeSpan(earlier, major) >= range.Min) {
					start = earlier;
					earlier = DateTimeUtil.AddTimeSpan(earlier, 0.0 - unit);
				}
			}
			if (GetUpperFlag() == 1 || (GetUpperFlag() == -1 && topMargin != 0.0 && topMargin != 1.7E+308)) {
				double end = start;
				// The upper end grows tick by tick from start until it reaches max.
				while (end < range.Max) {
					end = DateTimeUtil.AddTimeSpan(end, major);
				}
				range.Max = end;
			}
			GenerateTicks(new DateTickGenerator(), range.Min, range.Max, start, major, minor);
		}

		private void GenerateTicks(TickGenerator generator, double min, double max, double start, double step, double minorStep)
		{
			generator.TryGenerate(min, max, start, step, minorStep);
			// If there are fewer than two majors and no minors, the two ends become the only
			// majors.
			if (generator.GetMajorTicks().Length < 2 && generator.GetMinorTicks().Length < 1) {
				majorTicks = new double[2]
				{
					min,
					max
				};
			} else {
				majorTicks = generator.GetMajorTicks();
			}
			minorTicks = generator.GetMinorTicks();
		}

		internal void SetMargins(double top, double bottom, double affinity)
		{
			double oldTop = topMargin;
			double oldBottom = bottomMargin;
			// 1.7E+308 leaves a margin unchanged, and negative margins become 0. If the margins in
			// effect would reach 1 together, both revert to their previous values.
			if (top != 1.7E+308) {
				topMargin = Math.Max(top, 0.0);
			}
			if (bottom != 1.7E+308) {
				bottomMargin = Math.Max(bottom, 0.0);
			}
			if (((topMargin == 1.7E+308) ? 0.0 : topMargin) + ((bottomMargin == 1.7E+308) ? 0.0 : bottomMargin) >= 1.0) {
				topMargin = oldTop;
				bottomMargin = oldBottom;
			}
			if (affinity != 1.7E+308) {
				zeroAffinity = ChartMath.c(0.0, affinity, 1.0);
			}
		}

		internal void SetOverrides(bool lower, bool upper)
		{
			lowerOverride = (lower ? 1 : 0);
			upperOverride = (upper ? 1 : 0);
		}

		internal void SetDefaults(bool lower, bool upper)
		{
			lowerDefault = (lower ? 1 : 0);
			upperDefault = (upper ? 1 : 0);
		}

		private int GetLowerFlag()
		{
			return (lowerOverride == -1) ? lowerDefault : lowerOverride;
		}

		private int GetUpperFlag()
		{
			return (upperOverride == -1) ? upperDefault : upperOverride;
		}

		internal bool GetFlag(bool lower, bool defaultValue)
		{
			// Returns the stored flag as a bool when it is set, and defaultValue otherwise.
			int flag = lower ? GetLowerFlag() : GetUpperFlag();
			if (flag != -1) {
				return flag == 1;
			}
			return defaultValue;
		}

		internal void SetMinStep(double step)
		{
			minStep = step;
		}

		internal void SetAxisMode(int mode)
		{
			axisMode = mode;
		}

		internal void SetMarginDefaults(double top, double bottom, double affinity)
		{
			defaultTopMargin = top;
			defaultBottomMargin = bottom;
			defaultZeroAffinity = affinity;
		}

		internal int GetAxisMode()
		{
			return axisMode;
		}

		internal AxisRange ComputeRange(double min, double max, int count, int minorCount)
		{
			AxisRange range = new AxisRange(min, max);
			// At least one major and one minor step are required.
			count = Math.Max(1, count);
			minorCount = Math.Max(1, minorCount);
			// In mode 3, a range spanning zero keeps the end of larger magnitude. The other end
			// moves to the same sign at 1/10000 of it, since logarithms need a single sign.
			// Example: -50..2 becomes -50..-0.005.
			if (3 == axisMode && ((range.Min < 0.0 && range.Max >= 0.0) || (range.Max < 0.0 && range.Min >= 0.0))) {
				if (Math.Abs(range.Min) > Math.Abs(range.Max)) {
					range.Max = range.Min / 10000.0;
				} else {
					range.Min = range.Max / 10000.0;
				}
			}
			// Mode 2 clamps both ends to zero or above.
			if (2 == axisMode) {
				range.Min = Math.Max(0.0, range.Min);
				range.Max = Math.Max(0.0, range.Max);
			}
			// An all-negative mode 3 range is scaled as its positive mirror, and both the range
			// and the ticks are negated back afterwards.
			bool negated = 3 == axisMode && range.Min < 0.0 && range.Max < 0.0;
			if (negated) {
				range.Min = 0.0 - range.Min;
				range.Max = 0.0 - range.Max;
			}
			// Reversed ends are scaled in ascending order and swapped back at the end; the tick
			// arrays stay ascending.
			bool reversed = range.Max < range.Min;
			double temp;
			if (reversed) {
				temp = range.Max;
				range.Max = range.Min;
				range.Min = temp;
			}
			switch (axisMode) {
			case 2:
				AddTimeMargins(range);
				ScaleTime(range, count, minorCount);
				break;
			case 3:
				AddLogMargins(range);
				ScaleLog(range, count, minorCount);
				break;
			default:
				AddLinearMargins(range);
				ScaleLinear(range, count, minorCount);
				break;
			}
			if (reversed) {
				double swap = range.Max;
				range.Max = range.Min;
				range.Min = swap;
			}
			if (negated) {
				range.Min = 0.0 - range.Min;
				range.Max = 0.0 - range.Max;
				for (int i = 0; i < ((majorTicks == null) ? 0 : majorTicks.Length); i++) {
					majorTicks[i] = 0.0 - majorTicks[i];
				}
				for (int j = 0; j < ((minorTicks == null) ? 0 : minorTicks.Length); j++) {
					minorTicks[j] = 0.0 - minorTicks[j];
				}
			}
			return range;
		}

		internal double[] GetMajorTicks()
		{
			return majorTicks;
		}

		internal double[] GetMinorTicks()
		{
			return minorTicks;
		}

		private class TickStep
		{
			internal double Major;

			internal double Minor;

			internal TickStep(double major, double minor)
			{
				Major = major;
				Minor = minor;
			}
		}

		/// <summary>
		/// Start is a calendar-aligned candidate for the first tick, and Unit is the step ScaleTime
		/// uses to walk it back.
		/// </summary>
		private class TimeTickStep
		{
			internal double Start;

			internal double Unit;

			internal TimeTickStep(double start, double unit)
			{
				Start = start;
				Unit = unit;
			}
		}

		/// <summary>
		/// The margin and scale methods change it in place, and ComputeRange returns it.
		/// </summary>
		internal class AxisRange
		{
			internal double Min;

			internal double Max;

			internal AxisRange(double min, double max)
			{
				Min = min;
				Max = max;
			}
		}
	}
}
