namespace ChartDirector
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using ChartDirector.Internal;

    /// <summary>
    /// <para>The RazorChartViewer is a general class designed to support the ChartDirector.ChartViewer component in a
    /// Razor-based web application (mvc.net). It outputs the chart image together with the state of the JavaScript
    /// chart viewer, and generates the responses for partial update requests.</para>
    /// </summary>
    public class RazorChartViewer
    {
        //
        // cacheId - html attribute for getting/saving the chart image from the session.
        //
        private const string CacheIdAttr = "cacheId";

        //
        // cdLoopBack - html attribute to indicate a loop back request.
        //
        private const string cdLoopBackAttr = "cdLoopBack";

        //
        // The page context. The request and response are obtained from it.
        //
        private object jspContext;

        //
        // The parameters defined by the ChartViewer interface. They are refereed to as "public JS attributes"
        // because these are the attributes that are passed from the JavaScript ChartViever object. These
        // attributes are automatically decoded and set into this class when this class is constructed.
        //
        private string id;
        private string imageMap;
        private string chartModel;
        private string imageUrl;
        private WebImage image;
        private string metrics;

        //
        // Non-JS attributes. These attributes can only be set via the constructor or by methods.
        //
        private string contentDisposition;
        private string imageSessionId;
        private string extraQueryParam;

        //
        // Protected internals
        //
        internal const int BoundsLeftKey = 0;
        internal const int BoundsTopKey = 1;
        internal const int BoundsRightKey = 2;
        internal const int BoundsBottomKey = 3;
        internal const int ViewPortLeftKey = 4;
        internal const int ViewPortTopKey = 5;
        internal const int ViewPortWidthKey = 6;
        internal const int ViewPortHeightKey = 7;
        internal const int ReservedKey8 = 8;
        internal const int ReservedKey9 = 9;
        internal const int MouseUsageKey = 10;
        internal const int ScrollDirectionKey = 11;
        internal const int ZoomDirectionKey = 12;
        internal const int ZoomInRatioKey = 13;
        internal const int ZoomOutRatioKey = 14;
        internal const int ZoomInWidthLimitKey = 15;
        internal const int ZoomOutWidthLimitKey = 16;
        internal const int ZoomInHeightLimitKey = 17;
        internal const int ZoomOutHeightLimitKey = 18;
        internal const int MinimumDragKey = 19;
        internal const int ReservedKey20 = 20;
        internal const int ReservedKey21 = 21;
        internal const int ReservedKey22 = 22;
        internal const int SkipMarkerKey = 23;
        internal const int CustomAttrsKey = 24;
        internal const int ResetKey = 25;
        internal const int ReservedKey26 = 26;
        internal const int ReservedKey27 = 27;
        internal const int ReservedKey28 = 28;
        internal const int ReservedKey29 = 29;
        internal const int ReservedKey30 = 30;
        internal const int ImageWidthKey = 31;
        internal const int ImageHeightKey = 32;
        internal const int ReservedKey33 = 33;
        internal const int ReservedKey34 = 34;
        internal const int ReservedKey35 = 35;

        //
        // The attributes are stored as a hash table with its id as the key. The values are either
        // doubles or strings, and can be obtained by calling GetJsAttribute.
        //
        private Dictionary<int, object> dict;

        //
        // The custom attributes are stored as a map.
        //
        private Dictionary<string, string> customAttributes;

        //
        // Default mouse usage
        //
        private const WebChartMouseUsage DEFAULT_MOUSE_USAGE = WebChartMouseUsage.Default;

        //
        // Default scrolling direction
        //
        private const WebChartDirection DEFAULT_SCROLL_DIRECTION =  WebChartDirection.Horizontal;

        //
        // Default zooming direction
        //
        private const WebChartDirection DEFAULT_ZOOM_DIRECTION = WebChartDirection.Horizontal;

        //
        // Default zoom ratios
        //
        private const double DEFAULT_ZOOM_IN_RATIO = 2;
        private const double DEFAULT_ZOOM_OUT_RATIO = 0.5;
        private const double DEFAULT_ZOOM_IN_WIDTH_LIMIT = 0.01;
        private const int DEFAULT_MIN_DRAG = 5;

        //
        // Whether the state of the JavaScript chart viewer is output together with the image.
        //
        private bool enableJsViewer = true;

        //
        // The axis list for syncAxisWithViewPort before the axis scales are determined.
        //
        private List<AxisSyncEntry> uninitAxisList = new List<AxisSyncEntry>();

        /*
         * Constructs a ChartViewer.
         *
         * @param context the page context object. The request and response are obtained from it.
         * @param id the html id for the chart.
         */
        public RazorChartViewer(object context, string id)
        {
            this.jspContext = context;
            this.id = (id == null) ? "" : id;
            decodePublicJsAttributes();
        }

        /// <summary>
        /// <para>Gets and sets the id of the RazorChartViewer.</para>
        /// <para>The id of a RazorChartViewer is used as a prefix to generate the html element id, element name and
        /// response parameter names. It should be set before other methods are called.</para>
        /// </summary>
        public string ID
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// Gets and sets the client side image map
        /// </summary>
        public string ImageMap
        {
            get { return imageMap; }
            set { imageMap = value; }
        }

        /// <summary>
        /// Gets and sets the JSON string for the current chart
        /// </summary>
        public string ChartModel
        {
            get { return chartModel; }
            set { chartModel = value; }
        }

        /// <summary>
        /// Gets and sets the Url to the image.
        /// </summary>
        public string ImageUrl
        {
            get { return imageUrl; }
            set { imageUrl = value; }
        }

        /// <summary>
        /// Gets and sets the WebImage object for the client side image of the current chart
        /// </summary>
        public WebImage Image
        {
            get { return image; }
            set { image = value; }
        }

        /// <summary>
        /// Gets and sets the chart metrics. Setting it creates a new WebImage from the metrics.
        /// </summary>
        public string ChartMetrics
        {
            get { return metrics; }
            set
            {
                metrics = value;
                image = new WebImage();
                image.id = Guid.NewGuid().ToString().Replace("-", "");
                image.timeStamp = DateTime.Now.Ticks / 10000000 + 60;
                image.ParseSizeQuery(metrics);
            }
        }

        /// <summary>
        /// <para>Gets and sets the content-disposition http header for the client side image of the current chart.</para>
        /// </summary>
        public string ContentDisposition
        {
            get { return contentDisposition; }
            set { contentDisposition = value; }
        }

        /// <summary>
        /// <para>Gets and sets the Session key for storing the chart image.</para>
        /// </summary>
        public string ImageSessionId
        {
            get { return imageSessionId; }
            set { imageSessionId = value; }
        }

        internal string ExtraQueryParam
        {
            get { return extraQueryParam; }
            set { extraQueryParam = value; }
        }

        // Get the session key for the chart image. If it is not explicitly set, it is derived from the id.
        private string getDefaultImageSessionId()
        {
            if (!ArrayUtil.IsNullOrEmpty(imageSessionId)) return imageSessionId;
            return "chart_" + GetViewerId();
        }

        //Internal function - get the id
        internal string GetViewerId()
        {
            return id;
        }

        // Make the url to the current page with the given extra query.
        private string makeUrl(string extraQuery)
        {
            return WebImageHelper.BuildRedirectUrl(WebImageHelper.GetProperty2(jspContext, "Request"), extraQuery, ExtraQueryParam);
        }

        //
        // Output HTML for the client side image into the web page
        //
        // @return the HTML that represents the client side image.
        public string RenderHTML()
        {
            StringBuilder output = new StringBuilder(4096);

            string otherAttrs = preOutputImage(output);
            output.Append("<img id='").Append(id).Append("' src='").Append(ImageUrl).Append("' border='0px'");
            if (!ArrayUtil.IsNullOrEmpty(otherAttrs))
            {
                output.Append(' ').Append(otherAttrs);
            }
            output.Append('>');
            postOutputImage(output);

            return output.ToString();
        }

        // This method is called before outputting the image. It can be overridden in subclasses to do additional setup.
        internal virtual string preOutputImage(StringBuilder output)
        {
            if (enableJsViewer)
            {
                RenderChartViewer(output);
            }

            //
            // Populate ImageUrl from the WebImage object
            //

            updateImageUrl();

            if (ArrayUtil.IsNullOrEmpty(ImageUrl))
            {
                //
                // If an image url has not been provided, provide a 1 x 1 transparent gif as a placeholder.
                //

                ImageUrl = "data:image/gif;base64,R0lGODlhAQABAID/AMDAwAAAACH5BAEAAAAALAAAAAABAAEAAAICRAEAOw==";
            }

            if (!ArrayUtil.IsNullOrEmpty(imageMap))
                return WebImageHelper.AppendImageMap(output, GetViewerId(), imageMap);
            else
                return null;
        }

        private string replaceString(string s, string oldString, string newString)
        {
            if (s == null)
                return "";

            if (s.IndexOf(oldString) != -1)
                return s.Replace(oldString, newString);
            else
                return s;
        }

        // This method is called after outputting the img element. It can be overridden in subclasses to do additional setup.
        internal virtual void postOutputImage(StringBuilder output)
        {
            if (enableJsViewer && !ArrayUtil.IsNullOrEmpty(imageMap))
            {
                output.AppendFormat("<script>if (window.JsChartViewer) JsChartViewer.get('{0}').setAutoResizeImageMap();</script>", GetViewerId());
            }
        }

        // Set the ImageUrl from the WebImage object.
        private void updateImageUrl()
        {
            ImageUrl = WebImageHelper.ToDataUri(image);
        }

        //
        // Render the JS chart viewer object.
        //
        // @return the HTML code for rendering the JS chart viewer object
        //
        internal virtual void RenderChartViewer(StringBuilder output)
        {
            syncAxisWithViewPortInit();

            // The JS Chart Viewer State
            string viewerId = GetViewerId();
            string JsChartViewerState = viewerId + "_JsChartViewerState";
            string escapedState = replaceString(replaceString(encodeJsAttributes(), "&", "&amp;"), "'", "&#39;");
            output.Append("<input type='hidden' id='" + JsChartViewerState + "' name='" + JsChartViewerState + "' value='" + escapedState + "' />");

            // The CallBack URL
            string callBackURLParam = viewerId + "_callBackURL";
            output.Append("<input type='hidden' id='" + callBackURLParam + "' name='" + callBackURLParam + "' value='" + makeUrl(cdLoopBackAttr + "=1") + "' />");

            //
            // If a ChartModel is specified, output it for use by the JavaScript.
            //
            if (! ArrayUtil.IsNullOrEmpty(chartModel))
            {
                string modelVar = viewerId + "_chartModel";
                output.Append("<script type='text/javascript'>window." + modelVar + "=" + chartModel + ";</script>");
            }
        }


        /*
         * Output the image to the output stream reused by a browser.
         */
        public byte[] StreamChart()
        {
            if (jspContext != null)
            {
                // Output the image to the response
                WebImageHelper.SendImage(WebImageHelper.GetProperty2(jspContext, "Request"), WebImageHelper.GetProperty2(jspContext, "Response"), image.image, false, (string)null);
            }
            return image.image;
        }

        // Generate the response for partial update
        //
        // @param msg the text message to be displayed on the client side after the partial update.
        // @param timeout the timeout for displaying the message.
        //
        internal virtual string RenderPartialUpdate(string msg, int timeout)
        {
            //
            // Reuse the cacheId sent by the client for the chart image.
            //

            string viewerId = GetViewerId();
            string cachedCacheId = WebImageHelper.GetQueryValue(WebImageHelper.GetProperty2(jspContext, "Request"), CacheIdAttr);
            if ((image != null) && !ArrayUtil.IsNullOrEmpty(cachedCacheId))
                image.id = cachedCacheId;

            updateImageUrl();

            StringBuilder output = new StringBuilder(1024);

            //
            // The response consists of 2 parts:
            // (1) ChartViewer setup script (in &lt;!--CD_SCRIPT .. CD_SCRIPT--&gt;)
            // (2) The HTML image map for chart (in &lt;!--CD_MAP ... CD_MAP--&gt;)
            //

            output.Append("<body><!--CD_SCRIPT this.decodeState(\"");
            output.Append(replaceString(replaceString(replaceString(encodeJsAttributes(),
                    "\\", "\\\\"), "\"", "\\\""), ">", "\\x3E"));
            output.Append("\");");

            //
            // The message is escaped for use in a double quoted JavaScript string.
            //

            if (! ArrayUtil.IsNullOrEmpty(msg))
            {
                output.Append("imgObj.onUpdateCompleted=function() {this._jcv.msgBox(\"");
                for (int i = 0; i < msg.Length; ++i)
                {
                    char c = msg[i];
                    switch (c)
                    {
                        case '\"':
                            output.Append("\\\"");
                            break;
                        case '\\':
                            output.Append("\\\\");
                            break;
                        case '\n':
                            output.Append("\\n");
                            break;
                        case '\r':
                            output.Append("\\r");
                            break;
                        default:
                            output.Append(c);
                            break;
                    }
                }
                output.Append("\",").Append(timeout).Append(");};");
            }

            if (!ArrayUtil.IsNullOrEmpty(ImageUrl))
            {
                //
                // The URL to the chart image - escape string for Javascript
                //
                output.Append("imgBuffer.src=\"").Append(replaceString(ImageUrl, "\"", "%22")).Append("\";");
            }
            else
            {
                //
                // No image case - use onPartialLoad to reload the display.
                //
                output.Append("this.onPartialLoad(false);");
            }

            //
            // Save the chart model as a pending model.
            //
            string pendingModel = viewerId + "_pending_chartModel";
            output.Append("window.").Append(pendingModel).Append("=").Append(
                    ArrayUtil.IsNullOrEmpty(chartModel) ? "{}" : chartModel).Append(";");

            output.Append(" CD_SCRIPT-->");

            //
            // The image map
            //
            if (!ArrayUtil.IsNullOrEmpty(imageMap))
                output.Append("<!--CD_MAP ").Append(imageMap).Append(" CD_MAP-->");

            output.Append("</body>");

            return output.ToString();
        }

        // <summary>
        // Generate the response for partial update.
        // </summary>
        // <param name="msg"> the text message to be displayed in the client side after the partial update</param>
        // <param name="timeout"> the timeout for displaying the message</param>
        public string PartialUpdateChart(string msg, int timeout)
        {
            return RenderPartialUpdate(msg, timeout);
        }

        /// <summary>
        /// Generate the response for partial update.
        /// </summary>
        /// <param name="msg"> the text message to be displayed in the client side after the partial update</param>
        public string PartialUpdateChart(string msg)
        {
            return PartialUpdateChart(msg, 0);
        }


        /// <summary>
        /// Generate the response for partial update.
        /// </summary>
        /// <returns></returns>
        public string PartialUpdateChart()
        {
            return PartialUpdateChart(null, 0);
        }

        // <summary>
        // Checks whether the request is a request for streaming the chart image.
        // </summary>
        // <param name="request"> the HTTP request object.</param>
        // <returns> true if the request is a stream request.</returns>
        public static bool IsStreamRequest(object request)
        {
            return WebImageHelper.IsDirectStream(request);
        }

        // <summary>
        // Checks whether the request is a partial update request.
        // </summary>
        // <param name="request"> the HTTP request object.</param>
        // <returns> true if the request is a partial update request.</returns>
        public static bool IsPartialUpdateRequest(object request)
        {
            return WebImageHelper.IsPartialUpdate(request);
        }

        // <summary>
        // Get the id of the ChartViewer component that issued the partial update
        // request
        // </summary>
        // <param name="request"> the http request object</param>
        // <returns> the id of the ChartViewer component</returns>
        public static string GetSenderClientId(object request)
        {
            return WebImageHelper.GetUpdateKey(request);
        }


        /// <summary>
        /// Check if the request is an attachment request.
        /// </summary>
        /// <returns></returns>
        public bool IsAttachmentRequest()
        {
            return WebImageHelper.HasAttachment(WebImageHelper.GetProperty2(jspContext, "Request"));
        }

        // Decode JS attributes from the request.
        //
        // Returns false if there is no context or if the viewer state is missing from the request.
        private bool decodePublicJsAttributes()
        {
            if (jspContext == null)
            {
                //
                // Without a context, there is no request to decode from.
                //

                return false;
            }
            else
            {
                string encodedState = WebImageHelper.GetQueryValue(WebImageHelper.GetProperty2(jspContext, "Request"), GetViewerId() + "_JsChartViewerState");
                if (encodedState == null) return false;

                decodeJsAttributes(encodedState);
                return true;
            }
        }

        /// <summary>
        /// Gets and sets whether the state of the JavaScript chart viewer is output together with the image.
        /// It is enabled by default.
        /// </summary>
        public bool EnableJsViewer
        {
            get { return enableJsViewer; }
            set { enableJsViewer = value; }
        }

        private Dictionary<int, object> Attrs
        {
            get
            {
                if (dict == null) dict = new Dictionary<int, object>(40);
                return dict;
            }
        }

        /// <summary>
        /// Gets the custom JS attrbutes as a Dictionary
        /// </summary>
        private Dictionary<string, string> CustomJsAttrs
        {
            get
            {
                if (customAttributes == null) customAttributes = new Dictionary<string, string>();
                return customAttributes;
            }
        }


        /// <summary>
        /// Set the value of a custom JS attrbute
        /// </summary>
        /// <param name="a"> The attribute ID.</param>
        /// <param name="v"> The attribute value.</param>
        public void SetCustomAttr(string a, string v) { CustomJsAttrs[a] = v; }

        /// <summary>
        /// Set the value of a custom JS attrbute
        /// </summary>
        /// <param name="a"> The attribute ID.</param>
        /// <param name="v"> The attribute value.</param>
        public void SetCustomAttr(string a, double v)
        {
            if ((v == Math.Floor(v)) && (v <= (double)Int64.MaxValue) && (v >= (double)Int64.MinValue))
                CustomJsAttrs[a] = ChartMath.FormatInteger((Int64)v);
            else
                CustomJsAttrs[a] = ArrayUtil.FormatNumber(v);
        }

        /// <summary>
        /// Gets the value of a custom JS attrbute. Returns null if not defined.
        /// </summary>
        public string GetCustomAttr(string a)
        {
            string v = null;
            CustomJsAttrs.TryGetValue(a, out v);
            if (v != null) return v.ToString();
            return null;
        }

        // The delimiter used to separate attributes in the URL
        private const char ItemDelimiter = '\u001E';
        private const char SubItemDelimiter = '\u001F';

        private string encodeAttribute(object key, object value)
        {
            //
            // Numeric values are written after a single "*", other values after "**".
            //

            if (value is float) value = (double)((float)value);

            return key.ToString() + ((value is double) ? ("*" + ArrayUtil.FormatNumber((double)value)) :
                ((value is int) || (value is short) || (value is byte)) ? ("*" + value.ToString()) : ("**" + value.ToString()));
        }

        private string encodeAttrList<T1, T2>(Dictionary<T1, T2> attrDict, string separator)
        {
            if ((attrDict == null) || (attrDict.Count == 0)) return "";
            string[] encodedStrs = new string[attrDict.Count];
            int j = 0;
            foreach(KeyValuePair<T1, T2> pair in attrDict)
            {
                if (pair.Value != null)
                    encodedStrs[j++] = encodeAttribute(pair.Key, pair.Value);
            }
            return string.Join(separator, encodedStrs, 0, j);
        }

        private string decodeAttribute(string attrStr, out object valObject)
        {
            int splitter = attrStr.IndexOf('*');
            if ((splitter == -1) || (splitter == (attrStr.Length - 1)))
            {
                valObject = null;
                return null;
            }

            if (attrStr[splitter + 1] == '*')
            {
                valObject = (attrStr.Length > (splitter - 2)) ? attrStr.Substring(splitter + 2) : "";
            }
            else
            {
                valObject = ArrayUtil.ParseDouble(attrStr.Substring(splitter + 1));
            }

            return attrStr.Substring(0, splitter);
        }

        // Decode public JS attributes in the supplied string.
        internal virtual void decodeJsAttributes(string s)
        {
            //
            // Clear the attributes
            //

            dict = new Dictionary<int, object>();

            if (customAttributes != null)
                customAttributes.Clear();

            //
            // Attributes are separated by ItemDelimiter.
            //

            if (ArrayUtil.IsNullOrEmpty(s)) return;
            string[] attrs =  s.Split(ItemDelimiter);

            for(int i = 0; i < attrs.Length; ++i)
            {
                try
                {
                    object valObject;
                    string keyStr = decodeAttribute(attrs[i], out valObject);

                    int key = int.Parse(keyStr);

                    if (key == SkipMarkerKey)
                    {
                        //
                        // This attribute is not kept.
                        //
                    }
                    else if (key == CustomAttrsKey)
                    {
                        string[] cattrs = ((string)valObject).Split(SubItemDelimiter);
                        for(int j = 0; j < cattrs.Length; ++j)
                        {
                            object cvalObject;
                            string ckeyStr = decodeAttribute(cattrs[j], out cvalObject);
                            CustomJsAttrs[ckeyStr] = cvalObject.ToString();
                        }
                    }
                    else
                    {
                        //
                        // Keep all other attributes as decoded.
                        //
                        dict[key] = valObject;
                    }
                }
                catch(Exception)
                {
                    //
                    // We ignore all exceptions to ensure all parameters can be decoded properly.
                    //
                }
            }
        }

        //Encode public JS attributes into a string
        private string encodeJsAttributes()
        {
            SetJsString(ResetKey, null);

            if (image != null)
            {
                //
                // If an image is defined, its bounds and size are taken from the image.
                //
                SetJsDouble(BoundsLeftKey, (double)image.ViewLeft);
                SetJsDouble(BoundsTopKey, (double)image.ViewTop);
                SetJsDouble(BoundsRightKey, (double)(image.ViewLeft + image.ViewWidth));
                SetJsDouble(BoundsBottomKey, (double)(image.ViewTop + image.ViewHeight));
                SetJsDouble(ImageWidthKey, (double)image.width);
                SetJsDouble(ImageHeightKey, (double)image.height);
            }

            //
            // Encode the attributes as delimited key/value items
            //

            string attrs = encodeAttrList(dict, ItemDelimiter.ToString());
            string cattrs = encodeAttrList(customAttributes, SubItemDelimiter.ToString());
            if (!ArrayUtil.IsNullOrEmpty(cattrs))
                attrs = attrs + (ArrayUtil.IsNullOrEmpty(attrs) ? "" : ItemDelimiter.ToString()) + CustomAttrsKey.ToString() + "**" + cattrs;

            return attrs;
        }

        /// <summary>
        /// Gets the attribute value for the given key. Returns null if the key is not set.
        /// </summary>
        /// <param name="key">The key.</param>
        internal object GetJsAttribute(int key)
        {
            object o = null;
            if (dict != null)
                dict.TryGetValue(key, out o);
            return o;
        }

        /// <summary>
        /// Gets the attribute value for the given key. Returns the default value if the key is not set.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="defaultValue">The attribute value to return if the key is not set.</param>
        internal double GetJsDouble(int key, double defaultValue)
        {
            object o = GetJsAttribute(key);
            if (o == null) return defaultValue;
            try
            {
                if (o is string) return ArrayUtil.ParseDouble((string)o);
                return (double)o;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Gets the attribute value of the specified key as a string. Returns the default value if the key is not set.
        /// </summary>
        /// <param name="key">The key</param>
        /// <param name="defaultValue">The attribute value to return if the key is not set.</param>
        internal string GetJsString(int key, string defaultValue)
        {
            object o = GetJsAttribute(key);
            return (o == null) ? defaultValue : o.ToString();
        }

        internal void SetJsDouble(int k, double v)
        {
            Attrs[k] = v;
        }

        internal void SetJsString(int k, string v)
        {
            Attrs[k] = v;
        }


        /// <summary>
        /// Gets and sets left boundary of the view port in the range [0, 1].
        /// </summary>
        public double  ViewPortLeft
        {
            get {return GetJsDouble(ViewPortLeftKey, 0);}
            set {SetJsDouble(ViewPortLeftKey, value);}
        }

        /// <summary>
        /// Gets and sets top boundary of the view port in the range [0, 1].
        /// </summary>
        public double  ViewPortTop
        {
            get {return GetJsDouble(ViewPortTopKey, 0);}
            set {SetJsDouble(ViewPortTopKey, value);}
        }

        /// <summary>
        /// Gets and sets width of the view port in the range (0, 1].
        /// </summary>
        public double ViewPortWidth
        {
            get { return GetJsDouble(ViewPortWidthKey, 1); }
            set { SetJsDouble(ViewPortWidthKey, value); }
        }

        /// <summary>
        /// Gets and sets height of the view port in the range (0, 1].
        /// </summary>
        public double ViewPortHeight
        {
            get { return GetJsDouble(ViewPortHeightKey, 1); }
            set { SetJsDouble(ViewPortHeightKey, value); }
        }

        /// <summary>
        /// Gets and sets the mouse wheel and drag usage.
        /// </summary>
        public WebChartMouseUsage MouseUsage
        {
            get {try {return (WebChartMouseUsage)(int)GetJsDouble(MouseUsageKey, 0);} catch {return DEFAULT_MOUSE_USAGE;}  }
            set { SetJsDouble(MouseUsageKey, (int)value); }
        }

        /// <summary>
        /// Gets and sets direction for scrolling.
        /// </summary>
        public WebChartDirection ScrollDirection
        {
            get { try { return (WebChartDirection)(int)GetJsDouble(ScrollDirectionKey, 0); } catch { return DEFAULT_SCROLL_DIRECTION; } }
            set { SetJsDouble(ScrollDirectionKey, (int)value); }
        }

        /// <summary>
        /// Gets and sets direction for zooming.
        /// </summary>
        public WebChartDirection ZoomDirection
        {
            get { try {return (WebChartDirection)(int)GetJsDouble(ZoomDirectionKey, 0); }  catch { return DEFAULT_ZOOM_DIRECTION; } }
            set { SetJsDouble(ZoomDirectionKey, (int)value); }
        }

        /// <summary>
        /// Gets and sets zoom in ratio. Only positive values are accepted.
        /// </summary>
        public double ZoomInRatio
        {
            get { return GetJsDouble(ZoomInRatioKey, DEFAULT_ZOOM_IN_RATIO); }
            set
            {
                if (value > 0)
                    SetJsDouble(ZoomInRatioKey, value);
            }
        }

        /// <summary>
        /// Gets and sets zoom out ratio. Only positive values are accepted.
        /// </summary>
        public double ZoomOutRatio
        {
            get { return GetJsDouble(ZoomOutRatioKey, DEFAULT_ZOOM_OUT_RATIO); }
            set
            {
                if (value > 0)
                    SetJsDouble(ZoomOutRatioKey, value);
            }
        }

        /// <summary>
        /// Gets and sets zoom out limit (width): the maximum width of the view port when zooming out.
        /// </summary>
        public double ZoomOutWidthLimit
        {
            get { return GetJsDouble(ZoomOutWidthLimitKey, 1); }
            set { SetJsDouble(ZoomOutWidthLimitKey, value); }
        }

        /// <summary>
        /// Gets and sets zoom in limit (width): the minimum width of the view port when zooming in.
        /// </summary>
        public double ZoomInWidthLimit
        {
            get { return GetJsDouble(ZoomInWidthLimitKey, DEFAULT_ZOOM_IN_WIDTH_LIMIT); }
            set { SetJsDouble(ZoomInWidthLimitKey, value); }
        }

        /// <summary>
        /// Gets and sets zoom out limit (height): the maximum height of the view port when zooming out.
        /// </summary>
        public double ZoomOutHeightLimit
        {
           get { return GetJsDouble(ZoomOutHeightLimitKey, 1); }
            set { SetJsDouble(ZoomOutHeightLimitKey, value); }
        }

        /// <summary>
        /// Gets and sets zoom in limit (height): the minimum height of the view port when zooming in.
        /// </summary>
        public double ZoomInHeightLimit
        {
            get { return GetJsDouble(ZoomInHeightLimitKey, DEFAULT_ZOOM_IN_WIDTH_LIMIT); }
            set { SetJsDouble(ZoomInHeightLimitKey, value); }
        }

        /// <summary>
        /// Gets and sets minimum drag amount: the minimum distance the mouse must travel before the drag is treated as a
        /// drag instead of a click.
        /// </summary>
        public int MinimumDrag
        {
            get { return (int)GetJsDouble(MinimumDragKey, DEFAULT_MIN_DRAG); }
            set { SetJsDouble(MinimumDragKey, value); }
        }

        /// <summary>
        /// Set the full scale of a range.
        /// </summary>
        /// <param name="id">The RangeSelector ID.</param>
        /// <param name="minValue">The minimum value of the full scale.</param>
        /// <param name="maxValue">The maximum value of the full scale.</param>
        public void setFullRange(string id, double minValue, double maxValue)
        {
            SetCustomAttr(id + "_min", ArrayUtil.FormatNumber(minValue));
            SetCustomAttr(id + "_max", ArrayUtil.FormatNumber(maxValue));
        }

        /// <summary>
        /// Set the full date scale of a range.
        /// </summary>
        /// <param name="id">The ID for the RangeSelector.</param>
        /// <param name="minValue">The minimum value for the full scale.</param>
        /// <param name="maxValue">The maximum value for the full scale.</param>
        public void setFullRange(string id, DateTime minValue, DateTime maxValue)
        {
            setFullRange(id, Chart.CTime(minValue), Chart.CTime(maxValue));
        }

        /// <summary>
        /// Gets the axis value at the given fraction position within the view port.
        /// </summary>
        /// <param name="id">The ID for the RangeSelector.</param>
        /// <param name="ratio">A value which represents the position within the view port. [0 / 1] represent the left / right
        /// edge.</param>
        /// <param name="isLogScale">True for logarithmic scale. False for linear scale.</param>
        public double getValueAtViewPort(string id, double ratio, bool isLogScale)
        {
            syncAxisWithViewPortInit();
            double min = ArrayUtil.ParseDouble(GetCustomAttr(id + "_min"));
            double max = ArrayUtil.ParseDouble(GetCustomAttr(id + "_max"));

            if (min == max)
                return min;
            else if (!isLogScale)
                return min + (max - min) * ratio;
            else
                return min * Math.Pow(Math.Abs(max / min), ratio);
        }

        /// <summary>
        /// Gets the axis value at the given fraction position within the view port (for linear scale).
        /// </summary>
        /// <param name="id">The ID for the RangeSelector</param>
        /// <param name="ratio"> A value which represents the position within the view port. [0 / 1] represent the left / right
        /// edge.</param>
        public double getValueAtViewPort(string id, double ratio)
        {
            return getValueAtViewPort(id, ratio, false);
        }

        /// <summary>
        /// Gets the view port position of an axis value.
        /// </summary>
        /// <param name="id">The ID for the RangeSelector.</param>
        /// <param name="value">The axis value.</param>
        /// <param name="isLogScale">True for logarithmic scale. False for linear scale.</param>
        public double getViewPortAtValue(string id, double value, bool isLogScale)
        {
            syncAxisWithViewPortInit();
            double min = ArrayUtil.ParseDouble(GetCustomAttr(id + "_min"));
            double max = ArrayUtil.ParseDouble(GetCustomAttr(id + "_max"));

            if (!isLogScale)
                return (value - min) / (max - min);
            else
                return Math.Log(value / min) / Math.Log(max / min);
        }

        /// <summary>
        /// Gets the view port position of an axis value (for linear scale)
        /// </summary>
        /// <param name="id">The ID for the RangeSelector.</param>
        /// <param name="ratio">The axis value.</param>
        public double getViewPortAtValue(string id, double ratio)
        {
            return getViewPortAtValue(id, ratio, false);
        }

        /// <summary>
        /// Synchronize a linear axis scale with the view port.
        /// </summary>
        /// <param name="id">The ID for the RangeSelector.</param>
        /// <param name="axis">The axis in the Chart.</param>
        public void syncLinearAxisWithViewPort(string id, Axis axis)
        {
            syncAxisWithViewPort(axis, id, AxisSyncEntry.Linear);
        }

        /// <summary>
        /// Synchronize a log axis scale with the view port.
        /// </summary>
        /// <param name="id">The ID for the RangeSelector.</param>
        /// <param name="axis">The axis in the Chart.</param>
        public void syncLogAxisWithViewPort(string id, Axis axis)
        {
            syncAxisWithViewPort(axis, id, AxisSyncEntry.Log);
        }

        /// <summary>
        /// Synchronize a date axis scale with the view port.
        /// </summary>
        /// <param name="id">The ID for the RangeSelector.</param>
        /// <param name="axis">The axis in the Chart.</param>
        public void syncDateAxisWithViewPort(string id, Axis axis)
        {
            syncAxisWithViewPort(axis, id, AxisSyncEntry.Date);
        }

        private void syncAxisWithViewPort(Axis axis, string id, int scaleType)
        {
            double min = ArrayUtil.ParseDouble(GetCustomAttr(id + "_min"));
            double max = ArrayUtil.ParseDouble(GetCustomAttr(id + "_max"));

            if (min != max)
            {
                // axis scale is defined
                bool isXAxis = !axis.af();
                double startPos = isXAxis ? ViewPortLeft : 1 - ViewPortTop - ViewPortHeight;
                double endPos = isXAxis ? ViewPortLeft + ViewPortWidth : 1 - ViewPortTop;

                switch (scaleType)
                {
                    case AxisSyncEntry.Log:
                        axis.setLogScale(getValueAtViewPort(id, startPos, true), getValueAtViewPort(id, endPos, true));
                        break;
                    case AxisSyncEntry.Date:
                        axis.setDateScale(getValueAtViewPort(id, startPos), getValueAtViewPort(id, endPos));
                        break;
                    default:
                        axis.setLinearScale(getValueAtViewPort(id, startPos), getValueAtViewPort(id, endPos));
                        break;
                }

                axis.setRounding(false, false);
            }
            else
            {
                // axis scale is not yet defined
                uninitAxisList.Add(new AxisSyncEntry(axis, id));
            }
        }

        private void syncAxisWithViewPortInit()
        {
            for (int i = 0; i < uninitAxisList.Count; ++i)
            {
                // gets the item to initialize
                AxisSyncEntry item = uninitAxisList[i];

                // sets x axis scale
                double min = ArrayUtil.ParseDouble(GetCustomAttr(item.Id + "_min"));
                double max = ArrayUtil.ParseDouble(GetCustomAttr(item.Id + "_max"));
                if (min == max)
                {
                    // initialize x axis scale for full range
                    bool isXAxis = !item.Axis.af();
                    double startPos = isXAxis ? ViewPortLeft : 1 - ViewPortTop - ViewPortHeight;
                    double size = isXAxis ? ViewPortWidth : ViewPortHeight;
                    min = item.Axis.getMinValue();
                    max = item.Axis.getMaxValue();
                    min = (min * (startPos + size) - max * startPos) / size;
                    max = (max - (1 - startPos - size) * min) / (startPos + size);
                    setFullRange(item.Id, min, max);
                }
            }

            uninitAxisList.Clear();
        }

        private class AxisSyncEntry
        {
            internal const int Linear = 3;
            internal const int Log = 4;
            internal const int Date = 5;

            internal Axis Axis;
            internal string Id;
            internal AxisSyncEntry(Axis axis0, string id0)
            {
                Axis = axis0;
                Id = id0;
            }
        }
    }

    /// <summary>
    /// A RazorChartViewer that places the image inside a relatively positioned container element.
    /// </summary>
    public class RazorViewPortControl : RazorChartViewer
    {
        /// <summary>
        /// Constructs a ChartViewer.
        /// </summary>
        /// <param name="context">The page context. The request and response are obtained from it.</param>
        /// <param name="id">The html id for the chart.</param>
        public RazorViewPortControl(object context, string id) : base(context, id) {
        }

        internal override string preOutputImage(StringBuilder output)
        {
            string otherAttrs = base.preOutputImage(output);
            output.Append("<div id='" + GetViewerId() + "_root' style='position:relative;display:inline-block;'>");
            return (ArrayUtil.IsNullOrEmpty(otherAttrs) ? "" : otherAttrs + " ") + "align='top'";
        }

        internal override void postOutputImage(StringBuilder output)
        {
            output.Append("</div>");
            base.postOutputImage(output);
        }
    }
}
