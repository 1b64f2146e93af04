/*
 * Lays tree map nodes out in one sweep. Without alternate, the whole range goes to
 * TreeMapLayoutBase.a with a fixed orientation; with alternate, each node takes a strip of the
 * space still free and the orientation flips after every node.
 */
namespace ChartDirector.Internal
{
	internal class SliceAndDiceLayout : TreeMapLayoutBase {
		private bool splitVertically;
		private bool alternate;
		internal SliceAndDiceLayout(int direction, bool alternate) {
			// Even direction codes start with strips along y, odd ones along x.
			this.splitVertically = (direction % 2 == 0);
			this.alternate = alternate;
		}
		internal override void Layout(TreeMapNode[] nodes, double left, double top, double right, double bottom) {
			if (!this.alternate) {
				TreeMapLayoutBase.a<TreeMapNode>(nodes, 0, nodes.Length, left, top, right, bottom, this.splitVertically);
				return;
			}
			this.SliceAndDice(nodes, left, top, right, bottom);
		}
		public void SliceAndDice(TreeMapNode[] nodes, double left, double top, double right, double bottom) {
			double remaining = TreeMapLayoutBase.a(nodes);
			bool vertical = this.splitVertically;
			// Each node takes value / remaining of what is left. With remaining 4 and values
			// 2,1,1, the first node gets half the height, the second half of the remaining width,
			// and the third all that is left. Once remaining reaches zero, later nodes are not
			// given bounds here.
			for (int i = 0; i < nodes.Length && remaining > 0.0; i++) {
				double value = nodes[i].getValue();
				if (vertical) {
					double height = (bottom - top) * value / remaining;
					nodes[i].SetBounds(left, top, right, top + height);
					top += height;
				} else {
					double width = (right - left) * value / remaining;
					nodes[i].SetBounds(left, top, left + width, bottom);
					left += width;
				}
				remaining -= value;
				vertical = !vertical;
			}
		}
	}
}
