using System;
using System.Collections.Generic;
using System.IO;

namespace ChartDirector.Internal
{
    internal class FontMapper
    {
        //
        // The font file mapping table - maps a font style to an underlying file name. Strings are
        // encoded in the form: "fileName:index". For example "arial.ttf:0"
        //
        private static Dictionary<string, string> fontFileCache;

        //
        // True if we have scanned the font directory for fonts, false if we have not.
        //
        private static bool scanned;

        /// <summary>
        /// Generate a report of the current font file cache.
        /// </summary>
        /// <returns>The report as a string</returns>
        internal static string BuildReport()
        {
            StringWriter stringWriter = new StringWriter();

            //
            // Report header
            //
            stringWriter.WriteLine("=========== Font Mapper Report ============");
            stringWriter.WriteLine("*** Report date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            stringWriter.WriteLine("*** Detected system font path ==> " + Path.Combine(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.System)), "fonts"));

            int count = 0;
            lock (typeof(FontMapper))
            {
                //
                // Whether scanned.
                //
                stringWriter.WriteLine("*** Has " + (((scanned) ? "" : "not ")) + "scanned system font path.");

                stringWriter.WriteLine("*** Format ==> FontName, FileName");

                //
                // The entries
                //
                count = fontFileCache.Count;
                foreach (string key in fontFileCache.Keys)
                {
                    stringWriter.WriteLine((key + ", " + fontFileCache[key]));
                }
            }

            //
            // Report footer
            //
            stringWriter.WriteLine("*** Total: " + count.ToString() + " entries");
            stringWriter.WriteLine("========= PDF Font File Cache Report End ==========");
            return stringWriter.ToString();
        }

        /// <summary>
        /// Clear the file cache
        /// </summary>
        internal static void ClearCache()
        {
            lock (typeof(FontMapper))
            {
                fontFileCache.Clear();
            }
        }

        static FontMapper()
        {
            fontFileCache = new Dictionary<string, string>();
            scanned = false;

            AddFontEntry("arial.ttf", 0, "Arial", 0);
            AddFontEntry("arialbd.ttf", 0, "Arial", 1);
            AddFontEntry("ariali.ttf", 0, "Arial", 2);
            AddFontEntry("arialbi.ttf", 0, "Arial", 3);
            AddFontEntry("times.ttf", 0, "Times New Roman", 0);
            AddFontEntry("timesbd.ttf", 0, "Times New Roman", 1);
            AddFontEntry("timesi.ttf", 0, "Times New Roman", 2);
            AddFontEntry("timesbi.ttf", 0, "Times New Roman", 3);
            AddFontEntry("cour.ttf", 0, "Courier New", 0);
            AddFontEntry("courbd.ttf", 0, "Courier New", 1);
            AddFontEntry("couri.ttf", 0, "Courier New", 2);
            AddFontEntry("courbi.ttf", 0, "Courier New", 3);
            AddFontEntry("verdana.ttf", 0, "Verdana", 0);
            AddFontEntry("verdanab.ttf", 0, "Verdana", 1);
            AddFontEntry("verdanai.ttf", 0, "Verdana", 2);
            AddFontEntry("verdanaz.ttf", 0, "Verdana", 3);
        }

        #region Map Font Functions

        /// <summary>
        /// Associates a font with a font file.
        /// </summary>
        /// <param name="fileName">The file that defines the font style.</param>
        /// <param name="index">The index of the font style in the file if the file contains multiple styles.</param>
        /// <param name="mappedName">The font name to use for the specified font file.</param>
        /// <param name="mappedStyle">The font style to use for the specified font file.</param>
        internal static void AddFontEntry(string fileName, int index, string mappedName, int mappedStyle)
        {
            //
            // Fix argument values
            //
            if (null != fileName)
                fileName = fileName.Trim();
            if (null != mappedName)
                mappedName = mappedName.ToLower().Trim();

            //
            // mappedName = "" is meaningless
            //
            if (ChartMath.IsNullOrEmpty(mappedName))
                return;

            lock (typeof(FontMapper))
            {
                if (ChartMath.IsNullOrEmpty(fileName))
                {
                    //
                    // Clear the association
                    //
                    fontFileCache.Remove(mappedName + ":" + mappedStyle.ToString());
                }
                else
                {
                    //
                    // Define the association
                    //
                    fontFileCache[mappedName + ":" + mappedStyle.ToString()] =
                        fileName + ":" + index.ToString();
                }
            }
        }

        /// <summary>
        /// Test whether a font style (name + bold/italic options) matches a cached entry.
        /// </summary>
        /// <param name="fontName">The name of the font.</param>
        /// <param name="fontStyle">
        /// The style of the font.
        /// </param>
        /// <param name="actualName">
        /// The actual name of the file for the style.
        /// </param>
        /// <param name="actualIndex">
        /// The actual index of the style in the file.
        /// </param>
        /// <returns>True if there is an exact match. False otherwise.</returns>
        internal static bool TryGetFontEntry(string fontName, int fontStyle, out string actualName, out int actualIndex)
        {
            actualName = null;
            actualIndex = 0;

            //
            // Fixes argument values.
            //
            if (null != fontName)
                fontName = fontName.ToLower().Trim();

            //
            // "" cannot be found
            //
            if (ChartMath.IsNullOrEmpty(fontName))
                return false;

            lock (typeof(FontMapper))
            {
                //
                // Look for "fontName:fontStyle" in table
                //
                if (!fontFileCache.TryGetValue(fontName + ":" + fontStyle.ToString(), out actualName))
                    return false;
            }

            //
            // We found "fontName:fontStyle" in table. The associated value should be
            // "fileName:index". We parse the value field.
            //
            int separatorPos = actualName.LastIndexOf(':');
            if (separatorPos > 0)
            {
                try
                {
                    actualIndex = int.Parse(actualName.Substring(separatorPos + 1));
                }
                catch (Exception)
                {
                }
                actualName = actualName.Substring(0, separatorPos);
            }
            return true;
        }

        /// <summary>
        /// Similar to "TryLookupFont", but if the font cannot be found in the cache and the system font
        /// directory has not been scanned yet, it scans the directory and tries again.
        /// </summary>
        internal static bool TryLookupFontWithScan(string originalName, int originalStyle, out string actualName, out int actualIndex, out int extraStyle)
        {
            //
            // If found in cache, we are done
            //
            if (TryLookupFont(originalName, originalStyle, out actualName, out actualIndex, out extraStyle))
                return true;

            //
            // If not found in cache, scan the system font directory
            //
            bool rescan = false;
            lock (typeof(FontMapper))
            {
                if (scanned)
                    return false;
                scanned = true;
                rescan = true;
                ScanSystemFontDir();
            }

            //
            // We need to look up again if we are the one who scanned.
            //
            if (!rescan)
                return false;

            return TryLookupFont(originalName, originalStyle, out actualName, out actualIndex, out extraStyle);
        }

        /// <summary>
        /// Translate a font name/style combination to an appropriate file name/index. If the exact style
        /// is not in the cache, it tries the related styles.
        /// </summary>
        /// <param name="originalName">The name of the font.</param>
        /// <param name="originalStyle">
        /// The style of the font.
        /// </param>
        /// <param name="actualName">
        /// The actual name of the file for the style.
        /// </param>
        /// <param name="actualIndex">
        /// The actual index of the style in the file.
        /// </param>
        /// <param name="extraStyle">
        /// The extra font style that must be simulated.
        /// </param>
        /// <returns>True if the font can be mapped. False if the font cannot be mapped.</returns>
        internal static bool TryLookupFont(string originalName, int originalStyle, out string actualName, out int actualIndex, out int extraStyle)
        {
            //
            // Fixes argument values.
            //
            actualName = null;
            actualIndex = 0;
            extraStyle = 0;

            if (null != originalName)
                originalName = originalName.ToLower().Trim();

            //
            // "" cannot be mapped
            //
            if (ChartMath.IsNullOrEmpty(originalName))
                return false;

            //
            // Try the original name and style first
            //
            originalStyle &= 3;
            if (TryGetFontEntry(originalName, originalStyle, out actualName, out actualIndex))
                return true;

            if (0 == originalStyle)
            {
                //
                // All styles exhausted
                //
                return false;
            }
            else if (3 == originalStyle)
            {
                //
                // Try the other styles. Prefer bold than italic.
                //
                extraStyle = 2;
                if (TryGetFontEntry(originalName, 1, out actualName, out actualIndex))
                    return true;

                extraStyle = 1;
                if (TryGetFontEntry(originalName, 2, out actualName, out actualIndex))
                    return true;
            }

            extraStyle = originalStyle;
            return TryGetFontEntry(originalName, 0, out actualName, out actualIndex);
        }

        #endregion

        #region System Font Map

        private class FontFileReader
        {
            private Stream stream;
            private byte[] buffer = new byte[256];
            private char[] chars = new char[256];

            internal FontFileReader(string fileName)
            {
                stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            }

            internal void Close()
            {
                stream.Dispose();
            }

            private void Fill(int i)
            {
                if (i > buffer.Length)
                    buffer = new byte[i + 255 >> 8 << 8];
                if (i != stream.Read(buffer, 0, i))
                    throw new EndOfStreamException();
            }

            internal int ReadUShort()
            {
                Fill(2);
                return buffer[0] << 8 | buffer[1];
            }

            internal int ReadShort()
            {
                int i = ReadUShort();
                if (i <= 32767)
                    return i;
                return i - 65536;
            }

            internal int ReadInt()
            {
                Fill(4);
                return buffer[0] << 24 | buffer[1] << 16 | buffer[2] << 8 | buffer[3];
            }

            internal void Seek(int i)
            {
                stream.Position = i;
            }

            internal int GetPosition()
            {
                return (int)stream.Position;
            }

            internal string ReadAnsiString(int length)
            {
                Fill(length);
                return System.Text.Encoding.GetEncoding(1252).GetString(buffer, 0, length);
            }

            internal string ReadUnicodeString(int length)
            {
                Fill(length);
                int i = length / 2;
                if (i > chars.Length)
                {
                    chars = new char[i + 255 >> 8 << 8];
                }
                for (int j = 0; j < i; j += 1)
                {
                    chars[j] = (char)(buffer[j << 1] << 8 | buffer[j << 1 | 1]);
                }
                return new string(chars, 0, i);
            }
        }

        /// <summary>
        /// Reads the font names in a font file or collection and adds them to the cache.
        /// </summary>
        /// <param name="fileName">The font file.</param>
        private static void AddFontFile(string fileName)
        {
            FontFileReader reader = new FontFileReader(fileName);
            try
            {
                int[] offsets = new int[1];
                if (reader.ReadInt() == ToTag("ttcf"))
                {
                    //
                    // Font collection - read the offsets of the fonts
                    //
                    reader.ReadInt();
                    offsets = new int[reader.ReadInt()];
                    for (int i = 0; i < offsets.Length; i++)
                    {
                        offsets[i] = reader.ReadInt();
                    }
                }

                for (int i = 0; i < offsets.Length; i++)
                {
                    int style = 0;
                    string fontName = ReadFontName(reader, offsets[i], out style);
                    if (!ChartMath.IsNullOrEmpty(fontName))
                    {
                        AddFontEntry(fileName, i, fontName, style);
                    }
                }
            }
            finally
            {
                reader.Close();
            }
        }

        private static int ToTag(string tag)
        {
            return (tag[0] << 24)
                   | (tag[1] << 16)
                   | (tag[2] << 8)
                   | (tag[3]);
        }

        private static string ReadFontName(FontFileReader reader, int fontOffset, out int style)
        {
            reader.Seek(fontOffset);
            style = 0;

            int ver = reader.ReadInt();

            if (ver == ToTag("true") || ver == ToTag("\0\x0001\0\0"))
            {
                int count = reader.ReadUShort();
                if (!ChartMath.IsInRange(0, count, 1000))
                {
                    return null;
                }

                int tag_name = ToTag("name");
                int tag_head = ToTag("head");
                int offset = 0;
                int pos_tt_macStyle = 0;
                for (int i = 0; i < count; i++)
                {
                    reader.Seek(fontOffset + 12 + i * 16);

                    int tag = reader.ReadInt();
                    if (tag == tag_name)
                    {
                        reader.ReadInt();
                        offset = reader.ReadInt();
                    }
                    else if (tag == tag_head)
                    {
                        reader.ReadInt();
                        pos_tt_macStyle = reader.ReadInt();
                    }

                    if (offset > 0 && pos_tt_macStyle > 0)
                    {
                        break;
                    }
                }

                style = pos_tt_macStyle > 0 ? ReadMacStyle(reader, pos_tt_macStyle) & 3 : 0;

                if (offset <= 0)
                {
                    return null;
                }

                string font_name = ReadNameTable(reader, offset);

                return font_name;
            }

            return null;
        }

        private static string ReadNameTable(FontFileReader reader, int tableOffset)
        {
            reader.Seek(tableOffset + 2);
            int count = reader.ReadUShort();
            int offset = reader.ReadUShort();
            string name = null;

            for (int i = 0; i < count; i++)
            {
                int platform_id = reader.ReadUShort();
                int name_spec_id = reader.ReadUShort();
                int language_id = reader.ReadUShort();
                int name_id = reader.ReadUShort();
                int length = reader.ReadUShort();
                int stringOffset = reader.ReadUShort();

                if (name_id == 1)
                {
                    if ((platform_id == 3 && language_id == 1033)
                        || (platform_id == 1 && language_id == 0))
                    {
                        int savedPos = reader.GetPosition();
                        reader.Seek((tableOffset + offset) + stringOffset);
                        if ((platform_id == 0) || ((platform_id == 2 && name_spec_id == 1) || (platform_id == 3)))
                        {
                            name = reader.ReadUnicodeString(length);
                        }
                        else
                        {
                            name = reader.ReadAnsiString(length);
                        }

                        if ((platform_id == 3) && (language_id == 1033))
                        {
                            break;
                        }

                        reader.Seek(savedPos);
                    }
                }
            }

            return name;
        }

        private static int ReadMacStyle(FontFileReader reader, int headOffset)
        {
            reader.Seek(headOffset + 44);
            return reader.ReadUShort();
        }

        private static void ScanFontDirectory(string dirName)
        {
            if (!Directory.Exists(dirName))
                return;

            string[] fileNames = Directory.GetFiles(dirName);
            if (null == fileNames)
                return;

            foreach (string fileName in fileNames)
            {
                if (fileName.EndsWith(".ttc", true, null)
                    || fileName.EndsWith(".ttf", true, null)
                    || fileName.EndsWith(".otf", true, null))
                {
                    try
                    {
                        AddFontFile(fileName);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Scan system font directory and cache its content.
        /// </summary>
        private static void ScanSystemFontDir()
        {
            //
            // System font directory is the "fonts" folder beside the system folder.
            //
            string fontDir = null;
            try
            {
                fontDir = Path.Combine(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.System)), "fonts");
            }
            catch (Exception)
            {
                fontDir = null;
            }

            //
            // Scan the font directory
            //
            if (null != fontDir)
                ScanFontDirectory(fontDir);
        }
        #endregion
    }
}
