namespace ChartDirector.Internal
{
    /// <summary>
    /// A shape drawn on a chart on its own, in the order of its z-order.
    /// </summary>
    internal abstract class DrawObj
    {
        private int zOrder;

        internal void setZOrder(int z)
        {
            zOrder = z;
        }

        internal abstract void paint(DrawArea drawArea);
    }
}
