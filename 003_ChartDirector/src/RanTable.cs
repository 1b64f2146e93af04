/*
 * Holds a fixed grid of double columns, all the same length, filled by generators that share one
 * seeded RandomSource. setCol fills uniform noise or a bounded random walk, setHLOCCols fills four
 * adjacent columns as high, low, open and close bars, and setDateCol fills a date column by plain
 * addition or by calendar stepping. All generators draw from the same source in turn, so the
 * values a column gets depend on which columns were filled before it and in what order. selectDate
 * later trims every column to one date window, and getCol hands out the column arrays themselves.
 */
using System;
using ChartDirector.Internal;

namespace ChartDirector
{
//
// This class is DEPRECATED. It may be removed in future releases. New applications should use FinanceSimulator
// class instead.
//
/// <summary>
/// <para>This class is DEPRECATED.</para>
/// 
/// <para>It may be removed in future releases. New applications should use FinanceSimulator class
/// instead.</para>
/// 
/// <para>RanTable is the base class for table-based synthetic databases.</para>
/// 
/// <para>RanTable is a two dimensional table with columns number and row number starting from zero.</para>
/// 
/// <para>The columns are in typical numeric data series, while the rows are in typical time series.</para>
/// 
/// <para>Each column can be populated independently using the setCol, setHLOCCols, setDateCol methods. The
/// various Series database methods in the Chart Director API can then be used to access the
/// table data format.</para>
/// </summary>
public class RanTable
{
	/// <summary>
	/// <para>Constructs a RanTable object.</para>
	///
	/// <para>RanTable internally uses a random number generator initialized with the given seed, so the
	/// same seed always produces the same data.</para>
	/// </summary>
	/// <param name="seed">The seed value of the random number generator.</param>
	/// <param name="noOfCols">The number of columns in the table.</param>
	/// <param name="noOfRows">The number of rows in the table.</param>
	public RanTable(int seed, int noOfCols, int noOfRows)
	{
		// Negative sizes become zero. With zero rows every generator below runs no iterations and
		// getCol returns empty arrays.
		noOfCols = Math.Max(0, noOfCols);
		noOfRows = Math.Max(0, noOfRows);
		_rng = new RandomSource(seed);
		// The outer array is never resized. Only selectDate swaps inner arrays, and it cuts all of
		// them alike, so columns stay equal in length.
		_table = new double[noOfCols][];
		for (int c = 0; c < noOfCols; ++c)
			_table[c] = new double[noOfRows];
	}

	//
	// Selects the data to preserve by a date range. This is a common operation when using RanTable
	// to generate a dynamic data series that depends on previous data in the series.
	//
	// @param colNo the column number for the date column
	// @param minDate the starting date of the date range to preserve - in Chart Director chart time
	//		format.
	// @param maxDate the ending date of the date range to preserve - in Chart Director chart time
	//		format.
	// @return the number of rows in the table after the selection
	//
	/// <summary>
	/// <para>Selects the data to preserve by a date range.</para>
	/// 
	/// <para>This is a common operation when using RanTable to generate a dynamic data series that
	/// depends on previous data in the series.</para>
	/// </summary>
	/// <param name="colNo">The column number for the date column</param>
	/// <param name="minDate">
	/// The starting date of the date range to preserve - in Chart Director chart time format.
	/// </param>
	/// <param name="maxDate">
	/// The ending date of the date range to preserve - in Chart Director chart time format.
	/// </param>
	/// <returns>The number of rows in the table after the selection</returns>
	public virtual int selectDate(int colNo, double minDate, double maxDate)
	{
		// Locate the data points within the range
		int i = Array.BinarySearch(_table[colNo], minDate);
		// The date column must be sorted ascending for BinarySearch. A miss returns the complement
		// of the insertion point, so ~i is the first row dated above minDate, while a hit keeps
		// the matching row. With duplicate dates BinarySearch may return any of the equal rows.
		if (i < 0)
			i = ~i;
		int j = Array.BinarySearch(_table[colNo], maxDate);
		// On a miss, ~j - 1 is the last row dated before maxDate, or -1 if there is none. Example: dates
		// 10, 20, 30, 40 with minDate 15 and maxDate 35 give i = 1 and j = 2, so rows 20 and 30
		// are kept and 2 is returned.
		if (j < 0)
			j = ~j - 1;

		// The result data set
		int noOfRow = j - i + 1;
		// Every column, not just the date column, is cut to the same rows so rows stay aligned.
		// Each column is replaced by a new array, so arrays returned earlier by getCol keep the
		// old, untrimmed data.
		for (int c = 0; c < _table.Length; ++c)
		{
			// Select the data for the column
			double[] src = _table[c];
			double[] dest = new double[noOfRow];
			Array.Copy(src, i, dest, 0, noOfRow);
			_table[c] = dest;
		}

		return noOfRow;
	}

