/*
 * Tick stepping in log10 space. Plain steps add whole decades, and two marker step values walk the
 * marks inside each decade instead.
 */
using System;
namespace ChartDirector.Internal
{
	internal class LogTickGenerator : TickGenerator
	{
		internal static readonly double LogOf2 = Math.Log10(2.0);

		internal static readonly double LogOf5 = Math.Log10(5.0);

		internal override double NextTick(double value, double step)
		{
			// 1.6E+308 walks 1, 2 and 5 in each decade. The 0.0001 slack stops a value already on
			// a mark from returning that same mark.
			if (step == 1.6E+308) {
				double fraction = value - Math.Floor(value);
				if (fraction < LogOf2 - 0.0001) {
					return LogOf2 + Math.Floor(value);
				}
				if (fraction < LogOf5 - 0.0001) {
					return LogOf5 + Math.Floor(value);
				}
				return Math.Ceiling(value);
			}
			if (step == 1.5E+308) {
				// 1.5E+308 walks the digits 1 to 9: from log10(3) the next mark is log10(4), and
				// after 9 comes the next whole decade.
				int digit = (int)Math.Round(Math.Pow(10.0, value - Math.Floor(value))) + 1;
				if (digit < 10) {
					return Math.Log10(digit) + Math.Floor(value);
				}
				return Math.Ceiling(value);
			}
			return value + step;
		}

		internal override double AlignFirstTick(double min, double max, double start, double step)
		{
			if (step != 1.6E+308 && step != 1.5E+308) {
				return start - Math.Ceiling((start - min) / step) * step;
			}
			return Math.Floor(min);
		}
	}
}
