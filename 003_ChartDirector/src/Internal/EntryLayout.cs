namespace ChartDirector.Internal
{
    /// <summary>
    /// How a legend entry is drawn (LegendEntry.GetLayout): a, the icon has a style; b, its color
    /// is a dynamic color; c and d, the width and height of the shape drawn as the icon.
    /// </summary>
    internal struct EntryLayout
    {
        internal bool a;
        internal bool b;
        internal int c;
        internal int d;
    }
}
