namespace ChartDirector
{
    /// <summary>
    /// An enumeration for describing the directions in which the viewers scroll and zoom.
    /// </summary>
    public enum WinChartDirection
    {
        /// <summary>
        /// Horizontally only. This is the default.
        /// </summary>
        Horizontal = 0,

        /// <summary>
        /// Vertically only.
        /// </summary>
        Vertical = 1,

        /// <summary>
        /// Both horizontally and vertically, keeping the width to height ratio of the view port.
        /// </summary>
        KeepAspectRatio = 3
    };
}
