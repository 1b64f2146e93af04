/*
 * Produces major and minor tick positions between two limits. Subclasses supply how one tick
 * follows another and how a first tick is pulled back to the lower limit. TryGenerate checks the
 * direction, orders the limits and aligns the start, and Generate then walks the majors and fills
 * minors between them. Results collect in the two lists and are read back as arrays.
 */
using System;
using System.Collections.Generic;
using ChartDirector.Internal;
namespace ChartDirector.Internal
{
	internal abstract class TickGenerator
	{
		private List<double> majorTicks = new List<double>();

		private List<double> minorTicks = new List<double>();

		internal abstract double NextTick(double value, double step);

		internal abstract double AlignFirstTick(double min, double max, double start, double step);

		internal bool TryGenerate(double min, double max, double start, double step, double minorStep)
		{
			// A zero step, or a step whose sign disagrees with the direction from min to max,
			// would never reach the far end, so nothing is generated.
			if (step == 0.0 || (min > max && step > 0.0) || (min < max && step < 0.0)) {
				return false;
			}
			if (min > max) {
				double swap = min;
				min = max;
				max = swap;
				step = 0.0 - step;
				minorStep = 0.0 - minorStep;
				start = AlignFirstTick(min, max, start, step);
			}
			// Start moves back by whole steps to the first tick at or below min. The marker steps
			// 1.6E+308 and 1.5E+308 start at the floor of min instead.
			if (start > min) {
				if (step != 1.6E+308 && step != 1.5E+308) {
					start -= Math.Ceiling((start - min) / step) * step;
				} else {
					start = Math.Floor(min);
				}
			}
			if (minorStep < 0.0) {
				minorStep = 0.0;
			}
			Generate(min, max, start, step, minorStep);
			return true;
		}

		internal double[] GetMajorTicks()
		{
			return majorTicks.ToArray();
		}

		internal double[] GetMinorTicks()
		{
			return minorTicks.ToArray();
		}

		private void Generate(double min, double max, double start, double step, double minorStep)
		{
			int count = 0;
			// Ticks that fall outside the limits by less than 1e-7 of the range are still kept.
			// Ticks within a further thousandth of that distance snap onto min, max or zero.
			double tolerance = (max - min) * 1E-07;
			double epsilon = tolerance * 0.001;
			while (start <= max + tolerance) {
				count++;
				// The count is shared with the minor loop and caps the work at 10000 ticks.
				if (count > 10000) {
					break;
				}
				if (Math.Abs(max - start) < epsilon) {
					start = max;
				} else if (Math.Abs(start - min) < epsilon) {
					start = min;
				}
				if (start >= min - tolerance && start <= max + tolerance) {
					majorTicks.Add((Math.Abs(start) < epsilon) ? 0.0 : start);
				}
				double previous = start;
				start = NextTick(start, step);
				if (minorStep == 1.6E+308 || minorStep == 1.5E+308 || (minorStep > 0.0 && minorStep < step)) {
					// A minor tick is kept only while its gap from the previous tick is under
					// twice its distance to the next major. Example: with major step 10 and minor
					// step 4 from 0, the loop keeps 4, then stops at 8 because 4 is not under 2 ×
					// 2.
					for (double minor = NextTick(previous, minorStep); minor < start && minor - previous < (start - minor) * 2.0; minor = NextTick(previous, minorStep)) {
						count++;
						if (count > 10000) {
							break;
						}
						previous = minor;
						if (previous >= min - tolerance && previous <= max + tolerance) {
							minorTicks.Add((Math.Abs(previous) < epsilon) ? 0.0 : previous);
						}
					}
				}
			}
		}
	}
}
