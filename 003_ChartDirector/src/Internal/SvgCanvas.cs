/*
 * Builds an SVG document from drawing calls by collecting markup fragments in draw order, together
 * with paint definitions and other defs. Drawing methods write a shape element and then a separate
 * use element from RenderFill, which applies plain colors or a registered paint object.
 * Consecutive line segments are buffered as one polyline and flushed before any other element is
 * added, so draw order holds. Layer-wide effects such as clipping, shadows, scaling and matrices
 * wrap the whole element list in a group. WriteSvg emits the header, defs and body, and
 * BuildSymbol lets one canvas be embedded in another as a symbol.
 */
using System;
using System.IO;
using ChartDirector;
using ChartDirector.Internal;
namespace ChartDirector.Internal {
/// <summary>Internal use only.</summary>
internal class SvgCanvas {
	/// <summary>
	/// Fixed for the canvas's lifetime; BuildSymbol names the symbol "g" plus this value, and
	/// DrawLayer uses it to embed a layer only once.
	/// </summary>
	private long canvasId;
	/// <summary>
	/// Source of output settings such as precisetext, noxmldecl, nodoctype, width and height, and
	/// of resources.
	/// </summary>
	private CommandRecorder recorder;
	/// <summary>
	/// FindPaint falls back to this canvas only after UseParentPaints has been called.
	/// </summary>
	private SvgCanvas parent;
	private bool useParentPaints;
	/// <summary>
	/// Maps a paint id to its position in paints; re-registering an id points it at the newest
	/// entry.
	/// </summary>
	private System.Collections.Generic.Dictionary<int,int> paintIndex = new System.Collections.Generic.Dictionary<int,int>();
	private System.Collections.Generic.List<ChartElement> paints = new System.Collections.Generic.List<ChartElement>();
	/// <summary>
	/// Markup fragments in the order they are written inside the body group; index 0 is the bottom
	/// layer.
	/// </summary>
	private System.Collections.Generic.List<string> elements = new System.Collections.Generic.List<string>();
	/// <summary>
	/// Raw markup written inside the defs element after all paints.
	/// </summary>
	private System.Collections.Generic.List<string> defs = new System.Collections.Generic.List<string>();
	/// <summary>
	/// 0 never writes textLength, 1 writes it only for batches with no run flagged rtl, and values
	/// above 1 always write it.
	/// </summary>
	private int preciseText;
	/// <summary>
	/// Paint ids share DefaultPaintId's upper 16 bits, and FindPaint only looks up ids in that
	/// range.
	/// </summary>
	internal const int DefaultPaintId = -65537;
	/// <summary>
	/// DrawRoundedRect uses this id and the three below it for its four corner gradients;
	/// DrawTriangleGradient reuses it for each triangle.
	/// </summary>
	internal const int GradientBaseId = -65552;
	private int width;
	private int height;
	/// <summary>
	/// True while a clip group opened by SetClipRect still needs its closing tag; CloseClip and
	/// WriteBody close it.
	/// </summary>
	private bool clipOpen;
	/// <summary>
	/// End point of the buffered polyline; 1.7e+308 means no point has been recorded yet.
	/// </summary>
	private double lastX = 1.7e+308;
	private double lastY = 1.7e+308;
	private int polylineWidth;
	private int polylineColor;
	/// <summary>
	/// Flat x,y list holding the start point of each buffered segment; the last end point stays in
	/// lastX/lastY.
	/// </summary>
	private System.Collections.Generic.List<double> polylinePoints = new System.Collections.Generic.List<double>();
	/// <summary>
	/// Dash pattern for the current RenderFill call; WriteFill and WriteFillOrStroke attach it to
	/// strokes.
	/// </summary>
	private int dashPattern;
	/// <summary>
	/// applyFill and applyStroke choose whether WriteFill emits the paint as fill, stroke or both.
	/// </summary>
	private bool applyFill;
	private bool applyStroke;
	/// <summary>
	/// Ids of layers already written into this canvas as symbols, so repeated DrawLayer calls only
	/// add use elements.
	/// </summary>
	private System.Collections.Generic.List<long> embeddedLayers = new System.Collections.Generic.List<long>();
	internal PathBuilder pathBuilder = new PathBuilder();
	/// <summary>
	/// Emits only the L command; WriteMoveTo writes any needed M before it. A segment whose ends
	/// match is dropped.
	/// </summary>
	private class LineSegment : PathSegment {
		internal override void WriteSegment(MarkupWriter writer) {
			if (!this.IsDegenerate())
				writer.Write(" L").WriteRoundedDouble(this.endX).WriteChar(',').WriteRoundedDouble(this.endY);
		}
		internal LineSegment(double x1, double y1, double x2, double y2, int color) : base(x1, y1, x2, y2, color) {}
	}
	/// <summary>
	/// In SVG, an arc whose start and end points coincide is not drawn. A degenerate large arc is
	/// therefore split into two half arcs through the point opposite the start.
	/// </summary>
	private class ArcSegment : PathSegment {
		double centerX;
		double centerY;
		double radiusX;
		double radiusY;
		bool largeArc;
		bool reversed;
		internal ArcSegment(double cx, double cy, double x1, double y1, double rx, double ry, bool largeArc, bool reversed, double x2, double y2, int color) : base(x1,y1,x2,y2,color) {
			this.centerX = cx;
			this.centerY = cy;
			this.radiusX = rx;
			this.radiusY = ry;
			this.largeArc = largeArc;
			this.reversed = reversed;
		}
		internal override void WriteSegment(MarkupWriter writer) {
			if (!this.IsDegenerate()) {
				// SVG arc syntax: radii, x-rotation 0, large-arc flag, then sweep flag 1 unless
				// reversed, then the end point.
				writer.Write(" A").WriteDouble(this.radiusX).WriteChar(',').WriteDouble(this.radiusY).Write(" 0 ").WriteInt(this.largeArc ? 1 : 0);
				writer.Write(this.reversed ? " 0 " : " 1 ").WriteRoundedDouble(this.endX).WriteChar(',').WriteRoundedDouble(this.endY);
			}
			else if (this.largeArc && (Math.Abs(this.centerX - this.startX) > 0.005 || Math.Abs(this.centerY - this.startY) > 0.005)) {
				// Example: center (10,10) and start (15,10) give the opposite point (5,10). The
				// first half arc goes there and the second returns to the end point.
				double oppositeX = this.centerX * 2 - this.startX;
				double oppositeY = this.centerY * 2 - this.startY;
				writer.Write(" A").WriteDouble(this.radiusX).WriteChar(',').WriteDouble(this.radiusY).Write(" 0 0 ");
				writer.Write(this.reversed ? " 0 " : " 1 ").WriteRoundedDouble(oppositeX).WriteChar(',').WriteRoundedDouble(oppositeY);
				writer.Write(" A").WriteDouble(this.radiusX).WriteChar(',').WriteDouble(this.radiusY).Write(" 0 0 ");
				writer.Write(this.reversed ? " 0 " : " 1 ").WriteRoundedDouble(this.endX).WriteChar(',').WriteRoundedDouble(this.endY);
			}
		}
	}
	/// <summary>Internal use only.</summary>
	internal class PathBuilder {
		/// <summary>
		/// Segments in the order they are added; Render joins them into one path, adding M commands
		/// wherever two segments are not contiguous.
		/// </summary>
		System.Collections.Generic.List<PathSegment> segments = new System.Collections.Generic.List<PathSegment>();
		/// <summary>
		/// True while every added segment has the same color as the first one, which is held in
		/// commonColor.
		/// </summary>
		bool singleColor;
		int commonColor;
		/// <summary>Internal use only.</summary>
		internal void Clear() {
			this.segments.Clear();
		}
		/// <summary>
		/// The first segment after Clear resets the tracking, so stale state from an earlier shape
		/// has no effect.
		/// </summary>
		void TrackColor(int color) {
			if (this.segments.Count == 0) {
				this.commonColor = color;
				this.singleColor = true;
			}
			this.singleColor = this.singleColor && this.commonColor == color;
		}
		/// <summary>Internal use only.</summary>
		internal void AddLine(double x1, double y1, double x2, double y2, int color, bool connected) {
			// Shifts all points by half a pixel, like the canvas's own draw methods, so callers
			// pass unshifted coordinates.
			x1 += 0.5;
			y1 += 0.5;
			x2 += 0.5;
			y2 += 0.5;
			this.TrackColor(color);
			this.segments.Add(new LineSegment(x1,y1,x2,y2,color));
		}
		/// <summary>Internal use only.</summary>
		internal void AddArc(double cx, double cy, double rx, double ry, double x1, double y1, double x2, double y2, int color) {
			// Always a small arc with sweep flag 1, so the arc must span less than half the
			// ellipse and run in the positive sweep direction.
			cx += 0.5;
			cy += 0.5;
			x1 += 0.5;
			y1 += 0.5;
			x2 += 0.5;
			y2 += 0.5;
			this.TrackColor(color);
			this.segments.Add(new ArcSegment(cx, cy, x1, y1, rx, ry, false, false,x2, y2, color));
		}
		/// <summary>Internal use only.</summary>
		internal void AddEllipticalArc(double cx, double cy, double rx, double ry, double startAngle, double endAngle, double x1, double y1, double x2, double y2, int color, bool reverse) {
			// When reverse is set the endpoints are swapped and the sweep flag cleared. The
			// large-arc flag is set when ChartMath.c of the angular span and 360 exceeds 180.
			cx += 0.5;
			cy += 0.5;
			x1 += 0.5;
			y1 += 0.5;
			x2 += 0.5;
			y2 += 0.5;
			this.TrackColor(color);
			this.segments.Add(new ArcSegment(cx, cy, reverse ? x2 : x1, reverse ? y2 : y1, rx, ry, (ChartMath.c(endAngle - startAngle, 360) > 180), reverse, reverse ? x1 : x2, reverse ? y1 : y2, color));
		}
		/// <summary>Internal use only.</summary>
		internal long Render(SvgCanvas canvas, int fillColor, bool omitMatchingStroke, bool fillOnly) {
			// Returns -1 for an empty builder; otherwise returns the id of the combined path.
			if (this.segments.Count <= 0) return -1;
			long pathId = ChartMath.a();
			// A single path is written when it will be filled or when one color can stroke all
			// segments; multi-color outlines are drawn per segment below.
			if ((fillColor != -16777216) || this.singleColor) {
				MarkupWriter writer = new MarkupWriter();
				writer.OpenElementWithId("path", pathId).WriteAttribute("stroke-linecap", "butt");
				writer.Write(" d='");
				double lastX;
				double lastY;
				lastX = 1.7e+308;
				lastY = 1.7e+308;
				for (int i = 0; i < this.segments.Count; ++i) {
					PathSegment segment = this.segments[i];
					segment.WriteMoveTo(writer, lastX, lastY);
					lastX = segment.endX;
					lastY = segment.endY;
				}
				// Filled shapes are always closed with Z. Unfilled ones are closed only when the
				// last end point matches the first start point after scaling by 1000 and passing
				// through ChartMath.g.
				if ((fillColor != -16777216) || ((ChartMath.g(lastX * 1000) == ChartMath.g(this.segments[0].startX * 1000)) && (ChartMath.g(lastY * 1000) == ChartMath.g(this.segments[0].startY * 1000))))
				writer.Write(" Z");
				writer.WriteChar('\'');
				canvas.AddElement(writer);
				// Stroke uses the common color unless fillOnly is set, or the color equals the
				// fill and omitMatchingStroke asks to skip it.
				int strokeColor = (this.singleColor && !fillOnly && ((this.commonColor != fillColor) || !omitMatchingStroke)) ? this.commonColor : -16777216;
				canvas.FlushAndAddElement(canvas.RenderFill(pathId, strokeColor, fillColor));
			}
			// When colors differ, each segment becomes its own stroked path over the shared fill.
			if (!(this.singleColor || fillOnly)) {
				for (int i = 0; i < this.segments.Count; ++i)
					this.segments[i].Render(canvas);
			}
			return pathId;
		}
	}
	/// <summary>
	/// A start and end point with one stroke color; subclasses write only their own path command.
	/// </summary>
	private abstract class PathSegment {
		private int color;
		internal double startX;
		internal double startY;
		internal double endX;
		internal double endY;
		internal abstract void WriteSegment(MarkupWriter writer);
		internal PathSegment(double x1, double y1, double x2, double y2, int color) {
			this.startX = x1;
			this.startY = y1;
			this.endX = x2;
			this.endY = y2;
			this.color = color;
		}
		/// <summary>
		/// Compares both coordinates after multiplying by 1000 and passing them through
		/// ChartMath.g.
		/// </summary>
		internal bool IsDegenerate() {
			return (ChartMath.g(this.startX * 1000) == ChartMath.g(this.endX * 1000)) && (ChartMath.g(this.startY * 1000) == ChartMath.g(this.endY * 1000));
		}
		/// <summary>
		/// Writes M only at the first segment or when the start is more than 1E-05 from the
		/// previous end. A space separates it from earlier commands.
		/// </summary>
		internal void WriteMoveTo(MarkupWriter writer, double lastX, double lastY) {
			if ((lastX == 1.7e+308) || (lastY == 1.7e+308) || (Math.Abs(this.startX - lastX) > 1E-05) || (Math.Abs(this.startY - lastY) > 1E-05)) {
				if ((lastX != 1.7e+308) && (lastY != 1.7e+308))
					writer.WriteChar(' ');
				writer.WriteChar('M').WriteRoundedDouble(this.startX).WriteChar(',').WriteRoundedDouble(this.startY);
			}
			this.WriteSegment(writer);
		}
		/// <summary>
		/// Draws this segment alone as a stroked path in its own color, with no fill.
		/// </summary>
		internal void Render(SvgCanvas canvas) {
			MarkupWriter writer = new MarkupWriter();
			long pathId = ChartMath.a();
			writer.OpenElementWithId("path", pathId).WriteAttribute("stroke-linecap", "butt");
			writer.Write(" d='");
			this.WriteMoveTo(writer, 1.7e+308, 1.7e+308);
			writer.WriteChar('\'');
			canvas.AddElement(writer);
			canvas.FlushAndAddElement(canvas.RenderFill(pathId, this.color, -16777216));
		}
	}
	/// <summary>
	/// Starts at 1x1 until StartCanvas sets the real size. Ratios in ScaleTo and ApplyDropShadow
	/// divide by these values.
	/// </summary>
	internal SvgCanvas(CommandRecorder recorder, SvgCanvas parent) {
		canvasId = ChartMath.a();
		this.recorder = recorder;
		this.parent = parent;
		this.useParentPaints = false;
		preciseText = (int)recorder.GetNumericSetting("precisetext", 1);
		this.width = 1;
		this.height = 1;
		this.clipOpen = false;
	}
	/// <summary>Internal use only.</summary>
	internal void UseParentPaints() {
		// After this call, FindPaint also resolves ids that are registered only on the parent
		// canvas.
		this.useParentPaints = true;
	}
	/// <summary>Internal use only.</summary>
	internal void AddDefs(MarkupWriter writer) {
		// Takes the writer's full text; the defs block is written by WriteSvg, or merged into
		// another canvas by BuildSymbol.
		this.defs.Add(writer.ToString());
	}
	/// <summary>Internal use only.</summary>
	internal void AddDefs(string def) {
		this.defs.Add(def);
	}
	/// <summary>Internal use only.</summary>
	internal void AddElement(MarkupWriter writer) {
		// Goes through FlushAndAddElement so that a pending polyline is written before this
		// element.
		this.FlushAndAddElement(writer.ToString());
	}
	/// <summary>Internal use only.</summary>
	internal void FlushAndAddElement(string element) {
		// The buffered polyline was drawn earlier, so it must land before the new element to keep
		// stacking order.
		this.FlushPolyline();
		this.elements.Add(element);
	}
	/// <summary>
	/// Closes any open clip group first so the cleared list has no dangling tag; paints and defs
	/// are kept.
	/// </summary>
	void ClearElements() {
		this.CloseClip();
		this.elements.Clear();
	}
	/// <summary>Internal use only.</summary>
	internal void StartCanvas(int width, int height, int bgColor) {
		// Closes any open clip before resizing, because later clip tests compare against the new
		// size.
		this.CloseClip();
		this.width = width;
		this.height = height;
		if (bgColor != -16777216) {
			long rectId = ChartMath.a();
			MarkupWriter writer = new MarkupWriter();
			writer.OpenElementWithId("rect", rectId).WriteRect(0, 0, this.width, this.height);
			// The background is inserted at index 0 so it lies under everything already drawn. Its
			// RenderFill output has a fill and no stroke.
			this.elements.Insert(0, writer.ToString() + this.RenderFill(rectId, -16777216, bgColor));
		}
	}
	/// <summary>Internal use only.</summary>
	internal void ResetCanvas(int bgColor) {
		// Keeps the current size and draws a new background on an empty element list.
		this.ClearElements();
		this.StartCanvas(this.width, this.height, bgColor);
	}
	/// <summary>Internal use only.</summary>
	internal void DrawEmbeddedImage(byte[] data, int imageType, int width, int height) {
		// Replaces all content with a single data-URI image and resizes the canvas to the image
		// size.
		this.ClearElements();
		this.width = width;
		this.height = height;
		MarkupWriter writer = new MarkupWriter();
		SvgCanvas.WriteImageElement(writer, 0, 0, this.width, this.height, DrawArea.ImageMimeType(imageType),System.Convert.ToBase64String(data));
		this.AddElement(writer);
	}
	/// <summary>Internal use only.</summary>
	internal void SetClipRect(int left, int top, int right, int bottom) {
		// Any earlier clip group is closed first, so clips never nest.
		this.CloseClip();
		// The right and bottom edges are inclusive pixel indices, so one is added to each to get
		// the SVG extent.
		++right;
		++bottom;
		// A clip covering the whole canvas opens no group. For example, on a 100x50 canvas a clip
		// of 0,0,99,49 becomes 0,0,100,50 and is skipped.
		this.clipOpen = ((left > 0) || (top > 0) || (right < this.width) || (bottom < this.height));
		if (this.clipOpen) {
			long clipId = ChartMath.a();
			MarkupWriter writer = new MarkupWriter();
			writer.OpenElementWithId("clipPath", clipId);
			writer.OpenTag("rect").WriteRect(left, top, right - left,bottom - top);
			this.AddDefs(writer);
			writer = new MarkupWriter();
			writer.OpenTag("g").WriteReferenceAttribute("clip-path", clipId);
			// The group stays open; CloseClip, or WriteBody at output time, writes its closing
			// tag.
			this.FlushAndAddElement(writer.GetMarkup());
		}
	}
	/// <summary>
	/// Resets the flag in every case, so calling it twice writes at most one closing tag.
	/// </summary>
	void CloseClip() {
		if (this.clipOpen)
			this.FlushAndAddElement("</g>");
		this.clipOpen = false;
	}
	/// <summary>Internal use only.</summary>
	internal void ApplyClipPath(int r1, int r2, int r3, int r4, int reserved) {
		// Clips everything drawn so far to a rounded rectangle the size of the canvas, with corner
		// radii r1 to r4.
		this.CloseClip();
		long clipId = ChartMath.a();
		MarkupWriter writer = new MarkupWriter();
		writer.OpenElementWithId("clipPath", clipId);
		this.WriteRoundedRectPath(writer, -1, 0, 0, this.width, this.height, r1, r2, r3, r4);
		this.AddDefs(writer);
		writer = new MarkupWriter();
		writer.OpenTag("g").WriteReferenceAttribute("clip-path", clipId);
		// The opening tag goes to index 0 and the closing tag to the end, so the group wraps every
		// existing element, background included.
		this.elements.Insert(0, writer.GetMarkup());
		this.FlushAndAddElement("</g>");
	}
	/// <summary>Internal use only.</summary>
	internal void ApplyDropShadow(int color, int offsetX, int offsetY, int blur, int reserved) {
		// Margins grow the canvas so the blurred, offset shadow fits. For example, blur 4 with
		// offset (3,5) gives left 1, top 0, right 7 and bottom 9, adding 8 to the width and 9 to
		// the height.
		this.CloseClip();
		int dL = Math.Max(0, blur - offsetX);
		int dT = Math.Max(0, blur - offsetY);
		int dR = Math.Max(0, blur + offsetX);
		int dB = Math.Max(0, blur + offsetY);
		MarkupWriter unused = new MarkupWriter();
		double oldW = this.width;
		double oldH = this.height;
		this.width += dL + dR;
		this.height += dT + dB;
		// A canvas with no area gets the larger size but no filter.
		if ((oldW <= 0) || (oldH <= 0))
			return;
		long filterId = ChartMath.a();
		MarkupWriter writer = new MarkupWriter();
		// The filter region is given as the new size over the old one, so it covers the enlarged
		// area starting at the group's origin.
		writer.OpenElementWithId("filter",filterId).WriteIntAttributeValue("x",0).WriteIntAttributeValue("y",0).WriteFormattedAttribute("width",this.width / oldW,6).WriteFormattedAttribute("height", this.height /oldH,6);
		// The source graphic is moved by the left and top margins so it sits inside the enlarged
		// canvas.
		writer.OpenTag("feOffset").WriteAttribute("result", "ofG").WriteIntAttribute("dx", dL).WriteIntAttribute("dy", dT).CloseElement();
		// The shadow comes from the source alpha, moved by the margin plus the shadow offset.
		writer.OpenTag("feOffset").WriteAttribute("result", "ofA").WriteAttribute("in", "SourceAlpha").WriteIntAttribute("dx", dL + offsetX).WriteIntAttribute("dy", dT + offsetY).CloseElement();
		string prevResult;
		prevResult = "ofA";
		if (blur != 0) {
			// The standard deviation is half the blur value.
			writer.OpenTag("feGaussianBlur").WriteAttribute("result", "brR").WriteAttribute("in", "ofA").WriteDoubleAttribute("stdDeviation", blur / 2.0).CloseElement();
			prevResult = "brR";
		}
		if (color != 0) {
			// An alpha byte of 0 gives full opacity. The matrix gives every pixel the squared
			// channel values as its color and scales its alpha by the opacity.
			double opacity = 1 - (((uint)color >> 24) & 255) / 255.0;
			double r = (((uint)color >> 16) & 255) / 255.0;
			double g = (((uint)color >> 8) & 255) / 255.0;
			double b = (((uint)color )& 255) / 255.0;
			r = r * r;
			g = g * g;
			b = b * b;
			writer.OpenTag("feColorMatrix").WriteAttribute("type", "matrix").WriteAttribute("result", "cmR").WriteAttribute("in", prevResult);
			writer.Write(" values='0 0 0 0 ").WriteDouble(r).Write(" 0 0 0 0 ").WriteDouble(g).Write(" 0 0 0 0 ").WriteDouble(b).Write(" 0 0 0 ").WriteDouble(opacity).Write(" 0'");
			writer.CloseElement();
			prevResult = "cmR";
		}
		// Blends the moved source over the shadow; with color 0 the shadow stays as the raw or
		// blurred alpha.
		writer.OpenTag("feBlend").WriteAttribute("in", "ofG").WriteAttribute("in2", prevResult).CloseElement();
		this.AddDefs(writer);
		// The filter group wraps every existing element, as in ApplyClipPath.
		this.elements.Insert(0, new MarkupWriter().OpenTag("g").WriteReferenceAttribute("filter", filterId).GetMarkup());
		this.FlushAndAddElement("</g>");
	}
	/// <summary>Internal use only.</summary>
	internal int GetWidth() {
		return this.width;
	}
	/// <summary>Internal use only.</summary>
	internal int GetHeight() {
		return this.height;
	}
	/// <summary>Internal use only.</summary>
	internal void ScaleTo(int newWidth, int newHeight) {
		// A canvas with no area is left unchanged, which also avoids dividing by zero.
		if ((this.width <= 0) || (this.height <= 0))
			return;
		this.CloseClip();
		// For example, 200x100 scaled to 400x100 writes scale(2,1); the stored size then becomes
		// the new size.
		double scaleX = (double)newWidth / this.width;
		double scaleY = (double)newHeight / this.height;
		MarkupWriter writer = new MarkupWriter();
		writer.OpenTag("g").Write(" transform='scale(").WriteDoubleFormatted(scaleX, 6).WriteChar(',').WriteDoubleFormatted(scaleY, 6).Write(")'");
		this.elements.Insert(0, writer.GetMarkup());
		this.FlushAndAddElement("</g>");
		this.width = newWidth;
		this.height = newHeight;
	}
	/// <summary>Internal use only.</summary>
	internal void ApplyMatrix(double a, double b, double c, double d, double e,double f, int bgColor, int reserved, double unused) {
		this.CloseClip();
		// Adjusts the translation so that half-pixel-shifted coordinates map consistently. From
		// x'+0.5 = a(x+0.5)+b(y+0.5)+c' it follows that c' = c - 0.5(a+b-1), and likewise for f.
		c -= 0.5 * (a + b - 1);
		f -= 0.5 * (d + e - 1);
		MarkupWriter writer = new MarkupWriter();
		// The caller's a,b,c form the x row and d,e,f the y row, so they are reordered to SVG's
		// matrix(a,d,b,e,c,f) column order.
		writer.OpenTag("g").Write(" transform='matrix(").WriteDoubleFormatted(a, 6).WriteChar(',').WriteDoubleFormatted(d, 6).WriteChar(',')
		.WriteDoubleFormatted(b, 6).WriteChar(',').WriteDoubleFormatted(e, 6).WriteChar(',').WriteDoubleFormatted(c, 6).WriteChar(',').WriteDoubleFormatted(f, 6).Write(")'");
		this.elements.Insert(0, writer.GetMarkup());
		this.FlushAndAddElement("</g>");
		// StartCanvas inserts a new background at index 0, outside the transform group, so it
		// stays untransformed.
		this.StartCanvas(this.width, this.height, bgColor);
	}
	/// <summary>Internal use only.</summary>
	internal void DrawLayer(SvgCanvas layer, int x, int y, int w, int h, int transparency) {
		// Embeds the layer once as a symbol, then places it with a use element stretched to the
		// given rectangle.
		if (layer == null)
			return;
		MarkupWriter writer = new MarkupWriter();
		// The first embed also copies the layer's paints and defs into this canvas through
		// BuildSymbol.
		if (!this.embeddedLayers.Contains(layer.GetId())) {
			this.embeddedLayers.Add(layer.GetId());
			writer.Write(layer.BuildSymbol(this));
		}
		long filterId = -1;
		// Transparency 0 adds no filter; otherwise a color matrix scales alpha by 1 -
		// transparency/255. For example, 128 gives 0.498.
		if (transparency != 0) {
			filterId = ChartMath.a();
			MarkupWriter filter = new MarkupWriter();
			filter.OpenElementWithId("filter", filterId);
			filter.OpenTag("feColorMatrix").WriteAttribute("type", "matrix");
			filter.Write(" values='1 0 0 0 0 0 1 0 0 0 0 0 1 0 0 0 0 0 ").WriteDoubleFormatted(1 - transparency / 255.0, 4).Write(" 0'");
			this.AddDefs(filter);
		}
		// Because the symbol has preserveAspectRatio none, the layer is stretched to w by h.
		writer.OpenTag("use").WriteRect(x, y, w, h);
		writer.WriteHref("#g" + layer.GetId());
		if (-1 != filterId)
			writer.WriteReferenceAttribute("filter", filterId);
		this.AddElement(writer);
	}
	/// <summary>Internal use only.</summary>
	internal void DrawLayerRotated(SvgCanvas layer, double x, double y, double angle) {
		// Places the layer at its own size with its top-left corner at (x,y), rotated about that
		// point.
		if (layer == null)
			return;
		MarkupWriter writer = new MarkupWriter();
		if (!this.embeddedLayers.Contains(layer.GetId())) {
			this.embeddedLayers.Add(layer.GetId());
			writer.Write(layer.BuildSymbol(this));
		}
		writer.OpenTag("use").WriteRect(x, y, layer.GetWidth(), layer.GetHeight());
		writer.WriteHref("#g" + layer.GetId());
		// SVG rotation with y pointing down turns positive angles clockwise, so the angle is
		// negated; an angle of 0 adds no transform.
		if (angle != 0)
			writer.Write(" transform='rotate(").WriteDouble(-angle).WriteChar(',').WriteDouble(x).WriteChar(',').WriteDouble(y).Write(")'");
		this.AddElement(writer);
	}
	/// <summary>Internal use only.</summary>
	internal static string EncodePngBase64(int[] pixels, int width) {
		// Height is the pixel count divided by width, using integer division.
		System.IO.MemoryStream stream = new System.IO.MemoryStream(256000);
		int rows = pixels.Length / width;
		PngEncoder encoder = new PngEncoder(stream);
		encoder.WriteHeader(width, rows, 8, 6, false);
		encoder.WritePixels(pixels, 5);
		encoder.WriteEnd();
		// GetBuffer returns the internal buffer, which can be longer than the data, so only Length
		// bytes are encoded.
		string result = System.Convert.ToBase64String(stream.GetBuffer(), 0, (int)stream.Length);
		stream.Close();
		return result;
	}
	/// <summary>Internal use only.</summary>
	internal void DrawRaster(int[] pixels, int width, int x, int y) {
		// Ignored when the width is not positive or when ChartMath.a of the pixel array is smaller
		// than the width.
		if ((ChartMath.a(pixels) < width) || (width <= 0))
			return;
		MarkupWriter writer = new MarkupWriter();
		// Partial rows are dropped by the integer division; for example, 1000 pixels at width 30
		// give 33 rows.
		WriteImageElement(writer, x, y, width, pixels.Length / width, "image/png", SvgCanvas.EncodePngBase64(pixels, width));
		this.AddElement(writer);
	}
	/// <summary>Internal use only.</summary>
	internal static void WriteImageElement(MarkupWriter writer, int x, int y, int width, int height, string mimeType, string base64Data) {
		// Embeds the image as a base64 data URI through the xlink:href attribute.
		writer.OpenTag("image").WriteRect(x, y, width, height);
		writer.Write(" xlink:href='data:").Write(mimeType).Write(";base64,").Write(base64Data).WriteChar('\'');
	}
	/// <summary>Internal use only.</summary>
	internal void WriteSvg(System.IO.Stream output) {
		// Writes UTF-8 without a byte-order mark. Closing the StreamWriter at the end also closes
		// the output stream.
		System.IO.TextWriter writer = new System.IO.StreamWriter(output,new System.Text.UTF8Encoding(false),65536);
		// The XML declaration and doctype are left out when their setting exists, whatever its
		// value.
		if (this.recorder.GetSetting("noxmldecl") == null)
			writer.Write("<?xml version='1.0' encoding='UTF-8' standalone='no'?>\n");
		if (this.recorder.GetSetting("nodoctype") == null)
			writer.Write("<!DOCTYPE svg PUBLIC '-//W3C//DTD SVG 20010904//EN' 'http://www.w3.org/TR/2001/REC-SVG-20010904/DTD/svg10.dtd'>\n");
		writer.Write("<svg viewBox='0 0 ");
		writer.Write(this.width);
		writer.Write(' ');
		writer.Write(this.height);
		string widthOption = this.recorder.GetSetting("width");
		// A width setting of "0" leaves out the width attribute. When ChartMath.yq of the setting
		// holds, the canvas width is written; otherwise the setting text is used as is.
		if ((widthOption == null) || (widthOption != "0")) {
			writer.Write("' width='");
			if (ChartMath.yq(widthOption))
				writer.Write(this.width);
			else
				writer.Write(widthOption);
		}
		string heightOption = this.recorder.GetSetting("height");
		if ((heightOption == null) || (heightOption != "0")) {
			writer.Write("' height='");
			if (ChartMath.yq(heightOption))
				writer.Write(this.height);
			else
				writer.Write(heightOption);
		}
		writer.Write("' xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' xml:space='preserve'>");
		writer.Write("<style>text,tspan {white-space:pre}</style>");
		// The defs block is written only when there is something to define; paints come first,
		// then raw defs.
		if ((0 < this.paints.Count) || (0 < this.defs.Count)) {
			writer.Write("<defs>");
			for (int i = 0; i < this.paints.Count; ++i)
				writer.Write(this.paints[i].GetLinkTarget(this));
			for (int i = 0; i < this.defs.Count; ++i)
				writer.Write(this.defs[i]);
			writer.Write("</defs>");
		}
		this.WriteBody(writer);
		writer.Write("</svg>");
		// Closing flushes the 64K buffer; without it the tail of the document would be lost.
		writer.Close();
	}
	long GetId() {
		return this.canvasId;
	}
	string BuildSymbol(SvgCanvas target) {
		// Copies this layer's paints and defs into the target so they are written in the target's
		// defs block.
		target.paints.AddRange(this.paints);
		target.defs.AddRange(this.defs);
		System.IO.TextWriter output = new System.IO.StringWriter();
		MarkupWriter writer = new MarkupWriter();
		writer.OpenTag("defs");
		// The symbol id matches the "#g" plus id reference that DrawLayer and DrawLayerRotated
		// write.
		writer.OpenElement("symbol", "g" + this.GetId());
		writer.Write(" viewBox='0 0 ").WriteInt(this.GetWidth()).WriteChar(' ').WriteInt(this.GetHeight()).WriteChar('\'');
		// With no aspect lock, a use element of any size stretches the layer to fill it.
		writer.WriteAttribute("preserveAspectRatio", "none");
		output.Write(writer.GetMarkup());
		this.WriteBody(output);
		output.Write("</symbol>");
		output.Write("</defs>");
		return output.ToString();
	}
	void WriteBody(System.IO.TextWriter output) {
		// Flushes first so a pending polyline is part of the body.
		this.FlushPolyline();
		MarkupWriter writer = new MarkupWriter();
		// The outer group sets the defaults every element inherits: Arial 11px, no fill, even-odd
		// fill rule, square caps and a miter limit.
		writer.OpenTag("g").Write(" font-family='Arial' font-size='11px' fill='none' fill-rule='evenodd' stroke-linecap='square' stroke-miterlimit='1.42'");
		output.Write(writer.GetMarkup());
		for (int i = 0; i < this.elements.Count; ++i)
			output.Write(this.elements[i]);
		// Closes a clip group left open by SetClipRect before closing the outer group.
		if (this.clipOpen)
			output.Write("</g>");
		output.Write("</g>");
	}
	/// <summary>Internal use only.</summary>
	internal void DrawLine(double x1, double y1, double x2, double y2, int color, int lineWidth) {
		//Offset by 0.5 to put the 1-pixel line on pixel boundaries
		x1 += 0.5;
		y1 += 0.5;
		x2 += 0.5;
		y2 += 0.5;
		// The line element defines only geometry; RenderFill then adds a use element that strokes
		// it in the given color.
		long lineId = ChartMath.a();
		MarkupWriter writer = new MarkupWriter();
		writer.OpenElementWithId("line", lineId);
		// The default square cap adds half the stroke width at each end. For thick horizontal or
		// vertical lines each end is pushed out by 0.5 and a butt cap is used, so 0 to 10 becomes
		// 0 to 11 after the shift.
		if (lineWidth > 1) {
			if (y1 == y2) {
				double adjust = (x1 <= x2) ? 0.5 : -0.5;
				x1 -= adjust;
				x2 += adjust;
				writer.WriteAttribute("stroke-linecap", "butt");
			} else if (x1 == x2) {
				double adjust = (y1 <= y2) ? 0.5 : -0.5;
				y1 -= adjust;
				y2 += adjust;
				writer.WriteAttribute("stroke-linecap", "butt");
			}
		}
		writer.WriteDoubleAttributeValue("x1", x1).WriteDoubleAttributeValue("y1", y1).WriteDoubleAttributeValue("x2", x2).WriteDoubleAttributeValue("y2", y2);
		// Width 1 is left to the inherited default.
		if (lineWidth != 1)
			writer.WriteIntAttributeValue("stroke-width", lineWidth);
		this.AddElement(writer);
		// Edge color is the stroke and there is no fill.
		this.FlushAndAddElement(this.RenderFill(lineId, color, -16777216));
	}
	/// <summary>Internal use only.</summary>
	internal void Reset() {
	}
	/// <summary>Internal use only.</summary>
	internal void DrawPlaceholder(double x1, double y1, double x2, double y2, int color) {
	}
	/// <summary>Internal use only.</summary>
	internal void AddPolylinePoint(double x1, double y1, double x2, double y2, int color, int lineWidth) {
		//Offset by 0.5 to put the 1-pixel line on pixel boundaries
		x1 += 0.5;
		y1 += 0.5;
		x2 += 0.5;
		y2 += 0.5;
		// Continues the current polyline only when color and width match and the new start is
		// exactly the previous end; otherwise the old one is written first.
		if ((color != this.polylineColor) || (lineWidth != this.polylineWidth) || (x1 != this.lastX) || (y1 != this.lastY))
			this.FlushPolyline();
		// Only start points are stored; the end point is kept so the next segment can chain onto
		// it.
		this.polylinePoints.Add(x1);
		this.polylinePoints.Add(y1);
		this.lastX = x2;
		this.lastY = y2;
		this.polylineWidth = lineWidth;
		this.polylineColor = color;
	}
	void FlushPolyline() {
		if (this.polylinePoints.Count <= 0)
			return;
		long shapeId = ChartMath.a();
		// A chain that returns to its first point becomes a polygon. For example, segments from
		// (0,0) to (10,0) to (10,10) and back to (0,0) give three points, and the end point is not
		// repeated.
		bool isClosed = (this.lastX == (double)this.polylinePoints[0]) && (this.lastY == (double)this.polylinePoints[1]);
		MarkupWriter writer = new MarkupWriter();
		writer.OpenElementWithId(isClosed ? "polygon": "polyline", shapeId);
		if (this.polylineWidth != 1)
			writer.WriteIntAttributeValue("stroke-width", this.polylineWidth);
		writer.Write(" points='");
		for (int i = 0; i < this.polylinePoints.Count; ++i) {
			if (i > 0)
				writer.WriteChar(' ');
			writer.WriteRoundedDouble((double)this.polylinePoints[i]);
		}
		if (!isClosed)
			writer.WriteChar(' ').WriteRoundedDouble(this.lastX).WriteChar(' ').WriteRoundedDouble(this.lastY);
		writer.WriteChar('\'');
		// The buffer is cleared before AddElement, because AddElement calls back into
		// FlushPolyline and would otherwise write the same points again.
		this.polylinePoints.Clear();
		this.AddElement(writer);
		this.FlushAndAddElement(this.RenderFill(shapeId, this.polylineColor, -16777216));
	}
	/// <summary>Internal use only.</summary>
	internal void DrawRoundedRect(double x1, double y1, double x2, double y2, int r1, int r2, int r3, int r4, int leftColor, int topColor, int rightColor, int bottomColor, int fillColor) {
		//Offset by 0.5 to put the 1-pixel rectangle edge on pixel boundaries
		x1 += 0.5;
		y1 += 0.5;
		x2 += 0.5;
		y2 += 0.5;
		// With four equal edge colors, one shape can carry both stroke and fill; otherwise the
		// outline is built edge by edge with blended corners.
		bool sameEdgeColor = ((leftColor == topColor) && (topColor == rightColor) && (rightColor == bottomColor));
		if (sameEdgeColor) {
			// For example, 10 to 20 becomes 10.5 to 20.5 after the shift. A border matching the
			// fill grows this to 10 to 21, and a transparent border shrinks it to 11 to 20.
			if (fillColor == leftColor) {
				//the border colour is the same as the fill color. Adjust the rectangle to align to pixel boundaries
				//so it looks nice with the same outline and no border.
				x1 -= 0.5;
				y1 -= 0.5;
				x2 += 0.5;
				y2 += 0.5;
				leftColor = topColor = rightColor = bottomColor = (int)-16777216;
			} else if (leftColor == -16777216) {
				//the border color is transparent - so it is a filled rectangle without border. Adjust the rectangle to pixel boundaries so it looks nice.
				x1 += 0.5;
				y1 += 0.5;
				x2 -= 0.5;
				y2 -= 0.5;
				// For example, x1 equal to x2 leaves no interior after shrinking, so nothing is
				// drawn.
				if ((x1 >= x2) || (y1 >= y2))
					return; //nothing left to fill, so it is invisible.
			}
		}
		if (sameEdgeColor) {
			// When both the border and the fill are transparent, nothing is emitted.
			if ((leftColor != -16777216) || (fillColor != -16777216)) {
				long shapeId = ChartMath.a();
				MarkupWriter writer = new MarkupWriter();
				if ((r1 == r2) && (r2 == r3) && (r3 == r4)) {
					//symmetrical roundness - use a 'rect' instead of a 'path'
					writer.OpenElementWithId("rect", shapeId).WriteRect(x1,y1,Math.Max(0.001,(x2 - x1)),Math.Max(0.001,y2 - y1));
					// SVG uses rx for ry when ry is missing, so one attribute rounds both
					// directions.
					if (r1 > 0)
						writer.WriteIntAttributeValue("rx", r1);
				} else
					this.WriteRoundedRectPath(writer, shapeId, x1, y1, x2, y2, r1, r2, r3, r4);
				this.AddElement(writer);
				this.FlushAndAddElement(this.RenderFill(shapeId, leftColor, fillColor));
				
			}
		} else {
			// Undoes this method's half-pixel shift, because PathBuilder adds its own.
			x1 -= 0.5;
			y1 -= 0.5;
			x2 -= 0.5;
			y2 -= 0.5;
			// Each corner arc is stroked with a vertical gradient between its two edge colors, or
			// with the shared color when they match.
			int borderId = 0;
			PathBuilder path = new PathBuilder();
			path.AddLine(x1, y2 - r4, x1, y1 + r1,leftColor, true);
			if (r1 > 0) {
				borderId = (topColor == leftColor)? leftColor: this.AddEdgeGradient(GradientBaseId, 0, y1, 0, y1 + r1, topColor, leftColor, false);
				path.AddArc(x1 + r1,y1 + r1,(double)r1,(double)r1,x1, y1 + r1, x1 + r1, y1, borderId);
			}
			path.AddLine(x1 + r1, y1, x2 - r2, y1,topColor, true);
			if (r2 > 0) {
				// The top-left gradient is reused for the top-right corner when both radii match
				// and the left and right colors are the same; otherwise a new one is made.
				if ((r1 != r2) || (leftColor != rightColor))
					borderId = (topColor == rightColor)? topColor: this.AddEdgeGradient(GradientBaseId - 1, 0, y1, 0, y1 + r2, topColor, rightColor, false);
				path.AddArc(x2 - r2,y1 + r2,(double)r2,(double)r2,x2 - r2,y1,x2, y1 + r2,borderId);
			}
			path.AddLine(x2, y1 + r2, x2, y2 - r3, rightColor, true);
			if (r3 > 0) {
				borderId = (rightColor == bottomColor) ? rightColor : this.AddEdgeGradient(GradientBaseId - 2, 0, y2, 0, y2 - r3, bottomColor, rightColor, false);
				path.AddArc(x2 - r3,y2 - r3,(double)r3,(double)r3,x2, y2 - r3, x2 - r3, y2,borderId);
			}
			path.AddLine(x2 - r3, y2, x1 + r4, y2,bottomColor,true);
			if (r4 > 0) {
				// Likewise, the bottom-right gradient is reused for the bottom-left corner under
				// the same conditions.
				if ((r3 != r4) || (leftColor != rightColor))
					borderId = (leftColor == bottomColor)? leftColor: this.AddEdgeGradient(GradientBaseId - 3, 0, y2, 0, y2 - r4, bottomColor, leftColor, false);
				path.AddArc(x1 + r4, y2 - r4, (double)r4, (double)r4, x1 + r4, y2,x1,y2 - r4,borderId);
			}
			
			// omitMatchingStroke is true, so an outline in the same color as the fill is not
			// stroked again.
			path.Render(this, fillColor,true, false);
		}
	}
	/// <summary>
	/// Traces clockwise from the bottom-left, going up the left edge. r1 to r4 round the top-left,
	/// top-right, bottom-right and bottom-left corners, and each arc uses sweep flag 1.
	/// </summary>
	void WriteRoundedRectPath(MarkupWriter writer, long id, double x1, double y1, double x2, double y2, int r1, int r2, int r3, int r4) {
		writer.OpenElementWithId("path", id);
		writer.Write(" d='");
		writer.WriteChar('M').WriteRoundedDouble(x1).WriteChar(',').WriteRoundedDouble(y2 - r4);
		writer.Write(" L").WriteRoundedDouble(x1).WriteChar(',').WriteRoundedDouble(y1 + r1);
		if (r1 > 0)
			writer.Write(" A").WriteInt(r1).WriteChar(',').WriteInt(r1).Write(" 0 0 1 ").WriteRoundedDouble(x1 + r1).WriteChar(',').WriteRoundedDouble(y1);
		writer.Write(" L").WriteRoundedDouble(x2-r2).WriteChar(',').WriteRoundedDouble(y1);
		if (r2 > 0)
			writer.Write(" A").WriteInt(r2).WriteChar(',').WriteInt(r2).Write(" 0 0 1 ").WriteRoundedDouble(x2).WriteChar(',').WriteRoundedDouble(y1 + r2);
		writer.Write(" L").WriteRoundedDouble(x2).WriteChar(',').WriteRoundedDouble(y2 - r3);
		if (r3 > 0)
			writer.Write(" A").WriteInt(r3).WriteChar(',').WriteInt(r3).Write(" 0 0 1 ").WriteRoundedDouble(x2 - r3).WriteChar(',').WriteRoundedDouble(y2);
		writer.Write(" L").WriteRoundedDouble(x1 + r4).WriteChar(',').WriteRoundedDouble(y2);
		if (r4 > 0)
			writer.Write(" A").WriteInt(r4).WriteChar(',').WriteInt(r4).Write(" 0 0 1 ").WriteRoundedDouble(x1).WriteChar(',').WriteRoundedDouble(y2 - r4);
		writer.WriteChar('\'');
		writer.CloseElement();
	}
	/// <summary>Internal use only.</summary>
	internal void DrawTextRange(System.Collections.Generic.List<TextRun> runs, int start, int end, int x, int y, int defaultColor) {
		// Groups neighboring runs that share color, font options, marginLeft and
		// startY+marginRight into one text element each.
		int batchStart = 0;
		double xCoor = 0;
		double xLimit = 0;
		int currentColor = -16777216;
		FontEngine currentFont = null;
		for (int i = start; i < end; ++i) {
			TextRun run = runs[i];
			// A run color of -1 means the caller's default color.
			int color = (run.color == -1) ? defaultColor : run.color;
			// A run without a glyph always ends the current batch.
			if ((currentColor != color) || (run.glyph == null) || (currentFont != run.glyph.Options) || (xCoor != run.marginLeft) || (xLimit != (run.startY + run.marginRight))) {
				if (currentColor != -16777216)
					this.DrawTextBatch(runs, batchStart, i, x, y, currentColor);
				batchStart = i;
				xCoor = run.marginLeft;
				xLimit = (run.startY + run.marginRight);
				// Runs without a glyph set the color to the transparent value, so their batch is
				// skipped when flushed.
				currentColor = run.glyph == null ? -16777216 : color;
				currentFont = (run.glyph == null) ? null : run.glyph.Options;
			}
		}
		// Flushes the final batch with the same transparent-color rule.
		if ((batchStart < end) && (currentColor != -16777216))
			this.DrawTextBatch(runs, batchStart, end, x, y, currentColor);
	}
	void DrawTextBatch(System.Collections.Generic.List<TextRun> runs, int start, int end, int x, int y, int color) {
		// Joins the run texts into one string and sums their glyph widths for textLength; the font
		// comes from the first run that has a glyph.
		System.Text.StringBuilder buffer = new System.Text.StringBuilder();
		FontEngine font = null;
		double textWidth = 0;
		bool rtl = false;
		for (int i = start; i < end; ++i) {
			TextRun run = runs[i];
			buffer.Append(run.text);
			if (run.glyph != null)
				textWidth += run.glyph.TextWidth;
			// Only the first character of each run is tested for the rtl flag.
			rtl |= ChartMath.yq(1424, (int)run.text[0], 2303);
			if ((font == null) && (run.glyph != null))
				font = run.glyph.Options;
		}
		if (font == null)
			return;
		string s = buffer.ToString();
		long textId = ChartMath.a();
		MarkupWriter writer = new MarkupWriter();
		writer.OpenElementWithId("text", textId);
		string family = font.Name;
		// The style attribute is double-quoted and the family is a single-quoted CSS string, so a
		// double quote becomes a character reference and a single quote is escaped with a
		// backslash.
		writer.Write(" style=\"font-family:'");
		for (int ii = 0; ii < family.Length; ++ii) {
			char ch = family[ii];
			if (ch == '"')
				writer.Write("&#34;");
			else if (ch == '\'')
				writer.Write("\\'");
			else
				writer.WriteChar(ch);
				
		}
		writer.Write("';font-size:").WriteDouble(font.Size).Write("px");
		if (font.Italic)
			writer.Write(";font-style:italic");
		if (font.Bold)
			writer.Write(";font-weight:bold");
		writer.Write(";\"");
		TextRun first = runs[start];
		// The position is the batch origin plus the first run's offsets; y is subtracted.
		writer.WriteIntAttribute("x", x + (int)ChartMath.g(first.startX + first.marginLeft));
		writer.WriteIntAttribute("y", y - (int)ChartMath.g(first.startY + first.marginRight));
		if ((preciseText > 1) || ((preciseText == 1) && !rtl))
			writer.WriteDoubleAttribute("textLength", Math.Round(textWidth, 2));
		int word = 0;
		bool wordIsRTL = false;
		// Splits the text into alternating sections by the ChartMath.yq test. For example, "ab"
		// followed by two flagged characters and then "c" writes "ab", then a tspan with the two
		// characters, then "c". If the first character is flagged, an empty plain section is
		// written first.
		for (int ii = 0; ii <= s.Length; ++ii) {
			//do batching of characters - so we can have directional sections inline.
			if ((ii >= s.Length) || (ChartMath.yq(1424, (int)s[ii], 2303) != wordIsRTL)) {
				if (wordIsRTL)
					writer.OpenTag("tspan").Write(" style='unicode-bidi:embed'");
				writer.WriteText(s.Substring(word, ii - word));
				if (wordIsRTL) {
					writer.CloseElement();
					// A character reference follows each flagged section unless it ends the
					// string.
					if (ii < s.Length)
						writer.Write("&#8206;");
				}
				word = ii;
				wordIsRTL = !wordIsRTL;
			}
		}
			
		this.AddElement(writer);
		// Text is filled in the run color and has no stroke.
		this.FlushAndAddElement(this.RenderFill(textId, -16777216, color));
	}
	/// <summary>Internal use only.</summary>
	internal long FillPolygon(double[] xCoor, double[] yCoor, int edgeColor, int fillColor) {
		// Needs at least one vertex, and yCoor must be as long as xCoor. The first edge runs from
		// the last vertex to the first, which closes the ring.
		PathBuilder path = new PathBuilder();
		double lastX = xCoor[xCoor.Length - 1];
		double lastY = yCoor[xCoor.Length - 1];
		for (int i = 0; i < xCoor.Length; ++i) {
			path.AddLine(lastX, lastY, xCoor[i], yCoor[i], edgeColor, false);
			lastX = xCoor[i];
			lastY = yCoor[i];
		}
		return path.Render(this, fillColor, false, false);
	}
	int GetDefaultGradient() {
		// Built once under DefaultPaintId, from a fixed table of color stops spanning 0 to 2048
		// horizontally; later calls return the id.
		if (this.FindPaint(DefaultPaintId) == null) {
			int[] colors = {0, 0, 32, unchecked((int)0xff000000), 64, unchecked((int)0x80ffffff), 96, 0x55ffffff, 128, 0x40ffffff, 160, 0x33ffffff, 192, 0x2affffff, 224, 0x24ffffff, 256, 0x20ffffff};
			this.AddPaint(DefaultPaintId, new GradientFill(this, 0, 0, 2048, 0, colors, false));
		}
		return DefaultPaintId;
	}
	/// <summary>Internal use only.</summary>
	internal void DrawTriangleGradient(double x0, double y0, double z0, double x1, double y1, double z1, double x2, double y2, double z2, int color) {
		// Fits the plane z = a*x + b*y + c through the three vertices and shades the triangle with
		// a gradient along that plane.
		double dx1 = x1 - x0;
		double dy1 = y1 - y0;
		double dx2 = x2 - x0;
		double dy2 = y2 - y0;
		// det is twice the signed area; nearly collinear vertices draw nothing.
		double det = dx1 * dy2 - dx2 * dy1;
		if (Math.Abs(det) < 0.001)
			return;
		z1 -= z0;
		z2 -= z0;
		// For example, (0,0,0), (10,0,1) and (0,10,0) give det 100, a 0.1, b 0 and c 0, so z rises
		// by 0.1 per unit of x.
		double a = (z1 * dy2 - z2 * dy1) / det;
		double b = (z2 * dx1 - z1 * dx2) / det;
		double c = z0 - a * x0 - b * y0;
		if ((Math.Abs(a) < 0.000000001) && (Math.Abs(b) < 0.000000001)) {
			//if the z-value is the same across the triangle, just use a plain polygon painter with the z-value as
			//the colour. No need to create a colour table painter.
			if (z0 != 1)
				color = this.AddOpacityFill(GradientBaseId, color, z0);
			// A flat plane needs no gradient, only a fill whose opacity is z0 unless z0 is 1.
			this.FillPolygon(new double[]{x0, x1, x2}, new double[]{y0, y1, y2}, -16777216,color);
			return;
		}
		double angle = 0;
		// (-b, a) is perpendicular to the gradient direction (a, b).
		double x = -b;
		double y = a;
	
		// The triangle is first filled in the base color; a second use element then lays the
		// gradient paint over it.
		long polygon = this.FillPolygon(new double[]{x0, x1, x2},new double[]{y0, y1, y2}, -16777216, color);
		// The coefficients are scaled by 256*4096; AddAffineGradient divides by 4096, leaving them
		// scaled by 256.
		this.AddAffineGradient(GradientBaseId, this.GetDefaultGradient(), a * 256 * 4096, b * 256 * 4096, c * 256 * 4096, x * 256 * 4096 , y *256 * 4096, angle * 256 * 4096);
		this.FlushAndAddElement(this.RenderFill(polygon, -16777216, GradientBaseId));
	}
	/// <summary>Internal use only.</summary>
	internal int AddOpacityFill(int id, int color, double opacity) {
		return this.AddPaint(id, new OpacityFill(color, opacity));
	}

