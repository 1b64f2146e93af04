/*
 * Generates one-dimensional synthetic series from a single seeded RandomSource: uniform noise, a
 * clamped random walk, evenly spaced chart-time dates with optional weekend skipping, a smoothed
 * 2D grid scaled to a range, and Gaussian noise. The fill methods write into a caller's array from
 * offset for up to len cells. The get methods allocate a fresh array of len and delegate to them.
 * Every method draws from the same source, so what a call produces depends on all earlier calls on
 * this object.
 */
using System;
using ChartDirector.Internal;

namespace ChartDirector
{
//
// This class is DEPRECATED. It may be removed in future releases. New applications should use FinanceSimulator
// class instead, or use a full fledged database such as SQL server.
//
/// <summary>
/// <para>This class is DEPRECATED.</para>
/// 
/// <para>It may be removed in future releases. New applications should use FinanceSimulator class
/// instead, or use a full fledged database such as SQL server.</para>
/// 
/// <para>RanSeries can generates a rather continuous and cyclic synthetic data series for demonstration
/// purpose. In this sense, the data series has predictable behaviours (as predictive as sine waves), and
/// are not realistic.</para>
/// 
/// <para>To generate more realistic database (such as financial market) data, one can use RanTable to create a
/// two dimensional table. The columns in the table represent data series such as open, close, high, low.
/// The rows represent, for example, time or other discrete indexes.</para>
/// </summary>
public class RanSeries
{
	/// <summary>
	/// <para>Constructs a RanSeries object.</para>
	///
	/// <para>RanSeries internally uses a random number generator initialized with the given seed, so the
	/// same seed always produces the same data.</para>
	/// </summary>
	/// <param name="seed">The seed value of the random number generator.</param>
	public RanSeries(int seed)
	{
		// One generator serves the object's whole lifetime and nothing resets it, so repeating a
		// call does not repeat its output.
		_rng = new RandomSource(seed);
	}

	//
	// Generates a series of uniform distribution random numbers.
	//
	// @param ret the returned array will be populated within the given range
	// @param offset fill the array starting from the offset.
	// @param len the number of cells to fill from the offset.
	// @param minValue the given range is from minValue to maxValue.
	// @param maxValue the given range is from minValue to maxValue.
	//
	/// <summary>
	/// <para>Generates a series of uniform distribution random numbers.</para>
	/// </summary>
	/// <param name="ret">The returned array will be populated within the given range.</param>
	/// <param name="offset">Fill the array starting from the offset.</param>
	/// <param name="len">The number of cells to fill from the offset.</param>
	/// <param name="minValue">The given range is from minValue to maxValue.</param>
	/// <param name="maxValue">The given range is from minValue to maxValue.</param>
	public virtual void fillSeries(double[] ret, int offset, int len, double minValue, double maxValue)
	{
		// Nothing is written unless ChartMath.a accepts the array and offset. A len larger than
		// the room left is cut to ChartMath.a(ret) - offset, and a zero or negative len writes
		// nothing.
		if (!ChartMath.a(ret, offset))
			return;

		len = Math.Min(len, ChartMath.a(ret) - offset);
		for (int i = 0; i < len; ++i)
		{
			// Each cell is an independent draw scaled by maxValue - minValue and offset by
			// minValue. offset advances so the cells stay contiguous.
			ret[offset++] = _rng.NextScaled(maxValue - minValue) + minValue;
		}
	}

