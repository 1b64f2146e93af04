using System;
using System.Collections;
using System.Windows.Input;

namespace ChartDirector {
    //
    // ChartDirector for .NET has an additional WPFHotSpotEventArgs for the richer information MouseEventArgs
    //

    /// <summary>
    /// A HotSpotEventHandler is a method that is called when mouse events occur in the WPFChartViewer. To use a
    /// HotSpotEventHandler, you just need to write a method handler that matches the required function header and assign
    /// it to the HotSpot event.
    /// </summary>
    public delegate void WPFHotSpotEventHandler(System.Object sender, WPFHotSpotEventArgs e);

    /// <summary>
    /// Arguments for a WPFHotSpotEventHandler.
    /// </summary>
    public class WPFHotSpotEventArgs : MouseEventArgs
    {
        private Hashtable av;

        internal WPFHotSpotEventArgs(MouseEventArgs e, Hashtable av) :
            base(e.MouseDevice, e.Timestamp, e.StylusDevice)
        {
            this.av = av;
        }

        /// <summary>
        /// Gets or sets the query string or URL associated with the HotSpot that is being activated. It can also get or 
        /// set any other information stored with the associated HotSpot. For example, in the demo programs, it can also
        /// get or set the x and y values of the data point under the mouse.
        /// </summary>
        /// <param name="index">The name of the attribute.</param>
        /// <returns>The value of the attribute.</returns>
        public string this[string index]
        {
            get { return (string)av[index]; }
            set { av[index] = value; }
        }

        /// <summary>
        /// Gets the Hashtable containing the callback attributes associated with the HotSpot.
        /// </summary>
        public Hashtable AttrValues
        {
            get { return av; }
        }
    }

} // namespace ChartDirector
