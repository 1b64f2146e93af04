/*
 * Picks a label's wrapping width. It uses pf when positive, then om unless it is -2147483647, then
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
            if ((pf != -2147483647) && (pf > 0))
            {
                return pf;
            }
            if (om != -2147483647)
            {
                return om;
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
