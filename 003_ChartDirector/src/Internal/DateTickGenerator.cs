/*
 * Date tick stepping through the calendar-aware AddTimeSpan. The first tick is found by stepping
 * back one span at a time until it is at or below min.
 */
namespace ChartDirector.Internal
{
	internal class DateTickGenerator : TickGenerator
	{
		internal override double NextTick(double value, double step)
		{
			return DateTimeUtil.AddTimeSpan(value, step);
		}

		internal override double AlignFirstTick(double min, double max, double start, double step)
		{
			while (start > min) {
				start = DateTimeUtil.AddTimeSpan(start, 0.0 - step);
			}
			return start;
		}
	}
}
