namespace ChartDirector.Internal
{
    /// <summary>
    /// A resampling filter: the radius outside which its weight is 0, and the weight at a
    /// distance.
    /// </summary>
    internal interface IFilterKernel
    {
        double Support();

        double Weight(double x);
    }
}