	//
	// Generates a series of random numbers that closely resemble a typical curve series.
	//
	// @param ret the returned array will be populated within the given range
	// @param offset fill the array starting from the offset.
	// @param len the number of cells to fill from the offset.
	// @param startValue the start value for the series
	// @param minDelta the minimum delta between two consecutive data points
	// @param maxDelta the maximum delta between two consecutive data points
	// @param lowerLimit the lower limit for the resulting data series
	// @param upperLimit the upper limit for the resulting data series
	//
	/// <summary>
	/// <para>Generates a series of random numbers that closely resemble a typical curve series.</para>
	/// </summary>
	/// <param name="ret">The returned array will be populated within the given range.</param>
	/// <param name="offset">Fill the array starting from the offset.</param>
	/// <param name="len">The number of cells to fill from the offset.</param>
	/// <param name="startValue">The start value for the series.</param>
	/// <param name="minDelta">The minimum delta between two consecutive data points.</param>
	/// <param name="maxDelta">The maximum delta between two consecutive data points.</param>
	/// <param name="lowerLimit">The lower limit for the resulting data series.</param>
	/// <param name="upperLimit">The upper limit for the resulting data series.</param>
	public virtual void fillSeries2(double[] ret, int offset, int len, double startValue, double minDelta,
		double maxDelta, double lowerLimit, double upperLimit)
	{
		if (!ChartMath.a(ret, offset))
			return;

		len = Math.Min(len, ChartMath.a(ret) - offset);
		for (int i = 0; i < len; ++i)
		{
			// The first cell gets startValue exactly, unclamped. Each following cell is nextWithin
			// applied to the previous one, so the series is a random walk held within the limits.
			ret[offset++] = startValue;
			startValue = nextWithin(startValue, minDelta, maxDelta, lowerLimit, upperLimit);
		}
	}

	//
	// Generates a series of random numbers that closely resemble a typical curve series.
	//
	// @param ret the returned array will be populated within the given range
	// @param offset fill the array starting from the offset.
	// @param len the number of cells to fill from the offset.
	// @param startValue the start value for the series
	// @param minDelta the minimum delta between two consecutive data points
	// @param maxDelta the maximum delta between two consecutive data points
	// @param lowerLimit the lower limit for the resulting data series
	//
	/// <summary>
	/// <para>Generates a series of random numbers that closely resemble a typical curve series.</para>
	/// </summary>
	/// <param name="ret">The returned array will be populated within the given range.</param>
	/// <param name="offset">Fill the array starting from the offset.</param>
	/// <param name="len">The number of cells to fill from the offset.</param>
	/// <param name="startValue">The start value for the series.</param>
	/// <param name="minDelta">The minimum delta between two consecutive data points.</param>
	/// <param name="maxDelta">The maximum delta between two consecutive data points.</param>
	/// <param name="lowerLimit">The lower limit for the resulting data series.</param>
	public virtual void fillSeries2(double[] ret, int offset, int len, double startValue, double minDelta,
		double maxDelta, double lowerLimit)
	{
		// 1e308 is close to the largest double, leaving the top effectively open.
		fillSeries2(ret, offset, len, startValue, minDelta, maxDelta, lowerLimit, 1e308);
	}

	//
	// Generates a series of random numbers that closely resemble a typical curve series.
	//
	// @param ret the returned array will be populated within the given range
	// @param offset fill the array starting from the offset.
	// @param len the number of cells to fill from the offset.
	// @param startValue the start value for the series
	// @param minDelta the minimum delta between two consecutive data points
	// @param maxDelta the maximum delta between two consecutive data points
	//
	/// <summary>
	/// <para>Generates a series of random numbers that closely resemble a typical curve series.</para>
	/// </summary>
	/// <param name="ret">The returned array will be populated within the given range.</param>
	/// <param name="offset">Fill the array starting from the offset.</param>
	/// <param name="len">The number of cells to fill from the offset.</param>
	/// <param name="startValue">The start value for the series.</param>
	/// <param name="minDelta">The minimum delta between two consecutive data points.</param>
	/// <param name="maxDelta">The maximum delta between two consecutive data points.</param>
	public virtual void fillSeries2(double[] ret, int offset, int len, double startValue, double minDelta,
		double maxDelta)
	{
		// -1e308 and 1e308 leave both sides of the walk effectively open.
		fillSeries2(ret, offset, len, startValue, minDelta, maxDelta, -1e308, 1e308);
	}

