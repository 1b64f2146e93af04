/*
 * Turns an inline picture or symbol reference into a fixed-size text element that lays out like a
 * single glyph. The constructor resolves source in this order: "@@n" fetches a registered shape
 * layer, "@name(args)" draws a built-in symbol into a draw area, and anything else is looked up as
 * a resource, then in a per-size cache, and finally loaded from file and resized. If all of these
 * leave nothing, a blank area of the requested size is used. Afterwards, shape or image alone
 * serves size queries and drawing. The ascender equals the height and the descender is 0, so the
 * element sits entirely above the baseline.
 */
namespace ChartDirector.Internal;

using System;

internal class ImageTextElement : TTFText {
    /// <summary>
    /// The draw area the element was built against; draw targets it, while drawOn may target
    /// another area.
    /// </summary>
    private DrawArea area;
    private DrawArea image;
    private DrawLayer shape;
    internal ImageTextElement(DrawArea area, string source, int width, int height, int fillColor, int edgeColor) {
        this.area = area;
        image = null;
        shape = null;

        // When source fails the ChartMath.yq test, no lookup is tried and the blank fallback at
        // the end applies.
        if (!ChartMath.yq(source)) {
            bool handled = false;
            // The '@' prefix counts as a symbol reference only when DrawArea.GetResourceKey gives an empty
            // result. A source that resolves through DrawArea.GetResourceKey is handled as a resource even if
            // it starts with '@'.
            if ((source.Length > 2) && (source[0] == '@') && string.IsNullOrEmpty(DrawArea.GetResourceKey(source))) {
                if (source[1] == '@') {
                    // @@n references a registered shape. Use that shape.
                    shape = area.getRegisteredShape((int)ChartMath.f(source.Substring(2)));
                    // The source is marked handled even if no shape is registered under that
                    // number, so a missing shape falls through to the blank image rather than a
                    // file load.
                    handled = true;
                } else {
                    // This may be a built-in symbol

                    // Get the built-in symbol name and parameters
                    string name = source.Substring(1).Trim().ToLower();
                    double[] args = null;

                    // The search starts at index 1, and a blank is the fallback delimiter. So
                    // "star 6" and "star(6)" both give the name "star" with the argument text "6".
                    int paren = name.IndexOf('(', 1);
                    if (paren == -1) {
                        // Use blank to delimit the parameters if '(' is missing
                        paren = name.IndexOf(' ', 1);
                    }

                    if (paren != -1) {
                        // Get the symbol parameters
                        string argText = (name[name.Length - 1] == ')') ? name.Substring(paren + 1, name.Length - paren - 2) : name.Substring(paren + 1);
                        name = name.Substring(0, paren);
                        if (!ChartMath.yq(argText)) {
                            string[] parts = argText.Split(',');
                            if (ChartMath.a((Array)parts) > 0) {
                                args = new double[parts.Length];
                                for (int index = 0; index < parts.Length; ++index) {
                                    string part = parts[index];
                                    if (ChartMath.a("newshape", part)) {
                                        args[index] = -1.342177279e+09;
                                    } else {
                                        args[index] = ChartMath.f(part);
                                    }
                                }
                            }
                        }
                    }

                    // When firstArg equals 1.7e308, star and the polygon shapes use 5, and the
                    // cross shapes use their parameterless overloads.
                    double firstArg = ChartMath.a(args, 0, 1.7e308);
                    int shapeId = 0;
                    if (name.Equals("square")) {
                        shapeId = 1;
                    } else if (name.Equals("diamond")) {
                        shapeId = 2;
                    } else if (name.Equals("triangle")) {
                        shapeId = 3;
                    } else if (name.Equals("righttriangle")) {
                        shapeId = 4;
                    } else if (name.Equals("lefttriangle")) {
                        shapeId = 5;
                    } else if (name.Equals("invertedtriangle")) {
                        shapeId = 6;
                    } else if (name.Equals("circle")) {
                        shapeId = 7;
                    } else if (name.Equals("glasssphere")) {
                        shapeId = 15;
                    } else if (name.Equals("glasssphere2")) {
                        shapeId = 16;
                    } else if (name.Equals("solidsphere")) {
                        shapeId = 17;
                    } else if (name.Equals("star")) {
                        shapeId = Chart.StarShape((firstArg == 1.7e308) ? 5 : (int)firstArg);
                    } else if (name.Equals("polygon") || name.Equals("polyshape")) {
                        // With three or more arguments, the arguments are converted to an int
                        // array and passed to SetColorTableShape below instead of building a
                        // regular polygon.
                        if (ChartMath.a((Array)args) >= 3) {
                            shapeId = 14;
                        } else {
                            shapeId = Chart.PolygonShape((firstArg == 1.7e308) ? 5 : (int)firstArg);
                        }
                    } else if (name.Equals("polygon2")) {
                        shapeId = Chart.Polygon2Shape((firstArg == 1.7e308) ? 5 : (int)firstArg);
                    } else if (name.Equals("cross")) {
                        if (firstArg == 1.7e308) {
                            shapeId = Chart.CrossShape();
                        }
                        else {
                            shapeId = Chart.CrossShape(firstArg);
                        }
                    } else if (name.Equals("cross2")) {
                        if (firstArg == 1.7e308) {
                            shapeId = Chart.Cross2Shape();
                        }
                        else {
                            shapeId = Chart.Cross2Shape(firstArg);
                        }
                    } else if (name.Equals("arrow")) {
                        // Missing arrow arguments default to an angle of 0, a width ratio of 1,
                        // and a stem width and stem length of 0.5.
                        double angle = ChartMath.a(args, 0, 0d);
                        double widthRatio = ChartMath.a(args, 1, 1d);
                        double stemWidth = ChartMath.a(args, 2, 0.5d);
                        double stemLength = ChartMath.a(args, 3, 0.5d);
                        shapeId = Chart.ArrowShape(angle, widthRatio, stemWidth, stemLength);
                    }

                    // An unrecognised name leaves shapeId 0 and handled false, so the source goes
                    // on to the resource and file lookup below.
                    if (shapeId != 0) {
                        handled = true;

                        // Make the size of the shape equals to the width/height parameters
                        int symbolWidth = ((width == -1) ? height : width);
                        // A missing dimension copies the other one, and with both missing the
                        // symbol is 7 by 7. For example, width 12 with height -1 gives a 12 by 12
                        // symbol.
                        int symbolHeight = ((height == -1) ? width : height);
                        if (symbolWidth == -1) {
                            symbolWidth = symbolHeight = 7;
                        }
                        // A zero or negative size builds nothing, which leaves the blank fallback
                        // at the end.
                        if (0 < symbolWidth) {
                            // Construct custom shape from the built-in shape template
                            CustomSymbol symbol = new CustomSymbol();
                            if (shapeId == 14) {
                                int[] points = new int[args.Length];
                                for (int index = 0; index < args.Length; ++index) {
                                    points[index] = ChartMath.f(args[index]);
                                }
                                // An edge colour of -1 is replaced by the fill colour for the
                                // outline, while ResolveColors still receives the original
                                // edgeColor.
                                symbol.SetColorTableShape(points, symbolWidth, symbolHeight, fillColor, (edgeColor == -1) ? fillColor : edgeColor);
                            } else {
                                symbol.SetGeometry(shapeId, symbolWidth, symbolHeight, fillColor, (edgeColor == -1) ? fillColor : edgeColor, 1);
                            }
                            // The symbol is prepared and its colours resolved against area before
                            // GetTarget produces the draw area.
                            symbol.Prepare(area);
                            symbol.ResolveColors(area, fillColor, edgeColor);

                            // Convert to drawarea
                            image = symbol.GetTarget();
                        }
                    }
                }
            }

            if (!handled) {
                // This is a registered image or a file name
                DrawArea resource;
                // Only a DrawArea result is accepted; any other kind of resource gives null and
                // moves on to the cache and file path.
                image = (resource = area.getResource(DrawArea.GetResourceKey(source), false) as DrawArea);
                if (resource == null) {
                    // It is not a registered drawarea object.
                    string cacheKey = null;
                    // Sources starting with '*' are neither read from nor stored in the cache. The
                    // key holds the requested size, so "pic.png" asked for at 20 by 20 and at its
                    // natural size is cached separately, as "pic.png:20,20" and "pic.png:-1,-1".
                    if (source[0] != '*') {
                        // This is a real file name, which may have been loaded before
                        image = area.FindNamedArea(cacheKey = source + ":" + width + "," + height);
                    }

                    if (image == null) {
                        // The image is not cached, need to load it.
                        image = area.CreateDynamicLayer(1, 1);
                        // The picture is loaded into a 1 by 1 area, which the load is expected to
                        // replace with the picture's own size.
                        image.load(source);

                        // Resize image if the specified width/height is different
                        if ((((width != -1) && (width != image.getWidth())) ||
                            ((height != -1) && (height != image.getHeight())))) {
                            // A resize happens only when a given dimension differs from the
                            // picture, and a missing dimension is scaled to keep the aspect ratio.
                            // For example, a 200 by 100 picture asked for at width 50 gets its
                            // height from 100 * 50 / 200 = 25.
                            if (width == -1) {
                                width = (int)ChartMath.g((double)image.getWidth() * height / image.getHeight());
                            }
                            if (height == -1) {
                                height = (int)ChartMath.g((double)image.getHeight() * width / image.getWidth());
                            }

                            image.resize(width, height);
                        }

                        // Cache the loaded image if possible
                        if (cacheKey != null) {
                            // The cache stores the resized picture under the key built from the
                            // requested, not the final, size.
                            area.RegisterNamedArea(cacheKey, image);
                        }
                    }
                }
            }
        }

        // If nothing was created, we just allocate a blank image of the requested size.
        if ((image == null) && (shape == null)) {
            // Math.Max keeps the blank area at least 1 by 1 when a dimension is -1 or 0.
            image = area.CreateDynamicLayer(Math.Max(1, width), Math.Max(1, height));
        }
    }
    public override int getWidth() {
        if (shape != null) {
            return shape.GetWidth();
        }
        return image.getWidth();
    }
    public override int getHeight() {
        if (shape != null) {
            return shape.GetHeight();
        }
        return image.getHeight();
    }
    /// <summary>
    /// Line distance and ascender both equal the height, so a line holding the element is at least
    /// as tall as it.
    /// </summary>
    public override int getLineDistance() {
        return getHeight();
    }
    public override int getAscender() {
        return getHeight();
    }
    public override int getDescender() {
        return 0;
    }
    public override void draw(int x, int y, int color, int alignment) {
        drawOn(area, x, y, color, alignment);
    }
    internal override void drawOn(DrawArea d, int x, int y, int color, int alignment) {
        if (shape != null) {
            // A shape layer is shifted by offsets that DrawArea.AlignOffsetX and AlignOffsetY derive from the
            // size and alignment, whereas for an image the alignment is passed on to merge.
            shape.Render(d, x - DrawArea.AlignOffsetX(getWidth(), alignment), y - DrawArea.AlignOffsetY(getHeight(), alignment));
        }
        else {
            d.merge(image, x, y, alignment, 0);
        }
    }
    /// <summary>
    /// Never starts a layout and yields no further line, whatever the width limit.
    /// </summary>
    internal override bool startLayout(int cursor, int maxWidth, int maxLines) {
        return false;
    }
    internal override TTFText getNextLine() {
        return null;
    }
    public override string ToString() {
        return "(Image, w=" + getWidth() + ", h=" + getHeight() + ")";
    }
}
