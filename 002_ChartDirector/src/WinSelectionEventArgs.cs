/*
 * Carries a mouse event together with a visibility flag and a viewport's left, top, width and
 * height as doubles. The mouse fields are fixed once built, while the five added values have
 * public setters, so any receiver of the object can read or overwrite them.
 */
using System.Windows.Forms;

namespace ChartDirector
{
    public class WinSelectionEventArgs : MouseEventArgs
    {
        /// <summary>
        /// The four viewport values are stored exactly as given, with no check on their range or on
        /// width and height being positive.
        /// </summary>
        private double vpLeft;
        private double vpTop;
        private double vpWidth;
        private double vpHeight;
        private bool visible;
        /// <summary>
        /// Copies the button, click count, position and wheel delta from the given mouse event, so
        /// a null event throws before any field is set.
        /// </summary>
        internal WinSelectionEventArgs(MouseEventArgs e, bool visible, double vpLeft, 
            double vpTop, double vpWidth, double vpHeight) : 
            base(e.Button, e.Clicks, e.X, e.Y, e.Delta)
        {
            this.visible = visible;
            this.vpLeft = vpLeft;
            this.vpTop = vpTop;
            this.vpWidth = vpWidth;
            this.vpHeight = vpHeight;
        }

        /// <summary>
        /// The flag is not linked to the four viewport values; setting one never changes the
        /// others.
        /// </summary>
        public bool Visible
        {
            get
            {
                return this.visible;
            }
            set
            {
                visible = value;
            }
        }

        public double ViewPortLeft
        {
            get
            {
                return vpLeft;
            }
            set
            {
                vpLeft = value;
            }
        }

        public double ViewPortTop
        {
            get
            {
                return vpTop;
            }
            set
            {
                vpTop = value;
            }
        }

        public double ViewPortWidth
        {
            get
            {
                return vpWidth;
            }
            set
            {
                vpWidth = value;
            }
        }

        public double ViewPortHeight
        {
            get
            {
                return vpHeight;
            }
            set
            {
                vpHeight = value;
            }
        }
    }
}
