/*
 * Holds one data set of a 3D scatter chart and controls how its points, drop lines and legend
 * entry are drawn. Public setters record the symbol shape or image, offsets, drop line and legend
 * icon settings, and the internal methods draw through chart.oh. Point colours go through the
 * palette entry -65529: SetSymbolColor writes it for a z value before a symbol or drop line is
 * drawn, and SetLegendColor writes it before a legend icon is drawn. ScatterGroupIcon is a
 * fixed-size legend layer that calls back into DrawLegendIcon, and LegendTextFormatter hands
 * legend text to the chart with this data set's index.
 */
using ChartDirector.Internal;
using System;
namespace ChartDirector.Internal
{
	/// <summary>
	/// A legend layer of fixed size whose drawing is handed to the owning group's DrawLegendIcon.
	/// </summary>
	internal class ScatterGroupIcon : DrawLayer {
		private ThreeDScatterGroup group;
		private int width;
		private int height;
		internal ScatterGroupIcon(ThreeDScatterGroup group, int width, int height) {
			this.group = group;
			this.width = width;
			this.height = height;
		}
		internal override int GetWidth() {
			return this.width;
		}
		internal override int GetHeight() {
			return this.height;
		}
		internal override void Render(DrawArea d, int x, int y) {
			this.group.DrawLegendIcon(d, x, y, this.width, this.height);
		}
	}
}
namespace ChartDirector
{
	public class ThreeDScatterGroup
	{
			private class LegendTextFormatter : LabelFormatter {
				private ThreeDScatterGroup group;
				internal LegendTextFormatter(ThreeDScatterGroup group) {
					this.group = group;
				}
				internal override string Format(string text, int index) {
					// Passes the text and index as a TextTemplate together with the group's
					// dataSetIndex.
					return this.group.chart.a(new TextTemplate(text, index), this.group.dataSetIndex);
				}
			}
			private int dataSetIndex;
			internal string name;
			internal double[] xValues;
			internal double[] yValues;
			internal double[] zValues;
			private ThreeDScatterChart chart;
			private int xOffset;
			private int yOffset;
			private CustomSymbol symbol;
			private int fillColor;
			private int edgeColor;
			private int dropLineColor;
			private int dropLineWidth;
			private int legendIconWidth;
			private int legendIconHeight;
			private int legendIconColor;
			internal ThreeDScatterGroup(ThreeDScatterChart chart, int dataSetIndex, string name) {
				// Fill -16777216 and edge -65535 are the same values the image overloads of
				// setDataSymbol restore. Legend icon sizes and colour of -1 select the default
				// legend item and a colour taken from the colour axis.
				this.symbol = new CustomSymbol();
				this.fillColor = -16777216;
				this.edgeColor = -65535;
				this.dropLineColor = -16777216;
				this.legendIconWidth = -1;
				this.legendIconHeight = -1;
				this.legendIconColor = -1;
				this.chart = chart;
				this.dataSetIndex = dataSetIndex;
				this.name = name;
				this.xOffset = 0;
				this.yOffset = 0;
			}
			internal void SetData(double[] xData, double[] yData, double[] zData) {
				// Each array is cloned before ArrayUtil.c is applied, so the caller's arrays are
				// not touched by it; a null argument leaves that axis null.
				this.xValues = (xData == null) ? null : ArrayUtil.c((double[])xData.Clone(), 1.7E+308);
				this.yValues = ((yData == null) ? null : ArrayUtil.c((double[])yData.Clone(), 1.7E+308));
				this.zValues = ((zData == null) ? null : ArrayUtil.c((double[])zData.Clone(), 1.7E+308));
			}
			internal void DrawLegend() {
				// The symbol is prepared on chart.oh before the legend check, so this runs even
				// when no entry is added.
				this.symbol.Prepare(this.chart.oh);
				if (this.chart.getLegend() != null && !ArrayUtil.b(this.name)) {
					int iconWidth = this.legendIconWidth;
					int iconHeight = this.legendIconHeight;
					// A zero width or height hides this group's legend entry.
					if (iconHeight == 0 || iconWidth == 0) {
						return;
					}
					// A negative width uses the prepared symbol image as the icon. Otherwise a
					// ScatterGroupIcon of the given size is used, and a negative height copies the
					// width, so setLegendIcon(12) gives a 12 by 12 icon.
					if (iconWidth < 0) {
						this.chart.getLegend().a(this.GetLegendOrder(), (LabelFormatter)new LegendTextFormatter(this), -16777216, 0, new AreaItem(this.symbol.GetTarget()));
					} else {
						this.chart.getLegend().a(this.GetLegendOrder(), (LabelFormatter)new LegendTextFormatter(this), -16777216, 0, new ScatterGroupIcon(this, iconWidth, (iconHeight < 0) ? iconWidth : iconHeight));
					}
				}
			}
			private void SetLegendColor() {
				int color = this.legendIconColor;
				// With no explicit legend colour, a z value comes from the colour axis. A linear
				// scale uses the midpoint (0 to 100 gives 50). A log scale uses the square root of
				// max times min, multiplied by ArrayUtil.d of the minimum, or 1.0 when the ends
				// have opposite signs and the product is negative.
				if (color == -1) {
					ColorAxis colorAxis = this.chart.colorAxis();
					double value = 0.0;
					if (colorAxis.getScaleType() == Axis.LogScale) {
						value = colorAxis.getMaxValue() * colorAxis.getMinValue();
						if (value < 0.0) {
							value = 1.0;
						} else {
							value = Math.Sqrt(value) * ArrayUtil.d(colorAxis.getMinValue());
						}
					} else {
						value = (colorAxis.getMaxValue() + colorAxis.getMinValue()) / 2.0;
					}
					this.SetSymbolColor(value);
					return;
				}
				// An explicit legend colour is written straight into the -65529 palette entry.
				this.chart.oh.SetPaletteColor(color, -65529);
			}
			internal void DrawSymbols() {
				this.SetLegendColor();
				// An edge colour of -1 is replaced by -65535 when the symbol's colours are
				// resolved.
				this.symbol.ResolveColors(this.chart.oh, this.fillColor, (this.edgeColor == -1) ? -65535 : this.edgeColor);
			}
			internal void DrawLegendIcon(DrawArea d, int x, int y, int width, int height) {
				this.SetLegendColor();
				this.symbol.Draw(d, x + width / 2, y + height / 2, width, height);
			}
			internal int[] GetSymbolBounds(double x, double y) {
				// The bounds span the symbol size around the rounded centre plus the offset, with
				// the extra pixel of an odd size going right and down: centre 10 and width 5 give
				// 8 to 13.
				int centerX = (int)Math.Round(x) + this.xOffset;
				int centerY = (int)Math.Round(y) + this.yOffset;
				DrawArea image = this.symbol.GetTarget();
				int width = image.getWidth();
				int height = image.getHeight();
				int[] bounds = new int[4];
				bounds[0] = centerX - width / 2;
				bounds[1] = centerY - height / 2;
				bounds[2] = centerX + (width + 1) / 2;
				bounds[3] = centerY + (height + 1) / 2;
				return bounds;
			}
			private void SetSymbolColor(double z) {
				// A fill of -65529 asks the colour axis for the colour at z; any other fill is
				// used as is for every point.
				this.chart.oh.SetPaletteColor((this.fillColor == -65529) ? this.chart.colorAxis().getColor(z) : this.fillColor, -65529);
			}
			internal void DrawSymbolAt(double x, double y, double z) {
				this.SetSymbolColor(z);
				DrawArea image = this.symbol.GetTarget();
				this.symbol.Draw(this.chart.oh, (int)ArrayUtil.g(x) + this.xOffset, (int)ArrayUtil.g(y) + this.yOffset, image.getWidth(), image.getHeight());
			}
			internal bool HasDropLine() {
				// A drop line is drawn only when its colour differs from -16777216 and its width
				// is positive.
				return this.dropLineColor != -16777216 && this.dropLineWidth > 0;
			}
			internal void DrawDropLine(double x1, double y1, double x2, double y2, double z) {
				this.SetSymbolColor(z);
				// The symbol offset is added to both ends, as it is for symbols, and the palette
				// entry is set for z first.
				this.chart.oh.line(x1 + (double)this.xOffset, y1 + (double)this.yOffset, x2 + (double)this.xOffset, y2 + (double)this.yOffset, this.dropLineColor, this.dropLineWidth);
			}
			private int GetLegendOrder() {
				// Legend positions are 10000 apart per data set: index 0 gives 10000 and index 2
				// gives 30000.
				return (this.dataSetIndex + 1) * 10000;
			}
			private int KeepDynamicColor(int color) {
				// Only -65529 is passed on to the symbol, and every other colour becomes -1 there;
				// the real colour stays in fillColor or edgeColor.
				if (color != -65529) {
					return -1;
				}
				return color;
			}
			public virtual void setDataSymbol(int symbol, int size, int fillColor, int edgeColor, int lineWidth) {
				// A fill of -1 becomes -65528 plus the data set index, so each data set gets its
				// own entry (index 2 gives -65526).
				this.fillColor = ((fillColor == -1) ? (-65528 + this.dataSetIndex) : fillColor);
				this.edgeColor = edgeColor;
				this.symbol.SetShape(symbol, size, this.KeepDynamicColor(fillColor), this.KeepDynamicColor(edgeColor), lineWidth);
			}
			public virtual void setDataSymbol(int symbol, int size, int fillColor, int edgeColor) {
				this.setDataSymbol(symbol, size, fillColor, edgeColor, 1);
			}
			public virtual void setDataSymbol(int symbol, int size, int fillColor) {
				this.setDataSymbol(symbol, size, fillColor, -1, 1);
			}
			public virtual void setDataSymbol(int symbol, int size) {
				this.setDataSymbol(symbol, size, -1, -1, 1);
			}
			public virtual void setDataSymbol(int symbol) {
				this.setDataSymbol(symbol, 5, -1, -1, 1);
			}
			public virtual void setDataSymbol(string image) {
				// Image symbols reset fill and edge to the constructor's values.
				this.fillColor = -16777216;
				this.edgeColor = -65535;
				this.symbol.SetImagePath(image);
			}
			public virtual void setDataSymbol2(string image) {
				this.setDataSymbol(image);
			}
			public virtual void setDataSymbol(DrawArea image) {
				this.fillColor = -16777216;
				this.edgeColor = -65535;
				this.symbol.SetArea(image);
			}
			public virtual void setDataSymbol3(DrawArea image) {
				this.setDataSymbol(image);
			}
			public virtual void setDataSymbol(int[] polygon, int size, int fillColor, int edgeColor) {
				// Colours are handled as in the shape overload, but the int array goes to
				// SetColorTable.
				this.fillColor = ((fillColor == -1) ? (-65528 + this.dataSetIndex) : fillColor);
				this.edgeColor = edgeColor;
				this.symbol.SetColorTable(polygon, size, this.KeepDynamicColor(fillColor), this.KeepDynamicColor(edgeColor));
			}
			public virtual void setDataSymbol(int[] polygon, int size, int fillColor) {
				this.setDataSymbol(polygon, size, fillColor, -1);
			}
			public virtual void setDataSymbol(int[] polygon, int size) {
				this.setDataSymbol(polygon, size, -1, -1);
			}
			public virtual void setDataSymbol(int[] polygon) {
				// Polygon overloads default to size 11, while shape overloads default to size 5.
				this.setDataSymbol(polygon, 11, -1, -1);
			}

