namespace ChartDirector
{
    /// <summary>
    /// An enumeration for describing the usage of mouse events in the browser's chart viewer. The value goes
    /// to the browser as a number in the viewer's state, with the same numbers as WinChartMouseUsage.
    /// </summary>
    public enum WebChartMouseUsage
    {
        /// <summary>
        /// The default usage of the browser's chart viewer.
        /// </summary>
        Default = 0,

        /// <summary>
        /// Zoom in / out by the mouse wheel, and scroll the plot area by dragging the mouse.
        /// </summary>
        ScrollOnDrag = 1,

        /// <summary>
        /// Scroll the plot area by tapping and dropping at the center the target can be moved to.
        /// </summary>
        ScrollOnDrop = 2,

        /// <summary>
        /// Zoom in when the user clicks on a plot area point.
        /// </summary>
        ZoomIn = 3,

        /// <summary>
        /// Zoom out when the user clicks on a plot area point.
        /// </summary>
        ZoomOut = 4,

        /// <summary>
        /// Same as ScrollOnDrag except that the scrolling direction is reversed.
        /// </summary>
        ReverseScrollOnDrag = 5,

        /// <summary>
        /// Same as ScrollOnDrop except that the scrolling direction is reversed.
        /// </summary>
        ReverseScrollOnDrop = 6
    };
}
