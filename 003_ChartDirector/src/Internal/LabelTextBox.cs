/*
 * Picks a label's wrapping width. It uses ox when positive, then oe unless it is -2147483647, then
 * HorizontalMaxWidth or VerticalMaxWidth by text angle when that field is positive, and otherwise
 * the default box's width.
 */
namespace ChartDirector.Internal
{
    internal class LabelTextBox : TextBoxImpl2
    {
        internal LabelTextBox() : base(null)
        {
            HorizontalMaxWidth = 0;
            VerticalMaxWidth = 0;
        }

        internal override int getMaxWidth()
        {
            if ((ox != -2147483647) && (ox > 0))
            {
                return ox;
            }
            if (oe != -2147483647)
            {
                return oe;
            }
            double angle = ArrayUtil.c(getTextAngle(), 180d);
            // After ArrayUtil.c with 180, an angle of 15 or less or 165 or more counts as
            // horizontal, and 75 to 105 counts as vertical. Angles in between, such as 45, always
            // use the default width.
            if ((angle <= 15d) || (angle >= 165d))
            {
                if (HorizontalMaxWidth > 0)
                {
                    return HorizontalMaxWidth;
                }
            }
            else if ((angle >= 75d) && (angle <= 105d))
            {
                if (VerticalMaxWidth > 0)
                {
                    return VerticalMaxWidth;
                }
            }
            return getDefault().getMaxWidth();
        }

        #region 字段

        internal int HorizontalMaxWidth;

        internal int VerticalMaxWidth;

        #endregion
    }
}