	//
	// Selects the data to preserve by a date range. This is a common operation when using RanTable
	// to generate a dynamic data series that depends on previous data in the series.
	//
	// @param colNo the column number for the date column
	// @param minDate the starting date of the date range to preserve - in .Net format.
	// @param maxDate the ending date of the date range to preserve - in .Net format.
	// @return the number of rows in the table after the selection
	//
	/// <summary>
	/// <para>Selects the data to preserve by a date range.</para>
	/// 
	/// <para>This is a common operation when using RanTable to generate a dynamic data series that
	/// depends on previous data in the series.</para>
	/// </summary>
	/// <param name="colNo">The column number for the date column</param>
	/// <param name="minDate">
	/// The starting date of the date range to preserve - in .Net DateTime format.
	/// </param>
	/// <param name="maxDate">
	/// The ending date of the date range to preserve - in .Net DateTime format.
	/// </param>
	/// <returns>The number of rows in the table after the selection</returns>
	public virtual int selectDate(int colNo, DateTime minDate, DateTime maxDate)
	{
		// Both bounds go through Chart.CTime so they compare against chart-time seconds, the unit
		// setDateCol writes.
		return selectDate(colNo, Chart.CTime(minDate), Chart.CTime(maxDate));
	}

	//
	// Populates a column in the table with an uniform distribution random number.
	//
	// @param colNo the column number. It must be betwee 0 and the number of columns in the RanData table
	//		minus 1.
	// @param minValue the minimum value of the randon number.
	// @param maxValue the maximum value of the random number.
	//
	/// <summary>
	/// <para>Populates a column in the table with an uniform distribution random number.</para>
	/// </summary>
	/// <param name="colNo">
	/// The column number. It must be betwee 0 and the number of columns in the RanData table minus 1.
	/// </param>
	/// <param name="minValue">The minimum value of the randon number.</param>
	/// <param name="maxValue">The maximum value of the random number.</param>
	public virtual void setCol(int colNo, double minValue, double maxValue)
	{
		// An out-of-range column number is ignored without error, as in every other setter here.
		if (colNo < 0 || colNo >= _table.Length)
			return;

		// Swapping keeps the draw width maxValue - minValue non-negative, so the bounds may be
		// given in either order.
		if (minValue > maxValue)
		{
			double t = minValue;
			minValue = maxValue;
			maxValue = t;
		}

		double[] col = _table[colNo];
		// Each cell is an independent draw scaled by the width and offset by minValue; no cell
		// depends on its neighbour.
		for (int i = 0; i < col.Length; ++i)
			col[i] = _rng.NextScaled(maxValue - minValue) + minValue;
	}

	//
	// Populates a column in the table with a curve starting from <i>startValue</i>, and each successive
	// data point being the previous point plus a delta value chosen from uniform distribution with
	// specified lower and upper limits.
	//
	// @param colNo the column number. It must be betwee 0 and the number of columns in the RanData
	//		table minus 1.
	// @param startValue the start value for the curve
	// @param minDelta the minimum delta between two consecutive data points
	// @param maxDelta the maximum delta between two consecutive data points
	// @param lowerLimit the lower limit for the resulting data series
	// @param upperLimit the upper limit for the resulting data series
	//
	/// <summary>
	/// <para>Populates a column in the table with a curve starting from startValue, and each successive
	/// data point being the previous point plus a delta value chosen from uniform distribution with
	/// the specified lower and upper limits.</para>
	/// </summary>
	/// <param name="colNo">
	/// The column number. It must be betwee 0 and the number of columns in the RanData table minus 1.
	/// </param>
	/// <param name="startValue">The start value for the curve.</param>
	/// <param name="minDelta">The minimum delta between two consecutive data points.</param>
	/// <param name="maxDelta">The maximum delta between two consecutive data points.</param>
	/// <param name="lowerLimit">The lower limit for the resulting data series.</param>
	/// <param name="upperLimit">The upper limit for the resulting data series.</param>
	public virtual void setCol(int colNo, double startValue, double minDelta, double maxDelta,
		double lowerLimit, double upperLimit)
	{
		if (colNo < 0 || colNo >= _table.Length)
			return;

		// The delta bounds are put in order so nextWithin always receives minDelta <= maxDelta.
		if (minDelta > maxDelta)
		{
			double t = minDelta;
			minDelta = maxDelta;
			maxDelta = t;
		}

		double[] col = _table[colNo];
		// The first row holds startValue exactly, even if it lies outside the limits. Each later
		// row is nextWithin applied to the row before, so the column is a random walk clamped to
		// [lowerLimit, upperLimit].
		for (int i = 0; i < col.Length; ++i)
		{
			col[i] = startValue;
			startValue = nextWithin(startValue, minDelta, maxDelta, lowerLimit, upperLimit);
		}
	}

