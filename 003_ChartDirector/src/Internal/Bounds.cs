/*
 * Collects the bounding box of integer points. Minimums start at int max and maximums at its
 * negative, so the first Include sets all four, and MinX > MaxX shows that no point was added.
 */
using ChartDirector.Internal;
namespace ChartDirector.Internal
{
	internal class Bounds
	{
		internal int MinX = 2147483647;

		internal int MinY = 2147483647;

		internal int MaxX = -2147483647;

		internal int MaxY = -2147483647;

		internal void Include(int x, int y)
		{
			if (MinX > x) {
				MinX = x;
			}
			if (MaxX < x) {
				MaxX = x;
			}
			if (MinY > y) {
				MinY = y;
			}
			if (MaxY < y) {
				MaxY = y;
			}
		}
	}
}
