namespace ChartDirector
{
	/// <summary>
	/// A ScatterLayer consists of a set of points in an XY space, where each point has its own x-coordinate
	/// value, y-coordinate value, symbol, color and size attributes.
	/// </summary>
	public class ScatterLayer : LineLayer
	{
	//
	// Constructors - should only be called by BaseChart
	//
	public ScatterLayer()
	{
	}
}
}
