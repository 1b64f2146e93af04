/*
 * Defines the WPF viewport-change handler signature and its argument type, which only passes the
 * two update flags on to WinViewPortEventArgs.
 */
using System;

namespace ChartDirector
{
    /// <summary>
    /// Arguments for a WPFViewPortEventHandler.
    /// </summary>
    public delegate void WPFViewPortEventHandler(System.Object sender, WPFViewPortEventArgs e);

    public class WPFViewPortEventArgs : WinViewPortEventArgs
    {
        /// <summary>
        /// Internal, so only code inside this library can create these arguments.
        /// </summary>
        internal WPFViewPortEventArgs(bool needUpdateChart, bool needUpdateImageMap) :
            base(needUpdateChart, needUpdateImageMap)
        { }
    }
} // namespace ChartDirector
