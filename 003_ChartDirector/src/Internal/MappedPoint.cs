namespace ChartDirector.Internal
{
    /// <summary>
    /// Where a CoordinateMapper sends an output pixel: a and b are the source x and y (negative
    /// when the pixel maps outside the source), c and d the source pixels one output pixel spans
    /// in x and y.
    /// </summary>
    internal struct MappedPoint
    {
        internal double a;
        internal double b;
        internal double c;
        internal double d;
    }
}