	/// <summary>Internal use only.</summary>
	internal int AddColorFill(int id, int color, int param) {
		return this.AddPaint(id,new ColorFill(color, param));
	}

	int AddEdgeGradient(int id, double x1, double y1, double x2, double y2, int startColor, int endColor, bool periodic) {
		// Two stops, at positions 0 and 256, run from the start color to the end color.
		int[] colors = {0, startColor, 256, endColor};
		return this.AddLinearGradient(id, x1, y1, x2, y2, colors, periodic);
	}
	/// <summary>Internal use only.</summary>
	internal int AddLinearGradient(int id, double x1, double y1, double x2, double y2, int[] colors, bool periodic) {
		return this.AddPaint(id, new GradientFill(this, x1, y1, x2, y2, colors, periodic));
	}

	/// <summary>Internal use only.</summary>
	internal int AddTwoColorGradient(int id, double x1, double y1, double x2, double y2, int startColor, int endColor, bool periodic) {
		int[] colors = {0, startColor, 256, endColor};
		return this.AddLinearGradient(id, x1, y1, x2, y2, colors, periodic);
	}

	/// <summary>Internal use only.</summary>
	internal int AddPatternFill(int id, int x1, int y1, int x2, int y2, int[] colors, bool periodic) {
		return this.AddPaint(id, new TiledPattern(this, colors, x1, y1, x2, y2, periodic));
	}
	/// <summary>Internal use only.</summary>
	internal int AddGradientCircle(int id, double cx, double cy, double startAngle, double endAngle, double radius1, double radius2,int[] colors) {
		// Draws the ring into a bitmap with a 4-pixel margin and registers it as an image fill.
		// For example, radii 10 and 30 at center x 100.4 give inner radius 6, outer 34, a 68-pixel
		// square and a left edge at 66.
		int x = (int)Math.Round(cx);
		int y = (int)Math.Round(cy);
		int minRadius = (int)Math.Max(0, Math.Min(radius1, radius2) - 4);
		int maxRadius = (int)Math.Ceiling(Math.Max(0, Math.Max(radius1, radius2) + 4));
		int diameter = maxRadius * 2;

		DrawArea area = new DrawArea();
		area.setSize(diameter, diameter, -16777216);
		int gradientColor = area.angleGradientColor(maxRadius, maxRadius, startAngle, endAngle, radius1, radius2, colors);
		area.DrawRingPlain(maxRadius, maxRadius, minRadius, minRadius, maxRadius, maxRadius, -16777216, gradientColor);
		return this.AddImageFill(id, area.GetPixelBuffer(), area.getWidth(), area.getHeight(), x - maxRadius, y - maxRadius);
	}
	/// <summary>Internal use only.</summary>
	internal int AddAffineGradient(int id, int gradientId, double a, double b, double c, double d, double e, double f) {
		// All six coefficients are divided by 4096 before the paint is built.
		a /= 4096;
		b /= 4096;
		c /= 4096;
		d /= 4096;
		e /= 4096;
		f /= 4096;
		return this.AddPaint(id, new AffineGradient(gradientId, a, b, c, d, e, f));
	}
	/// <summary>Internal use only.</summary>
	internal int AddImageFill(int id, int[] pixels, int width, int height, int x, int y) {
		return this.AddPaint(id,new ImageFill(this, pixels, width, height, x, y));
	}

