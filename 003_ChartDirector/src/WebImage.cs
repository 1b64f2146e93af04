/*
 * Holds an encoded chart image with its pixel size, and can fill its size and view fields from a
 * query string of key=value pairs.
 */
using System;

namespace ChartDirector
{
    /// <summary>
    /// <para>An encoded chart image for web output.</para>
    /// </summary>
    [Serializable]
    public class WebImage
    {
        /// <summary>
        /// <para>The encoded image data.</para>
        /// </summary>
        public Byte[] image;

        /// <summary>
        /// <para>The width of the image.</para>
        /// </summary>
        public int width;

        /// <summary>
        /// <para>The height of the image.</para>
        /// </summary>
        public int height;

        public long timeStamp;

        public string id;

        internal int ViewLeft;
        internal int ViewTop;
        internal int ViewWidth;
        internal int ViewHeight;

        /// <summary>
        /// Parses pairs joined by '&amp;' and picks the field from the first key characters: w and
        /// h set width and height, and vl, vt, vw and vh set the view fields. Other keys are
        /// ignored, so "w=300&amp;h=200&amp;vl=10" sets width 300, height 200 and ViewLeft 10.
        /// Values go through int.Parse, so non-numeric text throws.
        /// </summary>
        internal void ParseSizeQuery(String query)
        {
            int pos, equals, end;
            // The loop stops when fewer than three characters remain, so a shorter trailing
            // fragment is skipped.
            for (pos = 0; pos < query.Length - 2; pos = end + 1)
            {
                equals = query.IndexOf('=', pos);
                end = query.IndexOf('&', equals);
                if (end == -1) { end = query.Length; }
                int value = int.Parse(query.Substring(equals + 1, end - equals - 1));
                switch (query[pos])
                {
                    case 'v':
                        switch (query[pos + 1])
                        {
                            case 'l': ViewLeft = value; continue;
                            case 't': ViewTop = value; continue;
                            case 'w': ViewWidth = value; continue;
                            case 'h': ViewHeight = value; continue;
                        }
                        break;
                    case 'h': height = value; continue;
                    case 'w': width = value; continue;
                }
            }
        }
    }
}
