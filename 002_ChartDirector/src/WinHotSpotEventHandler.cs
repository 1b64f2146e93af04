using System;
using System.Windows.Forms;

namespace ChartDirector
{
    /// <summary>
    /// A HotSpotEventHandler is a method that is called when mouse events occur in the WinChartViewer. To use a
    /// HotSpotEventHandler, you just need to write a method handler that matches the required function header and 
    /// assign it to the HotSpot event.
    /// </summary>
    public delegate void WinHotSpotEventHandler(System.Object sender, WinHotSpotEventArgs e);
}
