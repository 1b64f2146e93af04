using System;
using System.Windows.Forms;

namespace ChartDirector {
    /// <summary>
    /// A WinSelectionEventHandler is a method that is called when selection events occur in the WinChartViewer. To
    /// use a WinSelectionEventHandler, you just need to write a method handler that matches the required function
    /// header and assign it to the Selection event.
    /// </summary>
    public delegate void WinSelectionEventHandler(System.Object sender, WinSelectionEventArgs e);
} // namespace ChartDirector
