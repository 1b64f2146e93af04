namespace ChartDirector.Internal
{
    /// <summary>
    /// A resampling filter, as the kernels in CalendarTime.cs are declared. Nothing calls them
    /// through this interface (images are resampled by GDI+), so it names no member.
    /// </summary>
    internal interface IFilterKernel
    {
    }
}
