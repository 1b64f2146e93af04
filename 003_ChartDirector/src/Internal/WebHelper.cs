/*
 * Serves chart images and image maps over HTTP by reading and writing request and response objects
 * entirely through reflection, so it works with any object that has properties such as Query,
 * QueryString, Path, ContentType and Headers. Query checks, URL building and response headers all
 * go through the same property and indexer helpers, which return null or do nothing when a member
 * is missing. Image bytes are classified by their leading bytes, and that result picks the MIME
 * type for data URIs and the content type, encoding and file extension for streamed responses.
 */
using System;
using System.Drawing.Imaging;
using System.Text;
using System.Reflection;
using System.IO;

namespace ChartDirector.Internal
{
    internal class WebHelper
    {
        /// <summary>
        /// Query parameter names that are read from incoming requests or cut out of URLs built for
        /// the next request.
        /// </summary>
        private const string ChartImageParam = "ChartDirectorChartImage";
        private const string DirectStreamParam = "cdDirectStream";
        private const string PartialUpdateParam = "cdPartialUpdate";
        private const string AttachmentParam = "cdAttachment";
        private const string LoopBackParam = "cdLoopBack";
        private const string FilenameParam = "cdFilename";

        private enum ImageFormat2 { Png, Gif, Jpeg, Bmp, Wbmp, Svg, Svgz, Unknown, Pdf };

        private static bool HasQueryParam(Object request, string name) { return !ArrayUtil.b(GetQueryString(request, name)); }

        internal static bool IsDirectStream(Object request) { return HasQueryParam(request, DirectStreamParam); }

        internal static bool IsPartialUpdate(Object request) { return HasQueryParam(request, PartialUpdateParam); }

        internal static bool HasAttachment(Object request) { return GetAttachment(request) != 0; }

        /// <summary>
        /// A missing parameter, a null request or non-numeric text all give 0, because int.TryParse
        /// leaves the out value at 0 when it fails.
        /// </summary>
        internal static int GetAttachment(Object request)
        {
            int value = 0;
            if (request != null)
            {
                int.TryParse(GetQueryString(request, AttachmentParam), out value);
            }
            return value;
        }

        /// <summary>
        /// The partial-update value wins when both parameters are present; the direct-stream value
        /// is used only when partial-update is absent.
        /// </summary>
        internal static string GetStreamMode(Object request)
        {
            string value = GetQueryString(request, PartialUpdateParam);
            if (value == null)
            {
                return GetQueryString(request, DirectStreamParam);
            }
            return value;
        }

        /// <summary>
        /// Keeps the current query but drops everything from the first chart-image or loop-back
        /// parameter onward, so earlier chart parameters are not repeated. For example,
        /// "?a=1&amp;ChartDirectorChartImage=x" becomes "?a=1&amp;" + param. A query with neither
        /// parameter gets "&amp;" appended before param, and one with nothing after "?" gets param
        /// directly.
        /// </summary>
        internal static string BuildImageUrl(Object request, string param, string extraParams)
        {
            string query = GetProperty2(request, "QueryString")?.ToString();
            if (ArrayUtil.b(query)) { query = "?"; }
            int cut = query.IndexOf(ChartImageParam);
            int loopBack = query.IndexOf(LoopBackParam);
            // Cuts at loop-back when the chart-image parameter is absent, or when loop-back comes
            // before it.
            if ((cut == -1) || ((loopBack != -1) && (loopBack < cut))) { cut = loopBack; }
            if (cut != -1) { query = query.Substring(0, cut); }
            else if (query.Length > 1)
            {
                // Very long queries are cut to 256 characters and "20" is appended, which keeps
                // the URL bounded.
                if (query.Length > 258) { query = query.Substring(0, 256) + "20"; }
                query += "&";
            }
            query += param;
            if (!ArrayUtil.b(extraParams)) { query += "&" + extraParams; }
            // Apostrophes become %27 so the URL can sit inside a single-quoted HTML attribute.
            return GetProperty2(request, "Path")?.ToString() + ReplaceAll(query, "'", "%27");
        }