			/// <summary>
			/// setDataSymbol4 forwards unchanged to the int array overloads of setDataSymbol.
			/// </summary>
			public virtual void setDataSymbol4(int[] polygon, int size, int fillColor, int edgeColor) {
				this.setDataSymbol(polygon, size, fillColor, edgeColor);
			}
			public virtual void setDataSymbol4(int[] polygon, int size, int fillColor) {
				this.setDataSymbol(polygon, size, fillColor, -1);
			}
			public virtual void setDataSymbol4(int[] polygon, int size) {
				this.setDataSymbol(polygon, size, -1, -1);
			}
			public virtual void setDataSymbol4(int[] polygon) {
				this.setDataSymbol(polygon, 11, -1, -1);
			}

			public virtual void setSymbolOffset(int xOffset, int yOffset) {
				this.xOffset = xOffset;
				this.yOffset = yOffset;
			}
			public virtual void setDropLine(int dropLineColor, int dropLineWidth) {
				this.dropLineColor = dropLineColor;
				this.dropLineWidth = dropLineWidth;
			}
			public virtual void setDropLine(int dropLineColor) {
				this.setDropLine(dropLineColor, 1);
			}
			public virtual void setDropLine() {
				// Without arguments, drop lines use colour -65535 and width 1.
				this.setDropLine(-65535, 1);
			}
			public virtual void setLegendIcon(int width, int height, int color) {
				this.legendIconWidth = width;
				this.legendIconHeight = height;
				this.legendIconColor = color;
			}
			public virtual void setLegendIcon(int width, int height) {
				// An omitted height or colour becomes -1: the height then follows the width, and
				// the colour comes from the colour axis.
				this.setLegendIcon(width, height, -1);
			}
			public virtual void setLegendIcon(int width) {
				this.setLegendIcon(width, -1, -1);
			}
	}
}
