/*
 * Lets several text boxes be measured and invalidated as one unit, and gives each member a text
 * that falls back to the group's own text and is then passed through a formatter with a per-box
 * argument. A FormattedTextBox joins its group when it is constructed and stays in the group's
 * list until Detach is called. The group's size is therefore the largest size among all boxes
 * still attached.
 */
using System;
using System.Collections.Generic;

namespace ChartDirector.Internal
{
    /// <summary>
    /// A text box that groups other text boxes sharing the same layout.
    /// </summary>
    internal class TextBoxGroup : TextBoxImpl2
    {
        /// <summary>
        /// Members are kept in insertion order; invalidate and the size getters walk this list, so
        /// a box that is never detached keeps counting toward the group's width and height.
        /// </summary>
        private List<TextBoxImpl2> sameLayoutBoxes = new List<TextBoxImpl2>();

        internal TextBoxGroup(DrawArea d) : base(d)
        {
        }

        internal void AddChild(TextBoxImpl2 tb)
        {
            sameLayoutBoxes.Add(tb);
        }

        internal void RemoveChild(TextBoxImpl2 tb)
        {
            sameLayoutBoxes.Remove(tb);
        }

        internal override void invalidate()
        {
            for (int i = 0; i < sameLayoutBoxes.Count; ++i)
                sameLayoutBoxes[i].invalidate();
        }

        public override int getWidth()
        {
            // An empty group reports 0; otherwise the largest member wins, e.g. members 40 and 65
            // wide give 65. getHeight works the same way.
            int w = 0;
            for (int i = 0; i < sameLayoutBoxes.Count; ++i)
                w = Math.Max(w, sameLayoutBoxes[i].getWidth());
            return w;
        }

        public override int getHeight()
        {
            int h = 0;
            for (int i = 0; i < sameLayoutBoxes.Count; ++i)
                h = Math.Max(h, sameLayoutBoxes[i].getHeight());
            return h;
        }
    }

    /// <summary>
    /// A text box in a group whose text is passed through a formatter.
    /// </summary>
    internal class FormattedTextBox : TextBoxImpl2
    {
        private TextBoxGroup group;
        private TextFormatter filter;
        private object extraArg;

        internal FormattedTextBox(DrawArea d, TextBoxGroup group,
            TextFormatter filter, object extraArg) : base(d)
        {
            this.group = group;
            this.filter = filter;
            this.extraArg = extraArg;
            // Registration happens here, so every instance counts toward the group's size until
            // Detach runs.
            group.AddChild(this);
        }

        // Detach the text box from its group.
        internal void Detach()
        {
            group.RemoveChild(this);
        }

        internal override TextBoxImpl2 getDefault()
        {
            return group;
        }

        // Get the text content.  If the text content is empty, use the default
        // content in the text box group. If the default content is empty, return
        // null. If the default content is "{none}", return null.
        internal override System.String getText()
        {
            // When ChartMath.yq accepts the box's own text, the group's text is used instead;
            // "{none}" is matched exactly and case-sensitively, and null is returned for it, so
            // the formatter never receives it.
            String txt = base.getText();
            if (ChartMath.yq(txt))
                txt = group.getText();
            if (ChartMath.yq(txt) || txt == "{none}")
                return null;
            return filter(txt, extraArg);
        }
    }
}
