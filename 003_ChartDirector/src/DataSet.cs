using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// A series of y values in a layer, with its name, color and symbol.
    /// </summary>
    public class DataSet
    {
        /// <summary>
        /// The y values.
        /// </summary>
        internal double[] _y;

        /// <summary>
        /// The y axis the values are on: 0 the primary y axis, 1 the secondary one.
        /// </summary>
        internal int useYAxis;

        internal int color;

        /// <summary>
        /// The color of the border of the shapes that show the values.
        /// </summary>
        internal int borderColor = Chart.Transparent;

        internal string name;

        /// <summary>
        /// The symbol drawn at each value (LineLayer), or null.
        /// </summary>
        internal CustomSymbol symbol;
        internal int symbolSize;

        internal DataSet(double[] data, int color, string name)
        {
            _y = data;
            this.color = color;
            this.name = name;
        }

        /// <summary>
        /// Sets the symbol drawn at each data point: its shape (Chart.SquareSymbol, CircleSymbol,
        /// ...), size in pixels, fill and edge colors. -1 colors take the data set color and the
        /// line color.
        /// </summary>
        public virtual void setDataSymbol(int symbol, int size, int fillColor, int edgeColor)
        {
            this.symbol = new CustomSymbol();
            this.symbol.SetShape(symbol, size, fillColor, edgeColor, 1);
            symbolSize = size;
        }
    }
}
