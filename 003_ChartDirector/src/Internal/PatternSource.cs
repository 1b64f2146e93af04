namespace ChartDirector.Internal
{
    /// <summary>
    /// The axis a zone or threshold colour follows: its direction and the pixel of a value.
    /// </summary>
    internal interface PatternSource
    {
        bool IsVertical();

        bool IsReversed();

        double MapValue(double value);
    }
}