	//
	// Populates a column in the table with a curve starting from <i>startValue</i>, and each successive
	// data point being the previous point plus a delta value chosen from uniform distribution with
	// specified lower limit. The upper limit is unbounded.
	//
	// @param colNo the column number. It must be betwee 0 and the number of columns in the RanData table
	//		minus 1.
	// @param startValue the start value for the curve
	// @param minDelta the minimum delta between two consecutive data points
	// @param maxDelta the maximum delta between two consecutive data points
	// @param lowerLimit the lower limit for the resulting data series
	//
	/// <summary>
	/// <para>Populates a column in the table with a curve starting from startValue, and each successive
	/// data point being the previous point plus a delta value chosen from uniform distribution with
	/// specified lower limit. The upper limit is unbounded.</para>
	/// </summary>
	/// <param name="colNo">
	/// The column number. It must be betwee 0 and the number of columns in the RanData table minus 1.
	/// </param>
	/// <param name="startValue">The start value for the curve.</param>
	/// <param name="minDelta">The minimum delta between two consecutive data points.</param>
	/// <param name="maxDelta">The maximum delta between two consecutive data points.</param>
	/// <param name="lowerLimit">The lower limit for the resulting data series.</param>
	public virtual void setCol(int colNo, double startValue, double minDelta, double maxDelta, double lowerLimit)
	{
		// 1e308 is close to the largest double, so in practice the walk has no upper bound.
		setCol(colNo, startValue, minDelta, maxDelta, lowerLimit, 1e308);
	}

	//
	// Populates a column in the table with a curve starting from <i>startValue</i>, and each successive
	// data point being the previous point plus a delta value chosen from uniform distribution with
	// no limits.
	//
	// @param colNo the column number. It must be betwee 0 and the number of columns in the RanData table
	//		minus 1.
	// @param startValue the start value for the curve
	// @param minDelta the minimum delta between two consecutive data points
	// @param maxDelta the maximum delta between two consecutive data points
	//
	/// <summary>
	/// <para>Populates a column in the table with a curve starting from startValue, and each successive
	/// data point being the previous point plus a delta value chosen from uniform distribution with
	/// no limits.</para>
	/// </summary>
	/// <param name="colNo">
	/// The column number. It must be betwee 0 and the number of columns in the RanData table minus 1.
	/// </param>
	/// <param name="startValue">The start value for the curve.</param>
	/// <param name="minDelta">The minimum delta between two consecutive data points.</param>
	/// <param name="maxDelta">The maximum delta between two consecutive data points.</param>
	public virtual void setCol(int colNo, double startValue, double minDelta, double maxDelta)
	{
		// -1e308 and 1e308 leave both sides of the walk effectively open.
		setCol(colNo, startValue, minDelta, maxDelta, -1e308, 1e308);
	}

	//
	// DEPRECATED. Just for backward compatibility.
	//
	public virtual void setCol2(int colNo, double startValue, double minDelta, double maxDelta,
		double lowerLimit, double upperLimit)
	{
		setCol(colNo, startValue, minDelta, maxDelta, lowerLimit, upperLimit);
	}

	///
	/// <summary>
	/// DEPRECATED. Just for backward compatibility.
	/// </summary>
	///
	public virtual void setCol2(int colNo, double startValue, double minDelta, double maxDelta, double lowerLimit)
	{
		setCol(colNo, startValue, minDelta, maxDelta, lowerLimit);
	}

