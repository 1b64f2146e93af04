/*
 * Holds an integer x, y position and the BaseChart it belongs to, all set by the constructor.
 */
namespace ChartDirector.Internal
{
    class ChartPoint
    {
        public int X, Y;
        public BaseChart Chart;

        internal ChartPoint(int x, int y, BaseChart chart)
        {
            this.X = x;
            this.Y = y;
            this.Chart = chart;
        }
    }
}
