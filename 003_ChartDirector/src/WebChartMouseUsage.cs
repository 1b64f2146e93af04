namespace ChartDirector
{
    /// <summary>
    /// An enumeration for describing the usage of mouse events in the browser's chart viewer. The value goes
    /// to the browser as a number in the viewer's state.
    /// </summary>
    public enum WebChartMouseUsage
    {
        /// <summary>
        /// The default usage of the browser's chart viewer.
        /// </summary>
        Default = 0
    };
}
