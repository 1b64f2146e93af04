/*
 * Statistics over an array of values. Entries equal to Chart.NoValue are missing and are left out
 * of every result.
 */
using System;

namespace ChartDirector
{
    public class ArrayMath
    {
        private double[] values;

        public ArrayMath(double[] a)
        {
            values = a;
        }

        /// <summary>
        /// The largest value; -NoValue when there is none.
        /// </summary>
        public static double max(double[] a)
        {
            double ret = -Chart.NoValue;
            if (a != null)
            {
                foreach (double v in a)
                {
                    if ((v != Chart.NoValue) && (v > ret))
                    {
                        ret = v;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// The smallest value; NoValue when there is none.
        /// </summary>
        public static double min(double[] a)
        {
            double ret = Chart.NoValue;
            if (a != null)
            {
                foreach (double v in a)
                {
                    if ((v != Chart.NoValue) && (v < ret))
                    {
                        ret = v;
                    }
                }
            }
            return ret;
        }

        internal static double b(double[] a)
        {
            return min(a);
        }

        internal static double c(double[] a)
        {
            return max(a);
        }

        /// <summary>
        /// The mean; NoValue when there is no value.
        /// </summary>
        public double avg()
        {
            int count = 0;
            double sum = 0;
            foreach (double v in values)
            {
                if (v != Chart.NoValue)
                {
                    sum += v;
                    ++count;
                }
            }
            return (count == 0) ? Chart.NoValue : (sum / count);
        }

        /// <summary>
        /// The population standard deviation; NoValue when there is no value.
        /// </summary>
        public double stdDev()
        {
            double mean = avg();
            if (mean == Chart.NoValue)
            {
                return Chart.NoValue;
            }
            int count = 0;
            double sum = 0;
            foreach (double v in values)
            {
                if (v != Chart.NoValue)
                {
                    sum += (v - mean) * (v - mean);
                    ++count;
                }
            }
            return Math.Sqrt(sum / count);
        }
    }
}