	///
	/// <summary>
	/// DEPRECATED. Just for backward compatibility.
	/// </summary>
	///
	public virtual void setCol2(int colNo, double startValue, double minDelta, double maxDelta)
	{
		setCol(colNo, startValue, minDelta, maxDelta);
	}

	//
	// Populates a time/date column in the table with equally spaced time/date.
	//
	// @param i the column number. It must be betwee 0 and the number of columns in the RanData table
	//		minus 1.
	// @param startTime the first date/time in the series
	// @param tickInc the time/date interval in seconds
	// @param weekDayOnly true to skip sunday and saturday
	//
	/// <summary>
	/// <para>Populates a time/date column in the table with equally spaced time/date.</para>
	/// </summary>
	/// <param name="i">
	/// The column number. It must be betwee 0 and the number of columns in the RanData table minus 1.
	/// </param>
	/// <param name="startTime">The first date/time in the series.</param>
	/// <param name="tickInc">The time/date interval in seconds.</param>
	/// <param name="weekDayOnly">It is a bool. True to skip sunday and saturday.</param>
	public virtual void setDateCol(int i, double startTime, double tickInc, bool weekDayOnly)
	{
		if (i < 0 || i >= _table.Length)
			return;

		double[] col = _table[i];
		// The calendar path runs for steps of 2592000 seconds or more, or whenever weekends must
		// be skipped. Other steps use plain addition below, which cannot skip days.
		if (tickInc >= 2592000 || weekDayOnly)
		{
			// use slower generic algorithm to handle month
			long abs = (long)ChartMath.g(tickInc);
			// The step is split into seconds, minutes, hours, 30-day days, months and years and
			// handed to CalendarTime unit by unit. Example: 2592000 gives 0 s, 0 min, 0 h, 0 days,
			// 1 month and 0 years, so each step is one calendar month, not a fixed count of
			// seconds. A negative step is split on its magnitude and later subtracted.
			bool positive = abs >= 0;
			if (!positive)
				abs = - abs;

			int baseSecond = (int)(abs % 60);
			abs /= 60;
			int baseMinute = (int)(abs % 60);
			abs /= 60;
			int baseHour = (int)(abs % 24);
			abs /= 24;
			// Days wrap at 30 into months, so 60 days of step becomes 2 months, not 60 days.
			int baseDay = (int)(abs % 30);
			abs /= 30;
			int baseMonth = (int)(abs % 12);
			int baseYear = (int)(abs / 12);
			bool wholeWeeks = (baseYear == 0) && (baseMonth == 0) && (baseDay % 7 == 0) && (baseHour == 0) && (baseMinute == 0) && (baseSecond == 0);

			CalendarTime cnv = new CalendarTime((long)ChartMath.g(startTime));
			for (int j = 0; j < col.Length; j++)
			{
				// The current time is stored before stepping, so the first row is startTime itself
				// even when it falls on a weekend.
				col[j] = cnv.ToTotalSeconds();
				// The do-while always steps at least once. It keeps stepping while weekDayOnly is
				// set and the result is day 0 or 6, the Sunday and Saturday the parameter skips.
				// With 86400 and weekDayOnly, a Friday is followed by Saturday, then Sunday, then
				// the stored Monday. A step of whole weeks, which keeps the day of the week, is followed
				// by one-day steps.
				bool dayStep = false;
				do
				{
					if (dayStep)
					{
						if (positive)
							cnv.Add(0, 0, 1, 0, 0, 0);
						else
							cnv.Subtract(0, 0, 1, 0, 0, 0);
					}
					else if (positive)
						cnv.Add(baseYear, baseMonth, baseDay, baseHour, baseMinute, baseSecond);
					else
						cnv.Subtract(baseYear, baseMonth, baseDay, baseHour, baseMinute, baseSecond);
					dayStep = wholeWeeks;
				}
				while(weekDayOnly && (cnv.DayOfWeek() == 0 || cnv.DayOfWeek() == 6));
			}
		}
		else
		{
			// Just add the tick increment
			for (int j = 0; j < col.Length; ++j)
			{
				// Fast path: each row is the previous one plus tickInc, with no calendar handling.
				col[j] = startTime;
				startTime += tickInc;
			}
		}
	}