        /// <summary>
        /// Reads a public property by name and returns null if the target is null or has no such
        /// property.
        /// </summary>
        internal static object GetProperty2(object target, string propertyName) {
            var type = target?.GetType();
            var property = type?.GetProperty(propertyName);
            if (property == null) return null;
            var value = property.GetValue(target, null);
            return value;
        }

        /// <summary>
        /// Reads collection[index] by calling the "Item" indexer on the named property, for example
        /// request.Query["cdFilename"].
        /// </summary>
        internal static object GetIndexedProperty(object target, string propertyName, object index) {
            var collection = GetProperty2(target, propertyName);
            if (collection == null) return null;
            var type = collection.GetType();
            var item = type.GetProperty("Item");
            if (item == null) return null;
            var value = item.GetValue(collection, new object[] { index });
            return value;
        }

        internal static string GetQueryString(object request, string name) {
            return GetIndexedProperty(request, "Query", name)?.ToString();
        }

        /// <summary>
        /// Does nothing when the target is null or has no such property.
        /// </summary>
        internal static void SetProperty(object target, string propertyName, object value) {
            Type type = target?.GetType();
            if (null == type) { return; }
            PropertyInfo property = type.GetProperty(propertyName);
            if (null == property) { return; }
            property.SetValue(target, value, null);
        }

        /// <summary>
        /// Writes collection[index] = value through the "Item" indexer and does nothing if the
        /// collection or indexer is missing. WriteImageResponse uses it to set response headers.
        /// </summary>
        internal static void SetIndexedProperty(object target, string propertyName, object index, object value) {
            var collection = GetProperty2(target, propertyName);
            if (collection == null) return;
            var type = collection.GetType();
            var item = type.GetProperty("Item");            
            item?.SetValue(collection, value, new object[] { index });
        }
        internal static object InvokeMethod(object target, string methodName, object[] args) {
            var type = target?.GetType();
            var method = type?.GetMethod(methodName);
            var result = method?.Invoke(target, args);
            return result;
        }

        internal static string ToDataUri(WebImage image)
        {
            // A null image or null byte array gives null rather than a URI.
            if ((image == null) || (image.image == null)) { return null; }

            // Bytes with no recognized signature produce the "image/unknown" type.
            string mimeType = GetMimeType(image.image);

            return "data:" + mimeType + ";base64," + Convert.ToBase64String(image.image);
        }

        /// <summary>
        /// Appends a &lt;map&gt; element named "map_" + id and returns the matching usemap
        /// attribute for an &lt;img&gt; tag. For id "c1" it writes &lt;map id='map_c1'
        /// name='map_c1'&gt; and returns usemap='#map_c1'.
        /// </summary>
        internal static string AppendImageMap(StringBuilder buffer, string id, string mapContent)
        {
            string mapName = "map_" + id;
            buffer.Append("<map id='" + mapName + "' name='" + mapName + "'>").Append(mapContent).Append("</map>");
            return "usemap='#" + mapName + "'";
        }

