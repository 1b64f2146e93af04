using System;
using System.Windows.Input;

namespace ChartDirector {
    //
    // ChartDirector for .NET has an additional WPFSelectionEventArgs for the richer information MouseEventArgs
    // 

    /// <summary>
    /// A WPFSelectionEventHandler is a method that is called when selection events occur in the WPFChartViewer. To
    /// use a WPFSelectionEventHandler, you just need to write a method handler that matches the required function
    /// header and assign it to the Selection event.
    /// </summary>
    public delegate void WPFSelectionEventHandler(System.Object sender, WPFSelectionEventArgs e);

    /// <summary>
    /// Arguments for a WPFSelectionEventHandler.
    /// </summary>
    public class WPFSelectionEventArgs : MouseEventArgs
    {
        double vpLeft, vpTop, vpWidth, vpHeight;
        bool visible;

        internal WPFSelectionEventArgs(MouseEventArgs e, bool visible, double vpLeft, double vpTop, 
            double vpWidth, double vpHeight) : base(e.MouseDevice, e.Timestamp, e.StylusDevice)
        {
            this.visible = visible;
            this.vpLeft = vpLeft;
            this.vpTop = vpTop;
            this.vpWidth = vpWidth;
            this.vpHeight = vpHeight;
        }

        /// <summary>
        /// Gets or sets whether the selection rectangle is visible.
        /// </summary>
        public bool Visible
        {
            get { return visible; }
            set { visible = value; }
        }

        /// <summary>
        /// Gets or sets the left x coordinate of the selection rectangle in relative units (0 - 1).
        /// </summary>
        public double ViewPortLeft
        {
            get { return vpLeft; }
            set { vpLeft = value; }
        }

        /// <summary>
        /// Gets or sets the top y coordinate of the selection rectangle in relative units (0 - 1).
        /// </summary>
        public double ViewPortTop
        {
            get { return vpTop; }
            set { vpTop = value; }
        }

        /// <summary>
        /// Gets or sets the width of the selection rectangle in relative units (0 - 1).
        /// </summary>
        public double ViewPortWidth
        {
            get { return vpWidth; }
            set { vpWidth = value; }
        }

        /// <summary>
        /// Gets or sets the height of the selection rectangle in relative units (0 - 1).       
        /// </summary>
        public double ViewPortHeight
        {
            get { return vpHeight; }
            set { vpHeight = value; }
        }
    }

} // namespace ChartDirector
