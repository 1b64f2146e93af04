namespace ChartDirector
{
    /// <summary>
    /// An enumeration for describing the direction of scrolling and zooming in the browser's chart viewer.
    /// The value goes to the browser as a number in the viewer's state; Horizontal, the default, is 0.
    /// </summary>
    public enum WebChartDirection
    {
        /// <summary>
        /// Horizontal only.
        /// </summary>
        Horizontal = 0
    };
}
