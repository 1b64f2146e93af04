namespace ChartDirector
{
    /// <summary>
    /// An enumeration for describing the usage of mouse events.
    /// </summary>
    public enum WinChartMouseUsage
    {
        /// <summary>
        /// On the desktop, default behaves the same as <see cref="ScrollOnDrag" />. On touch screen, default behaves 
        /// the same as <see cref="ScrollOnDrop" />. 
        /// </summary>
        Default = 0,

        /// <summary>
        /// The chart optimizes for desktop users, with zoom in / out controled by mouse wheel, and plot area 
        /// scrolling controlled by dragging the mouse.
        /// </summary>
        ScrollOnDrag = 1,

        /// <summary>
        /// The chart optimizes for touch screen users, with zoom in / out controled by pinch gesture, and plot 
        /// area scrolling controlled by tapping and dropping at the center of the target can be moved to.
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
        /// Same as ScrollOnDrag except that scolling direction is reversed.
        /// </summary>
        ReverseScrollOnDrag = 5,

        /// <summary>
        /// Same as ScrollOnDrop except that scolling direction is reversed.
        /// </summary>
        ReverseScrollOnDrop = 6
    };
}
