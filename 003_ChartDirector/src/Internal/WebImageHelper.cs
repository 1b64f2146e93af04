/*
 * Works with web request and response objects that have no compile-time type: every query value,
 * property, header and method is reached through reflection, and a missing member yields null or
 * no action. Query parameters decide whether a call is a direct image stream, a partial update or
 * an attachment. BuildRedirectUrl rebuilds the page URL with new chart parameters. For output, the
 * image bytes are sniffed to pick a MIME type, which serves both data URIs and SendImage;
 * SendImage also sets the Content-Type and Content-Disposition headers.
 */
using System;
using System.Reflection;
using System.Text;

namespace ChartDirector.Internal
{
    // Helper class for Request and Response (for WebChartViewer, etc)
    internal class WebImageHelper {
        //
        // Check if the given Request object has the given query parameter
        //
        private static bool HasQueryValue(object request, string key) {
            return !ChartMath.yq(GetQueryValue(request, key));
        }

        //
        // Check if the given Request object is to request a direct chart stream
        //
        internal static bool IsDirectStream(object request) {
            return HasQueryValue(request, "cdDirectStream");
        }

        //
        // Check if the given Request object is to request a partial update
        //
        internal static bool IsPartialUpdate(object request) {
            return HasQueryValue(request, "cdPartialUpdate");
        }

        //
        // Check if the given Request object is to request the chart as an attachment
        //
        internal static bool HasAttachment(object request) {
            // Any non-zero attachment number counts, including a negative one.
            return GetAttachmentId(request) != 0;
        }

        //
        // Get the attachment parameter in the given Request object
        //
        internal static int GetAttachmentId(object request) {
            int id = 0;
            // A missing or non-numeric value leaves id at 0, since TryParse writes 0 when it
            // fails.
            if (request != null)
                Int32.TryParse(GetQueryValue(request, "cdAttachment"), out id);
            return id;
        }

        //
        // Get the request ID in the the given Request object
        //
        internal static string GetUpdateKey(object request) {
            // A partial-update key takes precedence over a direct-stream key.
            string key = GetQueryValue(request, "cdPartialUpdate");
            if (!ChartMath.yq(key))
                return key;
            return GetQueryValue(request, "cdDirectStream");
        }

        //
        // Get a new URL that combines the old URL with cd variable parameters
        //
        internal static string BuildRedirectUrl(object request, string cdParams, string extraParams) {
            string url = GetProperty2(request, "QueryString")?.ToString();

            //    - we use "?" if the URL has no parameters.
            if (ChartMath.yq(url))
                url = "?";

            //    - if the URL has chart ID or loopback information, we drop all information after
            //      that.
            int lb = url.IndexOf("ChartDirectorChartImage");
            // Everything from the first chart-image or loop-back marker onward is cut off. For
            // example, "?a=1&cdLoopBack=x" keeps "?a=1&", which already ends in a separator.
            int la = url.IndexOf("cdLoopBack");
            if ((lb == -1) || ((la != -1) && (la < lb)))
                lb = la;

            if (lb != -1)
                url = url.Substring(0, lb);
            else if (url.Length > 1) {
                //    - if the URL is too long, we need to truncate to avoid problems in older browsers.
                const int maxLength = 256;
                // Query text longer than 258 characters is cut to 256 before "20" and the "&"
                // separator are added. A bare "?" gets no separator, so cdParams follows it
                // directly.
                if (url.Length > maxLength + 2)
                    url = url.Substring(0, maxLength) + "20";
                url = url + "&";
            }

            // Append the cd parameters
            url = url + cdParams;
            // extraParams adds a second "&" segment only when present. The request Path is then
            // put in front, and each single quote becomes %27.
            if (!ChartMath.yq(extraParams))
                url = url + "&" + extraParams;

            // Return the URL
            return GetProperty2(request, "Path")?.ToString() + ReplaceText(url, "'", "%27");
        }

        internal static object GetProperty2(object obj, string name) {
            // A null object or a missing property gives null rather than an exception.
            return obj?.GetType().GetProperty(name)?.GetValue(obj, null);
        }

        internal static object GetIndexedProperty(object obj, string name, object key) {
            object collection = GetProperty2(obj, name);
            // The indexer is reached as the property named "Item", which is the name C# gives
            // indexers by default.
            return collection?.GetType().GetProperty("Item")?.GetValue(collection, new object[] { key });
        }

        internal static string GetQueryValue(object request, string key) {
            // Returns null when the request, its Query collection or the value is missing.
            return GetIndexedProperty(request, "Query", key)?.ToString();
        }