	//
	// Populates a time/date column in the table with equally spaced time/date.
	//
	// @param i the column number. It must be betwee 0 and the number of columns in the RanData table
	//		minus 1.
	// @param startTime the first date/time in the series
	// @param tickInc the time/date interval in seconds
	//
	/// <summary>
	/// <para>Populates a time/date column in the table with equally spaced time/date.</para>
	/// </summary>
	/// <param name="i">
	/// The column number. It must be betwee 0 and the number of columns in the RanData table minus 1.
	/// </param>
	/// <param name="startTime">The first date/time in the series.</param>
	/// <param name="tickInc">The time/date interval in seconds.</param>
	public virtual void setDateCol(int i, double startTime, double tickInc)
	{
		setDateCol(i, startTime, tickInc, false);
	}

	//
	// Populates a time/date column in the table with equally spaced time/date.
	//
	// @param i the column number. It must be betwee 0 and the number of columns in the RanData table
	//		minus 1.
	// @param startTime the first date/time in the series
	// @param tickInc the time/date interval in seconds
	// @param weekDayOnly true to skip sunday and saturday
	//
	/// <summary>
	/// <para>Populates a time/date column in the table with equally spaced time/date.</para>
	/// </summary>
	/// <param name="i">
	/// The column number. It must be betwee 0 and the number of columns in the RanData table minus 1.
	/// </param>
	/// <param name="startTime">The first date/time in the series.</param>
	/// <param name="tickInc">The time/date interval in seconds.</param>
	/// <param name="weekDayOnly">It is a bool. True to skip sunday and saturday.</param>
	public virtual void setDateCol(int i, DateTime startTime, double tickInc, bool weekDayOnly)
	{
		// The DateTime start is converted with Chart.CTime, so the column holds the chart-time
		// seconds that selectDate compares against.
		setDateCol(i, Chart.CTime(startTime), tickInc, weekDayOnly);
	}

	//
	// Populates a time/date column in the table with equally spaced time/date.
	//
	// @param i the column number. It must be betwee 0 and the number of columns in the RanData table
	//		minus 1.
	// @param startTime the first date/time in the series
	// @param tickInc the time/date interval in seconds
	//
	/// <summary>
	/// <para>Populates a time/date column in the table with equally spaced time/date.</para>
	/// </summary>
	/// <param name="i">
	/// The column number. It must be betwee 0 and the number of columns in the RanData table minus 1.
	/// </param>
	/// <param name="startTime">The first date/time in the series.</param>
	/// <param name="tickInc">The time/date interval in seconds.</param>
	public virtual void setDateCol(int i, DateTime startTime, double tickInc)
	{
		setDateCol(i, startTime, tickInc, false);
	}

