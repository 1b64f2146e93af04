/*
 * Hit-tests a mouse position against the areas of an HTML image map and returns a table describing
 * the area found, or null. The constructor cuts the map text into one chunk per tag and parses
 * each chunk's coords into a parallel array. HitTest scans those shapes with ScanImageMap in order
 * and builds an area's result the first time it is hit. To build it, the area's text is joined
 * with the following coordinate-less chunks and parsed by CreateImageMapResult, which uses
 * Extract, ParseImageMapURL and the unescape helpers. Results are cached per area, along with the
 * last queried point and the last hit index.
 */
using System.Collections;
using System.Collections.Generic;

namespace ChartDirector.Internal
{
    /// <summary>
    /// Internal class used for parsing and handling HTML image maps.
    /// </summary>
    internal class ImageMapHitTester
    {
        internal ImageMapHitTester(string s)
        {
            m_imageMapIndex = -1;
            // No real query uses this sentinel X, so the first cacheable call never matches the
            // uninitialised last point.
            m_lastImageMapX = int.MinValue + 1;
            m_imageMapList = new List<string>();
            // Each chunk runs from oldStart through the next '>' that is not preceded by '*'. Text
            // between tags joins the following chunk, so "<a>\n<b>" gives "<a>" and "\n<b>".
            for (int oldStart = 0; oldStart < s.Length; ++oldStart)
            {
                int start = oldStart;
                int end;
                do
                {
                    // When the '>' found follows a '*', the loop searches again after it.
                    end = s.IndexOf('>', oldStart + 1);
                    oldStart = end;
                }
                while (end > 0 && s[end - 1] == '*');
                // A trailing fragment with no '>' becomes the last chunk.
                if (end < 0) end = s.Length - 1;
                m_imageMapList.Add(s.Substring(start, end - start + 1));
                // The for loop's increment then starts the next chunk just after this '>'.
                oldStart = end;
            }
            m_imageMapTree = new int[m_imageMapList.Count][];
            m_imageMapCache = new Hashtable[m_imageMapList.Count];
            char[] sepChar = new char[] { ',' };
            for (int i = 0; i < m_imageMapList.Count; ++i)
            {
                // A missing coords attribute yields "", which splits into a single element and so
                // falls into the null case.
                string[] coor = Extract(m_imageMapList[i], "coords=").Split(sepChar);
                if (coor.Length >= 3)
                {
                    int[] coorInt = new int[coor.Length];
                    for (int j = 0; j < coor.Length; ++j)
                        coorInt[j] = ChartMath.d(coor[j]);
                    // The three-value, four-value and longer cases are told apart by array length
                    // in ScanImageMap.
                    m_imageMapTree[i] = coorInt;
                }
                else
                    m_imageMapTree[i] = null;
            }
        }

        //
        // Find the image map area that contains the point (x, y). Each entry in m_imageMapTree holds the
        // coordinates of an area, or null if the entry has no coordinates, in which case its text is
        // appended to the preceding area when the result is built.
        //
        internal Hashtable HitTest(int x, int y, bool cacheable)
        {
            // This condition indicates the cached results are valid.
            if (cacheable)
            {
                if (null == m_imageMapTree)
                    return null;
                // A repeated point returns the previous answer without rescanning. Both null and
                // an area count as answers.
                if (x == m_lastImageMapX && y == m_lastImageMapY)
                {
                    if (m_imageMapIndex < 0)
                        return null;
                    else
                        return m_imageMapCache[m_imageMapIndex];
                }

                bool resumeLast = m_lastImageMapX != int.MinValue + 1;
                m_lastImageMapX = x;
                m_lastImageMapY = y;

                //
                // If the image map is large and will be frequently mouse-moving, we try matching the previous hot
                // spot first.
                //
                if (resumeLast && (m_imageMapIndex >= 0) && m_imageMapTree.Length > 200 && (ScanImageMap(m_imageMapTree[m_imageMapIndex], x, y)))
                {
                    //
                    // For efficency, we check the result of the last hot line spot only if it is not dynamic and is
                    // not link to an external URL (just to be on the safe side)
                    //
                    Hashtable result = m_imageMapCache[m_imageMapIndex];
                    // The cached entry is reused only when it has no "dynamic" key and its path
                    // does not start with "!" or "~!". Otherwise the full scan below runs from
                    // index 0.
                    if (!result.ContainsKey("dynamic"))
                    {
                        string path = (string)result["path"];
                        if ((null == path) || (!path.StartsWith("!") && !path.StartsWith("~!")))
                            return result;
                    }
                }
            }
            else
                m_lastImageMapX = int.MinValue + 1;

            //
            // Search the image map areas for one that contains the point.
            //
            for (int startIndex = cacheable ? 0 : System.Math.Max(0, m_imageMapIndex + 1); startIndex < m_imageMapTree.Length; ++startIndex)
            {
                // Areas are tested in list order, so where areas overlap the earliest one wins. A
                // non-cacheable call resumes after the last hit, so repeated calls step through
                // every area under the same point.
                if ((null != m_imageMapTree[startIndex]) && ScanImageMap(m_imageMapTree[startIndex], x, y))
                {
                    //
                    // If the image map result has not already been cached, build the result
                    //
                    Hashtable cachedResult = m_imageMapCache[startIndex];
                    if (cachedResult == null)
                    {
                        string s = m_imageMapList[startIndex];
                        // Chunks with no coordinates continue the preceding area, for example a
                        // following tag that carries its href or title.
                        for (int i = startIndex + 1; (i < m_imageMapTree.Length) && (null == m_imageMapTree[i]); ++i)
                            s += m_imageMapList[i];

                        cachedResult = m_imageMapCache[startIndex] = CreateImageMapResult(s);
                    }

                    // The index is set only after the cache slot is filled, so
                    // m_imageMapCache[m_imageMapIndex] is never null while the index is
                    // non-negative.
                    m_imageMapIndex = startIndex;
                    return cachedResult;
                }
            }

            m_imageMapIndex = -1;
            return null;
        }