	//
	// DEPRECATED. Just for backward compatibility.
	//
	public virtual void fillSeries(double[] ret, int offset, int len, double startValue, double minDelta,
		double maxDelta, double lowerLimit, double upperLimit)
	{
		// Despite the shared name, this eight-argument fillSeries produces a walk through
		// fillSeries2, not the uniform fill.
		fillSeries2(ret, offset, len, startValue, minDelta, maxDelta, lowerLimit, upperLimit);
	}

	///
	/// <summary>
	/// DEPRECATED. Just for backward compatibility.
	/// </summary>
	///
	public virtual void fillSeries(double[] ret, int offset, int len, double startValue, double minDelta,
		double maxDelta, double lowerLimit)
	{
		fillSeries2(ret, offset, len, startValue, minDelta, maxDelta, lowerLimit);
	}

	///
	/// <summary>
	/// DEPRECATED. Just for backward compatibility.
	/// </summary>
	///
	public virtual void fillSeries(double[] ret, int offset, int len, double startValue, double minDelta,
		double maxDelta)
	{
		fillSeries2(ret, offset, len, startValue, minDelta, maxDelta);
	}

	//
	// Generates a series of equally spaced dates.
	//
	// @param ret the array to be populated
	// @param offset fill the array starting from the offset.
	// @param len the number of cells to fill from the offset.
	// @param startTime the first date/time in the series
	// @param tickInc the time/date interval in seconds
	// @param weekDayOnly true to skip sunday and saturday
	//
	public virtual void fillDateSeries(double[] ret, int offset, int len, double startTime, double tickInc,
		bool weekDayOnly)
	{
		if (!ChartMath.a(ret, offset))
			return;

		len = Math.Min(len, ChartMath.a(ret) - offset);
		// Example: tickInc 604800 without weekDayOnly takes the addition path. With weekDayOnly it
		// goes through CalendarTime as a step of 7 days.
		if ((tickInc >= 2592000) || weekDayOnly)
		{
			// use slow generic algorithm to handle month
			long abs = (long)ChartMath.g(tickInc);
			// The sign is kept separately and the magnitude is decomposed, so -86400 splits as one
			// day and is applied with Subtract.
			bool positive = abs >= 0;
			if (!positive)
				abs = - abs;

			int baseSecond = (int)(abs % 60);
			abs /= 60;
			int baseMinute = (int)(abs % 60);
			abs /= 60;
			int baseHour = (int)(abs % 24);
			abs /= 24;
			// Days wrap at 30 into months. 3888000 seconds, which is 45 days, splits into 1 month
			// and 15 days, so the real step length varies with the calendar.
			int baseDay = (int)(abs % 30);
			abs /= 30;
			int baseMonth = (int)(abs % 12);
			int baseYear = (int)(abs / 12);
			bool wholeWeeks = (baseYear == 0) && (baseMonth == 0) && (baseDay % 7 == 0) && (baseHour == 0) && (baseMinute == 0) && (baseSecond == 0);

			CalendarTime cnv = new CalendarTime((long)ChartMath.g(startTime));
			for (int i = 0; i < len; ++i)
			{
				// The value is stored before stepping, so the first cell is startTime even on a
				// weekend.
				ret[offset++] = cnv.ToTotalSeconds();
				// Steps at least once, then repeats while weekDayOnly is set and the result is day
				// 0 or 6, Sunday or Saturday. A step that lands on a weekend is followed by
				// another full step rather than rolled back; a step of whole weeks, which keeps the day
				// of the week, is followed by one-day steps.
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
			for (int i = 0; i < len; ++i)
			{
				// Plain accumulation; any fraction of a second in startTime or tickInc is carried
				// along.
				ret[offset++] = startTime;
				startTime += tickInc;
			}
		}
	}

	//
	// Generates a series of equally spaced dates.
	//
	// @param ret the array to be populated
	// @param offset fill the array starting from the offset.
	// @param len the number of cells to fill from the offset.
	// @param startTime the first date/time in the series
	// @param tickInc the time/date interval in seconds
	//
	/// <summary>
	/// <para>Generates a series of equally spaced dates.</para>
	/// </summary>
	/// <param name="ret">The array to be populated.</param>
	/// <param name="offset">Fill the array starting from the offset.</param>
	/// <param name="len">The number of cells to fill from the offset.</param>
	/// <param name="startTime">The first date/time in the series.</param>
	/// <param name="tickInc">The time/date interval in seconds.</param>
	public virtual void fillDateSeries(double[] ret, int offset, int len, double startTime, double tickInc)
	{
		fillDateSeries(ret, offset, len, startTime, tickInc, false);
	}

	//
	// Generates a series of uniform distribution random numbers.
	//
	// @param len the number of cells to fill from the offset.
	// @param minValue the given range is from minValue to maxValue.
	// @param maxValue the given range is from minValue to maxValue.
	// @return an array with len of random numbers within the given range.
	//
	/// <summary>
	/// <para>Generates a series of uniform distribution random numbers.</para>
	/// </summary>
	/// <param name="len">The number of cells to fill from the offset.</param>
	/// <param name="minValue">The given range is from minValue to maxValue.</param>
	/// <param name="maxValue">The given range is from minValue to maxValue.</param>
	/// <returns>An array with len of random numbers within the given range.</returns>
	public virtual double[] getSeries(int len, double minValue, double maxValue)
	{
		double[] ret = new double[len];
		// new double[len] above throws for a negative len. A len of zero yields an empty array,
		// since fillSeries then writes nothing.
		fillSeries(ret, 0, len, minValue, maxValue);
		return ret;
	}

	//
	// Generates a series of random numbers that closely resemble a typical curve series.
	//
	// @param len the number of cells to fill from the offset.
	// @param startValue the start value for the series
	// @param minDelta the minimum delta between two consecutive data points
	// @param maxDelta the maximum delta between two consecutive data points
	// @param lowerLimit the lower limit for the resulting data series
	// @param upperLimit the upper limit for the resulting data series
	// @return an array with all the random numbers.
	//
	/// <summary>
	/// <para>Generates a series of random numbers that closely resemble a typical curve series.</para>
	/// </summary>
	/// <param name="len">The number of cells to fill from the offset.</param>
	/// <param name="startValue">The start value for the series.</param>
	/// <param name="minDelta">The minimum delta between two consecutive data points.</param>
	/// <param name="maxDelta">The maximum delta between two consecutive data points.</param>
	/// <param name="lowerLimit">The lower limit for the resulting data series.</param>
	/// <param name="upperLimit">The upper limit for the resulting data series.</param>
	/// <returns>An array with all the random numbers.</returns>
	public virtual double[] getSeries2(int len, double startValue, double minDelta, double maxDelta,
		double lowerLimit, double upperLimit)
	{
		double[] ret = new double[len];
		fillSeries2(ret, 0, len, startValue, minDelta, maxDelta, lowerLimit, upperLimit);
		return ret;
	}

	//
	// Generates a series of random numbers that closely resemble a typical curve series.
	//
	// @param len the number of cells to fill from the offset.
	// @param startValue the start value for the series
	// @param minDelta the minimum delta between two consecutive data points
	// @param maxDelta the maximum delta between two consecutive data points
	// @param lowerLimit the lower limit for the resulting data series
	// @return an array with all the random numbers.
	//
	/// <summary>
	/// <para>Generates a series of random numbers that closely resemble a typical curve series.</para>
	/// </summary>
	/// <param name="len">The number of cells to fill from the offset.</param>
	/// <param name="startValue">The start value for the series.</param>
	/// <param name="minDelta">The minimum delta between two consecutive data points.</param>
	/// <param name="maxDelta">The maximum delta between two consecutive data points.</param>
	/// <param name="lowerLimit">The lower limit for the resulting data series.</param>
	/// <returns>An array with all the random numbers.</returns>
	public virtual double[] getSeries2(int len, double startValue, double minDelta, double maxDelta,
		double lowerLimit)
	{
		return getSeries2(len, startValue, minDelta, maxDelta, lowerLimit, 1e308);
	}

	//
	// Generates a series of random numbers that closely resemble a typical curve series.
	//
	// @param len the number of cells to fill from the offset.
	// @param startValue the start value for the series
	// @param minDelta the minimum delta between two consecutive data points
	// @param maxDelta the maximum delta between two consecutive data points
	// @return an array with all the random numbers.
	//

	/// <summary>
	/// <para>Generates a series of random numbers that closely resemble a typical curve series.</para>
	/// </summary>
	/// <param name="len">The number of cells to fill from the offset.</param>
	/// <param name="startValue">The start value for the series.</param>
	/// <param name="minDelta">The minimum delta between two consecutive data points.</param>
	/// <param name="maxDelta">The maximum delta between two consecutive data points.</param>
	/// <returns>An array with all the random numbers.</returns>
	public virtual double[] getSeries2(int len, double startValue, double minDelta, double maxDelta)
	{
		return getSeries2(len, startValue, minDelta, maxDelta, -1e308, 1e308);
	}

	//
	// DEPRECATED. Just for backward compatibility.
	//
	public virtual double[] getSeries(int len, double startValue, double minDelta, double maxDelta,
		double lowerLimit, double upperLimit)
	{
		// The six-argument getSeries yields a walk through getSeries2, while the three-argument
		// getSeries yields uniform noise.
		return getSeries2(len, startValue, minDelta, maxDelta, lowerLimit, upperLimit);
	}

	///
	/// <summary>
	/// DEPRECATED. Just for backward compatibility.
	/// </summary>
	///
	public virtual double[] getSeries(int len, double startValue, double minDelta, double maxDelta,
		double lowerLimit)
	{
		return getSeries2(len, startValue, minDelta, maxDelta, lowerLimit);
	}

	///
	/// <summary>
	/// DEPRECATED. Just for backward compatibility.
	/// </summary>
	///
	public virtual double[] getSeries(int len, double startValue, double minDelta, double maxDelta)
	{
		return getSeries2(len, startValue, minDelta, maxDelta);
	}

	//
	// Generates a series of equally spaced dates.
	//
	// @param len the number of dates to generate.
	// @param startTime the first date/time in the series
	// @param tickInc the time/date interval in seconds
	// @param weekDayOnly true to skip sunday and saturday
	// @return an array with all the dates.
	//
	public virtual double[] getDateSeries(int len, double startTime, double tickInc, bool weekDayOnly)
	{
		// Exactly len cells are allocated, and fillDateSeries fills them from index 0.
		double[] ret = new double[len];
		fillDateSeries(ret, 0, len, startTime, tickInc, weekDayOnly);
		return ret;
	}

	//
	// Generates a series of equally spaced dates.
	//
	// @param len the number of dates to generate.
	// @param startTime the first date/time in the series
	// @param tickInc the time/date interval in seconds
	// @return an array with all the dates.
	//
	/// <summary>
	/// <para>Generates a series of equally spaced dates.</para>
	/// </summary>
	/// <param name="len">The number of dates to generate.</param>
	/// <param name="startTime">The first date/time in the series.</param>
	/// <param name="tickInc">The time/date interval in seconds.</param>
	/// <returns>An array with all the dates.</returns>
	public virtual double[] getDateSeries(int len, double startTime, double tickInc)
	{
		// With weekDayOnly false, the addition path is taken unless tickInc is at least 2592000.
		return getDateSeries(len, startTime, tickInc, false);
	}

	//
	// Generates a series of equally spaced dates.
	//
	// @param len the number of dates to generate.
	// @param startTime the first date/time in the series
	// @param tickInc the time/date interval in seconds
	// @param weekDayOnly true to skip sunday and saturday
	// @return an array with all the dates.
	//
	/// <summary>
	/// <para>Generates a series of equally spaced dates.</para>
	/// </summary>
	/// <param name="len">The number of dates to generate.</param>
	/// <param name="startTime">The first date/time in the series.</param>
	/// <param name="tickInc">The time/date interval in seconds.</param>
	/// <param name="weekDayOnly">It is a bool. True to skip sunday and saturday.</param>
	/// <returns>An array with all the dates.</returns>
	public virtual System.DateTime[] getDateSeries(int len, System.DateTime startTime, double tickInc,
		bool weekDayOnly)
	{
		// The start is converted to chart time, chart-time seconds are generated, and each one is
		// turned back with Chart.NTime. Calendar stepping and weekend skipping therefore match the
		// double overload.
		return Chart.NTime(getDateSeries(len, Chart.CTime(startTime), tickInc, weekDayOnly));
	}

	//
	// Generates a series of equally spaced dates.
	//
	// @param len the number of dates to generate.
	// @param startTime the first date/time in the series
	// @param tickInc the time/date interval in seconds
	// @return an array with all the dates.
	//
	/// <summary>
	/// <para>Generates a series of equally spaced dates.</para>
	/// </summary>
	/// <param name="len">The number of dates to generate.</param>
	/// <param name="startTime">The first date/time in the series.</param>
	/// <param name="tickInc">The time/date interval in seconds.</param>
	/// <returns>An array with all the dates.</returns>
	public virtual System.DateTime[] getDateSeries(int len, System.DateTime startTime, double tickInc)
	{
		return getDateSeries(len, startTime, tickInc, false);
	}

	//
	// Generates a 2D series of data
	//
	/// <summary>
	/// <para>Generates a 2D series of data.</para>
	/// </summary>
	///
	/// <param name="xLen">The x dimension of the 2D series.</param>
	/// <param name="yLen">The y dimension of the 2D series.</param>
	/// <param name="minValue">The minimum value in the 2D series.</param>
	/// <param name="maxValue">The maximum value in the 2D series.</param>
	///
	/// <returns>An array of length xLen * yLen representing the 2D series.</returns>
	public virtual double[] get2DSeries(int xLen, int yLen, double minValue, double maxValue)
	{
		//use a 1D series to generate the data
		double[] data = getSeries(xLen * yLen, -1, 1);

		//check if the result is valid
		if ((data == null) || (data.Length == 0))
			return data;

		//find the minimum and maximum in the 1D curve
		double localMinValue = data[0];
		// Min and max start from data[0] because the loop below never changes that cell. Every
		// other cell updates them after it is rewritten.
		double localMaxValue = data[0];

		// Cells are stored row by row, with cell (x, y) at y * xLen + x, and visited in that
		// order. Each cell's left and upper neighbours are therefore already rewritten when it
		// reads them. Row 0 becomes a running sum along x, column 0 a running sum along y, and
		// every other cell adds the mean of its left and upper neighbours, turning independent
		// noise drawn between -1 and 1 into a smooth surface.
		for (int y = 0; y < yLen; ++y)
		{
			//an array of values for the current row of the 2D series
			int yOfs = y * xLen;

			for (int x = 0; x < xLen; ++x)
			{
				//make certain we are NOT working with data[0,0]
				int tablePos = yOfs + x;
				// data[0] keeps its raw draw, since it has no left or upper neighbour.
				if (tablePos != 0)
				{
					//get the value in the previous table entry
					//  to the left, in the previous column.
					//  average the value of left position and the position above it.
					if (y == 0)
						// currval = data[prevvalue]
						data[tablePos] += data[tablePos - 1];
					else
					{
						if (x == 0)
							// currval = data[posabove]
							data[tablePos] += data[tablePos - xLen];
						else
							// currval = data[average of posabove and prevvalue]
							data[tablePos] += (data[tablePos - 1] + data[tablePos - xLen]) / 2;
					}

					//update the local Min/Max value for the 1D series
					localMinValue = Math.Min(localMinValue, data[tablePos]);
					localMaxValue = Math.Max(localMaxValue, data[tablePos]);
				}
			}
		}

		//scale and shift the data to meet the specified Min and Max value.
		double localDiff = localMaxValue - localMinValue;
		// Exact equality needs every cell to end up equal, as in a 1-by-1 grid where data[0] is
		// the only cell.
		if (localDiff == 0)
		{
			// If the localMax = localMin, then the 1D series is a constant series. So we just need to shift the
			// 1D series to the average value of minValue and maxValue.
			double shift = (minValue + maxValue) / 2;
			for (int i = 0; i < data.Length; ++i)
				data[i] = shift;
		}
		else
		{
			// This is a scaling and shifting operation. We can determine the shift factors as follows:
			//		
			// scale = (maxValue - minValue) / (localMax - localMin);
			// shift = originalMin - (localMin * scale);

			double scale = (maxValue - minValue) / localDiff;
			// A linear map from localMin..localMax onto minValue..maxValue. Example: localMin -2
			// and localMax 6 with a target of 0 to 100 give scale 12.5 and shift 25, so -2 maps to
			// 0 and 6 to 100.
			double shift = minValue - localMinValue * scale;
			for (int i = 0; i < data.Length; ++i)
				data[i] = data[i] * scale + shift;
		}

		//return the 2D series data
		return data;
	}

	//
	// refer to "Numerical Recipies in C, 2nd edition, pg 289"
	//
	/// <summary>
	/// <para>Generates a Gaussian distribution random series.</para>
	/// </summary>
	///
	/// <param name="len">The number of elements in the generated random series.</param>
	/// <param name="mean">The mean of the Gaussian distribution.</param>
	/// <param name="stdDev">The standard deviation of the Gaussian distribution.</param>
	///
	/// <returns>An array of len elements representing the random series.</returns>
	public virtual double[] getGaussianSeries(int len, double mean, double stdDev)
	{
		// A point drawn inside the unit disc is turned into two independent normal values. Each
		// accepted point fills two cells, so ofs advances by 2. For an odd len the second value of
		// the last pair is dropped, and a len of 0 returns an empty array.
		double[] ret = new double[len];
		int ofs = 0;

		while (ofs < len)
		{
			// Generate random numbers uniformly distributed between -1 and 1.
			while (true)
			{
				double v1 = _rng.NextScaled(2) - 1;
				double v2 = _rng.NextScaled(2) - 1;
				double rsq = v1 * v1 + v2 * v2;
				// Points outside the disc or at the origin are redrawn, since log(rsq) / rsq needs
				// 0 < rsq <= 1. Example: v1 0.6 and v2 0 give rsq 0.36 and a factor of about 2.382
				// * stdDev, so the pair is mean + 1.429 * stdDev and mean. An rsq of exactly 1
				// gives factor 0 and both values equal mean.
				if ((rsq <= 1) && (rsq != 0))
				{
					double factor = Math.Sqrt(-2 * Math.Log(rsq) / rsq) * stdDev;
					ret[ofs] = v1 * factor + mean;
					if (ofs + 1 < len)
						ret[ofs + 1] = v2 * factor + mean;

					break;
				}
			}

			ofs += 2;
		}

		return ret;
	}

	//
	// Helper method. Add some random delta to the given value, and restrict it within lower and upper limits.
	//
	private double nextWithin(double value, double minDelta, double maxDelta, double lowerLimit, double upperLimit)
	{
		// Up to ten attempts of value plus a delta scaled by maxDelta - minDelta and offset by
		// minDelta. It keeps the first attempt inside the limits and otherwise clamps the tenth to
		// the limit it crossed. The number of draws consumed varies per call, which shifts every
		// later value the object produces.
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
}}