	//
	// Populates four columns in the table to represent 1-day period HLOC time series (i.e. securities
	// price or values). The HLOC time series are also typical of 1-day or 1-hour or other time periods
	// from typical stock market. To make it a one day period HLOC dataset, you can use setDateCol to
	// create a time/date series in the time column.
	//
	// @param i the column number for the High. The Low, Open and Close columns are considered to be
	//		the next three columns after the High column (ie. High column number + 1,
	//		High column number + 2, High column number + 3). So the column number must be betwee 0
	//		and the number of columns in the RanData table minus 4.
	// @param startValue the start value for the series.
	// @param minDelta the minimum delta between two consecutive open values.
	// @param maxDelta the maixmum delta between two consecutive open values.
	// @param lowerLimit the lower limit for the resulting data series.
	// @param upperLimit the upper limit for the resulting data series.
	//
	/// <summary>
	/// <para>Populates four columns in the table to represent 1-day period HLOC time series (i.e.
	/// securities price or values). The HLOC time series are also typical of 1-day or 1-hour or other
	/// time periods from typical stock market. To make it a one day period HLOC dataset, you can use
	/// setDateCol to create a time/date series in the time column.</para>
	/// </summary>
	/// <param name="i">
	/// The column number for the High. The Low, Open and Close columns are considered to be the next
	/// three columns after the High column (ie. High column number + 1, High column number + 2, High
	/// column number + 3). So the column number must be betwee 0 and the number of columns in the
	/// RanData table minus 4.
	/// </param>
	/// <param name="startValue">The start value for the series.</param>
	/// <param name="minDelta">The minimum delta between two consecutive open values.</param>
	/// <param name="maxDelta">The maixmum delta between two consecutive open values.</param>
	/// <param name="lowerLimit">The lower limit for the resulting data series.</param>
	/// <param name="upperLimit">The upper limit for the resulting data series.</param>
	public virtual void setHLOCCols(int i, double startValue, double minDelta, double maxDelta,
		double lowerLimit, double upperLimit)
	{
		// Columns i to i + 3 must all exist, hence the bound of length - 4; otherwise nothing is
		// written.
		if (i < 0 || i > _table.Length - 4)
			return;

		if (minDelta > maxDelta)
		{
			double t = minDelta;
			minDelta = maxDelta;
			maxDelta = t;
		}

		// For each row, open is the running value and close is one walk step from open. The next
		// row's open is one more step from close, so a gap can appear between one bar's close and
		// the next bar's open. With minDelta <= 0 <= maxDelta, high steps up from the larger of
		// open and close by a delta between 0 and maxDelta, and low steps down from the smaller by
		// a delta between minDelta and 0.
		for (int row = 0; row < _table[i].Length; ++row)
		{
			// Row 0's open is startValue unrounded; every value computed after it passes through
			// roundToMagnitude.
			_table[i + 2][row] = startValue;
			startValue = roundToMagnitude(nextWithin(startValue, minDelta, maxDelta,
				lowerLimit, upperLimit));
			_table[i + 3][row] = startValue;
			startValue = roundToMagnitude(nextWithin(startValue, minDelta, maxDelta,
				lowerLimit, upperLimit));

			// Example: open 1000 and close 1005.3 put high at 1005.3 plus up to maxDelta, say
			// 1012.7, which rounds to 1013 because it is at least 200.
			_table[i][row] = roundToMagnitude(nextWithin(Math.Max(_table[i + 2][row], _table[i + 3][row]),
				0, maxDelta, lowerLimit, upperLimit));
			_table[i + 1][row] = roundToMagnitude(nextWithin(Math.Min(_table[i + 2][row], _table[i + 3][row]),
				minDelta, 0, lowerLimit, upperLimit));
		}
	}

	//
	// Helper method for setHLOCCols to truncate the number of decimal digits for high time series
	// simulation.
	//
	// @param value value to round
	//
	private double roundToMagnitude(double value)
	{
		// Larger values get coarser rounding: 200 and above to whole numbers, 20 and above to one
		// decimal, 2 and above to two decimals, and smaller or negative values are left as they
		// are. Math.Round sends midpoints to the even digit, so 20.25 becomes 20.2.
		if (value >= 200)
			return Math.Round(value);
		else if (value >= 20)
			return Math.Round(value, 1);
		else if (value >= 2)
			return Math.Round(value, 2);
		else
			return value;
	}

	//
	// Populates four columns in the table to represent 1-day period HLOC time series (i.e. securities
	// price or values). The HLOC time series are also typical of 1-day or 1-hour or other time periods
	// from typical stock market. To make it a one day period HLOC dataset, you can use setDateCol to
	// create a time/date series in the time column.
	//
	// @param i the column number for the High. The Low, Open and Close columns are considered to be
	//		the next three columns after the High column (ie. High column number + 1, High column number
	// 		+ 2, High column number + 3). So the column number must be betwee 0 and the number of columns
	//		in the RanData table minus 4.
	// @param startValue the start value for the series.
	// @param minDelta the minimum delta between two consecutive open values.
	// @param maxDelta the maixmum delta between two consecutive open values.
	// @param lowerLimit the lower limit for the resulting data series.
	//
	/// <summary>
	/// <para>Populates four columns in the table to represent 1-day period HLOC time series (i.e.
	/// securities price or values). The HLOC time series are also typical of 1-day or 1-hour or other
	/// time periods from typical stock market. To make it a one day period HLOC dataset, you can use
	/// setDateCol to create a time/date series in the time column.</para>
	/// </summary>
	/// <param name="i">
	/// The column number for the High. The Low, Open and Close columns are considered to be the next
	/// three columns after the High column (ie. High column number + 1, High column number + 2, High
	/// column number + 3). So the column number must be betwee 0 and the number of columns in the
	/// RanData table minus 4.
	/// </param>
	/// <param name="startValue">The start value for the series.</param>
	/// <param name="minDelta">The minimum delta between two consecutive open values.</param>
	/// <param name="maxDelta">The maixmum delta between two consecutive open values.</param>
	/// <param name="lowerLimit">The lower limit for the resulting data series.</param>
	public virtual void setHLOCCols(int i, double startValue, double minDelta, double maxDelta,
		double lowerLimit)
	{
		// Passing 1e308 leaves the upper side effectively unbounded.
		setHLOCCols(i, startValue, minDelta, maxDelta, lowerLimit, 1e308);
	}

