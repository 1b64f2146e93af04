/*
 * Opens GDI+ fonts either by family name or from a font file and wraps each in a cached engine
 * that renders and caches bitmaps for single characters. GetFontEngine first maps well-known font
 * file names to a family and style, then searches the static folder list for a font file, or
 * creates the font by family name. Both static caches and that whole lookup are guarded by a lock
 * on typeof(FontEngine). The quantizer's calls must come in a fixed order: AddColor for every
 * pixel, then GetPalette to assign indices, and only then GetPaletteIndex. Also here are an RGB
 * holder and PNG constants (the pie label formatter is in PieLabelFormatter.cs).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Text;

namespace ChartDirector.Internal
{
    //
    // Font engine implemented using GDI+
    //
    internal class WindowsFontEngine : FontEngine
    {
        /// <summary>
        /// GDI+ font this engine wraps; its size is in pixels, because GetFontEngine and CreateFont
        /// always build it with GraphicsUnit.Pixel.
        /// </summary>
        internal Font NativeFont;
        /// <summary>
        /// Mode that GetGlyph uses when a caller passes a mode other than 0, 1, 4 or 5: 1 when set,
        /// otherwise 0.
        /// </summary>
        private bool defaultSmoothing;
        /// <summary>
        /// Left edge of the measured bitmap of the digit 0, passed to every TextBitmap as a
        /// horizontal offset.
        /// </summary>
        private int glyphOffsetX;
        /// <summary>
        /// Keyed by the packed value built in GetGlyph. Only single-character glyphs are stored,
        /// and the cache is guarded by lock(this).
        /// </summary>
        private Dictionary<int, ImageBuffer> glyphCache = new Dictionary<int, ImageBuffer>();

        /// <summary>
        /// Private, so instances come only from GetFontEngine. Each metric scales the family's
        /// design units to the pixel size: a cell descent of 434 in a 2048-unit em at 16 pixels
        /// gives 3.39, which rounds up to 4.
        /// </summary>
        private WindowsFontEngine(Font font)
        {
            NativeFont = font;
            System.Drawing.FontFamily family = font.FontFamily;
            Bold = font.Bold;
            Italic = font.Italic;
            Name = family.GetName(1033);
            Size = font.Size;
            Ascent = (int)ChartMath.g((double)(family.GetCellAscent(font.Style) * font.Size / family.GetEmHeight(font.Style)));
            Descent = (int)Math.Ceiling((double)(family.GetCellDescent(font.Style) * font.Size / family.GetEmHeight(font.Style)));
            LineSpacing = (int)Math.Ceiling((double)(family.GetLineSpacing(font.Style) * font.Size / family.GetEmHeight(font.Style)));
            glyphOffsetX = (int)TextMeasurer.MeasureTextBitmap(font, "0", TextRenderingHint.ClearTypeGridFit).Left;
            // Size is in pixels, so it is converted to points at 96 per inch. A 20-pixel font is
            // 15 points and is smoothed by default; a bold font needs only about 10.7 pixels (8
            // points).
            double pointSize = font.Size * 72.0 / 96;
            defaultSmoothing = (pointSize >= 15) || (font.Bold && (pointSize >= 8));
        }

        /// <summary>
        /// Returns the cached bitmap for a single character or renders a new TextBitmap. The lookup
        /// and the insert both run under lock(this), so concurrent callers of one engine never race
        /// on glyphCache.
        /// </summary>
        internal override ImageBuffer GetGlyph(string text, int mode)
        {
            lock (this)
            {
                // Any other mode falls back to the size-based default, so it shares that default's
                // cache entry.
                if ((mode != 0) && (mode != 1) && (mode != 4) && (mode != 5))
                {
                    mode = (defaultSmoothing) ? 1 : 0;
                }

                // Multi-character text keeps key -1, which is never stored, so its bitmap is
                // rendered again on every call.
                int key = -1;
                if (text.Length == 1)
                {
                    // Packs the UTF-16 code into bits 0 to 15, the hinting and subpixel flags into
                    // bits 18 and 19, and the mode from bit 24 up, so changing either static flag
                    // selects different entries. Example: 'A' (65), mode 1, hinting off, subpixel
                    // on gives 65 | 2<<18 | 1<<24 = 17301569.
                    key = ((text[0] & 65535) | (mode << 24)) | (((FontEngine.UseHinting ? 1 : 0) + (FontEngine.UseSubpixelRendering ? 2 : 0)) << 18);
                }

                ImageBuffer glyph = ChartMath.a(glyphCache, key, null as ImageBuffer);
                if (glyph != null)
                {
                    return glyph;
                }
                else
                {
                    glyph = new TextBitmap(this, text, glyphOffsetX, Ascent, LineSpacing, mode);
                    if (key != -1)
                    {
                        glyphCache[key] = glyph;
                    }

                    return glyph;
                }
            }
        }

        /// <summary>
        /// Engines keyed by name, index, style and size as built in GetFontEngine. All threads
        /// share it under lock(typeof(FontEngine)), and it is filled only when no log is requested.
        /// </summary>
        private static Dictionary<string, FontEngine> engineCache = new Dictionary<string, FontEngine>();
        internal static string GetEngineName()
        {
            return "Windows font engine";
        }
        /// <summary>
        /// Sums the lengths of the pixel arrays of every cached glyph across all cached engines, so
        /// the result measures cached pixel data rather than the number of glyphs. Every value in
        /// engineCache is cast to WindowsFontEngine.
        /// </summary>
        internal static int GetCachedGlyphCount()
        {
            lock (typeof(FontEngine))
            {
                int total = 0;
                foreach (Object engine in engineCache.Values)
                {
                    lock (engine)
                    {
                        foreach (ImageBuffer glyph in ((WindowsFontEngine)engine).glyphCache.Values)
                        {
                            if (glyph.Pixels != null)
                            {
                                total += glyph.Pixels.Length;
                            }
                        }
                    }
                }
                return total;
            }
        }

        /// <summary>
        /// Counts cached engines plus font file entries. The file entries include the failure
        /// timestamps of files that did not open, not just loaded collections.
        /// </summary>
        internal static int GetFontCount()
        {
            lock (typeof(FontEngine))
            {
                return engineCache.Count + fontFileCache.Count;
            }
        }

        /// <summary>
        /// Adds one file to the collection, then registers every family the collection holds with
        /// FontMapper, using the first available style in the order regular (0), bold (1), italic
        /// (2), bold italic (3). Any exception, such as a missing file, is logged when a log is
        /// given and becomes false, which lets the folder search in GetFontEngine move on.
        /// </summary>
        private static bool TryAddFontFile(PrivateFontCollection collection, String path, StringBuilder log)
        {
            try
            {
                collection.AddFontFile(path);
                if (log != null)
                {
                    log.Append("\nSuccessfully opened " + path + ".");
                }

                for (int index = 0; index < collection.Families.Length; index++)
                {
                    FontFamily family = collection.Families[index];
                    // Stays 0 when the family offers none of the four styles.
                    int style = 0;
                    if (family.IsStyleAvailable(FontStyle.Regular))
                    {
                        style = 0;
                    }
                    else if (family.IsStyleAvailable(FontStyle.Bold))
                    {
                        style = 1;
                    }
                    else if (family.IsStyleAvailable(FontStyle.Italic))
                    {
                        style = 2;
                    }
                    else if (family.IsStyleAvailable(FontStyle.Bold | FontStyle.Italic))
                    {
                        style = 3;
                    }

                    FontMapper.AddFontEntry(path, index, family.GetName(1033), style);
                }

                return true;
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.Append("\nTrying to open " + path + " - " + ChartMath.a(ex));
                }

                return false;
            }
        }

        private static void AddPlatformFont(PrivateFontCollection collection, String fontName, int fontIndex, StringBuilder log)
        {
        }

        /// <summary>
        /// Converts the size from points to pixels at 96 per inch, so 12 points becomes 16 pixels.
        /// </summary>
        private static System.Drawing.Font CreateFont(PrivateFontCollection collection, int index, int style, float size)
        {
            size = size * 96 / 72;
            // An index past the end selects the last family instead of throwing: index 3 with two
            // families uses the second.
            FontFamily family = index >= collection.Families.Length ? collection.Families[collection.Families.Length - 1] : collection.Families[index];
            // A missing style falls back to the first style the family offers, in the order
            // regular, bold, italic, bold italic. If none of these exists, the constructor without
            // a style is used.
            if (family.IsStyleAvailable((FontStyle)style))
            {
                return new System.Drawing.Font(family, size, (FontStyle)style, GraphicsUnit.Pixel);
            }
            else if (family.IsStyleAvailable(FontStyle.Regular))
            {
                return new System.Drawing.Font(family, size, FontStyle.Regular, GraphicsUnit.Pixel);
            }
            else if (family.IsStyleAvailable(FontStyle.Bold))
            {
                return new System.Drawing.Font(family, size, FontStyle.Bold, GraphicsUnit.Pixel);
            }
            else if (family.IsStyleAvailable(FontStyle.Italic))
            {
                return new System.Drawing.Font(family, size, FontStyle.Italic, GraphicsUnit.Pixel);
            }
            else if (family.IsStyleAvailable(FontStyle.Bold | FontStyle.Italic))
            {
                return new System.Drawing.Font(family, size, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel);
            }
            else
            {
                return new System.Drawing.Font(family, size, GraphicsUnit.Pixel);
            }
        }

        /// <summary>
        /// Maps a font file name either to the PrivateFontCollection opened from it or, after a
        /// failed attempt, to the DateTime of that failure.
        /// </summary>
        private static Dictionary<String, Object> fontFileCache = new Dictionary<string, object>();
        /// <summary>
        /// Returns an engine for a family name or font file at a point size. Passing a log turns
        /// the call into a diagnostic run: cached engines are neither read nor written and each
        /// step is appended to the log, but the file cache is still updated.
        /// </summary>
        internal static FontEngine GetFontEngine(String fontName, int fontIndex, double size, StringBuilder log)
        {
            // A negative index is treated as 0, which the next step then replaces with spec.Size.
            if (fontIndex < 0)
            {
                fontIndex = 0;
            }

            lock (typeof(FontEngine))
            {
                FontSpec spec = FontEngine.ResolveFontAlias(fontName, fontIndex, 0, log);
                if (fontIndex == 0)
                {
                    fontIndex = spec.Size;
                }

                // Example key: family Arial, index 1, style 1 and size 10 give "Arial:1:1:10". The
                // size uses the current culture's number format, so 10.5 may appear with a comma.
                String key = spec.FontName + ":" + fontIndex.ToString() + ":" + spec.Style.ToString() + ":" + size.ToString();
                if (log == null)
                {
                    FontEngine engine = ChartMath.a(engineCache, key, null as FontEngine);
                    if (engine != null)
                    {
                        return engine;
                    }
                }

                bool isFontFile = false;
                // A name counts as a file only when it is longer than four characters, has a dot
                // fourth from the end and has one of the listed extensions, compared
                // case-insensitively. "Foo.TTF" qualifies; ".ttf" alone does not. Names such as
                // arialbd.ttf were already mapped to a family by ResolveFontAlias and never reach
                // the file path.
                if ((spec.FontName.Length > 4) && (spec.FontName[spec.FontName.Length - 4] == '.'))
                {
                    String extension = spec.FontName.Substring(spec.FontName.Length - 3, 3).ToLower();
                    isFontFile = extension.Equals("ttf") || extension.Equals("ttc") || extension.Equals("fon") || extension.Equals("fnt") || extension.Equals("fot") || extension.Equals("otf") || extension.Equals("pfb") || extension.Equals("pfm");
                }

                // Without a log, a file that was already opened reuses its collection to build a
                // new engine at this index, style and size.
                if (isFontFile && (log == null))
                {
                    Object cached = ChartMath.a(fontFileCache, spec.FontName, null as Object);
                    if (cached != null)
                    {
                        if (cached is PrivateFontCollection)
                        {
                            FontEngine engine = new WindowsFontEngine(CreateFont(cached as PrivateFontCollection, fontIndex, spec.Style, (float)size));
                            engineCache[key] = engine;
                            return engine;
                        }
                        else
                        {
                            // A cached failure time stops the file from being reopened for 30
                            // seconds. After that isFontFile is true again and the search is
                            // retried. Because of Math.Abs, a clock that moved backwards by more
                            // than 30 seconds also allows a retry.
                            isFontFile = Math.Abs((System.DateTime.Now - (System.DateTime)cached).TotalSeconds) > 30;
                        }
                    }
                }

                if (isFontFile)
                {
                    if (log != null)
                    {
                        log.Append("\nFont " + spec.FontName + " looks like a font file name - search and open it.");
                    }

                    PrivateFontCollection collection = new PrivateFontCollection();
                    // Stays false when IsPathRooted throws on an invalid name, so the search
                    // folders are skipped and only the direct attempt below is made.
                    bool isRelative = false;
                    try
                    {
                        isRelative = !System.IO.Path.IsPathRooted(spec.FontName);
                    }
                    catch (Exception ex)
                    {
                        if (log != null)
                        {
                            log.Append("\nFile name " + spec.FontName + " appears to be invalid - " + ChartMath.a(ex));
                        }
                    }

                    if (isRelative)
                    {
                        // Folders are tried in SearchPaths order, and the first file that opens
                        // ends the loop. A folder whose combination with the name throws is logged
                        // and skipped.
                        for (int pathIndex = 0; pathIndex < FontEngine.SearchPaths.Count; pathIndex++)
                        {
                            String path = null;
                            try
                            {
                                path = System.IO.Path.Combine(FontEngine.SearchPaths[pathIndex], spec.FontName);
                            }
                            catch (Exception ex)
                            {
                                if (log != null)
                                {
                                    log.Append("\nCannot combine " + spec.FontName + " with search path " + FontEngine.SearchPaths[pathIndex] + " - " + ChartMath.a(ex));
                                }
                            }

                            if ((path != null) && TryAddFontFile(collection, path, log))
                            {
                                break;
                            }
                        }
                    }

                    // Reached when no search folder succeeded or the name is rooted.
                    // AddPlatformFont is tried with any exception ignored, then the name is passed
                    // to AddFontFile exactly as given.
                    if (collection.Families.Length == 0) {
                        try
                        {
                            AddPlatformFont(collection, spec.FontName, fontIndex, log);
                        }
                        catch (Exception) {
                        }

                        if (collection.Families.Length == 0) {
                            TryAddFontFile(collection, spec.FontName, log);
                        }
                    }

                    // A failure records the current time so that calls in the next 30 seconds skip
                    // the file. Control then falls through to open the name as a family.
                    if (collection.Families.Length == 0)
                    {
                        fontFileCache[spec.FontName] = System.DateTime.Now;
                    }
                    else
                    {
                        // The collection is cached even in a diagnostic run, while the engine is
                        // cached only when there is no log.
                        System.Drawing.Font font = CreateFont(collection, fontIndex, spec.Style, (float)size);
                        fontFileCache[spec.FontName] = collection;
                        FontEngine engine = new WindowsFontEngine(font);
                        if (log == null)
                        {
                            engineCache[key] = engine;
                        }

                        return engine;
                    }
                }

                // Reached for plain family names and for files that failed or are still in their
                // retry wait. The size is converted from points to pixels as in CreateFont, and in
                // a diagnostic run the log shows the resulting Font, including the family GDI+
                // actually used.
                WindowsFontEngine result = new WindowsFontEngine(new System.Drawing.Font(spec.FontName, (float)ChartMath.g(size * 96 / 72), (FontStyle)spec.Style, GraphicsUnit.Pixel));
                if (log != null)
                {
                    log.Append("\nFont " + spec.FontName + " successfully opened as " + result.NativeFont);
                }
                else
                {
                    engineCache[key] = result;
                }

                return result;
            }
        }
    }

    //
    // Font engine base class
    //
    internal abstract class FontEngine
    {
        /// <summary>
        /// Global rendering switches. GetGlyph folds both into its cache key, so toggling them
        /// never returns a glyph rendered under the other setting.
        /// </summary>
        internal static bool UseSubpixelRendering = true;
        internal static bool UseHinting = false;
        internal String Name;
        internal double Size;
        internal bool Bold;
        internal bool Italic;
        internal int Ascent;
        internal int Descent;
        internal int LineSpacing;
        /// <summary>
        /// Filled once by the static constructor in this order: FONTPATH entries, systemroot fonts,
        /// fonts beside the System folder's parent, windir fonts, and a fonts folder in the
        /// application base directory. GetFontEngine searches it in that order.
        /// </summary>
        protected internal static List<String> SearchPaths = new List<String>();

        internal abstract ImageBuffer GetGlyph(String text, int mode);
        /// <summary>
        /// Each source sits in its own try block, so failing to read one variable or folder leaves
        /// the others in place and the type still initializes.
        /// </summary>
        static FontEngine()
        {
            try
            {
                String fontPath = System.Environment.GetEnvironmentVariable("FONTPATH");
                if (fontPath != null)
                {
                    ArrayUtil.StringSplitter tokenizer = new ArrayUtil.StringSplitter(fontPath);
                    String entry;
                    // Splits FONTPATH on the platform path separator and trims each entry.
                    while ((entry = tokenizer.Next(System.IO.Path.PathSeparator)) != null)
                    {
                        SearchPaths.Add(entry.Trim());
                    }
                }
            }
            catch (Exception)
            {
            }

            String systemFonts = null;
            String systemRootFonts;
            try
            {
                systemRootFonts = System.Environment.GetEnvironmentVariable("systemroot");
                if (systemRootFonts != null)
                {
                    systemRootFonts = System.IO.Path.Combine(systemRootFonts.Trim(), "fonts");
                    SearchPaths.Add(systemRootFonts);
                }
            }
            catch (Exception)
            {
                systemRootFonts = null;
            }

            try
            {
                systemFonts = System.IO.Path.GetDirectoryName(System.Environment.GetFolderPath(Environment.SpecialFolder.System));
                if (systemFonts != null)
                {
                    systemFonts = System.IO.Path.Combine(systemFonts.Trim(), "fonts");
                    // A folder is skipped when it matches an earlier one case-insensitively. The
                    // windir check below compares against both earlier folders.
                    if ((systemRootFonts == null) || (systemRootFonts.ToLower() != systemFonts.ToLower()))
                    {
                        SearchPaths.Add(systemFonts);
                    }
                }
            }
            catch (Exception)
            {
                systemFonts = null;
            }

            try
            {
                String windirFonts = System.Environment.GetEnvironmentVariable("windir");
                if (windirFonts != null)
                {
                    windirFonts = System.IO.Path.Combine(windirFonts.Trim(), "fonts");
                    if ((systemRootFonts == null) || (windirFonts.ToLower() != systemRootFonts.ToLower()))
                    {
                        if ((systemFonts == null) || (windirFonts.ToLower() != systemFonts.ToLower()))
                        {
                            SearchPaths.Add(windirFonts);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                String baseDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
                if (baseDirectory != null)
                {
                    // GetDirectoryName removes the trailing separator that BaseDirectory usually
                    // ends with, so a base of app/bin/ gives app/bin/fonts rather than a folder in
                    // its parent.
                    SearchPaths.Add(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(baseDirectory), "fonts"));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Maps twelve well-known Arial, Times New Roman and Courier New file names, matched
        /// case-insensitively, to their family name with style argument 0 regular, 1 bold, 2 italic
        /// or 3 bold italic. These names are therefore opened by family and never searched as
        /// files. Any other name keeps the FontSpec as constructed.
        /// </summary>
        internal static FontSpec ResolveFontAlias(String fontName, int fontIndex, int style, StringBuilder log)
        {
            FontSpec spec = new FontSpec(fontName, fontIndex, style);
            String lowerName = spec.FontName.ToLower();
            if (lowerName.Equals("arial.ttf"))
            {
                spec.ApplyStyle("Arial", 0);
            }
            else if (lowerName.Equals("arialbd.ttf"))
            {
                spec.ApplyStyle("Arial", 1);
            }
            else if (lowerName.Equals("ariali.ttf"))
            {
                spec.ApplyStyle("Arial", 2);
            }
            else if (lowerName.Equals("arialbi.ttf"))
            {
                spec.ApplyStyle("Arial", 3);
            }
            else if (lowerName.Equals("timesbi.ttf"))
            {
                spec.ApplyStyle("Times New Roman", 3);
            }
            else if (lowerName.Equals("timesbd.ttf"))
            {
                spec.ApplyStyle("Times New Roman", 1);
            }
            else if (lowerName.Equals("timesi.ttf"))
            {
                spec.ApplyStyle("Times New Roman", 2);
            }
            else if (lowerName.Equals("times.ttf"))
            {
                spec.ApplyStyle("Times New Roman", 0);
            }
            else if (lowerName.Equals("courbi.ttf"))
            {
                spec.ApplyStyle("Courier New", 3);
            }
            else if (lowerName.Equals("courbd.ttf"))
            {
                spec.ApplyStyle("Courier New", 1);
            }
            else if (lowerName.Equals("couri.ttf"))
            {
                spec.ApplyStyle("Courier New", 2);
            }
            else if (lowerName.Equals("cour.ttf"))
            {
                spec.ApplyStyle("Courier New", 0);
            }

            // String != compares values, so a name that was not mapped writes nothing to the log.
            if ((log != null) && (fontName != spec.FontName))
            {
                log.Append("\nFont " + fontName + " is mapped to " + spec.ToString() + ".");
            }

            return spec;
        }
    }

    //
    // A node in the color tree
    //
    internal class ColorOctreeNode
    {
        internal int RedSum; // Sum of red values in the pixels, used to calculate average red
        internal int GreenSum; // Sum of green values in the pixels, used to calculate average green
        internal int BlueSum; // Sum of blue values in the pixels, used to calculate average blue
        internal int Count; // Count of pixels in the node
        internal ColorOctreeNode[] Children; // Child nodes - nulls for leaf node
        internal ColorOctreeNode Next; // Next node of same height, null if none
        internal int PaletteIndex; // Color index - set after the palette is built

        // Constructor - child slots are created unless the node is a leaf
        internal ColorOctreeNode(bool isLeaf)
        {
            if (!isLeaf)
            {
                Children = new ColorOctreeNode[8];
            }
        }

        // Get the color value for quantized color
        internal int GetAverageColor()
        {
            // Rounds each mean to the nearest value by adding half the count first: red sums
            // 10+11+13=34 over 3 pixels give (34+1)/3 = 11. Count must be positive. That holds for
            // every leaf, because AddColor counts a pixel in each leaf it creates and
            // MergeChildren adds child counts.
            int red = (int)((RedSum + Count / 2) / Count & 255);
            int green = (int)((GreenSum + Count / 2) / Count & 255);
            int blue = (int)((BlueSum + Count / 2) / Count & 255);
            return (red << 16) | (green << 8) | blue;
        }

        // Collapse children nodes (if any) onto this node, returns number of nodes collapsed
        internal int MergeChildren()
        {
            // Sums only one level down, so the children must already be leaves. OctreeQuantizer
            // keeps this true by merging only at the deepest level that still has non-leaf nodes.
            int merged = 0;
            for (int index = 0; index < 8; ++index)
            {
                ColorOctreeNode child = Children[index];
                if (child != null)
                {
                    ++merged;
                    RedSum += child.RedSum;
                    GreenSum += child.GreenSum;
                    BlueSum += child.BlueSum;
                    Count += child.Count;
                }
            }

            Children = null;
            // Setting Children to null made this node a leaf. The caller lowers the leaf count by
            // the return value: merging three leaves into this one node replaces three palette
            // colors with one, so 2 is returned.
            return merged - 1;
        }
    }

    //
    // Color quantization by a 3-level tree (with up to 8 children at each non-leaf node).
    //
    internal class OctreeQuantizer : Surface.IPalette
    {
        /// <summary>
        /// Number of current leaves; each leaf becomes one palette entry.
        /// </summary>
        private int colorCount;
        /// <summary>
        /// Head of a singly linked list, through Next, of the non-leaf nodes at each level 0 to 7.
        /// New nodes are pushed at the head, so reduction merges the most recently created node of
        /// the deepest level first.
        /// </summary>
        private ColorOctreeNode[] levelNodes = new ColorOctreeNode[8];
        /// <summary>
        /// Deepest level that can still hold non-leaf nodes; nodes created below it are leaves. It
        /// starts at 7, so leaves start at level 8, one per distinct 24-bit color, and it only ever
        /// decreases.
        /// </summary>
        private int reduceLevel = 7;
        private int maxColors;
        private int[] palette;
        private int reservedColors;
        /// <summary>
        /// Remembers the previous AddColor so that runs of one color skip the tree walk. The
        /// initial -1 cannot match a 24-bit color.
        /// </summary>
        private int lastColor = -1;
        private ColorOctreeNode lastNode;
        /// <summary>
        /// Same idea for GetPaletteIndex: a repeated color returns the stored index without walking
        /// the tree.
        /// </summary>
        private int lastLookupColor = -1;
        private int lastLookupIndex;
        /// <summary>
        /// Smallest squared distance found so far by FindNearest; it is reset before each search.
        /// </summary>
        private int bestDistance;

        // Constructor. Maximum 256 colors, which counts the existing transparent color if any.
        internal OctreeQuantizer(int maximumColors, int reserved)
        {
            // A maximumColors above 256 is clamped. The reserved count is kept apart from the leaf
            // count and offsets the palette indices.
            maxColors = System.Math.Min(maximumColors, 256);
            reservedColors = reserved;
            // Creates the root at level 0 and pushes it on levelNodes[0], where AddColor and
            // GetPaletteIndex start their walks.
            CreateNode(0);
        }

        // Create a node at given level as a leaf node
        private ColorOctreeNode CreateNode(int level)
        {
            // With reduceLevel at 7, nodes at level 8 are leaves. Once reduction lowers it, new
            // nodes at shallower levels become leaves straight away and count toward colorCount.
            bool isLeaf = (level > reduceLevel);
            ColorOctreeNode node = new ColorOctreeNode(isLeaf);
            if (isLeaf)
            {
                ++colorCount;
            }
            else
            {
                node.Next = levelNodes[level];
                levelNodes[level] = node;
            }

            return node;
        }

        // Add the specified R, G, B color to the color statistics.
        internal void AddColor(int color)
        {
            // Same color as the last call. The node is still a leaf, because lastNode is cleared
            // whenever a reduction happens.
            if ((color == lastColor) && (lastNode != null))
            {
                lastNode.RedSum += (color >> 16) & 255;
                lastNode.GreenSum += (color >> 8) & 255;
                lastNode.BlueSum += color & 255;
                ++lastNode.Count;
            }
            else
            {
                int level = 0;
                ColorOctreeNode node = levelNodes[0];
                ColorOctreeNode[] children;
                while ((children = node.Children) != null)
                {
                    // Picks bit (7 - level) of each channel and packs them as red<<2 | green<<1 |
                    // blue. Example: 0xFF8000 at level 0 has red bit 1, green bit 1 and blue bit
                    // 0, giving slot 6.
                    int slot = ((color >> (7 - level)) & 65793);
                    slot |= (slot >> 7);
                    slot |= (slot >> 14);
                    slot &= 7;
                    ColorOctreeNode child = children[slot];
                    if (child == null)
                    {
                        child = CreateNode(level + 1);
                        children[slot] = child;
                    }

                    node = child;
                    ++level;
                }

                node.RedSum += (color >> 16) & 255;
                node.GreenSum += (color >> 8) & 255;
                node.BlueSum += color & 255;
                ++node.Count;
                // Too many leaves: non-leaf nodes of the deepest remaining level are merged one at
                // a time, newest first, until the count fits. Each merged node is removed from its
                // level list.
                if (colorCount > maxColors)
                {
                    while (levelNodes[reduceLevel] == null)
                    {
                        --reduceLevel;
                    }

                    ColorOctreeNode reduced = levelNodes[reduceLevel];
                    colorCount -= reduced.MergeChildren();
                    levelNodes[reduceLevel] = reduced.Next;
                    while (colorCount > maxColors)
                    {
                        while (levelNodes[reduceLevel] == null)
                        {
                            --reduceLevel;
                        }
                        reduced = levelNodes[reduceLevel];
                        colorCount -= reduced.MergeChildren();
                        levelNodes[reduceLevel] = reduced.Next;
                    }

                    // The node just updated may have been merged away, so the fast path stays off
                    // until the next full walk.
                    lastNode = null;
                }
                else
                {
                    lastColor = color;
                    lastNode = node;
                }
            }
        }

        // Get the color index for the specified color.
        public int GetPaletteIndex(int color)
        {
            // GetPalette must have run first, because PaletteIndex is only set there; before that
            // every leaf reports 0.
            if (color == lastLookupColor)
            {
                return this.lastLookupIndex;
            }
            else
            {
                int level = 0;
                ColorOctreeNode node = levelNodes[0];
                ColorOctreeNode[] children;
                while ((children = node.Children) != null)
                {
                    // Same slot selection as in AddColor.
                    int slot = ((color >> (7 - level)) & 65793);
                    slot |= (slot >> 7);
                    slot |= (slot >> 14);
                    slot &= 7;
                    ColorOctreeNode child = children[slot];
                    // No branch exists for this color. The nearest leaf is searched only within
                    // the subtree of the deepest node that matched, so the result need not be the
                    // closest color in the whole palette.
                    if (child == null)
                    {
                        // 262144 exceeds the largest possible squared distance, 3 × 255² = 195075,
                        // so the first leaf examined always becomes the best.
                        bestDistance = 262144;
                        node = FindNearest(node, (color >> 16) & 255, (color >> 8) & 255, color & 255, node);
                        break;
                    }

                    node = child;
                    ++level;
                }

                lastLookupColor = color;
                this.lastLookupIndex = node.PaletteIndex;
                return lastLookupIndex;
            }
        }

        // Get the color index for the specified color.
        public int GetPaletteIndexRgb(int red, int green, int blue)
        {
            // Components are expected in 0 to 255; larger values spill into the neighbouring bytes
            // of the packed color.
            return GetPaletteIndex((red << 16) | (green << 8) | blue);
        }

        // Find nearest color node to the specified (R, G, B) value, by recursive search.
        private ColorOctreeNode FindNearest(ColorOctreeNode node, int red, int green, int blue, ColorOctreeNode best)
        {
            // Depth-first over the children in slot order. On an equal distance the earlier leaf
            // wins, since only a strictly smaller distance replaces it. Example: target
            // (100,100,100) against leaf averages (90,100,100) and (100,110,105) gives distances
            // 100 and 125, so the first leaf is kept.
            for (int index = 0; index < 8; ++index)
            {
                ColorOctreeNode child = node.Children[index];
                if (child != null)
                {
                    if (child.Children != null)
                    {
                        best = FindNearest(child, red, green, blue, best);
                    }
                    else
                    {
                        int average = child.GetAverageColor();
                        int redDiff = (red - (average >> 16));
                        int greenDiff = (green - ((average >> 8) & 255));
                        int blueDiff = (blue - (average & 255));
                        int distance = (redDiff * redDiff) + (greenDiff * greenDiff) + (blueDiff * blueDiff);
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            best = child;
                        }
                    }
                }
            }

            return best;
        }

        // Get the quantized colors in an array of 256 colors, starting after the reserved colors.
        public int[] GetPalette()
        {
            // Built once, on the first call. Colors added afterwards are reflected neither in the
            // returned array nor in the leaf indices.
            if (palette == null)
            {
                palette = new int[256];
                // Indices start at reservedColors. With one reserved color the leaves fill entry 1
                // onward and entry 0 stays 0 for the caller to set.
                AssignIndices(levelNodes[0], reservedColors);
            }

            return palette;
        }

        // Get the total number of colors in the quantized image, including the transparent color (if any).
        public int GetPaletteSize()
        {
            // Reserved entries plus one per leaf, which equals the number of entries AssignIndices
            // fills.
            return reservedColors + colorCount;
        }

        // Set colors starting from given index by recursive search.
        private int AssignIndices(ColorOctreeNode node, int index)
        {
            // Visits leaves depth-first in slot order and returns the next free index, which the
            // loop passes on from one sibling to the next.
            if (node.Children == null)
            {
                palette[index] = node.GetAverageColor();
                node.PaletteIndex = index;
                ++index;
            }
            else
            {
                for (int slot = 0; slot < 8; ++slot)
                {
                    ColorOctreeNode child = node.Children[slot];
                    if (child != null)
                    {
                        index = AssignIndices(child, index);
                    }
                }
            }

            return index;
        }
    }

    /// <summary>
    /// Holds three integer components with no range checks.
    /// </summary>
    internal class RgbColor
    {
        internal int Red;
        internal int Green;
        internal int Blue;
        internal RgbColor(int red, int green, int blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }
    }

    //
    // Constants and tables used for encoding and decoding PNG images
    //
    internal class FontTableConstants
    {
        internal const int TableTag01 = 0x49484452;
        internal const int TableTag02 = 0x49444154;
        internal const int TableTag03 = 0x49454E44;
        internal const int TableTag04 = 0x504C5445;
        internal const int TableTag05 = 0x624B4744;
        internal const int TableTag06 = 0x6348524D;
        internal const int TableTag07 = 0x67414D41;
        internal const int TableTag08 = 0x68495354;
        internal const int TableTag09 = 0x69434350;
        internal const int TableTag10 = 0x69545874;
        internal const int TableTag11 = 0x6F464673;
        internal const int TableTag12 = 0x7043414C;
        internal const int TableTag13 = 0x7343414C;
        internal const int TableTag14 = 0x70485973;
        internal const int TableTag15 = 0x73424954;
        internal const int TableTag16 = 0x73504C54;
        internal const int TableTag17 = 0x73524742;
        internal const int TableTag18 = 0x74455874;
        internal const int TableTag19 = 0x74494D45;
        internal const int TableTag20 = 0x74524E53;
        internal const int TableTag21 = 0x7A545874;
        /// <summary>
        /// Several Flag constants share values (0, 2 and 4 each appear more than once), so they
        /// cannot be told apart by value.
        /// </summary>
        internal const int Flag01 = 1;
        internal const int Flag02 = 2;
        internal const int Flag03 = 4;
        internal const int Flag04 = 0;
        internal const int Flag05 = 3;
        internal const int Flag06 = 2;
        internal const int Flag07 = 6;
        internal const int Flag08 = 4;
        internal const int Flag09 = 0;
        internal const int Flag10 = 0;
        internal const int Flag11 = 0;
        internal const int Flag12 = 1;
        /// <summary>
        /// BitMaskLow and BitMaskHigh have seven entries while the BitWeights arrays have eight, so
        /// an index valid for one pair is not always valid for the other.
        /// </summary>
        internal static readonly int[] BitMaskLow = new int[] { 0, 4, 0, 2, 0, 1, 0 };
        internal static readonly int[] BitMaskHigh = new int[] { 0, 0, 4, 0, 2, 0, 1 };
        internal static readonly int[] BitWeights = new int[] { 8, 8, 4, 4, 2, 2, 1, 1 };
        internal static readonly int[] BitWeightsAlt = new int[] { 8, 8, 8, 4, 4, 2, 2, 1 };
        internal const int Flag13 = 0;
        internal const int Flag14 = 1;
        internal const int Flag15 = 2;
        internal const int Flag16 = 3;
        internal const int Flag17 = 4;
    }
}
