/*
 * Formats pyramid chart labels by passing each label string and number, with the index fixed at
 * construction, to the chart's a method.
 */
namespace ChartDirector.Internal {
    class PyramidLabelFormatter : LabelFormatter {
        private PyramidChart chart;
        private int index;

        internal PyramidLabelFormatter(PyramidChart c, int i) {
            chart = c;
            index = i;
        }

        internal override string FormatLabel(string s, int i) {
            return chart.a(index, s, i);
        }
    }
}