	/// <summary>Internal use only.</summary>
	internal int AddImageReferenceFill(int id, string path, int x, int y) {
		return this.AddPaint(id,new ImageFill(this, path, x, y));
	}

	/// <summary>Internal use only.</summary>
	internal int AddRotatedGradient(int id, int[] colors, int mode, double angle, double scale, double cx, double cy, bool periodic) {
		// The sweep runs from the center to a point scale*256 away, with its direction set by the
		// sine and cosine of ChartMath.k(angle).
		return this.AddSweepGradient(id, colors, mode, cx, cy, cx + scale * 256 * Math.Sin(ChartMath.k(angle)),
			cy + scale * 256 * Math.Cos(ChartMath.k(angle)), periodic);
	}
	/// <summary>Internal use only.</summary>
	internal int AddSweepGradient(int id, int[] colors, int mode, double x1, double y1, double x2, double y2, bool periodic) {
		return this.AddPaint(id, new RotatedGradient(this, colors, mode, x1, y1,x2, y2, periodic));
	}
	/// <summary>Internal use only.</summary>
	internal int AddTiledPattern(int id, int[] pixels, int width, int height, int x, int y, int mode) {
		return this.AddPaint(id,new PatternFill(this, pixels, width, height, x,y, mode));
	}

	/// <summary>Internal use only.</summary>
	internal int AddStrokeFill(int id, int color, int lineWidth) {
		return this.AddPaint(id,new StrokeFill(color,lineWidth));
	}

