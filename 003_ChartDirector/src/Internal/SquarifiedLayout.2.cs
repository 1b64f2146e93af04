/*
 * Places tree map nodes in rows stacked down the rectangle, choosing how many nodes go in each row
 * by how square their cells would be. Layout gets each row end from FindRowEnd, gives the row a
 * height of unitHeight times rowValue, and hands the row to TreeMapLayoutBase.a to spread across
 * x. When the following row would be the final one, the two rows are merged if that gives a better
 * aspect score. useWorstAspect switches both row finding and scoring between a worst-cell measure
 * and an average-cell measure.
 */
using System;
namespace ChartDirector.Internal
{
	internal class SquarifiedLayout : TreeMapLayoutBase {
		private bool useWorstAspect = true;
		internal SquarifiedLayout(bool useWorstAspect) {
			this.useWorstAspect = useWorstAspect;
		}
		internal override void Layout(TreeMapNode[] nodes, double left, double top, double right, double bottom) {
			int start = 0;
			int count = nodes.Length;
			// unitHeight is the height per unit of the result of TreeMapLayoutBase.a over all
			// nodes; scale divides it by the width and is what every aspect helper receives.
			double unitHeight = (bottom - top) / (double)TreeMapLayoutBase.a(nodes, start, count);
			double scale = unitHeight / (right - left);
			// nextEnd holds a row end already found by the look-ahead so the next pass can reuse
			// it; -1 means none is held.
			int nextEnd = -1;
			while (start < count) {
				int end = (nextEnd != -1) ? nextEnd : this.FindRowEnd(nodes, start, count, scale);
				double rowValue = TreeMapLayoutBase.a(nodes, start, end);
				// The look-ahead applies only when the row after this one would reach the last
				// node.
				if (end < count && (nextEnd = this.FindRowEnd(nodes, end, count, scale)) >= count) {
					double firstAspect = this.RowAspect(nodes, start, end, scale);
					double secondAspect = this.RowAspect(nodes, end, nextEnd, scale);
					double mergedAspect = this.RowAspect(nodes, start, nextEnd, scale);
					// Rows merge when the merged score is below the mean of the two separate
					// scores: scores 2 and 6 against 3 give 8 > 6, so both rows become one and the
					// held end is cleared.
					if (firstAspect + secondAspect > mergedAspect + mergedAspect) {
						rowValue += TreeMapLayoutBase.a(nodes, end, nextEnd);
						end = nextEnd;
						nextEnd = -1;
					}
				}
				double rowBottom = top + unitHeight * rowValue;
				TreeMapLayoutBase.a(nodes, start, end, left, top, right, rowBottom, true);
				top = rowBottom;
				start = end;
			}
		}
		private int FindRowEnd(TreeMapNode[] nodes, int start, int end, double scale) {
			if (!this.useWorstAspect) {
				return this.FindRowEndByAverage(nodes, start, end, scale);
			}
			return SplitHelper.a(nodes, start, end, scale);
		}
		private int FindRowEndByAverage(TreeMapNode[] nodes, int start, int end, double scale) {
			double sum = 0.0;
			// Starting at 1E+308 lets the first nonzero node through. The row then grows until
			// adding node i makes the average aspect worse, and node i is left for the next row.
			double previous = 1E+308;
			for (int i = start; i < end; i++) {
				double value = nodes[i].getValue();
				// Zero-valued nodes leave the sum unchanged and simply join the current row.
				if (value != 0.0) {
					sum += value;
					double rowScale = scale * sum * sum;
					double average = this.AverageAspect(nodes, start, i + 1, rowScale);
					if (average > previous) {
						return i;
					}
					previous = average;
				}
			}
			return end;
		}
		private double AverageAspect(TreeMapNode[] nodes, int start, int end, double rowScale) {
			double total = 0.0;
			int count = 0;
			for (int i = start; i < end; i++) {
				double value = nodes[i].getValue();
				if (value > 0.0) {
					total += TreeMapLayoutBase.a(rowScale, value);
					count++;
				}
			}
			// A row with no positive value gets a neutral score of 1.0.
			if (count <= 0) {
				return 1.0;
			}
			return total / (double)count;
		}
		private double RowAspect(TreeMapNode[] nodes, int start, int end, double scale) {
			if (!this.useWorstAspect) {
				return this.AverageRowAspect(nodes, start, end, scale);
			}
			return this.WorstAspect(nodes, start, end, scale);
		}
		private double WorstAspect(TreeMapNode[] nodes, int start, int end, double scale) {
			double sum = 0.0;
			double minValue = 1E+308;
			double maxValue = -1E+308;
			for (int i = start; i < end; i++) {
				double value = nodes[i].getValue();
				// Only the smallest and largest nonzero values are scored, and the larger of their
				// two results is the row's score; an all-zero row returns 1.0.
				if (value != 0.0) {
					minValue = Math.Min(minValue, value);
					maxValue = Math.Max(maxValue, value);
					sum += value;
				}
			}
			if (0.0 == sum) {
				return 1.0;
			}
			double rowScale = scale * sum * sum;
			return Math.Max(TreeMapLayoutBase.a(rowScale, minValue), TreeMapLayoutBase.a(rowScale, maxValue));
		}
		private double AverageRowAspect(TreeMapNode[] nodes, int start, int end, double scale) {
			double sum = TreeMapLayoutBase.a(nodes, start, end);
			double rowScale = scale * sum * sum;
			return this.AverageAspect(nodes, start, end, rowScale);
		}
	}
}
