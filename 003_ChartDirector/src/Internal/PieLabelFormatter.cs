using System;

namespace ChartDirector.Internal
{
    //
    // Label formatter that delegates to a pie chart
    //
    internal class PieLabelFormatter : LabelFormatter
    {
        private PieChart chart;
        private int index;

        internal PieLabelFormatter(PieChart pieChart, int labelIndex)
        {
            chart = pieChart;
            index = labelIndex;
        }

        /// <summary>
        /// Passes the index captured at construction to the chart together with every text and
        /// mode.
        /// </summary>
        internal override String FormatLabel(String text, int mode)
        {
            return chart.a(index, text, mode);
        }
    }
}