        /// <summary>
        /// Wraps the value in double quotes, drops control characters, and backslash-escapes quotes
        /// and backslashes, so a"b becomes "a\"b".
        /// </summary>
        private static string QuoteHeaderValue(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (char c in value)
            {
                if (char.IsControl(c)) { continue; }
                if ((c == '"') || (c == '\\')) { sb.Append('\\'); }
                sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }

        private static string ReplaceAll (string text, string oldValue, string newValue) {
            if (text == null) { return ""; }
            if (text.IndexOf(oldValue) != -1) { return text.Replace(oldValue, newValue); }
            return text;
        }

        /// <summary>
        /// Compares the leading bytes with fixed signatures in this order, and the first match
        /// wins. Data shorter than four bytes is always Unknown.
        /// </summary>
        private static ImageFormat2 DetectFormat(Byte[] data)
        {
            if (data.Length >= 4)
            {
                if ((data[0] == 137) && (data[1] == 80) && (data[2] == 78)) { return ImageFormat2.Png; }
                if ((data[0] == 71) && (data[1] == 73) && (data[2] == 70)) { return ImageFormat2.Gif; }
                if ((data[0] == 66) && (data[1] == 77)) { return ImageFormat2.Bmp; }
                if ((data[0] == 255) && (data[1] == 216) && (data[2] == 255)) { return ImageFormat2.Jpeg; }
                if ((data[0] == 0) && (data[1] == 0) && (data[2] != 0) && (data[3] != 0)) { return ImageFormat2.Wbmp; }
                if ((data[0] == 37) && (data[1] == 80) && (data[2] == 68) && (data[3] == 70)) { return ImageFormat2.Pdf; }
                if ((data[0] == 60) && (data[1] == 63) && (data[2] == 120) && (data[3] == 109)) { return ImageFormat2.Svg; }
                if ((data.Length >= 2) && (data[0] == 31) && (data[1] == 139)) { return ImageFormat2.Svgz; }
            }

            return ImageFormat2.Unknown;
        }

        private static string GetMimeType(Byte[] data)
        {
            switch (DetectFormat(data))
            {
                case ImageFormat2.Png: return "image/png";
                case ImageFormat2.Gif: return "image/gif";
                case ImageFormat2.Jpeg: return "image/jpeg";
                case ImageFormat2.Bmp: return "image/bmp";
                case ImageFormat2.Wbmp: return "image/vnd.wap.wbmp";
                case ImageFormat2.Pdf: return "application/pdf";
                case ImageFormat2.Svg: return "image/svg+xml";
                case ImageFormat2.Svgz: return "image/svg+xml";

                default: return "image/unknown";
            }
        }

        /// <summary>
        /// Sets the content type from the detected format and sends gzipped SVG with a gzip
        /// Content-Encoding header. The file name comes from fileName, or else from the filename
        /// query parameter.
        /// </summary>
        internal static void WriteImageResponse(object request, object response, byte[] data, bool asAttachment, string fileName)
        {
            string extension = null;
            string contentType = "image/unknown";

            switch (DetectFormat(data))
            {
                case ImageFormat2.Png: extension = "png"; contentType = "image/png"; break;
                case ImageFormat2.Gif: extension = "gif"; contentType = "image/gif"; break;
                case ImageFormat2.Jpeg: extension = "jpg"; contentType = "image/jpeg"; break;
                case ImageFormat2.Bmp: extension = "bmp"; contentType = "image/bmp"; break;
                case ImageFormat2.Wbmp: contentType = "image/vnd.wap.wbmp"; break;
                case ImageFormat2.Pdf: extension = "pdf"; contentType = "application/pdf"; break;
                case ImageFormat2.Svg: extension = "svg"; contentType = "image/svg+xml"; break;
                case ImageFormat2.Svgz: extension = "svg"; contentType = "image/svg+xml"; SetIndexedProperty(response, "Headers", "Content-Encoding", "gzip"); break;
            }

            SetProperty(response, "ContentType", contentType);

            string name = fileName;

            if (ArrayUtil.b(name)) { name = GetQueryString(request, FilenameParam); }
            // With "[auto]", the name is built from the last path segment with its extension
            // swapped for the detected one, so "/charts/sales.aspx" with PNG data gives
            // "sales.png". WBMP has no extension, so it gets no name.
            if (name == "[auto]")
            {
                name = null;
                if (!ArrayUtil.b(extension))
                {
                    string path = GetProperty2(request, "Path")?.ToString();

                    if (!ArrayUtil.b(path))
                    {
                        int slash = path.LastIndexOf('/');
                        if (slash != -1) { path = path.Substring(slash + 1); }
                    }
                    if (!ArrayUtil.b(path))
                    {
                        int dot = path.LastIndexOf('.');
                        if (dot != -1) { path = path.Substring(0, dot); }
                        path = path + "." + extension;
                    }
                    name = path;
                }
            }

            // With a name, the header is, for example, attachment;filename="sales.png". Without a
            // name, only attachment downloads get a bare "attachment" header.
            if (!ArrayUtil.b(name)) { SetIndexedProperty(response, "Headers", "Content-Disposition", ((asAttachment ? "attachment" : "inline") + ";" + "filename=" + QuoteHeaderValue(name))); }
            else if (asAttachment) { SetIndexedProperty(response, "Headers", "Content-Disposition", "attachment"); }
        }
    }
}
