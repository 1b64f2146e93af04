namespace ChartDirector.Internal
{
    /// <summary>
    /// A line of a banded area: its y pixel at each point, and whether its band takes the
    /// alternative colours.
    /// </summary>
    internal interface LineObj
    {
        double getY(int i);

        bool HasAltColor { get; }
    }
}
