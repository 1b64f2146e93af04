/*
 * Recursively cuts a rectangle between a range of tree map nodes. Each level splits the index
 * range in two and gives each part a strip sized by its share, recursing until single nodes get
 * their bounds through SetBounds. splitByValue decides whether the cut index is the middle of the
 * range or the point where the running value crosses half of total.
 */
namespace ChartDirector.Internal
{
	internal class BinaryLayout : TreeMapLayoutBase {
		private bool splitByValue;
		internal BinaryLayout(bool splitByValue) {
			this.splitByValue = splitByValue;
		}
		internal override void Layout(TreeMapNode[] nodes, double left, double top, double right, double bottom) {
			this.LayoutRange(nodes, 0, nodes.Length, left, top, right, bottom);
		}
		private void LayoutRange(TreeMapNode[] nodes, int start, int end, double left, double top, double right, double bottom) {
			// An empty range has nothing to place.
			if (start >= end) {
				return;
			}
			if (start == end - 1) {
				nodes[start].SetBounds(left, top, right, bottom);
				return;
			}
			// The default cut is the middle index, with the extra node going to the first part:
			// start 0 and end 5 give 3.
			int split = (start + end + 1) / 2;
			double total = TreeMapLayoutBase.a(nodes, start, end);
			if (this.splitByValue && total > 0.0) {
				double half = total / 2.0;
				double sum = 0.0;
				split = start;
				while (split < end - 1) {
					double value = nodes[split].getValue();
					sum += value;
					if (sum >= half) {
						// The node at split stays in the first part only when that lands nearer to
						// half. With half 5 and values 1,2,3,4, the sum reaches 6 at the third
						// node; its undershoot 2 beats the overshoot 1, so split becomes 3.
						if (half + value - sum > sum - half) {
							split++;
						}
						break;
					}
					split++;
				}
				// The loop bound keeps at least one node for the second part, and this step keeps
				// at least one for the first.
				if (split == start) {
					split++;
				}
			}
			// With a zero total the strip is sized by node count instead: 2 of 5 nodes gives 0.4.
			double fraction = (total == 0) ? ((double)(split - start) / (end - start)) : (TreeMapLayoutBase.a(nodes, start, split) / total);
			double width = right - left;
			double height = bottom - top;
			// The result of TreeMapLayoutBase.b picks whether the cut runs across x or across y.
			if (TreeMapLayoutBase.b(width, height)) {
				this.LayoutRange(nodes, start, split, left, top, left + width * fraction, bottom);
				this.LayoutRange(nodes, split, end, left + width * fraction, top, right, bottom);
				return;
			}
			this.LayoutRange(nodes, start, split, left, top, right, top + height * fraction);
			this.LayoutRange(nodes, split, end, left, top + height * fraction, right, bottom);
		}
	}
}