        internal static void SetProperty(object obj, string name, object value) {
            // Does nothing when the object or a public property with that name is missing.
            obj?.GetType().GetProperty(name)?.SetValue(obj, value, null);
        }

        internal static void SetIndexedProperty(object obj, string name, object key, object value) {
            object collection = GetProperty2(obj, name);
            PropertyInfo item = FindIndexer(collection?.GetType());
            item?.SetValue(collection, ConvertValue(value, item.PropertyType), new object[] { key });
        }

        private static PropertyInfo FindIndexer(Type type) {
            // An indexer that the type implements only through an interface is found there: the
            // response headers of ASP.NET Core's server implement IHeaderDictionary's indexer
            // explicitly.
            PropertyInfo item = type?.GetProperty("Item");
            if ((type == null) || (item != null))
                return item;
            foreach (Type face in type.GetInterfaces()) {
                item = face.GetProperty("Item");
                if ((item != null) && item.CanWrite)
                    return item;
            }
            return null;
        }

        private static object ConvertValue(object value, Type type) {
            // A header value on ASP.NET Core is a StringValues, which a string converts to
            // implicitly.
            if ((value == null) || type.IsInstanceOfType(value))
                return value;
            MethodInfo convert = type.GetMethod("op_Implicit", new Type[] { value.GetType() });
            return (convert != null) ? convert.Invoke(null, new object[] { value }) : value;
        }

        internal static object InvokeMethod(object obj, string name, object[] args) {
            // GetMethod looks the method up by name only; a missing method or a null object gives
            // null.
            return obj?.GetType().GetMethod(name)?.Invoke(obj, args);
        }

        internal static string ToDataUri(WebImage image) {
            // Builds "data:<mime>;base64,<bytes>" from the sniffed type, or returns null when
            // there are no bytes.
            return (image == null || image.image == null) ? null : ("data:" + GetMimeType(image.image) + ";base64," + Convert.ToBase64String(image.image));
        }

        //
        // Add a hot spot image map to a StringBuilder
        //
        internal static string AppendImageMap(StringBuilder buffer, string id, string areas) {
            string name = "map_" + id;
            // The map gets id and name "map_" + id, and the returned attribute goes on the img
            // tag; for example, id "c1" gives "usemap='#map_c1'".
            buffer.Append("<map id='" + name + "' name='" + name + "'>").Append(areas).Append("</map>");
            return "usemap='#" + name + "'";
        }

        //
        // A helper method to do string search and replace
        //
        private static string ReplaceText(string value, string search, string replacement) {
            // Null gives an empty string.
            if (value == null)
                return "";

            return (value.IndexOf(search) != -1) ? value.Replace(search, replacement) : value;
        }

        //
        // Formats a value as a quoted string for an HTTP header parameter
        //
        private static string QuoteHeaderValue(string value) {
            // Control characters are dropped, and quotes and backslashes are escaped with a
            // backslash. For example, a"b becomes "a\"b" inside the surrounding quotes.
            StringBuilder sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (char ch in value) {
                if (char.IsControl(ch))
                    continue;
                if ((ch == '"') || (ch == '\\'))
                    sb.Append('\\');
                sb.Append(ch);
            }
            sb.Append('"');
            return sb.ToString();
        }

        //
        // Get the image type from its binary content
        //
        private static ImageFormat2 DetectFormat(byte[] data) {
            // Checks run in the order shown and the first leading-byte match wins; input shorter
            // than 4 bytes is always Unknown.
            if (data.Length >= 4) {
                if ((data[0] == 0x89) && (data[1] == 0x50) && (data[2] == 0x4e))
                    return ImageFormat2.Png; // PNG
                if ((data[0] == 0x47) && (data[1] == 0x49) && (data[2] == 0x46))
                    return ImageFormat2.Gif; // GIF
                if ((data[0] == 0x42) && (data[1] == 0x4d))
                    return ImageFormat2.Bmp; // BMP
                if ((data[0] == 0xff) && (data[1] == 0xd8) && (data[2] == 0xff))
                    return ImageFormat2.Jpeg; // JPEG
                if ((data[0] == 0x0) && (data[1] == 0x0) && (data[2] != 0x0) && (data[3] != 0x0))
                    return ImageFormat2.Wbmp; // WBMP
                if ((data[0] == 0x25) && (data[1] == 0x50) && (data[2] == 0x44) && (data[3] == 0x46))
                    return ImageFormat2.Pdf; // PDF
                if ((data[0] == 0x3c) && (data[1] == 0x3f) && (data[2] == 0x78) && (data[3] == 0x6d))
                    return ImageFormat2.Svg; // SVG
                if (((data.Length >= 2) && (data[0] == 0x1f) && (data[1] == 0x8b)))
                    return ImageFormat2.SvgGzip; // Gzip compressed SVG
            }
            return ImageFormat2.Unknown; // Unknown type
        }