	/// <summary>Internal use only.</summary>
	internal int AddDashFill(int id, bool flag, int color1, int color2, int pattern) {
		return this.AddPaint(id,new DashFill(flag,color1,color2,pattern));
	}

	/// <summary>Internal use only.</summary>
	internal void ReserveLabel(string label) {
	}
	/// <summary>Internal use only.</summary>
	internal System.IO.Stream GetResourceStream(string name) {
		return this.recorder.LoadResource(name);
	}

	int AddPaint(int id, ChartElement paint) {
		// Reusing an id points it at the new paint. The old paint stays in the list and is still
		// written into defs.
		this.paintIndex[id] = this.paints.Count;
		this.paints.Add(paint);
		return id;
	}
	/// <summary>Internal use only.</summary>
	internal ChartElement FindPaint(int id) {
		// Ordinary colors fall outside the paint id range and return null at once, so they are
		// treated as plain colors.
		if ((id & 0xffff0000) != (DefaultPaintId & 0xffff0000))
			return null;
		// Uses the local index first, with -1 as the fallback, then the parent when parent paints
		// are enabled.
		int index = ChartMath.a(this.paintIndex,id,-1);
		if (index >= 0)
			return this.paints[index];
		else if (this.useParentPaints && (this.parent != null))
			return this.parent.FindPaint(id);
		else
			return null;
	}
	/// <summary>Internal use only.</summary>
	internal int SwapActiveFill(int pattern) {
		// Returns the old pattern so the caller can put it back after drawing.
		int previous = this.dashPattern;
		this.dashPattern = pattern;
		return previous;
	}
	/// <summary>Internal use only.</summary>
	internal string RenderFill(long shapeId, int edgeColor, int fillColor) {
		// Emits the use elements that paint a shape already written by id. A registered paint
		// takes the paint path; otherwise plain fill and stroke colors are written.
		MarkupWriter writer = new MarkupWriter();
		if ((this.FindPaint(fillColor) != null) || (this.FindPaint(edgeColor) != null)) {
			this.dashPattern = 0;
			this.applyFill = (fillColor != unchecked((int)0xff000000));
			// When edge and fill are the same paint, one use element applies it as both fill and
			// stroke.
			this.applyStroke = edgeColor == fillColor;
			if (this.applyFill)
				this.WriteFill(writer, shapeId, fillColor, null, 0);
			// A different, non-transparent edge gets a second, stroke-only use element.
			if (!this.applyStroke && (edgeColor != unchecked((int)0xff000000))) {
				this.applyFill = false;
				this.applyStroke = true;
				this.WriteFill(writer, shapeId, edgeColor, null, 0);
			}
		}
		else
			this.WriteUse(writer, shapeId, fillColor, edgeColor, 0);
		return writer.ToString();
	}
	/// <summary>Internal use only.</summary>
	internal void WriteFill(MarkupWriter writer, long shapeId, int color, string extra, int pattern) {
		// The pattern argument takes effect only when no dash is already active for this
		// RenderFill call.
		if ((this.dashPattern == 0) && (pattern != 0))
			this.dashPattern = pattern;
		// A registered paint draws itself, receiving the canvas so it can read the current fill
		// and stroke flags.
		ChartElement paint = this.FindPaint(color);
		if (paint != null) {
			paint.Draw(this, writer, shapeId, extra);
			return;
		}
		unchecked {
		// A plain color goes to fill, stroke or both according to the flags; the other attribute
		// gets the transparent value and is left out.
		int fill = this.applyFill ? color: (int)0xff000000;
		int stroke = this.applyStroke ? color : (int)0xff000000;
		this.WriteUse(writer, shapeId, fill, stroke, this.dashPattern);
	}
		}
	/// <summary>Internal use only.</summary>
	internal void WriteFillOrStroke(MarkupWriter writer, long shapeId, long paintId) {
		// Applies a paint reference as fill and/or stroke according to the flags that RenderFill
		// set.
		this.WriteUseRef(writer, shapeId, this.applyFill ? paintId : -1, this.applyStroke ? paintId : -1, this.dashPattern);
	}

