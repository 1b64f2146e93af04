using System.Collections;
using System.Windows.Forms;

namespace ChartDirector
{
    public class WinHotSpotEventArgs : MouseEventArgs
    {
        private Hashtable av;
        internal WinHotSpotEventArgs(MouseEventArgs e, Hashtable av) : 
            base(e.Button, e.Clicks, e.X, e.Y, e.Delta)
        {
            this.av = av;
        }

        /// <summary>
        /// Gets or sets the attribute value corresponding to the specified key. 
        /// </summary>
        /// <value>
        /// The attribute value.
        /// </value>
        public string this[string index]
        {
            get
            {
                return (string)av[index];
            }
            set
            {
                av[index] = value;
            }
        }

        /// <summary>
        /// Gets the attribute values stored in this object.
        /// </summary>
        /// <returns>
        /// The hashtable of attribute values.
        /// </returns>
        public Hashtable AttrValues
        {
            get
            {
                return av;
            }
        }

        /// <summary>
        /// Gets the attribute values stored in this object.
        /// </summary>
        /// <returns>
        /// The hashtable of attribute values.
        /// </returns>
        public Hashtable GetAttrValues()
        {
            return av;
        }
    }
}