	//
	// Populates four columns in the table to represent 1-day period HLOC time series (i.e. securities
	// price or values). The HLOC time series are also typical of 1-day or 1-hour or other time periods
	// from typical stock market. To make it a one day period HLOC dataset, you can use setDateCol to
	// create a time/date series in the time column.
	//
	// @param i the column number for the High. The Low, Open and Close columns are considered to be
	//		the next three columns after the High column (ie. High column number + 1, High column number
	// 		+ 2, High column number + 3). So the column number must be betwee 0 and the number of columns
	//		in the RanData table minus 4.
	// @param startValue the start value for the series.
	// @param minDelta the minimum delta between two consecutive open values.
	// @param maxDelta the maixmum delta between two consecutive open values.
	//
	/// <summary>
	/// Populates four columns in the table to represent 1-day period HLOC time series (i.e. securities
	/// price or values). The HLOC time series are also typical of 1-day or 1-hour or other time periods
	/// from typical stock market. To make it a one day period HLOC dataset, you can use setDateCol to
	/// create a time/date series in the time column.
	/// </summary>
	///
	/// <param name="i">
	/// The column number for the High. The Low, Open and Close columns are considered to be the next
	/// three columns after the High column (ie. High column number + 1, High column number + 2, High
	/// column number + 3). So the column number must be betwee 0 and the number of columns in the
	/// RanData table minus 4.
	/// </param>
	/// <param name="startValue">The start value for the series.</param>
	/// <param name="minDelta">The minimum delta between two consecutive open values.</param>
	/// <param name="maxDelta">The maixmum delta between two consecutive open values.</param>
	public virtual void setHLOCCols(int i, double startValue, double minDelta, double maxDelta)
	{
		setHLOCCols(i, startValue, minDelta, maxDelta, -1e308, 1e308);
	}

	//
	// Returns a column in the table.
	//
	// @param i the column number. It must be betwee 0 and the number of columns in the RanData table
	//		minus 1.
	// @return the column, or an empty array if the column number if out of bounds.
	//
	/// <summary>
	/// <para>Returns a column in the table.</para>
	/// </summary>
	/// <param name="i">
	/// The column number. It must be betwee 0 and the number of columns in the RanData table minus 1.
	/// </param>
	/// <returns>The column, or an empty array if the column number if out of bounds.</returns>
	public virtual double[] getCol(int i)
	{
		// An out-of-range number gives a fresh empty array. A valid number returns the table's own
		// array, so writes to it change the table until selectDate replaces that column.
		if (i < 0 || i >= _table.Length)
			return new double[0];

		return _table[i];
	}

	// Helper method. Add some random delta to the given value, and restrict it within lower and upper limits.
	private double nextWithin(double value, double minDelta, double maxDelta, double lowerLimit, double upperLimit)
	{
		// Tries up to ten steps of value plus a delta scaled by maxDelta - minDelta and offset by
		// minDelta, and keeps the first one inside the limits. If all ten miss, the last attempt
		// is clamped to the limit it crossed. Example: value 1, deltas -10 to 10 and lowerLimit 0
		// return the first non-negative attempt, or exactly 0 if all ten are negative. The number
		// of draws used per call varies, which shifts every later value.
		double newVal = 0;
		for (int i = 0; i < 10; ++i)
		{
			newVal = value + _rng.NextScaled(maxDelta - minDelta) + minDelta;
			if ((newVal >= lowerLimit) && (newVal <= upperLimit))
				break;
		}

		if (newVal < lowerLimit)
			return lowerLimit;

		if (newVal > upperLimit)
			return upperLimit;

		return newVal;
	}

	//
	// Members
	//
	private RandomSource _rng;
	/// <summary>
	/// Column-major storage: _table[c][r] is row r of column c. Every generator shares _rng, so
	/// each call advances the one sequence.
	/// </summary>
	private double[][] _table;
}}
