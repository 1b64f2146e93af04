/*
 * Holds an outline color and a fill color for a ThreeDScatterGroup and hands the drawing back to
 * that group: Render passes the drawing area, the position and both colors to owner.a. GetStart
 * and GetEnd report the outline color and the fill color, as given to the constructor.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security;

namespace ChartDirector.Internal
{
    /// <summary>
    /// Draws shapes on ThreeDScatterGroup.
    /// </summary>
    class ScatterGroupLayer : DrawLayer
    {
        /// <summary>
        /// The owner group.
        /// </summary>
        private ThreeDScatterGroup owner;

        /// <summary>
        /// The color of the object.
        /// </summary>
        private int color;

        /// <summary>
        /// The optional fill color of the object.
        /// </summary>
        private int fillColor;

        /// <summary>
        /// The owner must not be null, because Render calls into it.
        /// </summary>
        internal ScatterGroupLayer(ThreeDScatterGroup owner, int color, int fillColor) : base()
        {
            this.owner = owner;
            this.color = color;
            this.fillColor = fillColor;
        }

        internal override int GetStart()
        {
            return this.color;
        }

        internal override int GetEnd()
        {
            return this.fillColor;
        }

        // Draws the shape at coordinates (x, y).
        internal override void Render(DrawArea d, int x, int y)
        {
            this.owner.a(d, x, y, this.color, this.fillColor);
        }
    }
}