        //
        // Find if a point (x, y) is within the shape given by coor[]
        //
        private bool ScanImageMap(int[] coor, int x, int y)
        {
            // Circle as centre x, centre y and radius. For coords 10,10,5, the point (13,14) gives
            // 9+16=25<=25, so it is a hit.
            if (coor.Length == 3)
                // circle
                return (x - coor[0]) * (x - coor[0]) + (y - coor[1]) * (y - coor[1]) <= coor[2] * coor[2];
            else if (coor.Length == 4)
                // rectangle
                return (((x >= coor[0]) && (x <= coor[2])) || ((x >= coor[2]) && (x <= coor[0]))) &&
                    (((y >= coor[1]) && (y <= coor[3])) || ((y >= coor[3]) && (y <= coor[1])));
            else
            {
                //
                // poly
                //
                // This is a typical point-in-polygon checking algorithm.
                //
                bool result = false;
                // j trails e as the previous vertex, starting at the last pair so that the polygon
                // closes.
                int j = coor.Length - 2;
                for (int e = 0; e < coor.Length; e += 2)
                {
                    // The half-open y test counts a vertex shared by two edges once. It also
                    // guarantees the two y values differ, so the division below is never by zero.
                    if (((y >= coor[e + 1]) && (y < coor[j + 1])) || ((y >= coor[j + 1]) && (y < coor[e + 1])))
                    {
                        //
                        // Point <x, y> is between the ends of this segment in Y-dimension. Compute the X intersection
                        // between the segment and the ray from <x, y> towards infinity.
                        //
                        double intersectX = ((double)(coor[e] - coor[j]) * (y - coor[j + 1]) / (coor[e + 1] - coor[j + 1])) +
                            coor[j];

                        // Points within 0.01 horizontally of an edge count as inside, whatever the
                        // crossing parity.
                        if (System.Math.Abs(x - intersectX) < 0.01)
                            //
                            // Point <x, y> is on this segment.
                            //
                            return true;
                        else if (x < intersectX)
                            //
                            // Ray from <x, y> towards infinity crosses the segment.
                            //
                            result = !result;
                    }

                    j = e;
                }

                return result;
            }
        }

        //
        // Parse an HTML attribute
        //
        private string Extract(string s, string attrName)
        {
            // The match is case-insensitive and takes the first occurrence anywhere in the chunk.
            int start = s.IndexOf(attrName, System.StringComparison.OrdinalIgnoreCase);
            if (start < 0)
                return "";
            start = start + attrName.Length;
            if (start >= s.Length)
                return "";
            char c = s[start++];
            switch (c)
            {
                case '\"': break;
                case '\'': break;
                default:
                    // An unquoted value ends at the next space. Start is stepped back so the
                    // value's first character is kept.
                    c = ' ';
                    --start;
                    break;
            }

            if (start >= s.Length)
                return "";
            int end = s.IndexOf(c, start);
            // With no closing delimiter, the rest of the string is returned. For the input
            // `title="Sales` the result is Sales.
            if (end >= start)
                return s.Substring(start, end - start);
            else
                return s.Substring(start);
        }