        //
        // Get the MIME from its binary content
        //
        private static string GetMimeType(byte[] data) {
            // Uses the same mapping as SendImage; anything undetected gives image/unknown.
            switch (DetectFormat(data)) {
            case ImageFormat2.Png: return "image/png";
            case ImageFormat2.Gif: return "image/gif";
            case ImageFormat2.Jpeg: return "image/jpeg";
            case ImageFormat2.Bmp: return "image/bmp";
            case ImageFormat2.Wbmp: return "image/vnd.wap.wbmp";
            case ImageFormat2.Pdf: return "application/pdf";
            case ImageFormat2.Svg: return "image/svg+xml";
            case ImageFormat2.SvgGzip: return "image/svg+xml";
            default: return "image/unknown";
            }
        }

        //
        // A helper method to write the HTTP response header and image
        //
        internal static void SendImage(object request, object response, byte[] imageData, bool asAttachment, string fileName) {
            // Get the file extension and mime type from its contents
            string file_ext = null;
            string mime_type = "image/unknown";
            // Wbmp sets a MIME type but no extension, so "[auto]" yields no file name for it.
            switch (DetectFormat(imageData)) {
            case ImageFormat2.Png:
                file_ext = "png";
                mime_type = "image/png";
                break;//PNG
            case ImageFormat2.Gif:
                file_ext = "gif";
                mime_type = "image/gif";
                break; //GIF
            case ImageFormat2.Jpeg:
                file_ext = "jpg";
                mime_type = "image/jpeg";
                break; //JPEG
            case ImageFormat2.Bmp:
                file_ext = "bmp";
                mime_type = "image/bmp";
                break;//BMP
            case ImageFormat2.Wbmp:
                mime_type = "image/vnd.wap.wbmp";
                break; //WBMP
            case ImageFormat2.Pdf:
                file_ext = "pdf";
                mime_type = "application/pdf";
                break; //PDF
            case ImageFormat2.Svg:
                file_ext = "svg";
                mime_type = "image/svg+xml";
                break;//SVG
            case ImageFormat2.SvgGzip:
                file_ext = "svg";
                mime_type = "image/svg+xml";
                // Gzip-compressed SVG is sent as SVG with a gzip Content-Encoding header.
                SetIndexedProperty(response, "Headers", "Content-Encoding", "gzip");
                break; // SVG.GZ
            }
            SetProperty(response, "ContentType", mime_type);

            // Get the file name
            string file_name = fileName;
            // The cdFilename query value can supply the name in place of the fileName argument.
            if (ChartMath.yq(file_name))
                file_name = GetQueryValue(request, FilenameKey);

            // [auto] means use modified chart file name plus suffix
            if (file_name == "[auto]") {
                file_name = null;
                if (!ChartMath.yq(file_ext)) {
                    file_name = GetProperty2(request, "Path")?.ToString();
                    if (!ChartMath.yq(file_name)) {
                        int last_slash_pos = file_name.LastIndexOf('/');
                        if (last_slash_pos != -1)
                            file_name = file_name.Substring(last_slash_pos + 1);
                    }

                    if (!ChartMath.yq(file_name)) {
                        int last_dot_pos = file_name.LastIndexOf('.');
                        if (last_dot_pos != -1)
                            file_name = file_name.Substring(0, last_dot_pos);

                        file_name = file_name + "." + file_ext;
                    }
                }
            }

            // Set image as attachment or not attachment
            if (!ChartMath.yq(file_name))
                SetIndexedProperty(response, "Headers", "Content-Disposition", ((asAttachment ? "attachment" : "inline") + ";filename=" + QuoteHeaderValue(file_name)));
            else if (asAttachment)
                SetIndexedProperty(response, "Headers", "Content-Disposition", "attachment");
        }

        private enum ImageFormat2 {
            Png = 0,
            Gif = 1,
            Jpeg = 2,
            Bmp = 3,
            Wbmp = 4,
            Svg = 5,
            SvgGzip = 6,
            Unknown = 7,
            Pdf = 8
        }

        /// <summary>
        /// Only FilenameKey is read through its constant; the other keys are written as literals in
        /// the methods above, so renaming a key means changing both places.
        /// </summary>
        private const string ChartImageKey = "ChartDirectorChartImage";

        private const string DirectStreamKey = "cdDirectStream";
        private const string PartialUpdateKey = "cdPartialUpdate";
        private const string AttachmentKey = "cdAttachment";
        private const string LoopBackKey = "cdLoopBack";
        private const string FilenameKey = "cdFilename";
    }
}
