/*
 * Steps and aligns times for date axes, where a time is a count of seconds. AddTimeSpan adds short
 * spans as plain seconds. Long spans are split into years, 30-day months, days, hours, minutes and
 * seconds and applied through CalendarTime, so month and year ticks land on calendar boundaries.
 * TruncateTime snaps a time down to the boundary that a step calls for.
 */
using ChartDirector.Internal;
using System;
using ChartDirector;
namespace ChartDirector.Internal
{
	internal class DateTimeUtil
	{
		internal static double AddTimeSpan(double time, double span)
		{
			// Spans under 30 days in magnitude use plain arithmetic, rounded to 1/10000 of a
			// second.
			if (span < 2592000.0 && span > -2592000.0) {
				return Math.Round((time + span) * 10000.0) / 10000.0;
			}
			long remaining = (long)ChartMath.g(span);
			bool forward = remaining >= 0;
			if (!forward) {
				remaining = -remaining;
			}
			int seconds = (int)(remaining % 60);
			remaining /= 60;
			int minutes = (int)(remaining % 60);
			remaining /= 60;
			int hours = (int)(remaining % 24);
			remaining /= 24;
			// Example: 5184000 seconds is 60 days, so days comes out as 0 and months as 2.
			int days = (int)(remaining % 30);
			remaining /= 30;
			int months = (int)(remaining % 12);
			int years = (int)(remaining / 12);
			CalendarTime calendar = new CalendarTime((long)ChartMath.g(time));
			if (forward) {
				calendar.Add(years, months, days, hours, minutes, seconds);
			} else {
				calendar.Subtract(years, months, days, hours, minutes, seconds);
			}
			return calendar.ToTotalSeconds();
		}

		internal static double TruncateTime(double time, double step)
		{
			long seconds = (long)time;
			long interval = Math.Abs((long)step);
			if (interval == 0L) {
				return time;
			}
			// Steps up to one day floor to a multiple of the step. Example: step 3600 and time
			// 100000 give 100000 - 2800 = 97200.
			if (interval <= 86400L) {
				return (double)(seconds - seconds % interval);
			}
			// Only whole multiples of 30 days snap to the first of the month, or to January 1 when
			// they are whole multiples of 12 months.
			if (interval < 2592000L || interval % 2592000L != 0L) {
				return (double)(seconds - seconds % 86400L);
			}
			CalendarTime calendar = new CalendarTime(seconds);
			long months = interval / 2592000L;
			return new CalendarTime(calendar.Year(), ((months >= 12L && months % 12L == 0L) ? 1 : calendar.Month()), 1).ToTotalSeconds();
		}
	}
}
