using System;
using System.Collections.Generic;

namespace ChartDirector
{
	public partial class SurfaceChart
	{
		private partial class ValueIndexComparer<T>
		{
			//
			// Orders two indexes by the values at them
			//
			public int Compare(int a, int b)
			{
				return values[a].CompareTo(values[b]);
			}
		}
	}
}
