/*
 * Finds a label's maximum width by following getDefault past boxes whose pf is -2147483647, then
 * falls back to t() or, failing that, no limit.
 */
using System;

namespace ChartDirector.Internal
{
    class MaxWidthTextBox : TextBoxImpl2
    {
        internal MaxWidthTextBox(DrawArea A_0) : base(A_0)
        {
        }

        internal override int getMaxWidth()
        {
            TextBoxImpl2 box;
            for (box = this; box.pf == -2147483647; box = box.getDefault())
                ;
            // A box that is its own default ends the chain, and its pf is used like any other.
            if (box.pf > 0)
                return box.pf;
            int maxWidth;
            if ((maxWidth = t()) > 0)
                return maxWidth;
            return Int32.MaxValue;
        }
    }
}
