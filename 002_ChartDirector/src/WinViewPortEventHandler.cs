using System;

namespace ChartDirector
{
    /// <summary>
    /// Arguments for a WinViewPortEventHandler.
    /// </summary>
    public delegate void WinViewPortEventHandler(System.Object sender, WinViewPortEventArgs e);
}
