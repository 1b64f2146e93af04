/*
 * Holds one shared x array and a map of named y series, each reduced by its own SeriesAccelerator,
 * so a visible x range can be read back with far fewer points. setDataSeries and extendLength feed
 * data in; setSubsetRange stores the visible range as array positions, together with its x width
 * and a resolution. The query methods turn that state into a start index, an end index and a cell
 * size, and pass them to the series, which picks a matching reduction level. The series map is
 * read and written under a lock on this instance.
 */
using System;
using System.Collections.Generic;
using ChartDirector.Internal;

namespace ChartDirector
{
    public partial class DataAccelerator
    {
        private double[] xValues;
        private int xValuesLength;
        /// <summary>
        /// A series with more points than this gets another reduction level; see
        /// SeriesAccelerator.Update.
        /// </summary>
        private const int MinAcceleratedLength = 2000;
        private double subsetWidth;
        private int subsetResolution;
        private Dictionary<string, SeriesAccelerator> seriesMap = new Dictionary<string, SeriesAccelerator>();
        /// <summary>
        /// -1 means no subset range has been set, so queries span from 0 to xValuesLength.
        /// </summary>
        private int subsetStart = -1;
        private int subsetEnd = -1;

        public DataAccelerator(double[] xData, int xDataLen = -1)
        {
            xValues = xData;
            xValuesLength = GetValidLength(xDataLen, xData);
        }

        public void setDataSeries(string id, double[] yData, int yDataLen = -1)
        {
            yDataLen = GetValidLength(yDataLen, yData);
            if (ArrayUtil.b(id))
            {
                // This branch only replaces the shared x array and its length; existing series are
                // not rebuilt here, but extendLength does rebuild them.
                xValues = yData;
                xValuesLength = yDataLen;
            }
            else
            {
                SeriesAccelerator series = GetSeries(id);
                if (series == null)
                {
                    lock (this)
                    {
                        seriesMap[id] = series = new SeriesAccelerator();
                    }
                }
                // The series is clipped to the shorter of the x and y lengths and is built against
                // whatever x array is current.
                series.Update(xValues, yData, Math.Min(xValuesLength, yDataLen));
            }
        }

        public void extendLength(int len)
        {
            // Passes the current x array back with the new length, then updates each series with
            // null yData so it keeps its own y values and its levels resume from their open cells.
            setDataSeries(null, xValues, len);
            lock (this)
            {
                foreach (SeriesAccelerator value in seriesMap.Values)
                {
                    value.Update(xValues, null, len);
                }
            }
        }

        private int GetValidLength(int len, double[] data)
        {
            if (len < 0)
            {
                return ArrayUtil.a(data);
            }
            return Math.Min(len, ArrayUtil.a(data));
        }

        private SeriesAccelerator GetSeries(string id)
        {
            lock (this)
            {
                return ArrayUtil.a(seriesMap, id, null);
            }
        }

        private double FindIndex(double x)
        {
            return Chart.bSearch(xValues, 0, xValuesLength, x);
        }

        private static double FindPosition(List<int> list, int value)
        {
            return FindPosition(list, list.Count, value);
        }

        /// <summary>
        /// Returns a fractional position of value in a sorted index list. Exact hits give their
        /// position, values between entries are interpolated, values outside the list clamp to the
        /// first or last position, and an empty list gives -1. With 0,1,2,4,5, the value 3 is not
        /// found, its insertion point is 3, and the result is 3 - (4-3)/(4-2) = 2.5.
        /// </summary>
        private static double FindPosition(List<int> list, int count, int value)
        {
            if ((count = Math.Min(count, list.Count)) <= 0L)
            {
                return -1.0;
            }
            int i = list.BinarySearch(0, count, value, null);
            if (i >= 0)
            {
                return (double)i;
            }
            i = ~i;
            if (i >= count)
            {
                return (double)(count - 1);
            }
            if (i <= 0)
            {
                return 0.0;
            }
            return (double)i - (double)(list[i] - value) / (double)(list[i] - list[i - 1]);
        }

        public void setSubsetRange(double xStart, double xEnd, int resolution = 0)
        {
            // The positions come from Chart.bSearch over the x array as doubles; floor and ceiling
            // below widen them to whole indexes that cover the range.
            double num = FindIndex(xStart);
            double num2 = FindIndex(xEnd);
            if (num2 < num)
            {
                ArrayUtil.a(ref num2, ref num);
            }
            subsetStart = (int)Math.Floor(num);
            subsetEnd = (int)Math.Ceiling(num2);
            // The width is in x units and, together with the resolution, sets the cell size in
            // GetCellSize.
            subsetWidth = Math.Abs(xEnd - xStart);
            subsetResolution = resolution;
        }

        private int GetStartIndex()
        {
            return Math.Max(0, subsetStart);
        }

        private int GetEndIndex()
        {
            if (0 <= subsetEnd)
            {
                return subsetEnd;
            }
            return xValuesLength;
        }

        /// <summary>
        /// The cell size is twice the x width per output slot, using the subset resolution, else
        /// the default, else 1000. A width of 500 at resolution 250 gives 4; with no resolution, a
        /// width of 1000 gives 2.
        /// </summary>
        private double GetCellSize(int defaultResolution)
        {
            int num = (subsetResolution > 0) ? subsetResolution : defaultResolution;
            return subsetWidth / (double)((num > 0) ? num : 1000) * 2.0;
        }

        private double[] QuerySeries(string id, int defaultResolution, double[] values)
        {
            SeriesAccelerator series = GetSeries(id);
            if (series != null)
            {
                return series.Query(GetStartIndex(), GetEndIndex(), GetCellSize(defaultResolution), values);
            }
            return null;
        }

        internal double[] GetSeriesData(string id, int defaultResolution)
        {
            // Passing xValues makes the series return x coordinates at its kept indexes;
            // GetSeriesValues passes null to get the series' own y values.
            return QuerySeries(id, defaultResolution, xValues);
        }

        internal double[] GetSeriesValues(string id, int defaultResolution)
        {
            return QuerySeries(id, defaultResolution, null);
        }

        internal double GetClampedIndex(double x)
        {
            return ArrayUtil.c(GetStartIndex(), FindIndex(x), GetEndIndex());
        }

        internal double GetYValue(int index)
        {
            if (!ArrayUtil.a(xValuesLength, index))
            {
                return 1.7e+308;
            }
            // Reads the shared x array and returns the 1.7e+308 missing marker when the index
            // check fails.
            return xValues[index];
        }

        internal double GetSeriesValue(string id, int index)
        {
            SeriesAccelerator series = GetSeries(id);
            if (series == null)
            {
                return 1.7e+308;
            }
            return series.GetValue(index);
        }
    }
}
