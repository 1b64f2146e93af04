namespace ChartDirector.Internal
{
    /// <summary>
    /// A colour scale that a gradient colour follows: its stop values, whether it changes in
    /// steps, and the colour at a value.
    /// </summary>
    internal interface ShapeColor
    {
        double[] GetStops();

        bool IsStepped();

        int GetColor(double value);
    }
}
