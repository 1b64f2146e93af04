using ChartDirector.Internal;

namespace ChartDirector
{
    /// <summary>
    /// A series of y values in a layer, with its name, color and symbol.
    /// </summary>
    public class DataSet
    {
        internal Layer layer;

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

        internal DataSet(Layer layer, double[] data, int color, string name)
        {
            this.layer = layer;
            _y = data;
            this.color = color;
            this.name = name;
        }

        /// <summary>
        /// Sets the symbol drawn at each data point: its shape (Chart.SquareSymbol, CircleSymbol,
        /// ...), size in pixels, fill and edge colors and edge width. -1 colors take the data
        /// set color and the line color.
        /// </summary>
        public virtual void setDataSymbol(int symbol, int size, int fillColor, int edgeColor, int lineWidth)
        {
            this.symbol = new CustomSymbol();
            this.symbol.SetShape(symbol, size, fillColor, edgeColor, lineWidth);
            symbolSize = size;
        }

        public virtual void setDataSymbol(int symbol, int size, int fillColor, int edgeColor)
        {
            setDataSymbol(symbol, size, fillColor, edgeColor, 1);
        }

        public virtual void setDataSymbol(int symbol, int size)
        {
            setDataSymbol(symbol, size, -1, -1, 1);
        }

        /// <summary>
        /// Sets the color of the data set and of the border of its shapes.
        /// </summary>
        public virtual void setDataColor(int dataColor, int edgeColor)
        {
            color = dataColor;
            borderColor = edgeColor;
        }

        public virtual string getDataName()
        {
            return name;
        }
    }
}
