/*
 * Picks a label's maximum width from its text angle, so a box can use one limit for near
 * horizontal text and another for near vertical text.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Security;

namespace ChartDirector.Internal
{
    /// <summary>
    /// A text box with separate maximum widths for near horizontal and near
    /// vertical text.
    /// </summary>
    class RotatedTextBox : TextBoxImpl2
    {
        /// <summary>
        /// the max width when the text is near horizontal
        /// </summary>
        internal int HorizontalMaxWidth;

        /// <summary>
        /// the max width when the text is near vertical
        /// </summary>
        internal int VerticalMaxWidth;

        /// <summary>
        /// default constructor
        /// </summary>
        internal RotatedTextBox() : base(null)
        {
        }

        /// <summary>
        /// get the truncation size based on the text angle
        /// </summary>
        internal override int getMaxWidth()
        {
            // pf, when positive and not -int.MaxValue, comes first, then om when it is not
            // -int.MaxValue; the angle limits are used only when neither condition holds.
            if (pf != -int.MaxValue && pf > 0)
                return pf;
            if (om != -int.MaxValue)
                return om;
            double angle = ChartMath.c(getTextAngle(), 180);   // normalized to 0 <= angle < 180
            // Near horizontal means within 15 degrees of 0 or 180, so 170 counts, and near
            // vertical means 75 to 105. Angles such as 45, or a limit of zero or less, fall
            // through to the default box's width.
            if (angle <= 15 || angle >= 165)
            {
                if (this.HorizontalMaxWidth > 0)
                    return this.HorizontalMaxWidth;
            }
            else if (angle >= 75 && angle <= 105)
            {
                if (this.VerticalMaxWidth > 0)
                    return this.VerticalMaxWidth;
            }
            return getDefault().getMaxWidth();
        }
    }
}
