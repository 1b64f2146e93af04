/*
 * Represents one node of a tree map: its value and label, its child nodes, per-node styling and
 * layout settings, and the rectangle a layout gives it. A value of 1.7E+308 marks a node whose
 * value comes from its children. getValue then sums the children recursively and caches the result
 * until SetOrder clears it. Layouts read getValue and write through SetBounds, and the public
 * getters report those bounds as integer pixels.
 */
using ChartDirector.Internal;
using System;
using System.Collections.Generic;
namespace ChartDirector
{
	public class TreeMapNode : IComparable<TreeMapNode>
	{
		/// <summary>
		/// 1.7E+308 is the not-set marker used here by value, aspectRatio and cachedValue.
		/// </summary>
		private double value = 1.7E+308;
		private string label;
		internal LabelTextBox labelFormat;
		internal TreeMapNode parent;
		private List<TreeMapNode> children;
		internal ExtraFieldStore extraFields;
		internal int layoutMethod;
		internal int layoutDirection;
		internal int layoutSwap;
		internal int fillColor = -1;
		internal int edgeColor = -1;
		internal int raisedEffect = -2147483647;
		internal double aspectRatio = 1.7E+308;
		internal int sortMode = -2;
		private double left;
		private double top;
		private double right;
		private double bottom;
		internal int order;
		/// <summary>
		/// Holds the sum of child values kept by getValue; 1.7E+308 means it has not been computed
		/// yet.
		/// </summary>
		private double cachedValue = 1.7E+308;
		internal TreeMapNode[] childArray;
		internal TreeMapNode(TreeMapNode parent, double value, string label, int fillColor) {
			this.parent = parent;
			this.value = value;
			this.label = label;
			this.fillColor = fillColor;
		}
		internal void SetOrder(int order) {
			this.order = order;
			// Setting the order drops the cached value and childArray.
			this.cachedValue = 1.7E+308;
			this.childArray = null;
		}
		public int CompareTo(TreeMapNode rhs) {
			double value = this.getValue();
			double value2 = rhs.getValue();
			// Nodes compare by value first and then by order, so equal values still sort in a
			// fixed way; equal value and order give 0.
			if (value > value2) {
				return 1;
			}
			if (value < value2) {
				return -1;
			}
			if (this.order > rhs.order) {
				return 1;
			}
			if (this.order < rhs.order) {
				return -1;
			}
			return 0;
		}
		public override string ToString() {
			return string.Concat(new string[]
			{
				"[",
				(this.label == null) ? "null" : this.label,
				"] = ",
				this.value.ToString(),
				" => (",
				this.GetLeft().ToString(),
				", ",
				this.GetTop().ToString(),
				") to (",
				this.GetRight().ToString(),
				", ",
				this.GetBottom().ToString(),
				")"
			});
		}
		public virtual TreeMapNode getNode(int i) {
			// An index out of range, or a node with no children, gives null instead of an
			// exception.
			if (i < 0 || i >= this.getNodeCount()) {
				return null;
			}
			return this.children[i];
		}
		public virtual int getNodeCount() {
			if (this.children != null) {
				return this.children.Count;
			}
			return 0;
		}
		public virtual void setData(double[] data, string[] labels, int[] colors) {
			// Existing children are removed before the new ones are added.
			if (this.children != null) {
				this.children.Clear();
			}
			// One child is made per index, up to the largest result of ArrayUtil.a over the three
			// arrays. The values 1.7E+308, null and -1 are passed as the third argument for value,
			// label and colour.
			int count = Math.Max(ArrayUtil.a(data), Math.Max(ArrayUtil.a(labels), ArrayUtil.a(colors)));
			for (int i = 0; i < count; i++) {
				this.AddChild(ArrayUtil.a<double>(data, i, 1.7E+308), ArrayUtil.a<string>(labels, i, null), ArrayUtil.a<int>(colors, i, -1));
			}
		}
		public virtual void setData(double[] value, string[] label) {
			this.setData(value, label, null);
		}
		public virtual void setData(double[] value) {
			this.setData(value, null, null);
		}
		private ExtraFieldStore GetExtraFields() {
			if (this.extraFields == null) {
				this.extraFields = new ExtraFieldStore();
			}
			return this.extraFields;
		}
		public virtual void addExtraField(string[] texts) {
			this.GetExtraFields().a(texts);
		}
		public virtual void addExtraField(double[] numbers) {
			this.GetExtraFields().a(numbers);
		}
		public virtual void addExtraField(DateTime[] dates) {
			// Dates go through Chart.CTime and are stored as a numeric field.
			this.addExtraField(Chart.CTime(dates));
		}
		public virtual void addExtraField2(double[] numbers) {
			this.addExtraField(numbers);
		}
		public virtual void addExtraField2(DateTime[] dates) {
			this.addExtraField(dates);
		}
		public virtual void setColors(int fillColor, int edgeColor, int raisedEffect) {
			this.fillColor = fillColor;
			this.edgeColor = edgeColor;
			this.raisedEffect = raisedEffect;
		}
		public virtual void setColors(int fillColor, int edgeColor) {
			// -2147483647 is the same raisedEffect a new node starts with.
			this.setColors(fillColor, edgeColor, -2147483647);
		}
		public virtual void setColors(int fillColor) {
			this.setColors(fillColor, -1, -2147483647);
		}
		public virtual void setLayoutMethod(int layoutMethod, int layoutDirection, bool swapXY) {
			this.layoutMethod = layoutMethod;
			this.layoutDirection = layoutDirection;
			// swapXY is stored as 1 or -1. The two-argument overload then sets 0, so layoutSwap
			// has three states.
			this.layoutSwap = (swapXY ? 1 : -1);
		}
		public virtual void setLayoutMethod(int layoutMethod, int layoutDirection) {
			this.setLayoutMethod(layoutMethod, layoutDirection, false);
			this.layoutSwap = 0;
		}
		public virtual void setLayoutMethod(int layoutMethod) {
			// The direction defaults to -1.
			this.setLayoutMethod(layoutMethod, -1);
		}
		public virtual void setLayoutAspectRatio(double ratio) {
			// A negative ratio resets to the 1.7E+308 marker.
			this.aspectRatio = ((ratio < 0.0) ? 1.7E+308 : ratio);
		}
		public virtual void setLayoutAspectMultiplier(double multiplier) {
			// The multiplier is stored negated, so a negative aspectRatio tells it apart from a
			// ratio: multiplier 2 stores -2. A multiplier of zero or less resets to 1.7E+308.
			this.aspectRatio = ((multiplier <= 0.0) ? 1.7E+308 : (-multiplier));
		}
		public virtual TextBox setLabelFormat(string format, string font, int fontSize, int fontColor, int alignment) {
			// Every call replaces the label box with a new one, which drops any earlier settings
			// made on a previously returned TextBox.
			this.labelFormat = new LabelTextBox();
			this.labelFormat.setText(format);
			this.labelFormat.setFontStyle(font);
			this.labelFormat.setFontSize((double)fontSize);
			this.labelFormat.setFontColor(fontColor);
			this.labelFormat.setAlignment(alignment);
			return this.labelFormat;
		}
		public virtual TextBox setLabelFormat(string format, string font, int fontSize, int fontColor) {
			return this.setLabelFormat(format, font, fontSize, fontColor, 7);
		}
		public virtual TextBox setLabelFormat(string format, string font, int fontSize) {
			return this.setLabelFormat(format, font, fontSize, -65534, 7);
		}
		public virtual TextBox setLabelFormat(string format, string font) {
			return this.setLabelFormat(format, font, 10, -65534, 7);
		}
		public virtual TextBox setLabelFormat(string format) {
			return this.setLabelFormat(format, "Arial", 10, -65534, 7);
		}

