/*
 * Linear tick stepping: each tick adds the step, and the first tick drops by whole steps to min or
 * below. Example: min 3, start 17 and step 5 give 2.
 */
using System;
namespace ChartDirector.Internal
{
	internal class LinearTickGenerator : TickGenerator
	{
		internal override double NextTick(double value, double step)
		{
			return value + step;
		}

		internal override double AlignFirstTick(double min, double max, double start, double step)
		{
			return start - Math.Ceiling((start - min) / step) * step;
		}
	}
}