	void WriteUse(MarkupWriter writer, long shapeId, int fillColor, int strokeColor, int pattern) {
		writer.OpenTag("use").WriteReference(shapeId);
		this.WriteColor(writer, "fill", fillColor);
		// A dash pattern is written only when a stroke color was actually written.
		if (this.WriteColor(writer, "stroke", strokeColor) && (pattern != 0))
			SvgCanvas.WriteDashArray(writer, pattern);
		writer.CloseElement();
	}
	void WriteUseRef(MarkupWriter writer, long shapeId, long fillId, long strokeId, int pattern) {
		// An id of -1 leaves that attribute out.
		writer.OpenTag("use").WriteReference(shapeId);
		if (-1 != fillId)
			SvgCanvas.WritePaintRef(writer, "fill", fillId);
		if (-1 != strokeId) {
			SvgCanvas.WritePaintRef(writer, "stroke", strokeId);
			if (pattern != 0)
				SvgCanvas.WriteDashArray(writer, pattern);
		}
		writer.CloseElement();
	}

	bool WriteColor(MarkupWriter writer, string attribute, int color) {
		// The top byte holds transparency: 255 writes nothing and returns false, and 0 writes the
		// color with no opacity attribute. For example, 0x80ff0000 gives #ff0000 with opacity
		// (255-128)/255 = 0.498.
		int alpha = (int)((color >> 24) & 255);
		if (255 == alpha)
			return false;
		unchecked {
			// Only the low 24 bits are written, as six hex digits.
			writer.WriteAttribute(attribute, "#" + (color & 0x00FFFFFF).ToString("x6"));
		if (alpha != 0)
			writer.WriteFormattedAttribute(attribute + "-opacity", (255 - alpha) / 255.0, 4);
		}
		return true;
	}
	static void WritePaintRef(MarkupWriter writer, string attribute, long paintId) {
		writer.WriteReferenceAttribute(attribute, paintId);
	}
	static void WriteDashArray(MarkupWriter writer, int pattern) {
		// Each of the four bytes is a length: first dash, first gap, second dash, second gap.
		int dash1 = (int)pattern >> 24 & 255;
		int gap1 = (int)pattern >> 16 & 255;
		int dash2 = (int)pattern >> 8 & 255;
		int gap2 = (int)pattern & 255;
		// For example, 0x04020000 has zero second lengths, so the pairs merge to "4,2", while
		// 0x03020501 writes "3,2,5,1".
		if ((dash1 == 0) || (gap1 == 0) || (dash2 == 0) || (gap2 == 0)) {
			//one cycle is transparent/not drawn - convert to a simple dash.
			dash2 = dash2 + dash1;
			gap2 = gap2 + gap1;
			dash1 = gap1 = 0;
		}
		// A zero dash or gap after merging means a solid line, so no dash array is written.
		if ((gap2 == 0) || (dash2 == 0))
			return; //not drawn
		
		writer.WriteAttribute("stroke-linecap", "butt");
		writer.Write(" stroke-dasharray='");
		// The first pair is written only when both of its lengths are non-zero, which the merge
		// above ensures.
		if ((dash1 != 0) && (gap1 != 0)) {
			writer.WriteInt(dash1).WriteChar(',').WriteInt(gap1).WriteChar(',');
		}
		writer.WriteInt(dash2).WriteChar(',').WriteInt(gap2).WriteChar('\'');
	}
}}