        //
        // Parse an HTML image map area definition
        //
        private Hashtable CreateImageMapResult(string s)
        {
            //
            // Parse the href attribute
            //
            Hashtable result = ParseImageMapURL(Extract(s, "href="));

            //
            // Create the 'coords', 'title' and 'dynamic' parameters in the result
            //
            result["coords"] = Extract(s, "coords=");
            // The title is only XML-unescaped, while href query values are also URL-unescaped in
            // ParseImageMapURL.
            result["title"] = UnescapeXml(Extract(s, "title="));
            string s2 = Extract(s, "dynamic=");
            // "dynamic" is stored only when ChartMath.yq rejects its text, and its presence
            // disables HitTest's fast path.
            if (!ChartMath.yq(s2))
                result["dynamic"] = s2;

            return result;
        }

        //
        // Parse an HTML URL and break it into 'path' and 'params' components.
        //
        private Hashtable ParseImageMapURL(string url)
        {
            Hashtable result = new Hashtable();
            // The path is split off at the first '?' only, so later '?' characters stay in the
            // query.
            string[] parts = UnescapeXml(url).Split(new char[] { '?' }, 2);
            result.Add("path", parts[0]);
            if (parts.Length > 1)
            {
                string[] splits = parts[1].Split(new char[] { '&' });
                for (int i = 0; i < splits.Length; ++i)
                {
                    // Parameter names are not unescaped. A parameter with no '=' gets an empty
                    // value.
                    parts = splits[i].Split(new char[] { '=' }, 2);
                    string paramName = parts[0];
                    string paramValue = "";
                    if (parts.Length > 1)
                        paramValue = UnEscapeUrl(parts[1]);

                    // Repeated names are joined with the 0x1F separator, so "a.htm?x=1&x=2" gives
                    // x = "1" + '\x1F' + "2".
                    if (result.ContainsKey(paramName))
                        result[paramName] = result[paramName]?.ToString() + '\x1F' + paramValue;
                    else
                        result[paramName] = paramValue;
                }
            }

            return result;
        }

        //
        // Unescape XML character sequnces
        //
        private string UnescapeXml(string s)
        {
            int end = -1;
            // Each "&#...;" sequence is replaced by the character whose code is derived from the
            // text between the markers. A zero code leaves the sequence as it was. The search
            // resumes just after the replaced position.
            while ((end = s.IndexOf("&#", end + 1)) >= 0)
            {
                int i = s.IndexOf(';', end);
                if (i > end)
                {
                    char c = (char)ChartMath.d(s.Substring(end + 2, i - end - 2));
                    if (c != '\0')
                        s = s.Substring(0, end) + c + s.Substring(i + 1);
                }
            }

            return s;
        }

        //
        // Unescape URL character sequnces
        //
        private string UnEscapeUrl(string s)
        {
            int end = -1;
            while ((end = s.IndexOf('%', end + 1)) >= 0)
            {
                // The sequence is decoded only when two characters follow '%'. A trailing "%" or
                // "%4" is left unchanged.
                if (end <= s.Length - 3)
                {
                    // The two characters after '%' are read as a code with base 16 passed to
                    // ChartMath.c. A zero result leaves the sequence in place.
                    char c = (char)ChartMath.c(s.Substring(end + 1, 2), 16);
                    if (c != '\0')
                        s = s.Substring(0, end) + c + s.Substring(end + 3);
                }
            }

            return s;
        }

        /// <summary>
        /// Raw text of each chunk, indexed in step with m_imageMapCache and m_imageMapTree.
        /// </summary>
        private List<string> m_imageMapList;
        /// <summary>
        /// Result per area, built lazily on its first hit.
        /// </summary>
        private Hashtable[] m_imageMapCache;
        /// <summary>
        /// Coordinates per chunk, or null for chunks that continue the previous area.
        /// </summary>
        private int[][] m_imageMapTree;
        /// <summary>
        /// Index of the last area hit, or -1 when the last search found nothing.
        /// </summary>
        private int m_imageMapIndex;
        /// <summary>
        /// The last point passed to a cacheable call. Non-cacheable calls reset X to the sentinel.
        /// </summary>
        private int m_lastImageMapX;
        private int m_lastImageMapY;
    }
}