		public virtual TextBox setLabelFormat() {
			// With no arguments the label shows {label} in Arial 10, with colour -65534 and
			// alignment 7.
			return this.setLabelFormat("{label}", "Arial", 10, -65534, 7);
		}
		internal double GetLeft() {
			return this.left;
		}
		internal double GetTop() {
			return this.top;
		}
		internal double GetRight() {
			return this.right;
		}
		internal double GetBottom() {
			return this.bottom;
		}
		internal double GetSpanX() {
			return this.GetRight() - this.GetLeft();
		}
		internal double GetSpanY() {
			return this.GetBottom() - this.GetTop();
		}
		public virtual int getLeftX() {
			// Min and max let a rectangle with reversed sides still report its smaller edge here
			// and its larger edge in getRightX.
			return ArrayUtil.f(Math.Min(this.GetLeft(), this.GetRight()));
		}
		public virtual int getTopY() {
			return ArrayUtil.f(Math.Min(this.GetTop(), this.GetBottom()));
		}
		public virtual int getWidth() {
			return this.getRightX() - this.getLeftX();
		}
		public virtual int getHeight() {
			return this.getBottomY() - this.getTopY();
		}
		public virtual int getRightX() {
			return ArrayUtil.f(Math.Max(this.GetLeft(), this.GetRight()));
		}
		public virtual int getBottomY() {
			return ArrayUtil.f(Math.Max(this.GetTop(), this.GetBottom()));
		}
		public virtual void setPos(int x, int y, int w, int h) {
			// Width and height become right and bottom: x 10 and w 30 give right 40.
			this.SetBounds((double)x, (double)y, (double)(x + w), (double)(y + h));
		}
		internal void AddChild(double value, string label, int fillColor) {
			if (this.children == null) {
				this.children = new List<TreeMapNode>();
			}
			this.children.Add(new TreeMapNode(this, value, label, fillColor));
		}
		internal TreeMapNode[] GetChildArray() {
			if (this.children != null) {
				// Returns a new array, so changes to it leave the child list unchanged; gives null
				// when there are no children.
				return this.children.ToArray();
			}
			return null;
		}
		public virtual double getValue() {
			// A set value counts by its absolute size, so -5 and 5 weigh the same.
			if (this.value != 1.7E+308) {
				return Math.Abs(this.value);
			}
			// An unset value is the sum of child values, computed once and then reused; a node
			// with no children gets 0.
			if (this.cachedValue == 1.7E+308) {
				this.cachedValue = 0.0;
				if (this.children != null) {
					for (int i = 0; i < this.children.Count; i++) {
						this.cachedValue += this.children[i].getValue();
					}
				}
			}
			return this.cachedValue;
		}
		public virtual string getLabel() {
			return this.label;
		}
		public virtual void setSorting(int mode) {
			this.sortMode = mode;
		}
		internal void SetBounds(double left, double top, double right, double bottom) {
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
		}
	}
}
