/*
 * Maps axis values to a 0..1 position along the axis and back. The linear map is (v - min) / (max
 * - min) and the log map is ln(v / min) / ln(max / min). factor caches the reciprocal, so
 * ToPosition is one multiply and ToValue inverts it.
 */
using System;
namespace ChartDirector.Internal
{
	internal class AxisScale
	{
		private bool isLog;

		private double minValue;

		private double maxValue;

		private double origin;

		private double factor;

		internal AxisScale()
		{
			SetLinearRange(0.0, 100.0);
		}

		internal void SetLinearRange(double min, double max)
		{
			// Equal ends are widened slightly so that factor never divides by zero.
			if (min == max) {
				min -= 1E-05;
				max += 1E-05;
			}
			minValue = min;
			maxValue = max;
			isLog = false;
			origin = min;
			factor = 1.0 / (max - min);
		}

		internal void SetLogRange(double min, double max)
		{
			if (min == max) {
				min *= 0.99999;
				max *= 1.00001;
			}
			minValue = min;
			maxValue = max;
			isLog = true;
			origin = min;
			factor = 1.0 / Math.Log(max / min);
		}

		internal double ToPosition(double value)
		{
			// A value whose ratio to min is not positive has no logarithm. It is pinned to the min
			// end, which is position 1 when factor is negative.
			if (isLog && value / origin <= 0.0) {
				return (factor >= 0.0) ? 0.0 : 1.0;
			}
			if (isLog) {
				return Math.Log(value / origin) * factor;
			}
			return (value - origin) * factor;
		}

		internal double ToValue(double position)
		{
			if (isLog) {
				return Math.Exp(position / factor) * origin;
			}
			return position / factor + origin;
		}

		internal double GetMaxValue()
		{
			return maxValue;
		}

		internal double GetMinValue()
		{
			return minValue;
		}
	}
}
