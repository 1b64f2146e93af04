/*
 * Turns drawing calls into a flat array of integer records, each holding a length, an opcode and
 * its arguments, and later walks that array to draw onto a raster Surface, build an SvgCanvas or
 * PdfWriter, or print readable text. Before a drawing record is written, its colors are resolved;
 * a color index registered as a DeferredColor writes its definition record into the root recorder
 * only when a drawing call first uses it. Consecutive line segments gather in a PolylineBuilder
 * and shape segments in a PathBuilder, and every walk first flushes the pending polyline and
 * closes the last record. Other recorders are merged as symbols and replayed recursively, with a
 * busy counter that stops re-entry, while the bmpscale and dpi settings set the bitmap scale.
 * Dynamic layers save a buffer position and a resource count so that everything recorded after
 * them can be rolled back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ChartDirector.Internal
{
  //
  // Records drawing operations as opcodes so that they can be replayed onto a surface,
  // into another sink, exported or dumped as text.
  //
  internal class CommandRecorder
  {
    internal const int xcoor1000000 = 1000000;
    internal const int COOR_SCALE = 1;
    internal const int SLICE_HEIGHT = 1;

    /// <summary>
    /// Marker for a missing data value in DrawBandedLine and its helpers. IsNoValue also treats NaN
    /// and infinities as missing, while BackwardSlope, ForwardSlope and ExtendFactor compare only
    /// against this exact value.
    /// </summary>
    private const double NoValue = 1.7e+308;
    /// <summary>
    /// Color used as "no color": the border of band polygons and exact polygons, the background of
    /// the super-pixel extraction surface, and the value WriteColor prints by name.
    /// </summary>
    private const int Transparent = -16777216;

    /// <summary>
    /// Identifier from ArrayUtil.NewId. A recorder that merges this one uses it as the key of its
    /// DefineSymbol record and of its resources entry, so merging the same source twice is detected
    /// by this id.
    /// </summary>
    private int recorderId;
    private DrawArea drawArea;
    /// <summary>
    /// Set by SetParent. FindColor, GetRoot and GetSetting walk up through it, so a child shares
    /// its ancestors' lazy colors and reads its settings from the top of the chain.
    /// </summary>
    private CommandRecorder parent;
    /// <summary>
    /// Recorder consulted by GetSetting when there is no parent. The symbol handling in RenderAt
    /// and RenderScaled points it at the outer recorder while the symbol renders, then puts the
    /// previous value back.
    /// </summary>
    private CommandRecorder fallback;
    private CommandBuffer buffer;
    private PolylineBuilder polyline;
    internal PathBuilder paths;
    /// <summary>
    /// Objects referenced by id from records: pixel arrays, encoded image bytes, text run lists and
    /// merged recorders. Records store only the id, so an entry must stay here for as long as any
    /// record refers to it; EndLayer is the only place that removes entries.
    /// </summary>
    private Dictionary<int, object> resources;
    /// <summary>
    /// Color index to lazy definition. ResolveColor applies an entry whenever a color equal to its
    /// key is resolved, and methods that write a definition at once remove the key so an older lazy
    /// entry cannot be applied on a later use.
    /// </summary>
    private Dictionary<int, DeferredColor> deferredColors;
    /// <summary>
    /// Nesting depth of ResolveColor. Lazy definitions resolve their own base colors, which may
    /// reach further lazy definitions; the depth check stops applying definitions past eleven
    /// nested levels.
    /// </summary>
    private int colorDepth;
    /// <summary>
    /// Length of resourceIds when BeginLayer ran; EndLayer removes every resource added after this
    /// count.
    /// </summary>
    private int layerResourceCount;
    /// <summary>
    /// Canvas size, set only while SetSize2 resolves its background color and -1 otherwise. While
    /// both values are positive, relative gradients are converted to absolute pixels at record time
    /// instead of being recorded as relative.
    /// </summary>
    private int relativeWidth;
    private int relativeHeight;
    /// <summary>
    /// Re-entry guard shared by Replay, RenderBitmap, ExportTo and Dump. A recorder reached again
    /// through its own symbols during one of these walks returns null, 0 or nothing instead of
    /// recursing without end.
    /// </summary>
    private int busy;
    /// <summary>
    /// Resource ids in the order they were added, kept beside the dictionary so EndLayer can remove
    /// exactly the ones added after BeginLayer.
    /// </summary>
    private List<int> resourceIds = new List<int>();
    /// <summary>
    /// Buffer position of the InitDynamicLayer record written by BeginLayer; -1 means no layer is
    /// open, which makes EndLayer do nothing.
    /// </summary>
    private int layerStart = -1;
    /// <summary>
    /// Lower-case setting names to values, filled by ApplySettings and read by GetSetting only when
    /// this recorder has neither parent nor fallback.
    /// </summary>
    private Dictionary<string, string> options = new Dictionary<string, string>();
    /// <summary>
    /// Scale factor of the last bitmap render. RenderBitmap continues from a nonzero start only
    /// while its new factor equals this value, since the surface already holds records drawn at
    /// this scale.
    /// </summary>
    private double scale = 1.0;

    internal CommandRecorder(DrawArea drawArea)
    {
      // The id comes from ArrayUtil.NewId, the same source used for resource ids, because both
      // kinds of id end up as keys of a resources dictionary.
      recorderId = (int)ArrayUtil.NewId();
      this.drawArea = drawArea;
      parent = null;
      fallback = null;
      buffer = new CommandBuffer();
      polyline = new PolylineBuilder(this);
      paths = new PathBuilder(this);
      resources = new Dictionary<int, object>();
      deferredColors = new Dictionary<int, DeferredColor>();
      colorDepth = 0;
      // -1 keeps relative gradients relative until SetSize2 supplies a canvas size.
      relativeWidth = -1;
      relativeHeight = -1;
      busy = 0;
    }

    internal void SetParent(CommandRecorder value)
    {
      parent = value;
      if (parent != null)
      {
        // The SetSubDrawMode record tells each walk that this recorder draws inside a parent, so
        // the sink or surface enables lookup of the parent's paints. Its value is the bare sign
        // bit, so Emit treats it as a non-drawing opcode and the polyline is not flushed.
        Emit(OpCode.SetSubDrawMode);
      }
    }

    internal void BeginCapture()
    {
      // Closes the current record and sets the mark at the write position. From then on every
      // EndRecord rewinds to the mark, so each record written afterwards is dropped when the next
      // record begins or when a walk calls Reset.
      buffer.MarkStart();
    }

    internal bool IsCapturing()
    {
      // Nothing in this class clears the mark once BeginCapture has set it.
      return buffer.IsMarked();
    }

    //
    // Emit an OPcode. Drawing opcodes flush the pending polyline first.
    //
    private CommandBuffer Emit(OpCode op)
    {
      // Only drawing opcodes flush. A color definition written while a polyline color is being
      // resolved must not cut that polyline in two, and the definition still lands ahead of the
      // PolyLine or MultiLine record written at the next flush.
      if (IsDrawingOp(op))
      {
        polyline.Flush();
      }
      // Returns the buffer so the caller can chain the argument writes; the record's length slot
      // is filled later, when the next record starts or Reset closes it.
      return buffer.WriteOp(op);
    }

    private bool IsDrawingOp(OpCode op)
    {
      // Color-definition opcodes and SetSubDrawMode all carry the sign bit, which is exactly the
      // value of SetSubDrawMode; drawing opcodes are 0 to 24 and leave it clear.
      return (op & OpCode.SetSubDrawMode) == 0;
    }

    private int GetARGBColor(int color)
    {
      return drawArea.getARGBColor(color);
    }

    private int[] ResolveAllColors(int[] colors)
    {
      return drawArea.ResolveAllColors(colors);
    }

    private int[] ResolveOddColors(int[] colors)
    {
      return drawArea.ResolveOddColors(colors);
    }

    private DeferredColor FindColor(int color)
    {
      DeferredColor ret;
      // Looks in this recorder first and then up the parent chain, so a child can draw with a
      // color index defined by an ancestor; null when no level has an entry.
      if (deferredColors.TryGetValue(color, out ret))
      {
        return ret;
      }
      if (parent == null)
      {
        return null;
      }
      return parent.FindColor(color);
    }

    private CommandRecorder GetRoot()
    {
      // Lazy definitions are applied to the recorder at the top of the chain, so their records all
      // gather in one buffer.
      if (parent == null)
      {
        return this;
      }
      return parent.GetRoot();
    }

    private int ResolveColor(int color)
    {
      // The color is converted through drawArea first, so the lookup key is the final value. A
      // matching lazy definition is then applied to the root recorder, which writes its record if
      // one is due before the caller writes the record that uses the color.
      color = drawArea.getARGBColor(color);
      // Depth guard: definitions resolve their own base colors, which can reach other definitions;
      // past eleven nested levels the converted color is returned without applying anything.
      if (colorDepth <= 10)
      {
        colorDepth++;
        DeferredColor deferred = FindColor(color);
        if (deferred != null)
        {
          deferred.Apply(GetRoot());
        }
        colorDepth--;
      }
      return color;
    }

    private int NewDynamicColor()
    {
      return drawArea.dynamicColor();
    }

    private bool IsSpecialBrush(int color)
    {
      return drawArea.IsSpecialBrush(color);
    }

    internal Stream LoadResource(string fileName)
    {
      return drawArea.loadResource(fileName);
    }

    internal int[] LoadImage(string fileName, out int stride)
    {
      return drawArea.LoadPixelsFromPath(fileName, out stride);
    }

    internal int[] DecodeImage(byte[] content, int size, out int stride)
    {
      return drawArea.LoadPixelsFromBytes(content, size, out stride);
    }

    internal void SetSize2(int sizeX, int sizeY, int bgColor)
    {
      // The size is published only while the background color is resolved, so a relative gradient
      // applied lazily by that call is stored in absolute pixels. For a 600 by 400 canvas a
      // relative end point (0, 1) becomes (0, 400). Both fields return to -1 before the record is
      // written.
      relativeWidth = sizeX;
      relativeHeight = sizeY;
      bgColor = ResolveColor(bgColor);
      relativeWidth = -1;
      relativeHeight = -1;
      // Argument order read back by every walk: width, height, then the resolved background color.
      Emit(OpCode.SetSize).WriteInts(sizeX, sizeY, bgColor);
    }

    internal void Resize2(int newSizeX, int newSizeY)
    {
      Emit(OpCode.Resize).WriteInts(newSizeX, newSizeY);
    }

    internal void AffineTransform2(double a, double b, double c, double d, double e, double f, int sizeX, int sizeY, double quality)
    {
      // Nine arguments: six doubles, two ints and one double, read back in this order by every
      // walk.
      Emit(OpCode.AffineTransform).WriteDoubles(a, b, c).WriteDoubles(d, e, f).WriteInt(sizeX).WriteInt(sizeY).WriteDouble(quality);
    }

    internal void SetClipRect2(int x, int y, int width, int height)
    {
      Emit(OpCode.SetClipRect).WriteInts(x, y, width, height);
    }

    internal void SetBgColor2(int bgColor)
    {
      bgColor = ResolveColor(bgColor);
      Emit(OpCode.SetBgColor).WriteInt(bgColor);
    }

    internal void MergeWithScaling2(CommandRecorder source, int x, int y, int width, int height, int alpha)
    {
      // DefineSymbol writes the symbol record only on the first merge of this source, so the merge
      // record that follows always refers to an id whose definition comes earlier in the buffer.
      int symbolId = DefineSymbol(source);
      Emit(OpCode.MergeWithScaling).WriteInts(symbolId, x, y).WriteInts(width, height, alpha);
    }

    internal void MergeWithRotation2(CommandRecorder source, double x, double y, double angle)
    {
      int symbolId = DefineSymbol(source);
      Emit(OpCode.MergeWithRotation).WriteInt(symbolId).WriteDoubles(x, y, angle);
    }

    internal void MergeBitMap2(int[] pixels, int width, int x, int y)
    {
      // The pixel array is kept as a resource under a fresh id; the record holds the id, the row
      // width and the position, and a scaled raster walk derives the height as the array length
      // divided by the width.
      int resourceId = (int)ArrayUtil.NewId();
      AddResource(resourceId, pixels);
      Emit(OpCode.MergeBitMap).WriteInts(resourceId, width, x, y);
    }

    private int DefineSymbol(CommandRecorder source)
    {
      // The resources dictionary doubles as the set of symbols already defined here; a second
      // merge of the same recorder reuses the earlier definition.
      if (!resources.ContainsKey(source.recorderId))
      {
        Emit(OpCode.DefineSymbol).WriteInt(source.recorderId);
        AddResource(source.recorderId, source);
      }
      return source.recorderId;
    }

    private void AddResource(int resourceId, object value)
    {
      resources[resourceId] = value;
      // The order of additions is recorded so EndLayer can roll back exactly those made inside a
      // layer.
      resourceIds.Add(resourceId);
    }

    /// <summary>
    /// Draw a line from (x1, y1) to (x2, y2).
    /// </summary>
    internal void Line2(double x1, double y1, double x2, double y2, int color, int width)
    {
      // The color is resolved before Emit so any lazy color definition is recorded ahead of this
      // Line record.
      color = ResolveColor(color);
      Emit(OpCode.Line).WriteDoubles(x1, y1, x2, y2).WriteInts(color, width);
    }

    internal void FlushPolyline()
    {
      // Ends the pending polyline, so the next segment starts a new record even if it continues
      // from the last point.
      polyline.Flush();
    }

    internal void AddPolylinePoint(double x1, double y1, double x2, double y2, int width)
    {
      // Starts a new polyline with a lead-in segment: AddSegment flushes whatever is pending and
      // stores both points with color 0. Walks pass this first segment on without a color and draw
      // colored segments only from the third point on.
      polyline.AddSegment(x1, y1, x2, y2, width);
    }

    internal void AddPolylineSegment(double x1, double y1, double x2, double y2, int color, int width)
    {
      // The color is resolved before the segment is added, so a lazy definition may be written
      // now; being a color-class opcode, it leaves the polyline being extended intact.
      color = ResolveColor(color);
      polyline.AddSegmentColored(x1, y1, x2, y2, color, width);
    }

    internal void RoundedRect2(double x1, double y1, double x2, double y2, int r1, int r2, int r3, int r4, int c1, int c2, int c3, int c4, int fillColor)
    {
      c1 = ResolveColor(c1);
      c2 = ResolveColor(c2);
      c3 = ResolveColor(c3);
      c4 = ResolveColor(c4);
      fillColor = ResolveColor(fillColor);
      // When all four radii and all four edge colors match, the shorter RoundedRect record is
      // written and every walk expands it back into four equal values. Example: radii 5, 5, 5, 5
      // with one edge color give a RoundedRect record with radius 5.
      bool sameRadius = r1 == r2 && r2 == r3 && r3 == r4;
      bool sameColor = c1 == c2 && c2 == c3 && c3 == c4;
      if (sameRadius & sameColor)
      {
        Emit(OpCode.RoundedRect).WriteDoubles(x1, y1, x2, y2).WriteInts(r1, c1, fillColor);
        return;
      }
      Emit(OpCode.MultiRoundedRect).WriteDoubles(x1, y1, x2, y2).WriteInts(r1, r2, r3, r4).WriteInts(c1, c2, c3, c4).WriteInt(fillColor);
    }

    internal void SetBgRoundedClip2(int x, int y, int width, int height, int bgColor)
    {
      bgColor = ResolveColor(bgColor);
      Emit(OpCode.SetBgRoundedClip).WriteInts(x, y, width, height).WriteInt(bgColor);
    }

    internal void SetBgDropShadow2(int x, int y, int width, int height, int bgColor)
    {
      bgColor = ResolveColor(bgColor);
      Emit(OpCode.SetBgDropShadow).WriteInts(x, y, width, height).WriteInt(bgColor);
    }

    internal void Polygon2(double[] xArray, double[] yArray, int borderColor, int fillColor)
    {
      borderColor = ResolveColor(borderColor);
      fillColor = ResolveColor(fillColor);
      // Each array is written as its length followed by two ints per value; walks read them back
      // with ReadDoubles in the same x-then-y order.
      Emit(OpCode.Polygon).WriteInts(borderColor, fillColor).WriteDoubleArray(xArray).WriteDoubleArray(yArray);
    }

    internal void ExactPolygon2(double[] xArray, double[] yArray, int fillColor)
    {
      fillColor = ResolveColor(fillColor);
      // Only a fill color is stored; the SVG and PDF walks supply Transparent as the border.
      Emit(OpCode.ExactPolygon).WriteInt(fillColor).WriteDoubleArray(xArray).WriteDoubleArray(yArray);
    }

    internal void GouraudShadedTriangle2(double x1, double y1, double v1, double x2, double y2, double v2, double x3, double y3, double v3, int color)
    {
      color = ResolveColor(color);
      // The third value of each vertex is carried unchanged; a scaled raster walk scales only the
      // two coordinates of each vertex.
      Emit(OpCode.GouraudShadedTriangle).WriteDoubles(x1, y1, v1).WriteDoubles(x2, y2, v2).WriteDoubles(x3, y3, v3).WriteInt(color);
    }

    internal void BeginSuperPixelMode2()
    {
      // Opens a section that the SVG and PDF walks replace with one cropped raster made by
      // ExtractSuperPixels; the section ends at the next CommitSuperPixels record.
      Emit(OpCode.BeginSuperPixelMode);
    }

    internal void CommitSuperPixels2()
    {
      Emit(OpCode.CommitSuperPixels);
    }

    internal void LoadStream2(byte[] content, int mode, int x, int y)
    {
      // Encoded image bytes are stored as a resource and decoded only when a walk reaches the
      // record; the record keeps the id, the mode and the position.
      int resourceId = (int)ArrayUtil.NewId();
      AddResource(resourceId, content);
      Emit(OpCode.LoadStream).WriteInts(resourceId, mode, x, y);
    }

    internal void SetBrightnessColor(int index, int color, double factor)
    {
      // Stored lazily: nothing is recorded until a drawing call resolves this index, and
      // BrightnessColor then writes an AdjustBrightness record with the resolved base color.
      deferredColors[index] = new BrightnessColor(index, color, factor);
    }

    internal void SetDashLineColor(int index, int color, int dashPattern)
    {
      // Stored lazily; DashLineColor2 writes the DashLineColor record with the resolved base color
      // when the index is first used, and again whenever that resolved color changes.
      deferredColors[index] = new DashLineColor2(index, color, dashPattern);
    }

    internal void SetRotatedGradient(int index, int[] colors, double angle, double distance, double ratio)
    {
      // The angle and distance become a direction vector now; the relative gradient itself is
      // written only when the index is first used, and into the root recorder.
      colors = ResolveOddColors(colors);
      deferredColors[index] = new RotatedGradientColor(index, colors, angle, distance, ratio);
    }

    internal void SetLinearGradient(int index, double x1, double y1, double x2, double y2, int[] colors, bool periodic)
    {
      colors = ResolveOddColors(colors);
      // Written at once, and the lazy entry for this index is dropped afterwards so no older
      // definition for the same index is applied on a later use.
      Emit(OpCode.LinearGradientColor).WriteInt(index).WriteDoubles(x1, y1, x2, y2).WriteBool(periodic).WriteIntArray(colors);
      deferredColors.Remove(index);
    }

    internal void SetRelativeLinearGradient(int index, double x1, double y1, double x2, double y2, int[] colors, bool periodic)
    {
      // Inside SetSize2 the canvas size is known, so the gradient is converted to pixels; on a 200
      // by 100 canvas the point (0.5, 1) becomes (100, 100).
      if (relativeWidth > 0 && relativeHeight > 0)
      {
        SetLinearGradient(index, x1 * relativeWidth, y1 * relativeHeight, x2 * relativeWidth, y2 * relativeHeight, colors, periodic);
        return;
      }
      deferredColors.Remove(index);
      // Otherwise the record keeps the fractions and each walk multiplies them by the width and
      // height of its own target.
      Emit(OpCode.RelativeLinearGradientColor).WriteInt(index).WriteDoubles(x1, y1, x2, y2).WriteBool(periodic).WriteIntArray(colors);
    }

    internal void SetRadialGradient(int index, int cx, int cy, int radiusX, int radiusY, int[] colors, bool periodic)
    {
      // Same pattern as SetLinearGradient: the lazy entry is dropped and the definition is written
      // into this recorder now.
      deferredColors.Remove(index);
      colors = ResolveOddColors(colors);
      Emit(OpCode.RadialGradientColor).WriteInt(index).WriteInts(cx, cy, radiusX, radiusY).WriteBool(periodic).WriteIntArray(colors);
    }

    internal void SetAngleGradient(int index, double cx, double cy, double startAngle, double angleSpan, double innerRadius, double outerRadius, int[] colors)
    {
      deferredColors.Remove(index);
      colors = ResolveOddColors(colors);
      Emit(OpCode.AngleGradientColor).WriteInt(index).WriteDoubles(cx, cy, startAngle, angleSpan).WriteDoubles(innerRadius, outerRadius).WriteIntArray(colors);
    }

    internal void SetTransformedColor(int index, int color, double m11, double m12, double dx, double m21, double m22, double dy)
    {
      // The SolidColor entry makes each later use of this index resolve the base color, so any
      // lazy definition behind it is written too, while the transform record itself goes out
      // immediately.
      deferredColors[index] = new SolidColor(color);
      WriteTransformedColor(index, color, m11, m12, dx, m21, m22, dy);
    }

    internal void WriteTransformedColor(int index, int color, double m11, double m12, double dx, double m21, double m22, double dy)
    {
      // Writes the color as given, without resolving it; GradientColor calls this with a dynamic
      // index whose lookup gradient it has already written.
      Emit(OpCode.TransformedColor).WriteInts(index, color).WriteDoubles(m11, m12, dx).WriteDoubles(m21, m22, dy);
    }

    internal void SetPreciseTransformColor(int index, int color, double m11, double m12, double dx, double m21, double m22, double dy)
    {
      // The base color is resolved before the record is written, and any lazy entry for the index
      // is dropped.
      color = ResolveColor(color);
      deferredColors.Remove(index);
      Emit(OpCode.PreciseTransformColor).WriteInts(index, color).WriteDoubles(m11, m12, dx).WriteDoubles(m21, m22, dy);
    }

    /// <summary>
    /// Stores a color using repeated patterns.
    /// </summary>
    internal void SetPatternColor(int index, int[] pixels, int width, int height, int offsetX, int offsetY)
    {
      deferredColors.Remove(index);
      // Every pixel of the tile goes through drawArea.ResolveAllColors before being stored in the
      // record.
      pixels = ResolveAllColors(pixels);
      Emit(OpCode.PatternColor).WriteInts(index, offsetX, offsetY).WriteInts(width, height).WriteIntArray(pixels);
    }

    internal void SetPatternColor2(int index, string imageFile, int offsetX, int offsetY)
    {
      deferredColors.Remove(index);
      // Only the file name is recorded; loading happens in the walk, and a scaled raster walk
      // loads the file itself so it can tile the pixels.
      Emit(OpCode.PatternColor2).WriteInts(index, offsetX, offsetY).WriteString(imageFile);
    }

    internal void SetLightingColor(int index, int[] colors, int baseColor, double angle, double scale, double startX, double startY, bool glossy)
    {
      // The lighting record is written now, while the SolidColor entry makes later uses of the
      // index resolve baseColor; the same pair appears in the other lighting methods below.
      deferredColors[index] = new SolidColor(baseColor);
      Emit(OpCode.LightingColor).WriteInts(index, baseColor).WriteDoubles(angle, scale, startX, startY).WriteBool(glossy).WriteIntArray(colors);
    }

    internal void SetLinearLightingColor(int index, int[] colors, int baseColor, double x1, double y1, double x2, double y2, bool glossy)
    {
      deferredColors[index] = new SolidColor(baseColor);
      Emit(OpCode.LinearLightingColor).WriteInts(index, baseColor).WriteDoubles(x1, y1, x2, y2).WriteBool(glossy).WriteIntArray(colors);
    }

    internal void SetLightingGradient(int index, int[] colors, int baseColor, double angle, double distance, double ratio)
    {
      // Lazy: LightingGradientColor resolves the base color and writes a relative linear lighting
      // record when the index is first used.
      deferredColors[index] = new LightingGradientColor(index, colors, baseColor, angle, distance, ratio);
    }

    internal void SetRelativeLinearLightingColor(int index, int[] colors, int baseColor, double x1, double y1, double x2, double y2, bool glossy)
    {
      // Same conversion as SetRelativeLinearGradient: inside SetSize2 the fractions are multiplied
      // by the canvas size and recorded as an absolute lighting color.
      if (relativeWidth > 0 && relativeHeight > 0)
      {
        SetLinearLightingColor(index, colors, baseColor, x1 * relativeWidth, y1 * relativeHeight, x2 * relativeWidth, y2 * relativeHeight, glossy);
        return;
      }
      deferredColors[index] = new SolidColor(baseColor);
      Emit(OpCode.RelativeLinearLightingColor).WriteInts(index, baseColor).WriteDoubles(x1, y1, x2, y2).WriteBool(glossy).WriteIntArray(colors);
    }

    internal void SetRadialLightingColor(int index, int[] colors, int baseColor, int cx, int cy, int radius, int depth)
    {
      deferredColors[index] = new SolidColor(baseColor);
      Emit(OpCode.RadialLightingColor).WriteInts(index, baseColor).WriteInts(cx, cy, radius, depth).WriteIntArray(colors);
    }

    internal void SetBrushedTextureColor(int index, int baseColor, int texture)
    {
      // A special-brush base color keeps a SolidColor entry, so using this index resolves the
      // brush as well; for any other base color the lazy entry is removed.
      baseColor = GetARGBColor(baseColor);
      if (IsSpecialBrush(baseColor))
      {
        deferredColors[index] = new SolidColor(baseColor);
      }
      else
      {
        deferredColors.Remove(index);
      }
      Emit(OpCode.BrushedTextureColor).WriteInts(index, baseColor, texture);
    }

    internal void SetMultiLayerColor(int index, int[] layerColors)
    {
      // All layer colors are resolved now and also kept in a SolidColor entry, so each use of the
      // index resolves them again and triggers any lazy definitions they name.
      layerColors = ResolveAllColors(layerColors);
      deferredColors[index] = new SolidColor(layerColors);
      Emit(OpCode.MultiLayerColor).WriteInt(index).WriteIntArray(layerColors);
    }

    internal void SetZoneColor(int index, PatternSource source, double value, int lowColor, int highColor)
    {
      // Lazy: ZoneColor2 maps the value to a pixel position on first use and writes the ZoneColor
      // record then.
      deferredColors[index] = new ZoneColor2(index, source, value, lowColor, highColor);
    }

    internal void SetRectColor(int index, double x, double y, double width, double height, int color)
    {
      // Same pattern as SetBrushedTextureColor: a special brush keeps a SolidColor entry, any
      // other color clears the lazy entry, and the record is written now.
      color = GetARGBColor(color);
      if (IsSpecialBrush(color))
      {
        deferredColors[index] = new SolidColor(color);
      }
      else
      {
        deferredColors.Remove(index);
      }
      Emit(OpCode.RectColor).WriteInt(index).WriteDoubles(x, y, width, height).WriteInt(color);
    }

    internal void SetThresholdColor(int index, PatternSource source, double[] values)
    {
      // Lazy: ThresholdColor turns the threshold list into a linear gradient the first time the
      // index is used.
      deferredColors[index] = new ThresholdColor(index, source, values);
    }

    internal void SetGradientColor(int index, ShapeColor shape)
    {
      // Lazy: GradientColor writes its lookup gradient the first time the index is used or
      // ApplyGradientColor is called.
      deferredColors[index] = new GradientColor(index, shape);
    }

    internal void ApplyGradientColor(int index, double a, double b, double c, double factor)
    {
      // The index must belong to a GradientColor set here or in a parent, since the cast throws
      // for any other lazy type; an index with no entry does nothing. The gradient records go into
      // this recorder, not the root.
      DeferredColor deferred = FindColor(index);
      if (deferred != null)
      {
        ((GradientColor)deferred).ApplyRelative(this, a, b, c, factor);
      }
    }

    /// <summary>
    /// Draws the band between two lines, using a separate polygon for each run of points with the same color.
    /// </summary>
    internal void DrawBandedLine(bool vertical, LineObj upperLine, LineObj lowerLine, int upColor, int downColor, int altUpColor, int altDownColor, int xOffset, int yOffset, int count, int limit)
    {
      upColor = ResolveColor(upColor);
      downColor = ResolveColor(downColor);
      // A count of zero or less draws nothing.
      if (count <= 0)
      {
        return;
      }
      double[] upper = new double[count];
      double[] lower = new double[count];
      int[] bandColors = new int[count];
      for (int i = 0; i < count; i++)
      {
        upper[i] = upperLine.getY(i);
        lower[i] = lowerLine.getY(i);
        // The alternate pair applies to every point when either line reports HasAltColor;
        // otherwise the plain pair is used.
        bool useAlt = upperLine.HasAltColor || lowerLine.HasAltColor;
        int color;
        // A point counts as "up" when lower is at or above upper, so equal values pick the up
        // color; e.g. upper 5 and lower 8 pick the up color, upper 8 and lower 5 the down color.
        if (lower[i] >= upper[i])
        {
          color = useAlt ? altUpColor : upColor;
        }
        else
        {
          color = useAlt ? altDownColor : downColor;
        }
        bandColors[i] = color;
      }
      // The second pass splits the points into runs that end at a gap (a missing value in either
      // line) or a color change. With colors U, U, D, D and no gaps, bands cover points 0 to 1 in
      // U and 2 to 3 in D; with point 1 missing and all U, bands cover point 0 and then points 2
      // to 3.
      int start = 0;
      for (int i = 0; i < count; i++)
      {
        bool isGap = IsNoValue(upper[i]) || IsNoValue(lower[i]);
        if (isGap || i > 0 && bandColors[i - 1] != bandColors[i])
        {
          if (start < i)
          {
            DrawBand(vertical, start, i, upper, lower, bandColors[i - 1], xOffset, yOffset, count, limit);
          }
          // A gap point belongs to neither run, while at a color change the new run begins at the
          // changing point.
          start = isGap ? i + 1 : i;
        }
      }
      // Draws the last run, colored by its last point.
      if (start < count)
      {
        DrawBand(vertical, start, count, upper, lower, bandColors[count - 1], xOffset, yOffset, count, limit);
      }
    }

    private bool IsNoValue(double v)
    {
      // NaN and infinities count as missing in addition to the marker value.
      return v == NoValue || double.IsNaN(v) || double.IsInfinity(v);
    }

    private void DrawBand(bool vertical, int start, int end, double[] upper, double[] lower, int color, int xOffset, int yOffset, int count, int limit)
    {
      // Each edge gets the run's points plus one cap point before and one after, hence two extra
      // slots; the polygon is later built from the upper edge followed by the lower edge reversed.
      double[] xs = new double[end - start + 2];
      double[] ys1 = new double[xs.Length];
      double[] ys2 = new double[xs.Length];
      int n = 0;
      xs[n] = start;
      ys1[n] = upper[start];
      ys2[n] = lower[start];
      // The start cap depends on the point before the run: ExtendFactor gives 0 when the band has
      // no thickness here, 1 when the neighbour has none, the fraction toward the neighbour where
      // the lines cross, or -1 when there is no neighbour or no crossing.
      double startFactor = ExtendFactor(ys1[n], ys2[n], start > 0 ? upper[start - 1] : NoValue, start > 0 ? lower[start - 1] : NoValue);
      if (startFactor >= 0)
      {
        // With flat lines on both sides the cap only extends half a step. IsFlat(start - 1)
        // compares points start - 2 and start - 1, and IsFlat(start + 1) compares start and start
        // + 1.
        if (IsFlat(start - 1, upper) && IsFlat(start - 1, lower) && IsFlat(start + 1, upper) && IsFlat(start + 1, lower))
        {
          xs[n] -= 0.5;
        }
        else if (start > 0)
        {
          // Otherwise the cap moves toward the previous point by the factor and both edges meet at
          // one y taken along the lower line; e.g. factor 0.5 with lower 6 here and 2 before gives
          // x = start - 0.5 and y = 6 + 0.5 * (2 - 6) = 4.
          xs[n] -= startFactor;
          ys1[n] = ys2[n] += startFactor * (lower[start - 1] - lower[start]);
        }
      }
      else
      {
        // Without a usable neighbour or crossing, each edge is extended half a step outward along
        // its own slope, so the band reaches halfway to the next sample position.
        xs[n] -= 0.5;
        ys1[n] -= 0.5 * BackwardSlope(start, upper);
        ys2[n] -= 0.5 * BackwardSlope(start, lower);
      }
      n++;
      // The run's own points, from start to end - 1, fill the middle slots.
      for (int i = start; i < end; i++)
      {
        xs[n] = i;
        ys1[n] = upper[i];
        ys2[n] = lower[i];
        n++;
      }
      // The end cap mirrors the start cap, using the point after the run and the forward slope.
      xs[n] = end - 1;
      ys1[n] = upper[end - 1];
      ys2[n] = lower[end - 1];
      double endFactor = ExtendFactor(ys1[n], ys2[n], end < upper.Length ? upper[end] : NoValue, end < lower.Length ? lower[end] : NoValue);
      if (endFactor >= 0)
      {
        if (IsFlat(end - 1, upper) && IsFlat(end - 1, lower) && IsFlat(end + 1, upper) && IsFlat(end + 1, lower))
        {
          xs[n] += 0.5;
        }
        else if (end < lower.Length)
        {
          xs[n] += endFactor;
          ys1[n] = ys2[n] += endFactor * (lower[end] - lower[end - 1]);
        }
      }
      else
      {
        xs[n] += 0.5;
        ys1[n] += 0.5 * ForwardSlope(end - 1, upper);
        ys2[n] += 0.5 * ForwardSlope(end - 1, lower);
      }
      n++;
      // Y values are clamped to half a pixel inside 0 and limit before the offsets are added; e.g.
      // limit 300 keeps every y within 0.5 to 299.5.
      double maxY = limit - 0.5;
      for (int i = 0; i < n; i++)
      {
        xs[i] += xOffset;
        ys1[i] = ArrayUtil.Clamp(0.5, ys1[i], maxY) + yOffset;
        ys2[i] = ArrayUtil.Clamp(0.5, ys2[i], maxY) + yOffset;
      }
      // The x values are copied because SimplifyPath compacts the arrays it gets in place and the
      // two edges may keep different points; each returned count tells how many leading entries
      // are valid.
      double[] xs2 = (double[])xs.Clone();
      int upperCount = ChartHelpers.SimplifyPath(xs, ys1, 0, n - 1, 0.3);
      int lowerCount = ChartHelpers.SimplifyPath(xs2, ys2, 0, n - 1, 0.3);
      double[] px = new double[upperCount + lowerCount];
      double[] py = new double[px.Length];
      Array.Copy(xs, 0, px, 0, upperCount);
      Array.Copy(ys1, 0, py, 0, upperCount);
      // The lower edge is written backwards from the end, so the outline runs along the upper edge
      // and returns along the lower one; with 3 upper and 2 lower points kept, px is u0, u1, u2,
      // l1, l0.
      int idx = px.Length - 1;
      for (int i = 0; i < lowerCount; i++)
      {
        px[idx] = xs2[i];
        py[idx] = ys2[i];
        idx--;
      }
      // For vertical charts x and y swap roles, so the two arrays are passed swapped; the border
      // is always Transparent.
      if (vertical)
      {
        Polygon2(py, px, Transparent, color);
        return;
      }
      Polygon2(px, py, Transparent, color);
    }

    private double BackwardSlope(int pos, double[] values)
    {
      // Difference to the previous point, or to the next point when there is no previous one, or 0
      // without neighbours; only the NoValue marker counts as missing here, not NaN.
      double prev = pos > 0 ? values[pos - 1] : NoValue;
      if (prev != NoValue)
      {
        return values[pos] - prev;
      }
      double next = pos + 1 < values.Length ? values[pos + 1] : NoValue;
      if (next != NoValue)
      {
        return next - values[pos];
      }
      return 0;
    }

    private double ForwardSlope(int pos, double[] values)
    {
      // Difference to the next point, falling back to the previous one and then to 0; the mirror
      // of BackwardSlope for the end cap.
      double next = pos + 1 < values.Length ? values[pos + 1] : NoValue;
      if (next != NoValue)
      {
        return next - values[pos];
      }
      double prev = pos > 0 ? values[pos - 1] : NoValue;
      if (prev != NoValue)
      {
        return values[pos] - prev;
      }
      return 0;
    }

    private double ExtendFactor(double a, double b, double otherA, double otherB)
    {
      // Worked case: here a = 10 and b = 6 while the neighbour has otherA = 3 and otherB = 5, so
      // the lines swap order; the result 4 / (5 - 3 + 4) = 2/3 is the fraction of the step at
      // which a - b reaches zero.
      if (a == b)
      {
        return 0;
      }
      if (otherA == NoValue || otherB == NoValue)
      {
        return -1;
      }
      if (otherA == otherB)
      {
        return 1;
      }
      if (a > b && otherA < otherB || a < b && otherA > otherB)
      {
        return (a - b) / (otherB - otherA + a - b);
      }
      return -1;
    }

    private bool IsFlat(int pos, double[] values)
    {
      // False for pos 0 and for positions past the end, so a missing neighbour never counts as
      // flat; values within 1e-06 count as equal.
      return pos < values.Length && pos >= 1 && Math.Abs(values[pos] - values[pos - 1]) <= 1e-06;
    }

    private string SkipRemaining(string message, int code, CommandBuffer buf)
    {
      // BytesRemaining counts int slots, so the message multiplies by 4 to report bytes. Reading
      // the rest of the record lets the caller's loop continue at the next record after an unknown
      // opcode or path segment.
      string ret = message + " " + code.ToString() + ", skipping " + (buf.BytesRemaining() * 4).ToString() + " bytes";
      while (buf.BytesRemaining() > 0)
      {
        buf.ReadInt();
      }
      return ret;
    }

    internal void Render(Stream output)
    {
      // Null from Replay means this recorder is already being walked, and then nothing is written
      // to the stream.
      SvgCanvas sink = Replay((SvgCanvas)null);
      if (sink != null)
      {
        sink.WriteSvg(output);
      }
    }

    private SvgCanvas Replay(SvgCanvas parentSink)
    {
      // Returning null instead of recursing stops a recorder that contains itself as a symbol; the
      // DefineSymbol handler then stores null for that id.
      if (busy > 0)
      {
        return null;
      }
      busy++;
      SvgCanvas ret = ReplayCore(parentSink);
      busy--;
      return ret;
    }

    private SvgCanvas ReplayCore(SvgCanvas parentSink)
    {
      // Flushing the polyline and closing the open record must come first: the last record's
      // length slot is written only by EndRecord, and SkipRecord needs it to find the next record.
      polyline.Flush();
      buffer.Reset();
      SvgCanvas sink = new SvgCanvas(this, parentSink);
      // Replayed symbol canvases by id, filled by DefineSymbol records and read by the merge
      // records that follow them.
      Dictionary<int, SvgCanvas> symbols = new Dictionary<int, SvgCanvas>();
      buffer.Seek(0);
      while (buffer.HasMore())
      {
        OpCode op = buffer.ReadOp();
        // Cleared only for BeginSuperPixelMode, whose handling moves the shared read position.
        bool checkExtra = true;
        switch (op)
        {
          // The SVG side of each opcode; every handler must read the arguments in exactly the
          // order the recording methods wrote them.
          case OpCode.SetSubDrawMode:
            sink.UseParentPaints();
            break;
          // Argument order: width, height, background color.
          case OpCode.SetSize:
            sink.StartCanvas(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.Resize:
            sink.ScaleTo(buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.AffineTransform:
            sink.ApplyMatrix(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadDouble());
            break;
          case OpCode.SetClipRect:
            sink.SetClipRect(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.SetBgColor:
            sink.ResetCanvas(buffer.ReadInt());
            break;
          case OpCode.SetBgRoundedClip:
            sink.ApplyClipPath(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.SetBgDropShadow:
            sink.ApplyDropShadow(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.Line:
            sink.DrawLine(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.Polygon:
            {
              int borderColor = buffer.ReadInt();
              int fillColor = buffer.ReadInt();
              double[] xs = buffer.ReadDoubles();
              double[] ys = buffer.ReadDoubles();
              sink.FillPolygon(xs, ys, borderColor, fillColor);
              break;
            }
          case OpCode.ExactPolygon:
            {
              int fillColor = buffer.ReadInt();
              double[] xs = buffer.ReadDoubles();
              double[] ys = buffer.ReadDoubles();
              sink.FillPolygon(xs, ys, Transparent, fillColor);
              break;
            }
          case OpCode.RoundedRect:
            {
              double x1 = buffer.ReadDouble();
              double y1 = buffer.ReadDouble();
              double x2 = buffer.ReadDouble();
              double y2 = buffer.ReadDouble();
              int radius = buffer.ReadInt();
              int edgeColor = buffer.ReadInt();
              int fillColor = buffer.ReadInt();
              sink.DrawRoundedRect(x1, y1, x2, y2, radius, radius, radius, radius, edgeColor, edgeColor, edgeColor, edgeColor, fillColor);
              break;
            }
          case OpCode.MultiRoundedRect:
            sink.DrawRoundedRect(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.GouraudShadedTriangle:
            sink.DrawTriangleGradient(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt());
            break;
          // The section up to CommitSuperPixels is rendered to pixels by ExtractSuperPixels and
          // drawn as one cropped raster. That call walks the same buffer and leaves it on the
          // CommitSuperPixels record, so the extra-bytes check is skipped and SkipRecord below
          // moves past the commit, skipping the section's vector records.
          case OpCode.BeginSuperPixelMode:
            {
              int x, y, width, height;
              int[] pixels = ExtractSuperPixels(sink.GetWidth(), sink.GetHeight(), out x, out y, out width, out height);
              if (pixels != null)
              {
                sink.DrawRaster(pixels, width, x, y);
              }
              checkExtra = false;
              break;
            }
          // Nothing is drawn for these here: the commit is consumed by the super-pixel handling,
          // and the SVG walk takes no layer snapshots.
          case OpCode.CommitSuperPixels:
          case OpCode.InitDynamicLayer:
            break;
          case OpCode.AdjustBrightness:
            sink.AddOpacityFill(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadDouble());
            break;
          case OpCode.DashLineColor:
            sink.AddColorFill(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          // Relative gradients are multiplied by the canvas size here; e.g. 0.5 on a
          // 400-pixel-wide canvas becomes 200.
          case OpCode.LinearGradientColor:
          case OpCode.RelativeLinearGradientColor:
            {
              bool relative = op == OpCode.RelativeLinearGradientColor;
              double scaleX = relative ? sink.GetWidth() : 1;
              double scaleY = relative ? sink.GetHeight() : 1;
              int index = buffer.ReadInt();
              double x1 = buffer.ReadDouble() * scaleX;
              double y1 = buffer.ReadDouble() * scaleY;
              double x2 = buffer.ReadDouble() * scaleX;
              double y2 = buffer.ReadDouble() * scaleY;
              bool periodic = buffer.ReadBool();
              int[] colors = buffer.ReadInts();
              sink.AddLinearGradient(index, x1, y1, x2, y2, colors, periodic);
              break;
            }
          case OpCode.RadialGradientColor:
            {
              int index = buffer.ReadInt();
              int cx = buffer.ReadInt();
              int cy = buffer.ReadInt();
              int radiusX = buffer.ReadInt();
              int radiusY = buffer.ReadInt();
              bool periodic = buffer.ReadBool();
              int[] colors = buffer.ReadInts();
              sink.AddPatternFill(index, cx, cy, radiusX, radiusY, colors, periodic);
              break;
            }
          case OpCode.AngleGradientColor:
            sink.AddGradientCircle(buffer.ReadInt(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInts());
            break;
          case OpCode.TransformedColor:
          case OpCode.PreciseTransformColor:
            sink.AddAffineGradient(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble());
            break;
          case OpCode.PatternColor:
            {
              int index = buffer.ReadInt();
              int offsetX = buffer.ReadInt();
              int offsetY = buffer.ReadInt();
              int width = buffer.ReadInt();
              int height = buffer.ReadInt();
              int[] pixels = buffer.ReadInts();
              sink.AddImageFill(index, pixels, width, height, offsetX, offsetY);
              break;
            }
          case OpCode.PatternColor2:
            {
              int index = buffer.ReadInt();
              int offsetX = buffer.ReadInt();
              int offsetY = buffer.ReadInt();
              string imageFile = buffer.ReadString();
              sink.AddImageReferenceFill(index, imageFile, offsetX, offsetY);
              break;
            }
          case OpCode.LightingColor:
            {
              int index = buffer.ReadInt();
              int baseColor = buffer.ReadInt();
              double a = buffer.ReadDouble();
              double b = buffer.ReadDouble();
              double c = buffer.ReadDouble();
              double d = buffer.ReadDouble();
              bool glossy = buffer.ReadBool();
              int[] colors = buffer.ReadInts();
              sink.AddRotatedGradient(index, colors, baseColor, a, b, c, d, glossy);
              break;
            }
          case OpCode.LinearLightingColor:
          case OpCode.RelativeLinearLightingColor:
            {
              bool relative = op == OpCode.RelativeLinearLightingColor;
              double scaleX = relative ? sink.GetWidth() : 1;
              double scaleY = relative ? sink.GetHeight() : 1;
              int index = buffer.ReadInt();
              int baseColor = buffer.ReadInt();
              double x1 = buffer.ReadDouble() * scaleX;
              double y1 = buffer.ReadDouble() * scaleY;
              double x2 = buffer.ReadDouble() * scaleX;
              double y2 = buffer.ReadDouble() * scaleY;
              bool glossy = buffer.ReadBool();
              int[] colors = buffer.ReadInts();
              sink.AddSweepGradient(index, colors, baseColor, x1, y1, x2, y2, glossy);
              break;
            }
          case OpCode.RadialLightingColor:
            {
              int index = buffer.ReadInt();
              int baseColor = buffer.ReadInt();
              int cx = buffer.ReadInt();
              int cy = buffer.ReadInt();
              int radius = buffer.ReadInt();
              int depth = buffer.ReadInt();
              int[] colors = buffer.ReadInts();
              sink.AddTiledPattern(index, colors, baseColor, cx, cy, radius, depth);
              break;
            }
          case OpCode.BrushedTextureColor:
            sink.AddStrokeFill(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          // The SVG walk does not use these two color records; their arguments are read and
          // dropped so the record is used up and no extra-bytes note is written.
          case OpCode.MultiLayerColor:
            buffer.ReadInt();
            buffer.ReadInts();
            break;
          case OpCode.ZoneColor:
            sink.AddDashFill(buffer.ReadInt(), buffer.ReadBool(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.RectColor:
            buffer.ReadInt();
            buffer.ReadDouble();
            buffer.ReadDouble();
            buffer.ReadDouble();
            buffer.ReadDouble();
            buffer.ReadInt();
            break;
          // Coordinates come in x,y pairs and the first two points form the lead-in segment. Equal
          // lead-in points reset the sink, otherwise they are passed on without a color, and each
          // later point is drawn from the point before it.
          case OpCode.PolyLine:
            {
              int color = buffer.ReadInt();
              int width = buffer.ReadInt();
              double[] coords = buffer.ReadDoubles();
              if (coords[0] == coords[2] && coords[1] == coords[3])
              {
                sink.Reset();
              }
              else
              {
                sink.DrawPlaceholder(coords[0], coords[1], coords[2], coords[3], width);
              }
              for (int i = 4; i < coords.Length; i += 2)
              {
                sink.AddPolylinePoint(coords[i - 2], coords[i - 1], coords[i], coords[i + 1], color, width);
              }
              break;
            }
          // The text runs live in resources under the recorded id; the record adds the run range,
          // the position and the base color.
          case OpCode.Text:
            {
              List<TextRun> items = (List<TextRun>)resources[buffer.ReadInt()];
              int start = buffer.ReadInt();
              int end = buffer.ReadInt();
              int x = buffer.ReadInt();
              int y = buffer.ReadInt();
              int color = buffer.ReadInt();
              if (items != null)
              {
                sink.DrawTextRange(items, start, end, x, y, color);
              }
              break;
            }
          // Entries are tagged: 0 is followed by a color and width that apply to later points,
          // anything else by an x,y pair. The first two points form the lead-in, segments are
          // drawn from the third point on, and the loop runs until the record is used up.
          case OpCode.MultiLine:
            {
              int pointCount = 0;
              int color = 0;
              int width = 1;
              double lastX = 0;
              double lastY = 0;
              while (buffer.BytesRemaining() > 0)
              {
                if (buffer.ReadInt() == 0)
                {
                  color = buffer.ReadInt();
                  width = buffer.ReadInt();
                }
                else
                {
                  double x = buffer.ReadDouble();
                  double y = buffer.ReadDouble();
                  pointCount++;
                  if (pointCount == 2)
                  {
                    if (x == lastX && y == lastY)
                    {
                      sink.Reset();
                    }
                    else
                    {
                      sink.DrawPlaceholder(lastX, lastY, x, y, width);
                    }
                  }
                  else if (pointCount > 2)
                  {
                    sink.AddPolylinePoint(lastX, lastY, x, y, color, width);
                  }
                  lastX = x;
                  lastY = y;
                }
              }
              break;
            }
          // The record holds the outline color, two flags and a run of tagged segments up to the
          // record's end; an unknown tag consumes the rest of the record with a note.
          case OpCode.Shape:
            {
              sink.pathBuilder.Clear();
              int color = buffer.ReadInt();
              bool flag1 = buffer.ReadBool();
              bool flag2 = buffer.ReadBool();
              while (buffer.BytesRemaining() > 0)
              {
                PathBuilder.PathSegmentType segment = (PathBuilder.PathSegmentType)buffer.ReadInt();
                switch (segment)
                {
                  case PathBuilder.PathSegmentType.LineSegment:
                    sink.pathBuilder.AddLine(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadBool());
                    break;
                  case PathBuilder.PathSegmentType.ArcSegment:
                    sink.pathBuilder.AddArc(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt());
                    break;
                  case PathBuilder.PathSegmentType.CurveSegment:
                    sink.pathBuilder.AddEllipticalArc(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadBool());
                    break;
                  default:
                    sink.ReserveLabel(SkipRemaining("Unknown path type", (int)segment, buffer));
                    break;
                }
              }
              sink.pathBuilder.Render(sink, color, flag1, flag2);
              break;
            }
          case OpCode.DefineSymbol:
            {
              // The symbol recorder is replayed into its own SvgCanvas with this one as parent
              // sink; a recorder that is already busy yields null.
              int symbolId = buffer.ReadInt();
              symbols[symbolId] = ((CommandRecorder)resources[symbolId]).Replay(sink);
              break;
            }
          // The canvas built by the earlier DefineSymbol record is looked up by id;
          // MergeWithScaling2 and MergeWithRotation2 always write that record first.
          case OpCode.MergeWithScaling:
            sink.DrawLayer(symbols[buffer.ReadInt()], buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.MergeWithRotation:
            sink.DrawLayerRotated(symbols[buffer.ReadInt()], buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble());
            break;
          case OpCode.MergeBitMap:
            sink.DrawRaster((int[])resources[buffer.ReadInt()], buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.LoadStream:
            sink.DrawEmbeddedImage((byte[])resources[buffer.ReadInt()], buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          // An unknown opcode consumes the rest of its record and leaves a note in the output.
          default:
            sink.ReserveLabel(SkipRemaining("Unknown OpCode", (int)op, buffer));
            break;
        }
        // When a handler reads fewer values than the record holds, the rest is skipped with a
        // note.
        if (checkExtra && buffer.BytesRemaining() > 0)
        {
          sink.ReserveLabel(SkipRemaining("Extra bytes following OpCode", (int)op, buffer));
        }
        // SkipRecord moves to the next record by the stored length, regardless of how much the
        // handler read.
        buffer.SkipRecord();
      }
      return sink;
    }

    /// <summary>
    /// Parses settings of the form "name=value;name2=value2". A leading '+' adds to the
    /// existing settings, a leading '-' removes the named settings, otherwise the existing
    /// settings are replaced.
    /// </summary>
    internal void ApplySettings(string text)
    {
      // Null or empty text is treated as replace mode and clears every setting. Examples:
      // "dpi=144;bmpscale=2" replaces all settings, "+dpi=144" adds or overwrites one,
      // "-dpi;bmpscale" removes two.
      char mode = ArrayUtil.IsNullOrEmpty(text) ? ' ' : text[0];
      if (mode == '+' || mode == '-')
      {
        text = text.Substring(1);
      }
      else
      {
        options.Clear();
      }
      // A lone "+" or "-" leaves the settings unchanged.
      if (ArrayUtil.IsNullOrEmpty(text))
      {
        return;
      }
      // Names and values are lower-cased and trimmed; an entry without "=" stores an empty value,
      // and entries whose name is empty are skipped.
      foreach (string entry in text.Trim().ToLower().Split(new char[] { ';' }))
      {
        string[] pair = entry.Split(new char[] { '=' }, 2);
        string name = pair[0].Trim();
        if (!ArrayUtil.IsNullOrEmpty(name))
        {
          if (mode == '-')
          {
            options.Remove(name);
          }
          else
          {
            string value = pair.Length > 1 ? pair[1].Trim() : "";
            options[name] = value;
          }
        }
      }
    }

    /// <summary>
    /// Sets the recorder that provides settings not defined locally, and returns the previous one.
    /// </summary>
    internal CommandRecorder SwapFallback(CommandRecorder value)
    {
      // The symbol handling in the raster walks uses this to point a symbol at the outer recorder
      // while it renders and to restore the old value afterwards.
      CommandRecorder old = fallback;
      fallback = value;
      return old;
    }

    internal int RenderBitmap(Surface surface, int start)
    {
      // Returns 0 when a walk of this recorder is already under way.
      if (busy > 0)
      {
        return 0;
      }
      busy++;
      // The factor is bmpscale times dpi / 96; e.g. dpi 144 alone gives 1.5, bmpscale 2 at dpi 96
      // gives 2. A factor that is not positive, or one whose squared value times the drawing
      // area's pixel count exceeds the limit in the code, falls back to 1.
      double factor = GetNumericSetting("bmpscale", 1.0) * GetNumericSetting("dpi", 96.0) / 96.0;
      if (factor <= 0 || factor * factor * drawArea.getWidth() * drawArea.getHeight() > 3.3554431e+07)
      {
        factor = 1.0;
      }
      int ret = 0;
      // A render from start 0 adopts the new factor. Continuing from a nonzero start happens only
      // at the scale already in use; otherwise nothing is drawn and 0 is returned. Scale 1 takes
      // the direct path without coordinate conversion.
      if (start == 0 || factor == scale)
      {
        scale = factor;
        ret = scale == 1.0 ? RenderAt(surface, start) : RenderScaled(surface, start, 0);
      }
      busy--;
      return ret;
    }

    private int[] ExtractSuperPixels(int fullWidth, int fullHeight, out int x, out int y, out int width, out int height)
    {
      // The outputs default to the full canvas; null means nothing to draw, either because the
      // canvas has no area or because every pixel stayed Transparent.
      x = y = 0;
      width = fullWidth;
      height = fullHeight;
      if (fullWidth <= 0 || fullHeight <= 0)
      {
        return null;
      }
      // Renders into a Transparent surface at scale 1, selecting the super-pixel section by the
      // current record position, then restores the bitmap scale.
      Surface surface = new Surface(this, null);
      surface.Initialize(fullWidth, fullHeight, Transparent);
      double savedScale = scale;
      scale = 1.0;
      RenderScaled(surface, 0, buffer.GetEnd());
      scale = savedScale;
      int[] pixels = surface.GetPixels();
      // Pixel 0 is set to 0 for the moment, which differs from Transparent, so the backward scan
      // for the last non-transparent pixel always stops, at index 0 at the latest.
      int first = pixels[0];
      pixels[0] = 0;
      int last = pixels.Length;
      do
      {
        last--;
      } while (pixels[last] == Transparent);
      // Stopping at 0 while the real first pixel is Transparent means the whole surface is empty.
      if (last == 0 && first == Transparent)
      {
        return null;
      }
      pixels[0] = first;
      // The forward scan finds the first non-transparent pixel; it cannot run past the end because
      // the pixel at last is non-transparent.
      int top = -1;
      do
      {
        top++;
      } while (pixels[top] == Transparent);
      // Example: on a 10-pixel-wide surface whose only non-transparent pixels are at indexes 43
      // and 57, rows 4 and 5 give y = 4 and height = 2; the column scans then find columns 3 and
      // 7, so x = 3 and width = 5.
      y = top / fullWidth;
      height = last / fullWidth - y + 1;
      int rowStart = y * fullWidth;
      int rowEnd = (y + height) * fullWidth;
      int left = 0;
      // Each column is scanned down through the kept rows only; the first column holding any
      // non-transparent pixel is the left edge.
      for (; left < fullWidth; left++)
      {
        int p = rowStart + left;
        while (p < rowEnd && pixels[p] == Transparent)
        {
          p += fullWidth;
        }
        if (p < rowEnd)
        {
          break;
        }
      }
      int right = fullWidth - 1;
      // The same scan from the right finds the last column holding a non-transparent pixel.
      for (; right >= 0; right--)
      {
        int p = rowStart + right;
        while (p < rowEnd && pixels[p] == Transparent)
        {
          p += fullWidth;
        }
        if (p < rowEnd)
        {
          break;
        }
      }
      x = left;
      width = right - left + 1;
      // Copies the bounding box row by row into a compact array whose row stride is width.
      int[] ret = new int[width * height];
      for (int row = 0; row < height; row++)
      {
        Array.Copy(pixels, (y + row) * fullWidth + x, ret, row * width, width);
      }
      return ret;
    }

    private int RenderAt(Surface surface, int start)
    {
      // Same preparation as the other walks; start lets a caller draw only the records added since
      // an earlier render.
      polyline.Flush();
      buffer.Reset();
      // Unscaled rendering uses a line width of 1; RenderScaled derives its own.
      surface.SetLineWidth(1);
      buffer.Seek(start);
      while (buffer.HasMore())
      {
        OpCode op = buffer.ReadOp();
        switch (op)
        {
          case OpCode.SetSubDrawMode:
            surface.EnableParentLookup();
            break;
          // The surface is initialised at the recorded width and height with the recorded
          // background color.
          case OpCode.SetSize:
            surface.Initialize(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.Resize:
            surface.Resample(buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.AffineTransform:
            surface.AffineTransform(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadDouble());
            break;
          case OpCode.SetClipRect:
            surface.SetClipRect(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.SetBgColor:
            surface.FillWithColor(buffer.ReadInt());
            break;
          case OpCode.SetBgRoundedClip:
            surface.SetBorderBrush(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.SetBgDropShadow:
            surface.DrawBlurredShadow(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.Line:
            surface.DrawLineClipped(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.Polygon:
            {
              int borderColor = buffer.ReadInt();
              int fillColor = buffer.ReadInt();
              double[] xs = buffer.ReadDoubles();
              double[] ys = buffer.ReadDoubles();
              surface.FillPolygon(xs, ys, borderColor, fillColor);
              break;
            }
          case OpCode.ExactPolygon:
            {
              int fillColor = buffer.ReadInt();
              double[] xs = buffer.ReadDoubles();
              double[] ys = buffer.ReadDoubles();
              surface.DrawPolyline(xs, ys, fillColor);
              break;
            }
          case OpCode.RoundedRect:
            {
              double x1 = buffer.ReadDouble();
              double y1 = buffer.ReadDouble();
              double x2 = buffer.ReadDouble();
              double y2 = buffer.ReadDouble();
              int radius = buffer.ReadInt();
              int edgeColor = buffer.ReadInt();
              int fillColor = buffer.ReadInt();
              surface.DrawRoundedRectangle(x1, y1, x2, y2, radius, radius, radius, radius, edgeColor, edgeColor, edgeColor, edgeColor, fillColor);
              break;
            }
          case OpCode.MultiRoundedRect:
            surface.DrawRoundedRectangle(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.GouraudShadedTriangle:
            surface.GouraudShadedTriangle(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt());
            break;
          // On a surface the section is bracketed by BeginSuperPixels and CommitSuperPixels calls
          // instead of being extracted.
          case OpCode.BeginSuperPixelMode:
            surface.BeginSuperPixels();
            break;
          case OpCode.CommitSuperPixels:
            surface.CommitSuperPixels();
            break;
          case OpCode.AdjustBrightness:
            surface.SetBrightnessColor(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadDouble());
            break;
          case OpCode.DashLineColor:
            surface.SetDashLineColor(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.LinearGradientColor:
          case OpCode.RelativeLinearGradientColor:
            {
              bool relative = op == OpCode.RelativeLinearGradientColor;
              double scaleX = relative ? surface.GetWidth() : 1;
              double scaleY = relative ? surface.GetHeight() : 1;
              int index = buffer.ReadInt();
              double x1 = buffer.ReadDouble() * scaleX;
              double y1 = buffer.ReadDouble() * scaleY;
              double x2 = buffer.ReadDouble() * scaleX;
              double y2 = buffer.ReadDouble() * scaleY;
              bool periodic = buffer.ReadBool();
              int[] colors = buffer.ReadInts();
              surface.SetLinearGradient(index, x1, y1, x2, y2, colors, periodic);
              break;
            }
          case OpCode.RadialGradientColor:
            {
              int index = buffer.ReadInt();
              int cx = buffer.ReadInt();
              int cy = buffer.ReadInt();
              int radiusX = buffer.ReadInt();
              int radiusY = buffer.ReadInt();
              bool periodic = buffer.ReadBool();
              int[] colors = buffer.ReadInts();
              surface.SetRadialGradient(index, cx, cy, radiusX, radiusY, colors, periodic);
              break;
            }
          case OpCode.AngleGradientColor:
            surface.SetAngleGradient(buffer.ReadInt(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInts());
            break;
          // Both transform opcodes share one layout; the opcode only selects the surface method.
          case OpCode.TransformedColor:
          case OpCode.PreciseTransformColor:
            {
              int index = buffer.ReadInt();
              int color = buffer.ReadInt();
              double m11 = buffer.ReadDouble();
              double m12 = buffer.ReadDouble();
              double dx = buffer.ReadDouble();
              double m21 = buffer.ReadDouble();
              double m22 = buffer.ReadDouble();
              double dy = buffer.ReadDouble();
              if (op == OpCode.TransformedColor)
              {
                surface.SetTransformedColor(index, color, m11, m12, dx, m21, m22, dy);
              }
              else
              {
                surface.SetPreciseTransformColor(index, color, m11, m12, dx, m21, m22, dy);
              }
              break;
            }
          case OpCode.PatternColor:
            {
              int index = buffer.ReadInt();
              int offsetX = buffer.ReadInt();
              int offsetY = buffer.ReadInt();
              int width = buffer.ReadInt();
              int height = buffer.ReadInt();
              int[] pixels = buffer.ReadInts();
              surface.FillTiles(index, pixels, width, height, offsetX, offsetY);
              break;
            }
          case OpCode.PatternColor2:
            {
              int index = buffer.ReadInt();
              int offsetX = buffer.ReadInt();
              int offsetY = buffer.ReadInt();
              string imageFile = buffer.ReadString();
              surface.SetPatternColor2(index, imageFile, offsetX, offsetY);
              break;
            }
          case OpCode.LightingColor:
            {
              int index = buffer.ReadInt();
              int baseColor = buffer.ReadInt();
              double a = buffer.ReadDouble();
              double b = buffer.ReadDouble();
              double c = buffer.ReadDouble();
              double d = buffer.ReadDouble();
              bool glossy = buffer.ReadBool();
              int[] colors = buffer.ReadInts();
              surface.SetLightingColor(index, colors, baseColor, a, b, c, d, glossy);
              break;
            }
          case OpCode.LinearLightingColor:
          case OpCode.RelativeLinearLightingColor:
            {
              bool relative = op == OpCode.RelativeLinearLightingColor;
              double scaleX = relative ? surface.GetWidth() : 1;
              double scaleY = relative ? surface.GetHeight() : 1;
              int index = buffer.ReadInt();
              int baseColor = buffer.ReadInt();
              double x1 = buffer.ReadDouble() * scaleX;
              double y1 = buffer.ReadDouble() * scaleY;
              double x2 = buffer.ReadDouble() * scaleX;
              double y2 = buffer.ReadDouble() * scaleY;
              bool glossy = buffer.ReadBool();
              int[] colors = buffer.ReadInts();
              surface.SetLinearLightingColor(index, colors, baseColor, x1, y1, x2, y2, glossy);
              break;
            }
          case OpCode.RadialLightingColor:
            {
              int index = buffer.ReadInt();
              int baseColor = buffer.ReadInt();
              int cx = buffer.ReadInt();
              int cy = buffer.ReadInt();
              int radius = buffer.ReadInt();
              int depth = buffer.ReadInt();
              int[] colors = buffer.ReadInts();
              surface.SetRadialLightingColor(index, colors, baseColor, cx, cy, radius, depth);
              break;
            }
          case OpCode.BrushedTextureColor:
            surface.FillGradientRay(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.MultiLayerColor:
            surface.SetMultiLayerColor(buffer.ReadInt(), buffer.ReadInts());
            break;
          case OpCode.ZoneColor:
            surface.SetZoneColor(buffer.ReadInt(), buffer.ReadBool(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.RectColor:
            surface.SetRectColor(buffer.ReadInt(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt());
            break;
          // Same lead-in handling as the SVG walk: equal lead-in points clear the surface's last
          // point, otherwise they set the line points, and drawing starts at the third point.
          case OpCode.PolyLine:
            {
              int color = buffer.ReadInt();
              int width = buffer.ReadInt();
              double[] coords = buffer.ReadDoubles();
              if (coords[0] == coords[2] && coords[1] == coords[3])
              {
                surface.ClearLastPoint();
              }
              else
              {
                surface.SetLinePoints(coords[0], coords[1], coords[2], coords[3], width);
              }
              for (int i = 4; i < coords.Length; i += 2)
              {
                surface.DrawLineTo(coords[i - 2], coords[i - 1], coords[i], coords[i + 1], color, width);
              }
              break;
            }
          // A null run list draws nothing; the record's position and color are still consumed.
          case OpCode.Text:
            {
              List<TextRun> items = (List<TextRun>)resources[buffer.ReadInt()];
              int start2 = buffer.ReadInt();
              int end = buffer.ReadInt();
              int x = buffer.ReadInt();
              int y = buffer.ReadInt();
              int color = buffer.ReadInt();
              if (items != null)
              {
                surface.DrawText(items, start2, end, x, y, color);
              }
              break;
            }
          case OpCode.MultiLine:
            {
              int pointCount = 0;
              int color = 0;
              int width = 1;
              double lastX = 0;
              double lastY = 0;
              while (buffer.BytesRemaining() > 0)
              {
                if (buffer.ReadInt() == 0)
                {
                  color = buffer.ReadInt();
                  width = buffer.ReadInt();
                }
                else
                {
                  double x = buffer.ReadDouble();
                  double y = buffer.ReadDouble();
                  pointCount++;
                  if (pointCount == 2)
                  {
                    if (x == lastX && y == lastY)
                    {
                      surface.ClearLastPoint();
                    }
                    else
                    {
                      surface.SetLinePoints(lastX, lastY, x, y, width);
                    }
                  }
                  else if (pointCount > 2)
                  {
                    surface.DrawLineTo(lastX, lastY, x, y, color, width);
                  }
                  lastX = x;
                  lastY = y;
                }
              }
              break;
            }
          case OpCode.Shape:
            {
              surface.path.Reset();
              int color = buffer.ReadInt();
              bool flag1 = buffer.ReadBool();
              bool flag2 = buffer.ReadBool();
              while (buffer.BytesRemaining() > 0)
              {
                PathBuilder.PathSegmentType segment = (PathBuilder.PathSegmentType)buffer.ReadInt();
                switch (segment)
                {
                  case PathBuilder.PathSegmentType.LineSegment:
                    surface.path.AddLine(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadBool());
                    break;
                  case PathBuilder.PathSegmentType.ArcSegment:
                    surface.path.AddArc(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt());
                    break;
                  case PathBuilder.PathSegmentType.CurveSegment:
                    surface.path.AddCurve(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadBool());
                    break;
                  default:
                    surface.ReservedHook(SkipRemaining("Unknown path type", (int)segment, buffer));
                    break;
                }
              }
              surface.path.Flush(surface, color, flag1, flag2);
              break;
            }
          // The symbol renders through its own DrawArea while its fallback points here, so its
          // settings lookups reach this recorder; the fallback is then restored and the resulting
          // surface cached by id for the merge records.
          case OpCode.DefineSymbol:
            {
              int symbolId = buffer.ReadInt();
              CommandRecorder symbol = (CommandRecorder)resources[symbolId];
              CommandRecorder saved = symbol.SwapFallback(this);
              surface.surfaceCache[symbolId] = symbol.drawArea.GetCanvas();
              symbol.SwapFallback(saved);
              break;
            }
          case OpCode.MergeWithScaling:
            surface.MergeWithScaling(surface.surfaceCache[buffer.ReadInt()], buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.MergeWithRotation:
            surface.MergeWithRotation(surface.surfaceCache[buffer.ReadInt()], buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble());
            break;
          case OpCode.MergeBitMap:
            surface.MergeBitMap((int[])resources[buffer.ReadInt()], buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.LoadStream:
            surface.LoadImageData((byte[])resources[buffer.ReadInt()], buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          // The snapshot taken here is what EndLayer restores when a dynamic layer is discarded.
          case OpCode.InitDynamicLayer:
            surface.SaveSnapshot();
            break;
          default:
            surface.ReservedHook(SkipRemaining("Unknown OpCode", (int)op, buffer));
            break;
        }
        if (buffer.BytesRemaining() > 0)
        {
          surface.ReservedHook(SkipRemaining("Extra bytes following OpCode", (int)op, buffer));
        }
        buffer.SkipRecord();
      }
      // The returned position is the end of the records drawn; passing it back as start draws only
      // what was recorded since.
      return buffer.GetEnd();
    }

    private double Scale(double value)
    {
      // Snaps to 0.1 after subtracting 1e-07, so a product landing exactly on a boundary is pushed
      // just below it; e.g. at scale 1.5 a value of 10 becomes 15 - 1e-07 before snapping.
      return ArrayUtil.Snap(scale * value - 1e-07, 0.1);
    }

    private int Scale(int value)
    {
      // The same small bias before rounding to an int; e.g. at scale 1.5 the value 3 gives
      // 4.4999999 before rounding.
      return ArrayUtil.Round(scale * value - 1e-07);
    }

    private double[] Scale(double[] values)
    {
      // Scales the array in place and returns it; callers pass arrays freshly read from the
      // buffer, so the recording itself is not altered.
      for (int i = 0; i < values.Length; i++)
      {
        values[i] = Scale(values[i]);
      }
      return values;
    }

    private int RenderScaled(Surface surface, int start, int superPixelEnd = 0)
    {
      polyline.Flush();
      buffer.Reset();
      // The line width is the scaled 1 when that is at most 1; larger factors use the snapped
      // double form cast to int.
      int lineWidth = Scale(1);
      surface.SetLineWidth(lineWidth <= 1 ? lineWidth : (int)Scale(1.0));
      // In extraction mode (superPixelEnd > 0) drawing records are skipped until the
      // BeginSuperPixelMode record at or after superPixelEnd, then drawing runs until its
      // CommitSuperPixels. Color records are always applied, so fills defined before the section
      // are available inside it.
      bool inSuperPixels = false;
      buffer.Seek(start);
      while (buffer.HasMore())
      {
        OpCode op = buffer.ReadOp();
        if (superPixelEnd > 0 && !inSuperPixels && IsDrawingOp(op))
        {
          // Compares the current record start with superPixelEnd, so earlier super-pixel sections
          // are passed over.
          inSuperPixels = op == OpCode.BeginSuperPixelMode && !(buffer.GetEnd() < superPixelEnd);
        }
        else
        {
          // Same layout as RenderAt, with positions, sizes and widths passed through Scale while
          // colors, angles and flags pass unchanged.
          switch (op)
          {
            case OpCode.SetSubDrawMode:
              surface.EnableParentLookup();
              break;
            case OpCode.SetSize:
              {
                int width = buffer.ReadInt();
                int height = buffer.ReadInt();
                int bgColor = buffer.ReadInt();
                // The surface is created at the scaled size, e.g. 600 by 400 at scale 1.5 gives
                // 900 by 600.
                surface.Initialize(Scale(width), Scale(height), bgColor);
                break;
              }
            case OpCode.Resize:
              {
                int width = buffer.ReadInt();
                int height = buffer.ReadInt();
                surface.Resample(Scale(width), Scale(height));
                break;
              }
            case OpCode.AffineTransform:
              surface.AffineTransform(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadDouble());
              break;
            case OpCode.SetClipRect:
              surface.SetClipRect(Scale(buffer.ReadInt()), Scale(buffer.ReadInt()), Scale(buffer.ReadInt()), Scale(buffer.ReadInt()));
              break;
            case OpCode.SetBgColor:
              surface.FillWithColor(buffer.ReadInt());
              break;
            case OpCode.SetBgRoundedClip:
              surface.SetBorderBrush(Scale(buffer.ReadInt()), Scale(buffer.ReadInt()), Scale(buffer.ReadInt()), Scale(buffer.ReadInt()), buffer.ReadInt());
              break;
            case OpCode.SetBgDropShadow:
              // The first and last values pass unscaled; the middle three are scaled.
              surface.DrawBlurredShadow(buffer.ReadInt(), Scale(buffer.ReadInt()), Scale(buffer.ReadInt()), Scale(buffer.ReadInt()), buffer.ReadInt());
              break;
            case OpCode.Line:
              surface.DrawLineClipped(Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), buffer.ReadInt(), Scale(buffer.ReadInt()));
              break;
            case OpCode.Polygon:
              {
                int borderColor = buffer.ReadInt();
                int fillColor = buffer.ReadInt();
                double[] xs = buffer.ReadDoubles();
                double[] ys = buffer.ReadDoubles();
                surface.FillPolygon(Scale(xs), Scale(ys), borderColor, fillColor);
                break;
              }
            case OpCode.ExactPolygon:
              {
                int fillColor = buffer.ReadInt();
                double[] xs = buffer.ReadDoubles();
                double[] ys = buffer.ReadDoubles();
                surface.DrawPolyline(Scale(xs), Scale(ys), fillColor);
                break;
              }
            case OpCode.RoundedRect:
              {
                double x1 = buffer.ReadDouble();
                double y1 = buffer.ReadDouble();
                double x2 = buffer.ReadDouble();
                double y2 = buffer.ReadDouble();
                int radius = buffer.ReadInt();
                int edgeColor = buffer.ReadInt();
                int fillColor = buffer.ReadInt();
                surface.DrawRoundedRectangle(Scale(x1), Scale(y1), Scale(x2), Scale(y2), Scale(radius), Scale(radius), Scale(radius), Scale(radius), edgeColor, edgeColor, edgeColor, edgeColor, fillColor);
                break;
              }
            case OpCode.MultiRoundedRect:
              surface.DrawRoundedRectangle(Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadInt()), Scale(buffer.ReadInt()), Scale(buffer.ReadInt()), Scale(buffer.ReadInt()), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
              break;
            case OpCode.GouraudShadedTriangle:
              surface.GouraudShadedTriangle(Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), buffer.ReadDouble(), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), buffer.ReadDouble(), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), buffer.ReadDouble(), buffer.ReadInt());
              break;
            case OpCode.BeginSuperPixelMode:
              break;
            case OpCode.CommitSuperPixels:
              surface.CommitSuperPixels();
              break;
            case OpCode.AdjustBrightness:
              surface.SetBrightnessColor(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadDouble());
              break;
            case OpCode.DashLineColor:
              {
                int index = buffer.ReadInt();
                int color = buffer.ReadInt();
                int dash = buffer.ReadInt();
                // Each of the four bytes of the dash pattern is scaled on its own and capped at
                // 255; e.g. at scale 2 a byte of 5 becomes 10, and at scale 3 a byte of 100
                // becomes 300 and is capped to 255.
                int dash0 = Math.Min(255, Scale(dash & 255));
                int dash1 = Math.Min(255, Scale(dash >> 8 & 255));
                int dash2 = Math.Min(255, Scale(dash >> 16 & 255));
                int dash3 = Math.Min(255, Scale(dash >> 24 & 255));
                dash = dash0 | dash1 << 8 | dash2 << 16 | dash3 << 24;
                surface.SetDashLineColor(index, color, dash);
                break;
              }
            case OpCode.LinearGradientColor:
            case OpCode.RelativeLinearGradientColor:
              {
                bool relative = op == OpCode.RelativeLinearGradientColor;
                double scaleX = relative ? surface.GetWidth() : 1;
                double scaleY = relative ? surface.GetHeight() : 1;
                int index = buffer.ReadInt();
                double x1 = buffer.ReadDouble() * scaleX;
                double y1 = buffer.ReadDouble() * scaleY;
                double x2 = buffer.ReadDouble() * scaleX;
                double y2 = buffer.ReadDouble() * scaleY;
                bool periodic = buffer.ReadBool();
                int[] colors = buffer.ReadInts();
                surface.SetLinearGradient(index, Scale(x1), Scale(y1), Scale(x2), Scale(y2), colors, periodic);
                break;
              }
            case OpCode.RadialGradientColor:
              {
                int index = buffer.ReadInt();
                int cx = buffer.ReadInt();
                int cy = buffer.ReadInt();
                int radiusX = buffer.ReadInt();
                int radiusY = buffer.ReadInt();
                bool periodic = buffer.ReadBool();
                int[] colors = buffer.ReadInts();
                surface.SetRadialGradient(index, Scale(cx), Scale(cy), Scale(radiusX), Scale(radiusY), colors, periodic);
                break;
              }
            case OpCode.AngleGradientColor:
              {
                int index = buffer.ReadInt();
                double cx = buffer.ReadDouble();
                double cy = buffer.ReadDouble();
                double startAngle = buffer.ReadDouble();
                double angleSpan = buffer.ReadDouble();
                double innerRadius = buffer.ReadDouble();
                double outerRadius = buffer.ReadDouble();
                int[] colors = buffer.ReadInts();
                surface.SetAngleGradient(index, Scale(cx), Scale(cy), startAngle, angleSpan, Scale(innerRadius), Scale(outerRadius), colors);
                break;
              }
            case OpCode.TransformedColor:
            case OpCode.PreciseTransformColor:
              {
                int index = buffer.ReadInt();
                int color = buffer.ReadInt();
                double m11 = buffer.ReadDouble();
                double m12 = buffer.ReadDouble();
                double dx = buffer.ReadDouble();
                double m21 = buffer.ReadDouble();
                double m22 = buffer.ReadDouble();
                double dy = buffer.ReadDouble();
                if (op == OpCode.TransformedColor)
                {
                  surface.SetTransformedColor(index, color, m11, m12, Scale(dx), m21, m22, Scale(dy));
                }
                else
                {
                  surface.SetPreciseTransformColor(index, color, m11, m12, Scale(dx), m21, m22, Scale(dy));
                }
                break;
              }
            case OpCode.PatternColor:
              {
                int index = buffer.ReadInt();
                int offsetX = buffer.ReadInt();
                int offsetY = buffer.ReadInt();
                int width = buffer.ReadInt();
                int height = buffer.ReadInt();
                int[] pixels = buffer.ReadInts();
                // At a scale other than 1 the tile is resampled to the scaled size, at least 1 by
                // 1, and only when that size differs; e.g. an 8 by 8 tile at scale 1.5 becomes 12
                // by 12.
                if (scale != 1.0)
                {
                  int newWidth = Math.Max(1, Scale(width));
                  int newHeight = Math.Max(1, Scale(height));
                  if (newWidth != width || newHeight != height)
                  {
                    pixels = Surface.ResampleBuffer(pixels, width, newWidth, newHeight);
                    width = newWidth;
                    height = newHeight;
                  }
                }
                surface.FillTiles(index, pixels, width, height, Scale(offsetX), Scale(offsetY));
                break;
              }
            case OpCode.PatternColor2:
              {
                int index = buffer.ReadInt();
                int offsetX = buffer.ReadInt();
                int offsetY = buffer.ReadInt();
                string imageFile = buffer.ReadString();
                // At a scale other than 1 the image file is loaded into a temporary 1 by 1 dynamic
                // layer and its pixels are tiled, in place of the file reference used at scale 1.
                if (scale != 1.0)
                {
                  DrawArea area = drawArea.CreateDynamicLayer(1, 1);
                  area.load(imageFile);
                  Surface image = area.GetCanvas();
                  surface.FillTiles(index, image.GetPixels(), image.GetWidth(), image.GetHeight(), Scale(offsetX), Scale(offsetY));
                  break;
                }
                surface.SetPatternColor2(index, imageFile, Scale(offsetX), Scale(offsetY));
                break;
              }
            case OpCode.LightingColor:
              {
                int index = buffer.ReadInt();
                int baseColor = buffer.ReadInt();
                double a = buffer.ReadDouble();
                double b = buffer.ReadDouble();
                double c = buffer.ReadDouble();
                double d = buffer.ReadDouble();
                bool glossy = buffer.ReadBool();
                int[] colors = buffer.ReadInts();
                // The first value passes unscaled and the other three are scaled.
                surface.SetLightingColor(index, colors, baseColor, a, Scale(b), Scale(c), Scale(d), glossy);
                break;
              }
            case OpCode.LinearLightingColor:
            case OpCode.RelativeLinearLightingColor:
              {
                bool relative = op == OpCode.RelativeLinearLightingColor;
                double scaleX = relative ? surface.GetWidth() : 1;
                double scaleY = relative ? surface.GetHeight() : 1;
                int index = buffer.ReadInt();
                int baseColor = buffer.ReadInt();
                double x1 = buffer.ReadDouble() * scaleX;
                double y1 = buffer.ReadDouble() * scaleY;
                double x2 = buffer.ReadDouble() * scaleX;
                double y2 = buffer.ReadDouble() * scaleY;
                bool glossy = buffer.ReadBool();
                int[] colors = buffer.ReadInts();
                surface.SetLinearLightingColor(index, colors, baseColor, Scale(x1), Scale(y1), Scale(x2), Scale(y2), glossy);
                break;
              }
            case OpCode.RadialLightingColor:
              {
                int index = buffer.ReadInt();
                int baseColor = buffer.ReadInt();
                int cx = buffer.ReadInt();
                int cy = buffer.ReadInt();
                int radius = buffer.ReadInt();
                int depth = buffer.ReadInt();
                int[] colors = buffer.ReadInts();
                surface.SetRadialLightingColor(index, colors, baseColor, Scale(cx), Scale(cy), Scale(radius), Scale(depth));
                break;
              }
            case OpCode.BrushedTextureColor:
              surface.FillGradientRay(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
              break;
            case OpCode.MultiLayerColor:
              surface.SetMultiLayerColor(buffer.ReadInt(), buffer.ReadInts());
              break;
            case OpCode.ZoneColor:
              {
                int index = buffer.ReadInt();
                bool vertical = buffer.ReadBool();
                int position = buffer.ReadInt();
                int color1 = buffer.ReadInt();
                int color2 = buffer.ReadInt();
                // Only the split position is scaled; the orientation and both colors pass through.
                surface.SetZoneColor(index, vertical, Scale(position), color1, color2);
                break;
              }
            case OpCode.RectColor:
              {
                int index = buffer.ReadInt();
                double x = buffer.ReadDouble();
                double y = buffer.ReadDouble();
                double width = buffer.ReadDouble();
                double height = buffer.ReadDouble();
                int color = buffer.ReadInt();
                surface.SetRectColor(index, Scale(x), Scale(y), Scale(width), Scale(height), color);
                break;
              }
            case OpCode.PolyLine:
              {
                int color = buffer.ReadInt();
                int width = buffer.ReadInt();
                double[] coords = buffer.ReadDoubles();
                // Coordinates and width are scaled before the lead-in comparison, so two lead-in
                // points that become equal after snapping also clear the last point.
                coords = Scale(coords);
                width = Scale(width);
                if (coords[0] == coords[2] && coords[1] == coords[3])
                {
                  surface.ClearLastPoint();
                }
                else
                {
                  surface.SetLinePoints(coords[0], coords[1], coords[2], coords[3], width);
                }
                for (int i = 4; i < coords.Length; i += 2)
                {
                  surface.DrawLineTo(coords[i - 2], coords[i - 1], coords[i], coords[i + 1], color, width);
                }
                break;
              }
            case OpCode.Text:
              {
                List<TextRun> items = (List<TextRun>)resources[buffer.ReadInt()];
                int first = buffer.ReadInt();
                int end = buffer.ReadInt();
                int x = buffer.ReadInt();
                int y = buffer.ReadInt();
                int color = buffer.ReadInt();
                x = Scale(x);
                y = Scale(y);
                if (items == null)
                {
                  break;
                }
                // At scale 1 the stored runs are drawn as recorded. Otherwise the run range is
                // copied with GetRange, a shallow copy, and each entry is replaced by a new
                // TextRun, so the runs kept in resources stay unscaled for the next render.
                if (scale != 1.0)
                {
                  items = items.GetRange(first, end - first);
                  end -= first;
                  first = 0;
                  FontEngine lastFont = null;
                  FontEngine style = null;
                  for (int i = 0; i < items.Count; i++)
                  {
                    TextRun source = items[i];
                    FontEngine font = source.glyph != null ? source.glyph.Options : null;
                    // A font is reopened only when the run's font object changes, so consecutive
                    // runs sharing a font share the scaled one; runs without a glyph get a null
                    // style.
                    if (!ReferenceEquals(lastFont, font))
                    {
                      lastFont = font;
                      if (lastFont == null)
                      {
                        style = null;
                      }
                      else
                      {
                        string fontName = font.Name + (font.Bold ? " Bold" : "") + (font.Italic ? " Italic" : "");
                        // The size is the scaled size converted to points, at least 1; e.g. size
                        // 16 at scale 2 gives Scale(16) = 32, then 32 * 72 / 96 = 24.
                        double fontSize = Math.Max(1.0, Scale(font.Size) * 72.0 / 96.0);
                        style = FontFactory.OpenFont(fontName, 0, fontSize, fontSize);
                      }
                    }
                    TextRun scaled = new TextRun(source.text, style, source.styleIndex, source.color, source.backColor, Scale(source.underlineWidth), Scale(source.marginLeft), Scale(source.marginRight));
                    scaled.startX = Scale(source.startX);
                    scaled.startY = Scale(source.startY);
                    scaled.endX = Scale(source.endX);
                    scaled.endY = Scale(source.endY);
                    items[i] = scaled;
                  }
                }
                surface.DrawText(items, first, end, x, y, color);
                break;
              }
            case OpCode.MultiLine:
              {
                int pointCount = 0;
                int color = 0;
                int width = 1;
                double lastX = 0;
                double lastY = 0;
                while (buffer.BytesRemaining() > 0)
                {
                  if (buffer.ReadInt() == 0)
                  {
                    color = buffer.ReadInt();
                    width = buffer.ReadInt();
                  }
                  else
                  {
                    double x = buffer.ReadDouble();
                    double y = buffer.ReadDouble();
                    pointCount++;
                    if (pointCount == 2)
                    {
                      if (x == lastX && y == lastY)
                      {
                        surface.ClearLastPoint();
                      }
                      else
                      {
                        // The lead-in comparison uses the recorded coordinates; scaling is applied
                        // as the values are passed to the surface.
                        surface.SetLinePoints(Scale(lastX), Scale(lastY), Scale(x), Scale(y), Scale(width));
                      }
                    }
                    else if (pointCount > 2)
                    {
                      surface.DrawLineTo(Scale(lastX), Scale(lastY), Scale(x), Scale(y), color, Scale(width));
                    }
                    lastX = x;
                    lastY = y;
                  }
                }
                break;
              }
            case OpCode.Shape:
              {
                surface.path.Reset();
                int color = buffer.ReadInt();
                bool flag1 = buffer.ReadBool();
                bool flag2 = buffer.ReadBool();
                while (buffer.BytesRemaining() > 0)
                {
                  PathBuilder.PathSegmentType segment = (PathBuilder.PathSegmentType)buffer.ReadInt();
                  switch (segment)
                  {
                    case PathBuilder.PathSegmentType.LineSegment:
                      surface.path.AddLine(Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), buffer.ReadInt(), buffer.ReadBool());
                      break;
                    case PathBuilder.PathSegmentType.ArcSegment:
                      surface.path.AddArc(Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), buffer.ReadInt());
                      break;
                    case PathBuilder.PathSegmentType.CurveSegment:
                      // The fifth and sixth values pass unscaled; all other coordinates of the
                      // curve are scaled.
                      surface.path.AddCurve(Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), buffer.ReadDouble(), buffer.ReadDouble(), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), Scale(buffer.ReadDouble()), buffer.ReadInt(), buffer.ReadBool());
                      break;
                    default:
                      surface.ReservedHook(SkipRemaining("Unknown path type", (int)segment, buffer));
                      break;
                  }
                }
                surface.path.Flush(surface, color, flag1, flag2);
                break;
              }
            case OpCode.DefineSymbol:
              {
                int symbolId = buffer.ReadInt();
                CommandRecorder symbol = (CommandRecorder)resources[symbolId];
                CommandRecorder saved = symbol.SwapFallback(this);
                surface.surfaceCache[symbolId] = symbol.drawArea.GetCanvas();
                symbol.SwapFallback(saved);
                break;
              }
            case OpCode.MergeWithScaling:
              {
                int symbolId = buffer.ReadInt();
                int x = buffer.ReadInt();
                int y = buffer.ReadInt();
                int width = buffer.ReadInt();
                int height = buffer.ReadInt();
                int alpha = buffer.ReadInt();
                // Width and height are taken as differences of scaled edges, so a box ending where
                // a neighbour starts still ends where the scaled neighbour starts; e.g. at scale
                // 1.5 with x = 3 and width 3, width becomes Scale(6) - Scale(3).
                if (scale != 1.0)
                {
                  int scaledX = Scale(x);
                  width = Scale(x + width) - scaledX;
                  int scaledY = Scale(y);
                  height = Scale(y + height) - scaledY;
                  x = scaledX;
                  y = scaledY;
                }
                surface.MergeWithScaling(surface.surfaceCache[symbolId], x, y, width, height, alpha);
                break;
              }
            case OpCode.MergeWithRotation:
              {
                int symbolId = buffer.ReadInt();
                double x = buffer.ReadDouble();
                double y = buffer.ReadDouble();
                double angle = buffer.ReadDouble();
                surface.MergeWithRotation(surface.surfaceCache[symbolId], Scale(x), Scale(y), angle);
                break;
              }
            case OpCode.MergeBitMap:
              {
                int[] pixels = (int[])resources[buffer.ReadInt()];
                int width = buffer.ReadInt();
                int x = buffer.ReadInt();
                int y = buffer.ReadInt();
                if (scale != 1.0)
                {
                  // The height comes from the array length and the stored width; the array is
                  // resampled only when the scaled size differs, and the new width is passed on as
                  // the stride.
                  int height = pixels.Length / width;
                  int newWidth = Math.Max(1, Scale(width));
                  int newHeight = Math.Max(1, Scale(height));
                  if (newWidth != width || newHeight != height)
                  {
                    pixels = Surface.ResampleBuffer(pixels, width, newWidth, newHeight);
                    width = newWidth;
                  }
                }
                surface.MergeBitMap(pixels, width, Scale(x), Scale(y));
                break;
              }
            case OpCode.LoadStream:
              {
                byte[] content = (byte[])resources[buffer.ReadInt()];
                int mode = buffer.ReadInt();
                int x = buffer.ReadInt();
                int y = buffer.ReadInt();
                surface.LoadImageData(content, mode, Scale(x), Scale(y));
                break;
              }
            case OpCode.InitDynamicLayer:
              surface.SaveSnapshot();
              break;
            default:
              surface.ReservedHook(SkipRemaining("Unknown OpCode", (int)op, buffer));
              break;
          }
          if (buffer.BytesRemaining() > 0)
          {
            surface.ReservedHook(SkipRemaining("Extra bytes following OpCode", (int)op, buffer));
          }
          // In extraction mode the walk ends at the section's CommitSuperPixels without skipping
          // it, leaving the buffer on that record for the walk that asked for the extraction.
          if (inSuperPixels && op == OpCode.CommitSuperPixels)
          {
            break;
          }
        }
        buffer.SkipRecord();
      }
      // Returns the record start where the walk stopped, which in extraction mode is the commit
      // record.
      return buffer.GetEnd();
    }

    /// <summary>
    /// Marks the start of a dynamic layer. Everything recorded after this point is
    /// discarded by EndLayer.
    /// </summary>
    internal int BeginLayer()
    {
      // Flushes first so a pending polyline belongs to the content before the layer; WriteOp is
      // called on the buffer directly because the flush has already happened.
      polyline.Flush();
      // The layer start is the position of the InitDynamicLayer record, so the rewind in EndLayer
      // removes that record too.
      layerStart = buffer.GetPosition();
      layerResourceCount = resourceIds.Count;
      buffer.WriteOp(OpCode.InitDynamicLayer);
      return layerStart;
    }

    internal int EndLayer(Surface surface)
    {
      if (layerStart < 0)
      {
        return 0;
      }
      // The surface goes back to the snapshot taken at InitDynamicLayer; cached symbol surfaces
      // are dropped only when that restore succeeded.
      bool restored = surface != null && surface.RestoreSnapshot();
      // Rewind cuts the buffer back to the layer start, or to the capture mark when one is set.
      buffer.Rewind(layerStart);
      if (resourceIds.Count > layerResourceCount)
      {
        // Walks the ids added since BeginLayer from newest to oldest, removing each resource, then
        // trims the id list to the saved count.
        for (int i = resourceIds.Count - 1; i >= layerResourceCount; i--)
        {
          int resourceId = resourceIds[i];
          resources.Remove(resourceId);
          if (restored)
          {
            surface.surfaceCache.Remove(resourceId);
          }
        }
        resourceIds.RemoveRange(layerResourceCount, resourceIds.Count - layerResourceCount);
      }
      int start = layerStart;
      // Closing the layer makes a second EndLayer return 0 until BeginLayer runs again.
      layerStart = -1;
      return start;
    }

    /// <summary>
    /// Gets a setting, looking up the parent and then the fallback recorder first.
    /// </summary>
    internal string GetSetting(string name)
    {
      // A recorder with a parent never reads its own options, so the root, or its fallback,
      // answers for the whole chain. Names should be lower case, since ApplySettings stores them
      // that way.
      if (parent != null)
      {
        return parent.GetSetting(name);
      }
      if (fallback != null)
      {
        return fallback.GetSetting(name);
      }
      return ArrayUtil.GetValue<string, string>(options, name, (string)null);
    }

    internal double GetNumericSetting(string name, double defaultValue)
    {
      string text = GetSetting(name);
      double value;
      // Parsing uses the invariant culture, so "1.5" reads the same under any current culture;
      // missing or unparsable text gives the default.
      if (!ArrayUtil.IsNullOrEmpty(text) && double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.NumberFormatInfo.InvariantInfo, out value))
      {
        return value;
      }
      return defaultValue;
    }

    internal double GetPositiveSetting(string name, double defaultValue)
    {
      double value = GetNumericSetting(name, defaultValue);
      // Zero and negative values give the default.
      if (!(value <= 0))
      {
        return value;
      }
      return defaultValue;
    }

    internal void Export(Stream output)
    {
      // Null means this recorder is already being walked, and nothing is written.
      PdfWriter exporter = ExportTo((PdfWriter)null);
      if (exporter != null)
      {
        exporter.WriteDocument(output, (int[])null);
      }
    }

    private PdfWriter ExportTo(PdfWriter parentExporter)
    {
      if (busy > 0)
      {
        return null;
      }
      busy++;
      PdfWriter ret = ExportCore(parentExporter);
      busy--;
      return ret;
    }

    private PdfWriter ExportCore(PdfWriter parentExporter)
    {
      // Mirrors ReplayCore for PDF output: the same preparation, symbol dictionary and super-pixel
      // handling, with PdfWriter calls in place of canvas calls.
      polyline.Flush();
      buffer.Reset();
      PdfWriter sink = new PdfWriter(this, parentExporter);
      Dictionary<int, PdfWriter> symbols = new Dictionary<int, PdfWriter>();
      buffer.Seek(0);
      while (buffer.HasMore())
      {
        OpCode op = buffer.ReadOp();
        bool checkExtra = true;
        switch (op)
        {
          case OpCode.SetSubDrawMode:
            sink.Seal();
            break;
          case OpCode.SetSize:
            sink.BeginPage(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.Resize:
            sink.DrawScaledImage(buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.AffineTransform:
            sink.DrawRotatedRect(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadDouble());
            break;
          case OpCode.SetClipRect:
            sink.SetClipRect(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.SetBgColor:
            sink.BeginPageWithColor(buffer.ReadInt());
            break;
          case OpCode.SetBgRoundedClip:
            sink.DrawClippedRect(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.SetBgDropShadow:
            sink.DrawFrameBorder(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.Line:
            sink.DrawLine(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.Polygon:
            {
              int borderColor = buffer.ReadInt();
              int fillColor = buffer.ReadInt();
              double[] xs = buffer.ReadDoubles();
              double[] ys = buffer.ReadDoubles();
              sink.DrawPolygonMask(xs, ys, borderColor, fillColor);
              break;
            }
          case OpCode.ExactPolygon:
            {
              int fillColor = buffer.ReadInt();
              double[] xs = buffer.ReadDoubles();
              double[] ys = buffer.ReadDoubles();
              sink.DrawPolygonMask(xs, ys, Transparent, fillColor);
              break;
            }
          case OpCode.RoundedRect:
            {
              double x1 = buffer.ReadDouble();
              double y1 = buffer.ReadDouble();
              double x2 = buffer.ReadDouble();
              double y2 = buffer.ReadDouble();
              int radius = buffer.ReadInt();
              int edgeColor = buffer.ReadInt();
              int fillColor = buffer.ReadInt();
              sink.DrawBorderedRect(x1, y1, x2, y2, radius, radius, radius, radius, edgeColor, edgeColor, edgeColor, edgeColor, fillColor);
              break;
            }
          case OpCode.MultiRoundedRect:
            sink.DrawBorderedRect(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.GouraudShadedTriangle:
            sink.DrawTriangleShading(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt());
            break;
          // As in the SVG walk, the section becomes one raster and the buffer ends on the commit
          // record, hence the skipped extra-bytes check.
          case OpCode.BeginSuperPixelMode:
            {
              int x, y, width, height;
              int[] pixels = ExtractSuperPixels(sink.GetWidth(), sink.GetHeight(), out x, out y, out width, out height);
              if (pixels != null)
              {
                sink.DrawPixelImage(pixels, width, x, y);
              }
              checkExtra = false;
              break;
            }
          case OpCode.CommitSuperPixels:
          case OpCode.InitDynamicLayer:
            break;
          case OpCode.AdjustBrightness:
            sink.AddAlphaBrush(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadDouble());
            break;
          case OpCode.DashLineColor:
            sink.AddPenBrush(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.LinearGradientColor:
          case OpCode.RelativeLinearGradientColor:
            {
              bool relative = op == OpCode.RelativeLinearGradientColor;
              double scaleX = relative ? sink.GetWidth() : 1;
              double scaleY = relative ? sink.GetHeight() : 1;
              int index = buffer.ReadInt();
              double x1 = buffer.ReadDouble() * scaleX;
              double y1 = buffer.ReadDouble() * scaleY;
              double x2 = buffer.ReadDouble() * scaleX;
              double y2 = buffer.ReadDouble() * scaleY;
              bool periodic = buffer.ReadBool();
              int[] colors = buffer.ReadInts();
              sink.AddAxialBrush(index, x1, y1, x2, y2, colors, periodic);
              break;
            }
          case OpCode.RadialGradientColor:
            {
              int index = buffer.ReadInt();
              int cx = buffer.ReadInt();
              int cy = buffer.ReadInt();
              int radiusX = buffer.ReadInt();
              int radiusY = buffer.ReadInt();
              bool periodic = buffer.ReadBool();
              int[] colors = buffer.ReadInts();
              sink.AddRadialBrush(index, cx, cy, radiusX, radiusY, colors, periodic);
              break;
            }
          case OpCode.AngleGradientColor:
            sink.AddAngleGradientBrush(buffer.ReadInt(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInts());
            break;
          case OpCode.TransformedColor:
          case OpCode.PreciseTransformColor:
            sink.AddTransformBrush(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble());
            break;
          case OpCode.PatternColor:
            {
              int index = buffer.ReadInt();
              int offsetX = buffer.ReadInt();
              int offsetY = buffer.ReadInt();
              int width = buffer.ReadInt();
              int height = buffer.ReadInt();
              int[] pixels = buffer.ReadInts();
              sink.AddTilingBrush(index, pixels, width, height, offsetX, offsetY);
              break;
            }
          case OpCode.PatternColor2:
            {
              int index = buffer.ReadInt();
              int offsetX = buffer.ReadInt();
              int offsetY = buffer.ReadInt();
              string imageFile = buffer.ReadString();
              sink.AddTextBrush(index, imageFile, offsetX, offsetY);
              break;
            }
          case OpCode.LightingColor:
            {
              int index = buffer.ReadInt();
              int baseColor = buffer.ReadInt();
              double a = buffer.ReadDouble();
              double b = buffer.ReadDouble();
              double c = buffer.ReadDouble();
              double d = buffer.ReadDouble();
              bool glossy = buffer.ReadBool();
              int[] colors = buffer.ReadInts();
              sink.AddRotatedMultiStopBrush(index, colors, baseColor, a, b, c, d, glossy);
              break;
            }
          case OpCode.LinearLightingColor:
          case OpCode.RelativeLinearLightingColor:
            {
              bool relative = op == OpCode.RelativeLinearLightingColor;
              double scaleX = relative ? sink.GetWidth() : 1;
              double scaleY = relative ? sink.GetHeight() : 1;
              int index = buffer.ReadInt();
              int baseColor = buffer.ReadInt();
              double x1 = buffer.ReadDouble() * scaleX;
              double y1 = buffer.ReadDouble() * scaleY;
              double x2 = buffer.ReadDouble() * scaleX;
              double y2 = buffer.ReadDouble() * scaleY;
              bool glossy = buffer.ReadBool();
              int[] colors = buffer.ReadInts();
              sink.AddMultiStopLinearBrush(index, colors, baseColor, x1, y1, x2, y2, glossy);
              break;
            }
          case OpCode.RadialLightingColor:
            {
              int index = buffer.ReadInt();
              int baseColor = buffer.ReadInt();
              int cx = buffer.ReadInt();
              int cy = buffer.ReadInt();
              int radius = buffer.ReadInt();
              int depth = buffer.ReadInt();
              int[] colors = buffer.ReadInts();
              sink.AddMultiStopRadialBrush(index, colors, baseColor, cx, cy, radius, depth);
              break;
            }
          case OpCode.BrushedTextureColor:
            sink.AddColorFillBrush(buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          // The PDF walk does not use these two color records; their arguments are read and
          // dropped.
          case OpCode.MultiLayerColor:
            buffer.ReadInt();
            buffer.ReadInts();
            break;
          case OpCode.ZoneColor:
            sink.AddClipBrush(buffer.ReadInt(), buffer.ReadBool(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.RectColor:
            buffer.ReadInt();
            buffer.ReadDouble();
            buffer.ReadDouble();
            buffer.ReadDouble();
            buffer.ReadDouble();
            buffer.ReadInt();
            break;
          case OpCode.PolyLine:
            {
              int color = buffer.ReadInt();
              int width = buffer.ReadInt();
              double[] coords = buffer.ReadDoubles();
              if (coords[0] == coords[2] && coords[1] == coords[3])
              {
                sink.ResetState();
              }
              else
              {
                sink.NoOpPath(coords[0], coords[1], coords[2], coords[3], width);
              }
              for (int i = 4; i < coords.Length; i += 2)
              {
                sink.AddPolylinePoint(coords[i - 2], coords[i - 1], coords[i], coords[i + 1], color, width);
              }
              break;
            }
          case OpCode.Text:
            {
              List<TextRun> items = (List<TextRun>)resources[buffer.ReadInt()];
              int start = buffer.ReadInt();
              int end = buffer.ReadInt();
              int x = buffer.ReadInt();
              int y = buffer.ReadInt();
              int color = buffer.ReadInt();
              if (items != null)
              {
                sink.DrawTextRuns(items, start, end, x, y, color);
              }
              break;
            }
          case OpCode.MultiLine:
            {
              int pointCount = 0;
              int color = 0;
              int width = 1;
              double lastX = 0;
              double lastY = 0;
              while (buffer.BytesRemaining() > 0)
              {
                if (buffer.ReadInt() == 0)
                {
                  color = buffer.ReadInt();
                  width = buffer.ReadInt();
                }
                else
                {
                  double x = buffer.ReadDouble();
                  double y = buffer.ReadDouble();
                  pointCount++;
                  if (pointCount == 2)
                  {
                    if (x == lastX && y == lastY)
                    {
                      sink.ResetState();
                    }
                    else
                    {
                      sink.NoOpPath(lastX, lastY, x, y, width);
                    }
                  }
                  else if (pointCount > 2)
                  {
                    sink.AddPolylinePoint(lastX, lastY, x, y, color, width);
                  }
                  lastX = x;
                  lastY = y;
                }
              }
              break;
            }
          case OpCode.Shape:
            {
              sink.pathBuilder.Reset();
              int color = buffer.ReadInt();
              bool flag1 = buffer.ReadBool();
              bool flag2 = buffer.ReadBool();
              while (buffer.BytesRemaining() > 0)
              {
                PathBuilder.PathSegmentType segment = (PathBuilder.PathSegmentType)buffer.ReadInt();
                switch (segment)
                {
                  case PathBuilder.PathSegmentType.LineSegment:
                    sink.pathBuilder.AddLine(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadBool());
                    break;
                  case PathBuilder.PathSegmentType.ArcSegment:
                    sink.pathBuilder.AddArc(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt());
                    break;
                  case PathBuilder.PathSegmentType.CurveSegment:
                    sink.pathBuilder.AddArc(buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadInt(), buffer.ReadBool());
                    break;
                  default:
                    sink.WriteComment(SkipRemaining("Unknown path type", (int)segment, buffer));
                    break;
                }
              }
              sink.pathBuilder.PaintPath(sink, color, flag1, flag2);
              break;
            }
          case OpCode.DefineSymbol:
            {
              int symbolId = buffer.ReadInt();
              // The symbol exports into a writer whose parent is this one; a busy recorder yields
              // null.
              symbols[symbolId] = ((CommandRecorder)resources[symbolId]).ExportTo(sink);
              break;
            }
          case OpCode.MergeWithScaling:
            sink.DrawImageRef(symbols[buffer.ReadInt()], buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.MergeWithRotation:
            sink.DrawRotatedImage(symbols[buffer.ReadInt()], buffer.ReadDouble(), buffer.ReadDouble(), buffer.ReadDouble());
            break;
          case OpCode.MergeBitMap:
            sink.DrawPixelImage((int[])resources[buffer.ReadInt()], buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          case OpCode.LoadStream:
            sink.DrawEncodedImage((byte[])resources[buffer.ReadInt()], buffer.ReadInt(), buffer.ReadInt(), buffer.ReadInt());
            break;
          default:
            sink.WriteComment(SkipRemaining("Unknown OpCode", (int)op, buffer));
            break;
        }
        if (checkExtra && buffer.BytesRemaining() > 0)
        {
          sink.WriteComment(SkipRemaining("Extra bytes following OpCode", (int)op, buffer));
        }
        buffer.SkipRecord();
      }
      return sink;
    }

    /// <summary>
    /// Dumps the recorded opcodes as readable text.
    /// </summary>
    internal void Dump(Stream output)
    {
      if (busy > 0)
      {
        // Returns without output when this recorder is already being walked, which also ends a
        // symbol that contains itself.
        return;
      }
      busy++;
      DumpCore(output);
      busy--;
    }

    private void DumpCore(Stream output)
    {
      polyline.Flush();
      buffer.Reset();
      // UTF-8 without a byte-order mark and a 64 KB buffer. Each record prints as its opcode name
      // and its arguments in parentheses, e.g. SetClipRect(0, 0, 600, 400).
      StreamWriter writer = new StreamWriter(output, new UTF8Encoding(false), 65536);
      buffer.Seek(0);
      while (buffer.HasMore())
      {
        OpCode op = buffer.ReadOp();
        writer.Write(Enum.GetName(typeof(OpCode), op));
        writer.Write('(');
        string format = null;
        switch (op)
        {
          case OpCode.SetSubDrawMode:
          case OpCode.BeginSuperPixelMode:
          case OpCode.CommitSuperPixels:
            format = "";
            break;
          case OpCode.SetSize:
            // Width, height, then the background printed as a color.
            format = "iix";
            break;
          case OpCode.Resize:
            format = "ii";
            break;
          case OpCode.AffineTransform:
            format = "ddddddxid";
            break;
          case OpCode.SetClipRect:
            format = "iiii";
            break;
          case OpCode.SetBgColor:
            format = "x";
            break;
          case OpCode.SetBgRoundedClip:
          case OpCode.SetBgDropShadow:
            format = "iiiix";
            break;
          case OpCode.Line:
            format = "ddddxi";
            break;
          case OpCode.PolyLine:
            format = "xiD";
            break;
          case OpCode.Polygon:
            format = "xxDD";
            break;
          case OpCode.ExactPolygon:
            format = "xDD";
            break;
          case OpCode.RoundedRect:
            format = "ddddixx";
            break;
          case OpCode.MultiRoundedRect:
            format = "ddddiiiixxxxx";
            break;
          case OpCode.GouraudShadedTriangle:
            format = "dddddddddx";
            break;
          case OpCode.AdjustBrightness:
            format = "xxd";
            break;
          case OpCode.DashLineColor:
            format = "xxi";
            break;
          case OpCode.LinearGradientColor:
          case OpCode.RelativeLinearGradientColor:
            format = "xddddbX";
            break;
          case OpCode.RadialGradientColor:
            format = "xiiiibX";
            break;
          case OpCode.AngleGradientColor:
            format = "xddddddX";
            break;
          case OpCode.TransformedColor:
          case OpCode.PreciseTransformColor:
            format = "xxdddddd";
            break;
          case OpCode.PatternColor:
            format = "xiiiiX";
            break;
          case OpCode.PatternColor2:
            format = "xiis";
            break;
          case OpCode.LightingColor:
          case OpCode.LinearLightingColor:
          case OpCode.RelativeLinearLightingColor:
            format = "xxddddbI";
            break;
          case OpCode.RadialLightingColor:
            format = "xxiiiiI";
            break;
          case OpCode.BrushedTextureColor:
            format = "xxi";
            break;
          case OpCode.MultiLayerColor:
            format = "xX";
            break;
          case OpCode.ZoneColor:
            format = "xbixx";
            break;
          case OpCode.RectColor:
            format = "xddddx";
            break;
          case OpCode.Text:
            {
              // Prints the concatenated text of runs start to end - 1 as one quoted string, then
              // the range, then the position and color.
              List<TextRun> items = resources[buffer.ReadInt()] as List<TextRun>;
              int start = buffer.ReadInt();
              int end = buffer.ReadInt();
              StringBuilder text = new StringBuilder();
              for (int i = start; i < end; i++)
              {
                text.Append(items[i].text);
              }
              WriteString(writer, text.ToString());
              writer.Write(", ");
              writer.Write(start);
              writer.Write(", ");
              writer.Write(end);
              writer.Write(", ");
              WriteArgs(writer, buffer, "iix");
              break;
            }
          case OpCode.MultiLine:
            {
              // Each entry prints as "style, color, width" or "coor, x, y", separated by commas.
              bool first = true;
              while (buffer.BytesRemaining() > 0)
              {
                if (!first)
                {
                  writer.Write(", ");
                }
                if (buffer.ReadInt() == 0)
                {
                  writer.Write("style, ");
                  WriteArgs(writer, buffer, "xi");
                }
                else
                {
                  writer.Write("coor, ");
                  WriteArgs(writer, buffer, "dd");
                }
                first = false;
              }
              break;
            }
          case OpCode.Shape:
            {
              // The color and two flags come first, then each segment as its name and values.
              WriteArgs(writer, buffer, "xbb");
              while (buffer.BytesRemaining() > 0)
              {
                writer.Write(", ");
                PathBuilder.PathSegmentType segment = (PathBuilder.PathSegmentType)buffer.ReadInt();
                switch (segment)
                {
                  case PathBuilder.PathSegmentType.LineSegment:
                    writer.Write("Line, ");
                    WriteArgs(writer, buffer, "ddddxb");
                    break;
                  case PathBuilder.PathSegmentType.ArcSegment:
                    writer.Write("Arc, ");
                    WriteArgs(writer, buffer, "ddddddddx");
                    break;
                  case PathBuilder.PathSegmentType.CurveSegment:
                    writer.Write("Arc2, ");
                    WriteArgs(writer, buffer, "ddddddddddxb");
                    break;
                  default:
                    WriteComment(writer, SkipRemaining("Unknown path type", (int)segment, buffer));
                    break;
                }
              }
              break;
            }
          case OpCode.DefineSymbol:
            {
              // The writer is flushed before the nested dump because the nested call writes to the
              // same stream through its own StreamWriter; the ")\n" after the switch closes the
              // EndDefineSymbol line.
              int symbolId = buffer.ReadInt();
              writer.Write(symbolId);
              writer.Write(")\n");
              writer.Flush();
              ((CommandRecorder)resources[symbolId]).Dump(output);
              writer.Write("EndDefineSymbol(" + symbolId.ToString());
              break;
            }
          case OpCode.MergeWithScaling:
            format = "iiiiii";
            break;
          case OpCode.MergeWithRotation:
            format = "iddd";
            break;
          case OpCode.MergeBitMap:
            format = "iiii";
            break;
          case OpCode.LoadStream:
            format = "iiii";
            break;
          case OpCode.InitDynamicLayer:
            // No format means the record prints as an empty argument list.
            format = null;
            break;
          default:
            format = "?";
            break;
        }
        WriteArgs(writer, buffer, format);
        writer.Write(")\n");
        // Arguments the format did not cover are skipped with a note, keeping the loop on record
        // boundaries.
        if (buffer.BytesRemaining() > 0)
        {
          WriteComment(writer, SkipRemaining("Extra bytes following OpCode", (int)op, buffer));
        }
        buffer.SkipRecord();
      }
      writer.Flush();
    }

    private void WriteComment(StreamWriter writer, string text)
    {
      writer.Write("/*");
      writer.Write(text);
      writer.Write("*/\n");
    }

    private void WriteArgs(StreamWriter writer, CommandBuffer buf, string format)
    {
      // Null prints nothing and reads nothing.
      if (format == null)
      {
        return;
      }
      if ("?" == format)
      {
        // An unknown record is reported with its size and its remaining slots consumed.
        writer.Write(" *** don't know how to parse - skipping " + (buf.BytesRemaining() * 4).ToString() + " bytes ***");
        while (buf.BytesRemaining() > 0)
        {
          buf.ReadInt();
        }
        return;
      }
      for (int i = 0; i < format.Length; i++)
      {
        if (i > 0)
        {
          writer.Write(", ");
        }
        // Each code reads one value, or one length-prefixed array, from the record, so a format
        // must match the written layout exactly.
        int code = format[i];
        switch (code)
        {
          case 'i':
            writer.Write(buf.ReadInt());
            continue;
          case 'x':
            WriteColor(writer, buf.ReadInt());
            continue;
          case 'd':
            writer.Write(ArrayUtil.FormatNumber(buf.ReadDouble()));
            continue;
          case 'b':
            writer.Write(buf.ReadBool() ? "true" : "false");
            continue;
          case 's':
            WriteString(writer, buf.ReadString());
            continue;
          case 'D':
          case 'I':
          case 'X':
            {
              writer.Write('[');
              Array values;
              if (code == 'D')
              {
                values = buf.ReadDoubles();
              }
              else
              {
                values = buf.ReadInts();
              }
              for (int j = 0; j < values.Length; j++)
              {
                if (j != 0)
                {
                  writer.Write(", ");
                }
                if (code == 'I')
                {
                  writer.Write((int)values.GetValue(j));
                }
                else if (code == 'D')
                {
                  writer.Write(ArrayUtil.FormatNumber((double)values.GetValue(j)));
                }
                else
                {
                  WriteColor(writer, (int)values.GetValue(j));
                }
              }
              writer.Write(']');
              continue;
            }
        }
        // Reached only for a code without a case, since every case ends with continue.
        writer.Write(" ** Unknown argument format '" + code.ToString() + "' **");
      }
    }

    private void WriteColor(StreamWriter writer, int color)
    {
      // Known values print by name: Transparent, values with a zero top byte as six hex digits,
      // values whose top 16 bits are all set as palette names, everything else as eight hex
      // digits.
      if (color == Transparent)
      {
        writer.Write("Chart.Transparent");
        return;
      }
      if ((color & 0xFF000000L) == 0L)
      {
        writer.Write("0x{0:x6}", color);
        return;
      }
      if ((color & 0xFFFF0000L) == 0xFFFF0000L)
      {
        // Within the palette range, values with bit 0x8000 set print as hex.
        if ((color & 0x8000) != 0)
        {
          writer.Write("0x{0:x6}", color);
          return;
        }
        switch (color)
        {
          case -65536:
            writer.Write("Chart.BackgroundColor");
            return;
          case -65535:
            writer.Write("Chart.LineColor");
            return;
          case -65534:
            writer.Write("Chart.TextColor");
            return;
          case -65532:
          case -65531:
          case -65530:
            // Example: -65531 has low half 5 and prints as Chart.ContextColor1.
            writer.Write("Chart.ContextColor" + ((color & 65535) - 4).ToString());
            return;
          case -65529:
            writer.Write("Chart.SameAsMainColor");
            return;
          default:
            // Example: -65528 has low half 8 and prints as Chart.DataColor + 0; -65526 gives + 2.
            writer.Write("Chart.DataColor + " + ((color & 65535) - 8).ToString());
            return;
        }
      }
      writer.Write("0x{0:x8}", color);
    }

    private void WriteString(StreamWriter writer, string text)
    {
      if (text == null)
      {
        // Null prints as the bare word null, without quotes.
        writer.Write("null");
        return;
      }
      writer.Write('"');
      // Strings with no quote and no control character are written as they are; otherwise each
      // character is escaped on its own: quote as \", newline as \n, other controls as \x and two
      // hex digits.
      bool isSimple = true;
      for (int i = 0; isSimple && i < text.Length; i++)
      {
        isSimple = text[i] != '"' && !((text[i] & 65535) < 32);
      }
      if (!isSimple)
      {
        for (int i = 0; i < text.Length; i++)
        {
          int ch = text[i] & 65535;
          if (ch == 34)
          {
            writer.Write("\\\"");
          }
          else if (ch == 10)
          {
            writer.Write("\\n");
          }
          else if (ch < 32)
          {
            writer.Write("\\x{0:x2}", ch);
          }
          else
          {
            writer.Write((char)ch);
          }
        }
      }
      else
      {
        writer.Write(text);
      }
      writer.Write('"');
    }

    /// <summary>
    /// Draws text. Colors of the text items are resolved before recording.
    /// </summary>
    internal void DrawText(List<TextRun> items, int start, int end, int x, int y, int color)
    {
      // An empty range or a null list records nothing.
      if (start >= end || items == null)
      {
        return;
      }
      // Colors are resolved once per stretch of equal raw colors, and -1 is left untouched. With
      // base C and runs C, -1, D, D, run 0 gets resolved C, run 2 resolves D and run 3 reuses it.
      // The runs are changed in place.
      int lastColor = color;
      int resolved = color = ResolveColor(color);
      for (int i = start; i < end; i++)
      {
        if (items[i].color != -1)
        {
          if (items[i].color == lastColor)
          {
            items[i].color = resolved;
          }
          else
          {
            lastColor = items[i].color;
            resolved = items[i].color = ResolveColor(lastColor);
          }
        }
      }
      int resourceId = (int)ArrayUtil.NewId();
      // The list itself is kept as a resource; the record holds its id, the range, the position
      // and the resolved base color.
      AddResource(resourceId, items);
      Emit(OpCode.Text).WriteInt(resourceId).WriteInts(start, end).WriteInts(x, y, color);
    }

    //
    // The OPcode storage. Each record starts with its length followed by the OPcode.
    //
    private class CommandBuffer
    {
      /// <summary>
      /// Flat int storage: a double takes two slots, high half first, and arrays and strings take a
      /// length slot before their data.
      /// </summary>
      private int[] data;
      /// <summary>
      /// Next slot to read within the record being walked.
      /// </summary>
      private int readPos;
      /// <summary>
      /// Start of the record being read; its first slot holds the record length.
      /// </summary>
      private int recordStart;
      private int writePos;
      /// <summary>
      /// Start of the record being written; EndRecord fills in its length slot.
      /// </summary>
      private int recordHead;
      /// <summary>
      /// Capture mark set by MarkStart; -1 when none.
      /// </summary>
      private int markPos = -1;

      private void EnsureCapacity(int count)
      {
        // First use allocates 10000 slots; the array then doubles until count more values fit,
        // e.g. writing 3 ints at writePos 9998 grows it to 20000.
        if (data == null || data.Length == 0)
        {
          data = new int[10000];
        }
        while (writePos + count >= data.Length)
        {
          data = ArrayUtil.Resize<int>(data, data.Length * 2, false);
        }
      }

      private void EndRecord()
      {
        // With a capture mark the record just written is thrown away by rewinding to the mark.
        if (markPos >= 0)
        {
          Rewind(markPos);
          return;
        }
        // The length counts the length slot, the opcode and the arguments, e.g. 6 for SetClipRect;
        // nothing is written when no record is open.
        if (recordHead != writePos)
        {
          data[recordHead] = writePos - recordHead;
        }
        recordHead = writePos;
      }

      internal CommandBuffer WriteOp(OpCode op)
      {
        EndRecord();
        // 0 is a placeholder for the length slot, filled when the record ends.
        WriteInts(0, (int)op);
        return this;
      }

      internal OpCode ReadOp()
      {
        // Skips the length slot before reading the opcode.
        readPos++;
        return (OpCode)data[readPos++];
      }

      internal CommandBuffer WriteInt(int value)
      {
        EnsureCapacity(1);
        data[writePos++] = value;
        return this;
      }

      internal int ReadInt()
      {
        return data[readPos++];
      }

      internal CommandBuffer WriteInts(int value1, int value2)
      {
        EnsureCapacity(2);
        data[writePos++] = value1;
        data[writePos++] = value2;
        return this;
      }

      internal CommandBuffer WriteInts(int value1, int value2, int value3)
      {
        EnsureCapacity(3);
        data[writePos++] = value1;
        data[writePos++] = value2;
        data[writePos++] = value3;
        return this;
      }

      internal CommandBuffer WriteInts(int value1, int value2, int value3, int value4)
      {
        EnsureCapacity(4);
        data[writePos++] = value1;
        data[writePos++] = value2;
        data[writePos++] = value3;
        data[writePos++] = value4;
        return this;
      }

      private void PutDouble(double value)
      {
        // Stores the 64-bit pattern as two ints, high half first.
        long bits = BitConverter.DoubleToInt64Bits(value);
        data[writePos++] = (int)(bits >> 32);
        data[writePos++] = (int)(bits & 0xffffffffL);
      }

      private double ToDouble(int high, int low)
      {
        // The low half is widened as unsigned so its sign bit does not spill into the high half.
        return BitConverter.Int64BitsToDouble((long)high << 32 | (uint)low);
      }

      internal CommandBuffer WriteDouble(double value)
      {
        EnsureCapacity(2);
        PutDouble(value);
        return this;
      }

      internal double ReadDouble()
      {
        int high = data[readPos++];
        int low = data[readPos++];
        return ToDouble(high, low);
      }

      internal CommandBuffer WriteDoubles(double value1, double value2)
      {
        EnsureCapacity(4);
        PutDouble(value1);
        PutDouble(value2);
        return this;
      }

      internal CommandBuffer WriteDoubles(double value1, double value2, double value3)
      {
        EnsureCapacity(6);
        PutDouble(value1);
        PutDouble(value2);
        PutDouble(value3);
        return this;
      }

      internal CommandBuffer WriteDoubles(double value1, double value2, double value3, double value4)
      {
        EnsureCapacity(8);
        PutDouble(value1);
        PutDouble(value2);
        PutDouble(value3);
        PutDouble(value4);
        return this;
      }

      internal CommandBuffer WriteBool(bool value)
      {
        // Booleans take a full slot, 1 or 0; ReadBool treats any nonzero value as true.
        return WriteInt(value ? 1 : 0);
      }

      internal bool ReadBool()
      {
        return data[readPos++] != 0;
      }

      internal CommandBuffer WriteIntArray(int[] values)
      {
        // Length first, then the values; ReadInts reads the same layout.
        EnsureCapacity(1 + values.Length);
        data[writePos++] = values.Length;
        for (int i = 0; i < values.Length; i++)
        {
          data[writePos++] = values[i];
        }
        return this;
      }

      internal int[] ReadInts()
      {
        int[] ret = new int[ReadInt()];
        for (int i = 0; i < ret.Length; i++)
        {
          ret[i] = ReadInt();
        }
        return ret;
      }

      internal CommandBuffer WriteDoubleArray(double[] values)
      {
        // Length first, then two slots per double.
        EnsureCapacity(1 + values.Length * 2);
        data[writePos++] = values.Length;
        for (int i = 0; i < values.Length; i++)
        {
          PutDouble(values[i]);
        }
        return this;
      }

      internal double[] ReadDoubles()
      {
        double[] ret = new double[ReadInt()];
        for (int i = 0; i < ret.Length; i++)
        {
          ret[i] = ReadDouble();
        }
        return ret;
      }

      internal CommandBuffer WriteString(string value)
      {
        if (value == null)
        {
          value = "";
        }
        // Null is written as an empty string. Two UTF-16 units share one slot, the first in the
        // low 16 bits, and an odd last unit gets its own slot; e.g. "abc" becomes 3, then a and b
        // packed, then c.
        EnsureCapacity(1 + (value.Length + 1) / 2);
        data[writePos++] = value.Length;
        // The even part of the length, i.e. the number of units written in pairs.
        int pairs = (int)(value.Length & 0xfffffffeL);
        for (int i = 0; i < pairs; i += 2)
        {
          data[writePos++] = value[i] & 65535 | (value[i + 1] & 65535) << 16;
        }
        if (pairs != value.Length)
        {
          data[writePos++] = value[pairs];
        }
        return this;
      }

      internal string ReadString()
      {
        // Reverses WriteString: the length slot, then unpacked pairs, then the odd last unit if
        // any.
        char[] chars = new char[data[readPos++]];
        int pairs = (int)(chars.Length & 0xfffffffeL);
        for (int i = 0; i < pairs; i += 2)
        {
          int packed = data[readPos++];
          chars[i] = (char)(packed & 65535);
          chars[i + 1] = (char)(packed >> 16 & 65535);
        }
        if (pairs != chars.Length)
        {
          chars[chars.Length - 1] = (char)(data[readPos++] & 65535);
        }
        return new string(chars);
      }

      /// <summary>
      /// Appends the content of another buffer. Cannot be used in the middle of an OPcode.
      /// </summary>
      internal CommandBuffer Append(CommandBuffer other)
      {
        // Copies the other buffer's raw slots from position 0 to its write position without adding
        // record structure; PathBuilder uses this to add its segments to the open Shape record.
        int length = other.writePos;
        EnsureCapacity(length);
        Array.Copy(other.data, 0, data, writePos, length);
        writePos += length;
        return this;
      }

      internal void Reset()
      {
        // Closes the open record so its length is known before reading.
        EndRecord();
      }

      internal void MarkStart()
      {
        EndRecord();
        markPos = writePos;
      }

      internal bool IsMarked()
      {
        return markPos >= 0;
      }

      internal void Rewind(int position)
      {
        // A capture mark overrides the requested position. Both write pointers move, so later
        // writes overwrite the dropped records.
        writePos = recordHead = markPos >= 0 ? markPos : position;
      }

      internal int GetEnd()
      {
        // During a walk this is the start of the current record, and after the loop it equals the
        // write position.
        return recordStart;
      }

      internal int GetPosition()
      {
        return writePos;
      }

      internal void Seek(int position)
      {
        // Reading starts at a record boundary; position must point at a length slot.
        readPos = recordStart = position;
      }

      internal bool HasMore()
      {
        // Records remain while the current record start is below the write position.
        return recordStart < writePos;
      }

      internal int BytesRemaining()
      {
        // Counts int slots, not bytes, left unread in the current record.
        return recordStart + data[recordStart] - readPos;
      }

      internal void SkipRecord()
      {
        // Moves both the record start and the read position to the next record using the stored
        // length.
        readPos = recordStart += data[recordStart];
      }
    }

    //
    // Collects path segments of a shape before emitting them as one Shape OPcode.
    //
    internal class PathBuilder
    {
      private CommandRecorder owner;
      /// <summary>
      /// Holds only segment data and is never split into records.
      /// </summary>
      private CommandBuffer buffer = new CommandBuffer();

      internal PathBuilder(CommandRecorder owner)
      {
        this.owner = owner;
      }

      internal void Reset()
      {
        // Rewinds to 0 so the next shape starts with no segments.
        buffer.Rewind(0);
      }

      internal void AddLine(double x1, double y1, double x2, double y2, int color, bool flag)
      {
        // Segment layout: tag, four coordinates, resolved color and flag, in the order the walks
        // and Dump read it.
        color = owner.ResolveColor(color);
        buffer.WriteInt((int)PathSegmentType.LineSegment).WriteDoubles(x1, y1, x2, y2).WriteInt(color).WriteBool(flag);
      }

      internal void AddArc(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4, int color)
      {
        color = owner.ResolveColor(color);
        // Arc layout: tag, eight coordinates and the resolved color, with no flag.
        buffer.WriteInt((int)PathSegmentType.ArcSegment).WriteDoubles(x1, y1).WriteDoubles(x2, y2).WriteDoubles(x3, y3, x4, y4).WriteInt(color);
      }

      internal void AddCurve(double x1, double y1, double x2, double y2, double a1, double a2, double x3, double y3, double x4, double y4, int color, bool flag)
      {
        color = owner.ResolveColor(color);
        // Curve layout: tag, ten doubles, the resolved color and a flag.
        buffer.WriteInt((int)PathSegmentType.CurveSegment).WriteDoubles(x1, y1).WriteDoubles(x2, y2).WriteDoubles(a1, a2).WriteDoubles(x3, y3, x4, y4).WriteInt(color).WriteBool(flag);
      }

      internal void Flush(CommandRecorder recorder, int color, bool flag1, bool flag2)
      {
        // Writes one Shape record: resolved color, two flags, then all buffered segments through
        // Append. Append leaves the builder's buffer as it is; Reset starts a new shape.
        color = recorder.ResolveColor(color);
        recorder.Emit(OpCode.Shape).WriteInt(color).WriteBool(flag1).WriteBool(flag2).Append(buffer);
      }

      internal enum PathSegmentType
      {
        /// <summary>
        /// Tags written before each segment and switched on by every walk.
        /// </summary>
        LineSegment = 0,
        ArcSegment = 1,
        CurveSegment = 2
      }
    }

    //
    // Joins consecutive line segments into polylines.
    //
    private class PolylineBuilder
    {
      /// <summary>
      /// True once a second style marker is added, which switches the flush to the tagged MultiLine
      /// form.
      /// </summary>
      private bool hasStyleChange;
      /// <summary>
      /// End of the last added point; AddSegmentColored continues the polyline only from here.
      /// </summary>
      private double lastX;
      private double lastY;
      /// <summary>
      /// Current style; a change of either value adds a new marker.
      /// </summary>
      private int color;
      private int width;
      private CommandRecorder owner;
      /// <summary>
      /// Re-entry guard: FlushCore calls Emit, and Emit flushes the polyline again for drawing
      /// opcodes.
      /// </summary>
      private bool flushing;
      /// <summary>
      /// Style markers (IsPoint false, color in X, width in Y) and points, always starting with a
      /// marker.
      /// </summary>
      private List<PolylinePoint> points = new List<PolylinePoint>();

      internal PolylineBuilder(CommandRecorder owner)
      {
        this.owner = owner;
      }

      private void AddPoint(double x, double y, int color, int width)
      {
        // When the third entry arrives, the first marker, written by AddSegment with color 0,
        // takes the new color instead of a second marker being added. So AddPolylinePoint followed
        // by one red AddPolylineSegment gives marker(red), the two lead-in points and one red
        // point, still a plain PolyLine.
        if (points.Count == 3)
        {
          points[0] = new PolylinePoint(points[0].IsPoint, this.color = color, points[0].Y);
        }
        // A new marker starts whenever the color or width changes, and always for the first point.
        if (this.color != color || this.width != width || points.Count == 0)
        {
          hasStyleChange = points.Count > 0;
          points.Add(new PolylinePoint(false, color, width));
          this.color = color;
          this.width = width;
        }
        points.Add(new PolylinePoint(true, x, y));
        lastX = x;
        lastY = y;
      }

      internal void AddSegment(double x1, double y1, double x2, double y2, int width)
      {
        // Always flushes first, so each call starts a new polyline whose lead-in runs from x1,y1
        // to x2,y2 in color 0.
        Flush();
        AddPoint(x1, y1, 0, width);
        AddPoint(x2, y2, 0, width);
      }

      internal void AddSegmentColored(double x1, double y1, double x2, double y2, int color, int width)
      {
        // A segment that does not start where the last one ended ends the current polyline.
        if (lastX != x1 || lastY != y1)
        {
          Flush();
        }
        // With nothing pending, a zero-length lead-in at the start point is added; walks treat
        // equal lead-in points as a reset.
        if (points.Count == 0)
        {
          AddSegment(x1, y1, x1, y1, width);
        }
        AddPoint(x2, y2, color, width);
      }

      internal void Flush()
      {
        if (!flushing)
        {
          flushing = true;
          FlushCore();
          flushing = false;
        }
      }

      private void FlushCore()
      {
        // Fewer than four entries means only a marker and a lead-in, which draws nothing, so no
        // record is written; the list is cleared either way.
        if (points.Count > 3)
        {
          if (hasStyleChange)
          {
            CommandBuffer buf = owner.Emit(OpCode.MultiLine);
            for (int i = 0; i < points.Count; i++)
            {
              PolylinePoint p = points[i];
              if (p.IsPoint)
              {
                // Tagged form: 1 before each point and 0 before each style, with color and width
                // rounded back to ints.
                buf.WriteInt(1).WriteDoubles(p.X, p.Y);
              }
              else
              {
                buf.WriteInts(0, ArrayUtil.Round(p.X), ArrayUtil.Round(p.Y));
              }
            }
          }
          else
          {
            // Plain form: the current color and width, then every point from entry 1 on as a flat
            // coordinate array, starting with the lead-in.
            double[] coords = new double[(points.Count - 1) * 2];
            int argIdx = 0;
            for (int i = 1; i < points.Count; i++)
            {
              PolylinePoint p = points[i];
              coords[argIdx++] = p.X;
              coords[argIdx++] = p.Y;
            }
            owner.Emit(OpCode.PolyLine).WriteInts(color, width).WriteDoubleArray(coords);
          }
        }
        points.Clear();
      }

      private struct PolylinePoint
      {
        /// <summary>
        /// One entry type serves both points and style markers, keeping a single ordered list.
        /// </summary>
        internal bool IsPoint;
        internal double X;
        internal double Y;

        internal PolylinePoint(bool isPoint, double x, double y)
        {
          IsPoint = isPoint;
          X = x;
          Y = y;
        }
      }
    }

    //
    // A color whose definition is emitted lazily when the color is first used.
    //
    private abstract class DeferredColor
    {
      /// <summary>
      /// Called by ResolveColor on the root recorder each time the color is resolved; each
      /// implementation decides whether a new record is needed.
      /// </summary>
      internal abstract void Apply(CommandRecorder recorder);
    }

    private class SolidColor : DeferredColor
    {
      private int color;
      private int[] colors;

      internal SolidColor(int color)
      {
        this.color = color;
        colors = null;
      }

      internal SolidColor(int[] colors)
      {
        this.colors = colors;
      }

      /// <summary>
      /// Writes nothing itself; resolving the stored colors lets their own lazy definitions run.
      /// </summary>
      internal override void Apply(CommandRecorder recorder)
      {
        if (colors == null)
        {
          recorder.ResolveColor(color);
          return;
        }
        for (int i = 0; i < colors.Length; i++)
        {
          recorder.ResolveColor(colors[i]);
        }
      }
    }

    private class DashLineColor2 : DeferredColor
    {
      private int index;
      private int color;
      private int dashPattern;
      private int lastColor;

      internal DashLineColor2(int index, int color, int dashPattern)
      {
        this.index = index;
        this.color = color;
        this.dashPattern = dashPattern;
        // Starting lastColor at the index marks "not yet written".
        lastColor = index;
      }

      internal override void Apply(CommandRecorder recorder)
      {
        int resolved = recorder.ResolveColor(color);
        // Writes a record on first use and whenever the resolved base color changes between uses,
        // for example when the base is itself a lazy color.
        if (lastColor == index || lastColor != resolved)
        {
          lastColor = resolved;
          recorder.Emit(OpCode.DashLineColor).WriteInts(index, resolved, dashPattern);
        }
      }
    }

    private class BrightnessColor : DeferredColor
    {
      private int index;
      private int color;
      private double factor;
      private int lastColor;

      internal BrightnessColor(int index, int color, double factor)
      {
        this.index = index;
        this.color = color;
        this.factor = factor;
        lastColor = index;
      }

      internal override void Apply(CommandRecorder recorder)
      {
        int resolved = recorder.ResolveColor(color);
        // Same rule as DashLineColor2: a record on first use or when the resolved base color
        // changes.
        if (lastColor == index || lastColor != resolved)
        {
          lastColor = resolved;
          recorder.Emit(OpCode.AdjustBrightness).WriteInts(index, resolved).WriteDouble(factor);
        }
      }
    }

    private class RotatedGradientColor : DeferredColor
    {
      private int index;
      private int[] colors;
      private double dirX;
      private double dirY;
      private double ratio;

      internal RotatedGradientColor(int index, int[] colors, double angle, double distance, double ratio)
      {
        angle = ArrayUtil.ToRadians(angle);
        this.index = index;
        this.colors = colors;
        // Example: angle 0 and distance 1 give dirX = 0 and dirY = 1; with ratio 0, Apply defines
        // a relative gradient from (0, 0) to (0, 1), the full height of the target.
        dirX = distance * Math.Sin(-angle);
        dirY = distance * Math.Cos(-angle);
        this.ratio = ratio;
      }

      internal override void Apply(CommandRecorder recorder)
      {
        // Routed through SetRelativeLinearGradient, so inside SetSize2 it becomes absolute and
        // otherwise stays relative to the walk's target.
        recorder.SetRelativeLinearGradient(index, ratio * dirX, ratio * dirY, (1.0 + ratio) * dirX, (1.0 + ratio) * dirY, colors, false);
      }
    }

    private class LightingGradientColor : DeferredColor
    {
      private int index;
      private int baseColor;
      private int[] colors;
      private double dirX;
      private double dirY;
      private double ratio;

      internal LightingGradientColor(int index, int[] colors, int baseColor, double angle, double distance, double ratio)
      {
        angle = ArrayUtil.ToRadians(angle);
        this.index = index;
        this.baseColor = baseColor;
        this.colors = colors;
        dirX = distance * Math.Sin(angle);
        dirY = distance * Math.Cos(angle);
        this.ratio = ratio;
      }

      internal override void Apply(CommandRecorder recorder)
      {
        // Resolving the base color first lets any lazy definition behind it be written before the
        // lighting record.
        recorder.ResolveColor(baseColor);
        recorder.SetRelativeLinearLightingColor(index, colors, baseColor, ratio * dirX, ratio * dirY, (1.0 + ratio) * dirX, (1.0 + ratio) * dirY, false);
      }
    }

    private class ZoneColor2 : DeferredColor
    {
      private int index;
      private PatternSource source;
      private double value;
      private int lowColor;
      private int highColor;
      private bool applied;
      private bool vertical;
      private int position;
      private int lastHigh;
      private int lastLow;

      internal ZoneColor2(int index, PatternSource source, double value, int lowColor, int highColor)
      {
        this.index = index;
        this.source = source;
        this.value = value;
        this.lowColor = lowColor;
        this.highColor = highColor;
        applied = false;
      }

      internal override void Apply(CommandRecorder recorder)
      {
        // The axis, the pixel position of the value and the color order are fixed on first use; a
        // reversed axis swaps the two colors once.
        if (!applied)
        {
          vertical = source.IsVertical();
          position = (int)Math.Floor(source.MapValue(value));
          if (source.IsReversed())
          {
            ArrayUtil.Swap<int>(ref highColor, ref lowColor);
          }
        }
        int high = recorder.ResolveColor(highColor);
        int low = recorder.ResolveColor(lowColor);
        // A record is written on first use and whenever either resolved color differs from the
        // last pair written.
        if (!applied || high != lastHigh || low != lastLow)
        {
          lastHigh = high;
          lastLow = low;
          recorder.Emit(OpCode.ZoneColor).WriteInt(index).WriteBool(vertical).WriteInts(position, high, low);
        }
        applied = true;
      }
    }

    private class ThresholdColor : DeferredColor
    {
      private int index;
      private PatternSource source;
      private double[] values;
      private bool applied;

      internal ThresholdColor(int index, PatternSource source, double[] values)
      {
        this.index = index;
        this.source = source;
        this.values = values;
        applied = false;
      }

      internal override void Apply(CommandRecorder recorder)
      {
        // Built only once; later uses write nothing.
        if (!applied)
        {
          Build(recorder);
        }
        applied = true;
      }

      private void Build(CommandRecorder recorder)
      {
        // values interleaves thresholds at even indexes with colors after them; an even length
        // ends with a color, an odd length with a threshold.
        bool paired = values.Length % 2 == 0;
        int lastIndex = values.Length - (paired ? 2 : 1);
        // A first threshold equal to the second, or a last equal to the one two before it, is
        // dropped with its partner before mapping.
        bool dropFirst = values[0] == values[2];
        int firstColor = ArrayUtil.Round(values[1]);
        bool dropLast = values[lastIndex] == values[lastIndex - 2];
        int lastColor = ArrayUtil.Round(values[values.Length - (paired ? 1 : 2)]);
        int from = dropFirst ? 2 : 0;
        int to = dropLast ? values.Length - 2 : values.Length;
        if (to - from != values.Length)
        {
          values = Chart.arraySlice<double>(values, from, to - from);
        }
        // The first and last remaining thresholds are mapped to pixels; equal ends are widened by
        // one pixel on each side.
        double min = source.MapValue(values[0]);
        double max = source.MapValue(values[values.Length - (paired ? 2 : 1)]);
        if (min == max)
        {
          min--;
          max++;
        }
        // Stops alternate position and color on a 0 to 1000000 scale; positions are offset by 1 so
        // they fall inside the two end stops.
        double factor = 999998.0 / (max - min);
        int count = values.Length / 2;
        int[] stops = new int[count * (paired ? 2 : 4) + 4];
        stops[0] = 0;
        stops[1] = firstColor;
        stops[stops.Length - 2] = 1000000;
        stops[stops.Length - 1] = lastColor;
        // Odd layout: each color gets two stops, from just after the previous stop up to one
        // before the next threshold; the last color runs up to its threshold.
        if (!paired)
        {
          for (int i = 0; i < count; i++)
          {
            int pos = 1 + (int)ArrayUtil.Floor((source.MapValue(values[i * 2 + 2]) - min) * factor);
            int color = ArrayUtil.Round(values[i * 2 + 1]);
            int k = i * 4 + 2;
            stops[k] = stops[k - 2] + 1;
            stops[k + 1] = color;
            stops[k + 2] = pos - (i == count - 1 ? 0 : 1);
            stops[k + 3] = color;
          }
        }
        else
        {
          // Paired layout example: values 10, A, 20, B mapping to pixels 100 and 200 give factor
          // 9999.98 and stops 0:A, 1:A, 999999:B, 1000000:B.
          for (int j = 0; j < values.Length; j += 2)
          {
            stops[j + 2] = 1 + (int)ArrayUtil.Floor((source.MapValue(values[j]) - min) * factor);
            stops[j + 3] = ArrayUtil.Round(values[j + 1]);
          }
        }
        // The gradient line extends one position unit beyond each end in pixels, so stop position
        // 1 lands on min and 999999 on max; in the example above it runs from about 99.99 to
        // 200.01.
        double lowPad = 1.0 / factor;
        double highPad = 1.0 / factor;
        // Vertical axes run the gradient along y, horizontal ones along x.
        if (source.IsVertical())
        {
          recorder.SetLinearGradient(index, 0.0, min - lowPad, 0.0, max + highPad, stops, false);
          return;
        }
        recorder.SetLinearGradient(index, min - lowPad, 0.0, max + highPad, 0.0, stops, false);
      }
    }

    private class GradientColor : DeferredColor
    {
      private int index;
      private ShapeColor shape;
      /// <summary>
      /// Set once the lookup gradient has been written.
      /// </summary>
      private bool built;
      private double min;
      private double max;
      /// <summary>
      /// Dynamic color index of the lookup gradient written by Build.
      /// </summary>
      private int lutIndex;
      /// <summary>
      /// Dynamic index for the unadjusted color when a brightness factor is applied; 0 until first
      /// needed.
      /// </summary>
      private int tempIndex;
      /// <summary>
      /// Width in pixels of the lookup gradient; Build lays it across x from -0.5 to 4095.5.
      /// </summary>
      private const int LutSize = 4096;

      internal GradientColor(int index, ShapeColor shape)
      {
        this.index = index;
        tempIndex = 0;
        this.shape = shape;
      }

      internal override void Apply(CommandRecorder recorder)
      {
        Build(recorder);
      }

      internal void ApplyRelative(CommandRecorder recorder, double a, double b, double c, double brightness)
      {
        Build(recorder);
        // The first matrix row is a, b and c multiplied by step, with offset added to its
        // constant; offset subtracts min * step, so that row depends on the distance from min. The
        // second row is -b, a and 0, unscaled.
        double unit = 0.004096;
        double step = 4.095983616e+09 / (max - min) * unit;
        double offset = 8192.0 * unit - min * step;
        // With brightness 1 the transform goes straight under index; otherwise it goes under
        // tempIndex, and an AdjustBrightness record derives index from it.
        if (brightness == 1.0)
        {
          recorder.WriteTransformedColor(index, lutIndex, a * step, b * step, c * step + offset, -b, a, 0.0);
          return;
        }
        if (tempIndex == 0)
        {
          // The temporary index is allocated once per GradientColor and reused.
          tempIndex = recorder.NewDynamicColor();
        }
        recorder.WriteTransformedColor(tempIndex, lutIndex, a * step, b * step, c * step + offset, -b, a, 0.0);
        recorder.Emit(OpCode.AdjustBrightness).WriteInts(index, tempIndex).WriteDouble(brightness);
      }

      private void Build(CommandRecorder recorder)
      {
        // The lookup gradient is written only once.
        if (built)
        {
          return;
        }
        built = true;
        double[] stops = shape.GetStops();
        min = stops[0];
        max = stops[stops.Length - 1];
        // Equal ends are widened by 1 on each side.
        if (min == max)
        {
          min--;
          max++;
        }
        double factor = 999996.0 / (max - min);
        int[] lut = new int[stops.Length * (shape.IsStepped() ? 2 : 4) + 4];
        lut[0] = 0;
        // The end entries use the shape's color one percent beyond each end, with 1 standing in
        // for a zero end; e.g. min 0 samples at -0.01, min 50 at 49.5.
        lut[1] = shape.GetColor(min - 0.01 * Math.Abs(min == 0.0 ? 1.0 : min));
        lut[lut.Length - 2] = 1000000;
        lut[lut.Length - 1] = shape.GetColor(max + 0.01 * Math.Abs(max == 0.0 ? 1.0 : max));
        if (!shape.IsStepped())
        {
          // Each stop gets two entries one unit apart: the first repeats the color before it, the
          // second holds the stop's own color. The first stop lands at positions 1 and 2, and the
          // last stop is shifted up by one.
          for (int i = 0; i < stops.Length; i++)
          {
            double value = stops[i];
            int pos = (i == stops.Length - 1 ? 0 : -1) + 2 + (int)ArrayUtil.Floor((value - min) * factor);
            int k = (i * 2 + 1) * 2;
            lut[k] = pos;
            lut[k + 1] = lut[k - 1];
            lut[k + 2] = pos + 1;
            lut[k + 3] = shape.GetColor(stops[i]);
          }
        }
        else
        {
          // One entry per stop, at 2 plus its scaled offset.
          for (int j = 0; j < stops.Length; j++)
          {
            lut[j * 2 + 2] = 2 + (int)ArrayUtil.Floor((stops[j] - min) * factor);
            lut[j * 2 + 3] = shape.GetColor(stops[j]);
          }
        }
        lutIndex = recorder.NewDynamicColor();
        // The lookup is written as a horizontal linear gradient across 4096 pixels under a fresh
        // dynamic index.
        recorder.SetLinearGradient(lutIndex, -0.5, -0.5, 4095.5, -0.5, lut, false);
      }
    }

    internal class DefineSymbolCollector
    {
      /// <summary>
      /// One writer shared by every collected recorder.
      /// </summary>
      private PdfWriter exporter = new PdfWriter(null, null);
      private List<int> symbolIds = new List<int>();

      internal void Collect(CommandRecorder recorder)
      {
        // Each recorder exports into the shared writer as its parent; a busy recorder yields null
        // and is skipped. The id from WriteCatalogPages is kept for Write.
        PdfWriter result = recorder.ExportTo(exporter);
        if (result != null)
        {
          symbolIds.Add(result.WriteCatalogPages());
        }
      }

      internal void Write(Stream output)
      {
        // Writes the shared document with the collected ids.
        exporter.WriteDocument(output, symbolIds.ToArray());
      }
    }

    private enum OpCode
    {
      /// <summary>
      /// Drawing opcodes, all non-negative.
      /// </summary>
      SetSize = 0,
      Resize = 1,
      AffineTransform = 2,
      SetClipRect = 3,
      SetBgColor = 4,
      SetBgRoundedClip = 5,
      SetBgDropShadow = 6,
      Line = 7,
      PolyLine = 8,
      MultiLine = 9,
      RoundedRect = 10,
      MultiRoundedRect = 11,
      Polygon = 12,
      ExactPolygon = 13,
      Shape = 14,
      GouraudShadedTriangle = 15,
      BeginSuperPixelMode = 16,
      CommitSuperPixels = 17,
      Text = 18,
      DefineSymbol = 19,
      MergeWithScaling = 20,
      MergeWithRotation = 21,
      MergeBitMap = 22,
      LoadStream = 23,
      InitDynamicLayer = 24,
      /// <summary>
      /// Color and mode opcodes all carry the sign bit, which IsDrawingOp tests; SetSubDrawMode is
      /// the bare sign bit.
      /// </summary>
      SetSubDrawMode = -2147483648,
      AdjustBrightness = -2147483647,
      TransformedColor = -2147483646,
      PreciseTransformColor = -2147483645,
      BrushedTextureColor = -2147483644,
      MultiLayerColor = -2147483643,
      DashLineColor = -2147483642,
      LinearGradientColor = -2147483641,
      RadialGradientColor = -2147483640,
      AngleGradientColor = -2147483639,
      RelativeLinearGradientColor = -2147483638,
      LightingColor = -2147483637,
      LinearLightingColor = -2147483636,
      RadialLightingColor = -2147483635,
      RelativeLinearLightingColor = -2147483634,
      PatternColor = -2147483633,
      PatternColor2 = -2147483632,
      ZoneColor = -2147483631,
      RectColor = -2147483630,
    }
  }
}
