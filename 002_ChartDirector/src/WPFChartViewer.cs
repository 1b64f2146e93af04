using System.Collections;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Reflection;
using ChartDirector;
using System.ComponentModel;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Imaging;



namespace ChartDirector
{
    /// <summary>
    /// Represents the WPF chart viewer control.
    /// </summary>
    [System.Drawing.ToolboxBitmap(typeof(WPFChartViewer), "winchartviewericon.png")]
    [Description("ChartDirector for .NET WPFChartViewer Control")]
    public class WPFChartViewer : Canvas
    {
        private Image imgCtrl;
        private System.Windows.Threading.DispatcherTimer holdTimer;
        private FrameworkElement labelContainer;

        internal readonly AbstractWinChartViewer cv = new AbstractWinChartViewer();

        //
        // methods for handling tooltip
        //

        /// <summary>
        /// Represents a WPF tool tip that is used by the chart viewer.
        /// </summary>
        private class ChartToolTipService
        {
            private FrameworkElement ctrl;
            private System.Windows.Controls.ToolTip hotSpotToolTip = new System.Windows.Controls.ToolTip();
            private Object ambientToolTip = null;
            private System.Windows.Threading.DispatcherTimer toolTipTimer =
                new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
            private DateTime lastToolTipTime = DateTime.Now.Subtract(new TimeSpan(100, 0, 0));
            internal static readonly String defaultToolTip = "**default_tooltip**";

            internal ChartToolTipService(FrameworkElement ctrl)
            {
                this.ctrl = ctrl;
                toolTipTimer.Tick += new EventHandler(toolTipTimer_Tick);
            }

            private System.Windows.Controls.ToolTip getToolTipCtrl()
            {
                System.Windows.Controls.ToolTip toolTip = ctrl.ToolTip as System.Windows.Controls.ToolTip;
                if (toolTip == null)
                {
                    ambientToolTip = ctrl.ToolTip;
                    ctrl.ToolTip = toolTip = hotSpotToolTip;
                }
                return toolTip;
            }

            public void ShowToolTip(string text)
            {
                ToolTipService.SetIsEnabled(ctrl, false);
                toolTipTimer.Stop();

                System.Windows.Controls.ToolTip toolTipCtrl = getToolTipCtrl();

                // 
                // If the text is defaults, show the ambient tool tip.
                //
                Object toolTip = defaultToolTip == text ? ambientToolTip : text;

                if ((toolTip == null) || ("" == (toolTip as string)))
                {
                    // 
                    // If the text is null or empty, hide the tool tip.
                    //
                    if (toolTipCtrl.IsOpen)
                        toggleToolTip();
                }
                else
                {
                    // 
                    // Display the tool tip. 
                    //
                    toolTipCtrl.Content = toolTip;

                    int initialDelayMs = ToolTipService.GetInitialShowDelay(ctrl);
                    // 
                    // Provide a smaller delay when quickly changing the tool tip.
                    // 
                    int betweenDelayMs = ToolTipService.GetBetweenShowDelay(ctrl) * 10;
                    if ((betweenDelayMs > 0) && (toolTipCtrl.IsOpen ||
                        (((TimeSpan)(DateTime.Now - lastToolTipTime)).TotalMilliseconds <= betweenDelayMs)))
                    {
                        initialDelayMs = 0;
                    }

                    toolTipCtrl.IsOpen = false;

                    //
                    // Start the timer.
                    //
                    toolTipTimer.Interval = new TimeSpan(initialDelayMs * (long)TimeSpan.TicksPerMillisecond);
                    toolTipTimer.Start();
                }
            }

            private void toolTipTimer_Tick(object sender, EventArgs e)
            {
                toolTipTimer.Stop();
                toggleToolTip();
            }

            private void toggleToolTip()
            {
                System.Windows.Controls.ToolTip toolTipCtrl = getToolTipCtrl();

                if (!toolTipCtrl.IsOpen)
                {
                    object target = ctrl.ReadLocalValue(ToolTipService.PlacementTargetProperty);

                    if (target == DependencyProperty.UnsetValue)
                    {
                        target = ctrl;
                    }

                    toolTipCtrl.PlacementTarget = target as UIElement;
                    toolTipCtrl.Placement = ToolTipService.GetPlacement(ctrl);
                    toolTipCtrl.PlacementRectangle = ToolTipService.GetPlacementRectangle(ctrl);
                    toolTipCtrl.Style = (target as FrameworkElement)?.TryFindResource(typeof(System.Windows.Controls.ToolTip)) as System.Windows.Style;
                    toolTipCtrl.HasDropShadow = ToolTipService.GetHasDropShadow(ctrl);
                    toolTipCtrl.HorizontalOffset = ToolTipService.GetHorizontalOffset(ctrl);
                    toolTipCtrl.VerticalOffset = ToolTipService.GetVerticalOffset(ctrl);

                    //
                    // Start the timer if we need to hide the tool tip.
                    //
                    toolTipTimer.Interval = new TimeSpan(ToolTipService.GetShowDuration(ctrl) * (long)TimeSpan.TicksPerMillisecond);
                    toolTipTimer.Start();

                    toolTipCtrl.IsOpen = true;
                }
                else
                {
                    toolTipCtrl.IsOpen = false;
                    lastToolTipTime = DateTime.Now;
                }
            }
        };

        //
        // Constructor for the WPFChartViewer class.
        //
        static WPFChartViewer()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(WPFChartViewer), new
                FrameworkPropertyMetadata(typeof(WPFChartViewer)));
            CursorProperty.OverrideMetadata(typeof(WPFChartViewer), new
                FrameworkPropertyMetadata(OnCursorChanged));
        }

        private static void OnCursorChanged(DependencyObject obj,
            DependencyPropertyChangedEventArgs e)
        {
            WPFChartViewer viewer = obj as WPFChartViewer;
            if (viewer != null)
                viewer.ambientCursor = e.NewValue as Cursor;
        }

        private void Update()
        {
            // Equivalent to the ref Refresh in WinForm
        }

        //
        // Sets the image source from an input stream
        //
        private void setImageFromStream(Stream stream)
        {
            BitmapImage imgsource = new BitmapImage();
            imgsource.BeginInit();
            imgsource.StreamSource = stream;
            imgsource.EndInit();
            imgCtrl.Source = imgsource;
        }

        //
        // Sets the image source from a .Net Chart object
        //
        private void setImageFromChart(BaseChart chart)
        {
            if (chart != null)
            {
                // 
                // Render the chart as a WriteableBitmap
                //
                WriteableBitmap wImg = CdCoreUtil.outWriteableBitmap(chart.makeChart3(),
                    imgCtrl.Source as WriteableBitmap);
                if (wImg != imgCtrl.Source)
                    // 
                    // Store the chart in the image field.
                    // 
                    imgCtrl.Source = wImg;

                if (ChartSizeMode == WinChartSizeMode.AutoSize)
                {
                    // 
                    // For auto size, resize the viewer to fit the image
                    // 
                    imgCtrl.Width = Width = imgCtrl.Source.Width;
                    imgCtrl.Height = Height = imgCtrl.Source.Height;
                }
            }
            else
                imgCtrl.Source = null;
        }

        // translates coordinates measured in display pixels to image pixels
        private double displayToImageX()
        {
            if (imgCtrl.Source == null)
                return 1;
            else if (imgCtrl.Stretch == Stretch.Uniform)
                return Math.Max(imgCtrl.Source.Width / imgCtrl.ActualWidth,
                    imgCtrl.Source.Height / imgCtrl.ActualHeight);
            else
                return imgCtrl.Source.Width / imgCtrl.ActualWidth;
        }

        // translates coordinates measured in display pixels to image pixels
        private double displayToImageY()
        {
            if (imgCtrl.Source == null)
                return 1;
            else if (imgCtrl.Stretch == Stretch.Uniform)
                return Math.Max(imgCtrl.Source.Width / imgCtrl.ActualWidth,
                    imgCtrl.Source.Height / imgCtrl.ActualHeight);
            else
                return imgCtrl.Source.Height / imgCtrl.ActualHeight;
        }

        // translates coordinates measured in display pixels to image pixels
        private double toImageX(double x)
        {
            if (imgCtrl.Source != null)
            {
                double ratio = displayToImageX();
                switch (imgCtrl.HorizontalAlignment)
                {
                    case System.Windows.HorizontalAlignment.Left:
                        return x * ratio;
                    case System.Windows.HorizontalAlignment.Right:
                        return x * ratio - (ActualWidth * ratio - imgCtrl.Source.Width);
                    default:
                        return x * ratio - (ActualWidth * ratio - imgCtrl.Source.Width) / 2;
                }
            }
            else
                return x;
        }

        // translates coordinates measured in display pixels to image pixels
        private double toImageY(double y)
        {
            if (imgCtrl.Source != null)
            {
                double ratio = displayToImageY();
                switch (imgCtrl.VerticalAlignment)
                {
                    case System.Windows.VerticalAlignment.Top:
                        return y * ratio;
                    case System.Windows.VerticalAlignment.Bottom:
                        return y * ratio - (ActualHeight * ratio - imgCtrl.Source.Height);
                    default:
                        return y * ratio - (ActualHeight * ratio - imgCtrl.Source.Height) / 2;
                }
            }
            else
                return y;
        }

        // translates measurements in display pixels to image pixels
        private double toImageW(double w)
        {
            return toImageX(w) - toImageX(0);
        }

        // translates measurements in display pixels to image pixels
        private double toImageH(double h)
        {
            return toImageY(h) - toImageY(0);
        }

        // translates coordinates measured in image pixels to display pixels
        private double toDisplayX(double x)
        {
            if (imgCtrl.Source != null)
                return (x - toImageX(0)) / toImageW(1);
            else
                return x;
        }

        // translates coordinates measured in image pixels to display pixels
        private double toDisplayY(double y)
        {
            if (imgCtrl.Source != null)
                return (y - toImageY(0)) / toImageH(1);
            else
                return y;
        }

        // translates measurements in image pixels to display pixels
        private double toDisplayW(double w)
        {
            return w / toImageW(1);
        }

        // translates measurements in image pixels to display pixels
        private double toDisplayH(double h)
        {
            return h / toImageH(1);
        }

        //
        // Occurs when the mouse enters a hot spot.
        //
        [Category("Mouse")]
        [Description("Occurs when the mouse enters a hot spot.")]
        public event WPFHotSpotEventHandler MouseEnterHotSpot;

        protected virtual void OnMouseEnterHotSpot(WPFHotSpotEventArgs e)
        {
            String title = e["title"];
            hasTitleAttr = (title != null) && (title != "");
            if (hasTitleAttr)
                ShowToolTip(title);

            String href = e["path"];
            isOnClickableHotSpot = (href != null) && ("" != href) && ('~' != href[0]);

            if (MouseEnterHotSpot != null)
                MouseEnterHotSpot(this, e);
        }

        //
        // Occurs when the mouse moves on a hot spot.
        //
        [Category("Mouse")]
        [Description("Occurs when the mouse moves on a hot spot.")]
        public event WPFHotSpotEventHandler MouseMoveHotSpot;

        protected virtual void OnMouseMoveHotSpot(WPFHotSpotEventArgs e)
        {
            if (MouseMoveHotSpot != null)
                MouseMoveHotSpot(this, e);
        }

        //
        // Occurs when the mouse leaves a hot spot.
        //
        [Category("Mouse")]
        [Description("Occurs when the mouse leaves a hot spot.")]
        public event WPFHotSpotEventHandler MouseLeaveHotSpot;

        protected virtual void OnMouseLeaveHotSpot(WPFHotSpotEventArgs e)
        {
            if (hasTitleAttr)
                ShowToolTip(GetDefaultToolTip());
            isOnClickableHotSpot = false;

            if (MouseLeaveHotSpot != null)
                MouseLeaveHotSpot(this, e);
        }

        //
        // Occurs when a mouse button is released on a hot spot.
        //
        [Category("Mouse")]
        [Description("Occurs when a mouse button is released on a hot spot.")]
        public event WPFHotSpotEventHandler MouseUpHotSpot;

        protected virtual void OnMouseUpHotSpot(WPFHotSpotEventArgs e)
        {
            if (MouseUpHotSpot != null)
                MouseUpHotSpot(this, e);
        }

        //
        // Occurs when a mouse button is pressed on a hot spot.
        //
        [Category("Mouse")]
        [Description("Occurs when a mouse button is pressed on a hot spot.")]
        public event WPFHotSpotEventHandler MouseDownHotSpot;

        protected virtual void OnMouseDownHotSpot(WPFHotSpotEventArgs e)
        {
            if (MouseDownHotSpot != null)
                MouseDownHotSpot(this, e);
        }

        //
        // Occurs when a hot spot is clicked.
        //
        [Category("Action")]
        [Description("Occurs when a hot spot is clicked.")]
        public event WPFHotSpotEventHandler ClickHotSpot;

        protected virtual void OnClickHotSpot(WPFHotSpotEventArgs e)
        {
            if (ClickHotSpot != null)
                ClickHotSpot(this, e);
        }

        //
        // Gets or sets the chart that is displayed inside the chart viewer.
        //
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public BaseChart Chart
        {
            get
            {
                return cv.Chart;
            }

            set
            {
                cv.Chart = value;
                if (cv.Chart != null)
                {
                    // 
                    // Chart Director uses copy-on-write to enable live viwepoint update, so if you modify
                    // the chart (for example, by calling addDynamicLayer) after the ascyn rendering has
                    // occury, the modificaiton is forced to copy to generate a new chart object in order to 
                    // keep the chart used in the ascyn rendering unchangd.
                    //
                    // Here we call makeChart3, which force the image to be rendered and stop further
                    // modification, so the chart is fully "committed" even if it is modified later.
                    //
                    //
                    if (delayedChartUpdate != 0)
                        cv.Chart.makeChart3();
                }
                else
                    imgCtrl.Source = null;
                if (delayedChartUpdate == 0)
                    commitChartUpdate();
                else if (delayedChartUpdate < 2)
                    delayedChartUpdate = 2; // need to commit chart update later
            }
        }

        private void commitChartUpdate()
        {
            if (Chart != null)
            {
                setImageFromChart(Chart);
                cv.setChartMetrics(Chart);
            }
        }

        private WinChartSizeMode winSizeMode = WinChartSizeMode.AutoSize;
        //
        // Controls how the chart viewer fits the chart image.
        //
        [Category("Layout")]
        [Description("Controls how the chart image is to be fitted inside the chart viewer")]
        [DefaultValue(WinChartSizeMode.AutoSize)]
        public WinChartSizeMode ChartSizeMode
        {
            get
            {
                return winSizeMode;
            }

            set
            {
                winSizeMode = value;
                if (isDesignTime())
                    return;
                if (winSizeMode == WinChartSizeMode.AutoSize)
                    imgCtrl.Stretch = Stretch.None;
                else
                    imgCtrl.Stretch = Stretch.Uniform;
            }
        }

        //
        // Gets or sets the current image map, which is an HTML fragment representing the hot spot of clickable or
        // hoverable regions.
        //
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public String ImageMap
        {
            get
            {
                return cv.ImageMap;
            }
            set
            {
                cv.ImageMap = value;
            }
        }

        //
        // Gets the hot spot at the given (x, y) coordinate.
        //
        public Hashtable GetHotSpot(double x, double y)
        {
            return cv.getHotSpot(toImageX(x), toImageY(y));
        }

        //
        // Shows a tool tip with the given text.
        //
        public void ShowToolTip(string text)
        {
            toolTipCtrl.ShowToolTip(text);
        }

        private bool isDesignTime()
        {
            return DesignerProperties.GetIsInDesignMode(this);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            Size sz = base.MeasureOverride(availableSize);
            if (isDesignTime())
                // use a smaller default size in the design time
                sz = new Size(Math.Min(300, availableSize.Width), Math.Min(availableSize.Height, 200));
            return sz;
        }

        private void InitializeComponent()
        {
            // Ensure that every pixel is aligned to integer device coordinates to avoid antialiasing blur
            UseLayoutRounding = true;

            // Ensure that the underlying state is synchronized with the ambient attributes.
            holdTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
            holdTimer.Tick += new System.EventHandler(holdTimer_Tick);
            toolTipCtrl = new ChartToolTipService(this);


            //
            // Dynamically create the image control since many of its properties are no longer supported
            // in WPF and no default constructor is defined.
            //
            Children.Add(imgCtrl = new Image());
            imgCtrl.StretchDirection = StretchDirection.Both;
            imgCtrl.UseLayoutRounding = true;

            // Initial display - Logo
            if (isDesignTime())
            {
                imgCtrl.Stretch = Stretch.Fill;
                Children.Add(labelContainer = new Grid());
                TextBlock title = new TextBlock();
                ((Grid)labelContainer).Children.Add(title);
                title.Text = "ChartDirector Chart Viewer";
                title.FontSize = 15;
                title.FontWeight = FontWeights.Bold;
                title.TextAlignment = System.Windows.TextAlignment.Center;
                title.TextWrapping = TextWrapping.Wrap;
                title.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                title.VerticalAlignment = System.Windows.VerticalAlignment.Center;

                Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("ChartDirector.chartviewerbg.gif");
                if (stream != null)
                    setImageFromStream(stream);
            }
            else
            {
                imgCtrl.Stretch = Stretch.None;
                imgCtrl.StretchDirection = StretchDirection.Both;
            }
        }

        //
        // Variables to represent ambient properties.
        //
        private ChartToolTipService toolTipCtrl = null;

        //
        // Variables to represent pending update
        //
        private int delayedChartUpdate = 0;
        private bool pendingPaint = false;
        private bool delayImageMapUpdate = false;

        //
        // Variables to record the hot spot state.
        //
        private WPFHotSpotEventArgs lastMouseMoveEventArgs = null;
        private WPFHotSpotEventArgs lastMouseDownEventArgs = null;
        private bool hasTitleAttr = false;
        private bool isOnClickableHotSpot = false;

        //
        // Variables to record the drag state.
        //
        private bool isOnPlotArea = false;
        private bool isPlotAreaMouseDown = false;
        private bool isDragScrolling = false;

        //
        // Variables to record the view port update event
        //
        private bool isInViewPortChanged = false;

        internal WPFViewPortControl vpControl = null;

        public WPFChartViewer()
            : base()
        {
            InitializeComponent();
        }

        // variables for cursors
        private Cursor hotSpotCursor = Cursors.Hand;
        private Cursor ambientCursor = null;
        private Cursor zoomInCursor = null;
        private Cursor zoomOutCursor = null;
        private Cursor noZoomCursor = null;
        private Cursor scrollCursor = null;

        /// <summary>
        /// Handles mouse moves in this control.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point pointOnCanvas = e.GetPosition(this);

            // 
            // WinForm does update on paint, and it should ideally do ref Update here. But on WPF, no
            // ref Update API is provided. In order to match the behavior of WinForm, we delay the
            // chart update a bit later, equivalent to a "pseudo-ref Update".
            // 
            delayedChartUpdate = 1;

            // check need envoking mouse leaveplotarea event
            bool tmpIsOnPlotArea = isOnPlotArea;
            isOnPlotArea = (isPlotAreaMouseDown || inPlotArea(pointOnCanvas.X, pointOnCanvas.Y));
            if (isOnPlotArea)
            {
                //
                // Mouse on image area - check if mouse is over clickable areas.
                //
                onPlotAreaMouseMove(e);

                //
                // In drag zooming mode, update the selection rectangle
                //
                if (isPlotAreaMouseDown)
                    onPlotAreaMouseDrag(e);
            }
            else if (tmpIsOnPlotArea)
                onPlotAreaMouseOut(e);
            // 
            // Invoke MouseMoveChart and MouseLeaveChart events
            // 
            OnMouseMoveChart(e);

            //
            // Ensure the chart and image map (if any) are up to date. 
            //
            if (delayedChartUpdate > 1)
                commitChartUpdate();
            if (delayedChartUpdate > 2)
                Update();
            delayedChartUpdate = 0;
            if (delayImageMapUpdate)
            {
                delayImageMapUpdate = false;
                if (!isPlotAreaMouseDown)
                    updateViewPort(false, true);
            }

            Hashtable hotSpot = GetHotSpot(pointOnCanvas.X, pointOnCanvas.Y);
            if (hotSpot == null)
            {
                if (lastMouseMoveEventArgs != null)
                {
                    OnMouseLeaveHotSpot(lastMouseMoveEventArgs);
                    lastMouseMoveEventArgs = null;
                }
            }
            else
            {
                WPFHotSpotEventArgs hotSpotEventArgs = new WPFHotSpotEventArgs(e, hotSpot);

                if (lastMouseMoveEventArgs == null)
                    OnMouseEnterHotSpot(hotSpotEventArgs);
                else if (lastMouseMoveEventArgs.AttrValues != hotSpot)
                {
                    OnMouseLeaveHotSpot(lastMouseMoveEventArgs);
                    OnMouseEnterHotSpot(hotSpotEventArgs);
                }

                OnMouseMoveHotSpot(hotSpotEventArgs);
                lastMouseMoveEventArgs = hotSpotEventArgs;
            }

            Cursor curAmbient = ambientCursor;
            Cursor = getCursor(e);
            ambientCursor = curAmbient;

        }

        //
        // The IsMouseMove property indicates if a mouse move event is in progress. This
        // can be used to avoid time consuming tasks in the mouse move or mouse drag 
        // events so as to keep the mouse responsive.
        //
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsInMouseMoveEvent
        {
            get
            {
                return delayedChartUpdate != 0;
            }
        }

        ///
        // The IsMouseDragging property returns true if the mouse button is pressed.
        //
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsMouseDragging
        {
            get
            {
                return isPlotAreaMouseDown;
            }
        }

        private string GetDefaultToolTip() {
            return ChartToolTipService.defaultToolTip;
        }

        private bool mouseWheelZoomActive()
        {
            return (mouseWheelZoomRatio != 1) && (mouseWheelZoomRatio > 0);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            ShowToolTip(GetDefaultToolTip());
            base.OnMouseEnter(e); 
        }

        //
        // Handles mouse leave in this control.
        //

        protected override void OnMouseLeave(MouseEventArgs e)

        {
            ShowToolTip(null);
            applyAutoHide("mouseleave");

            if (lastMouseMoveEventArgs != null)
            {
                OnMouseLeaveHotSpot(lastMouseMoveEventArgs);
                lastMouseMoveEventArgs = null;
            }

            if (isOnPlotArea)
            {
                isOnPlotArea = false;
                onPlotAreaMouseOut(e);
            }

            OnMouseLeaveChart(e);
            base.OnMouseLeave(e);
        }

        //
        // Handles mouse release in this control.
        //
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            Point ep = e.GetPosition(this);

            Hashtable hotSpot = GetHotSpot(ep.X, ep.Y);
            if (hotSpot != null)
                OnMouseUpHotSpot(new WPFHotSpotEventArgs(e, hotSpot));

            if (isPlotAreaMouseDown)
            {
                isPlotAreaMouseDown = false;
                onPlotAreaMouseUp(e);
            }

            if ((e.ChangedButton == MouseButton.Left) && IsMouseCaptured)
            {
                ReleaseMouseCapture();
                if (InputHitTest(e.GetPosition(this)) != null)
                    OnClick(e);  // Equivalent to Click(sender, e) in WinForms
            }

            base.OnMouseUp(e);
        }
        //
        // Handles mouse press in this control.
        //
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            // 
            // User clicked the mouse, so we can hide the tool tip now.
            //
            ShowToolTip(null);

            //
            // Left button down - remember to record mouse states
            //
            if (e.ChangedButton == MouseButton.Left)
                CaptureMouse();

            //
            // In plot area, also perform plot area click processing
            //
            Point ep = e.GetPosition(this);
            if (inPlotArea(ep.X, ep.Y))
            {
                isPlotAreaMouseDown = true;
                onPlotAreaMouseDown(e);
            }

            //
            // Check if cursor is inside hot spot - if yes, fire hot spot event
            //
            Hashtable hotSpot = GetHotSpot(ep.X, ep.Y);
            if (hotSpot != null)
            {
                lastMouseDownEventArgs = new WPFHotSpotEventArgs(e, hotSpot);
                OnMouseDownHotSpot(lastMouseDownEventArgs);
            }
            else
            {
                lastMouseDownEventArgs = null;
            }
        }

        protected virtual void OnClick(MouseButtonEventArgs e)
        {
            if ((lastMouseDownEventArgs != null) && !isDragScrolling)
                OnClickHotSpot(lastMouseDownEventArgs);
        }

        //
        // Handles mouse wheel in this control.
        //
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);

            if (!IsMouseOnPlotArea)
                return;

            if (IsMouseOnPlotArea)
                applyMouseWheelAction(e, ChartMouseX, ChartMouseY);
        }

        private void applyMouseWheelAction(MouseWheelEventArgs e, double x, double y)
        {
            if (mouseWheelZoomActive() && cv.zoomAround(x, y,
                (e.Delta > 0) ? (1 / mouseWheelZoomRatio) : mouseWheelZoomRatio))
            {
                updateViewPort(true, false);
                delayImageMapUpdate = true;
            }
        }

        internal void applyMouseWheelAction(MouseWheelEventArgs e)
        {
            applyMouseWheelAction(e, PlotAreaLeft + PlotAreaWidth / 2.0, PlotAreaTop + PlotAreaHeight / 2.0);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            imgCtrl.Width = info.NewSize.Width;
            imgCtrl.Height = info.NewSize.Height;
            if (labelContainer != null)
            {
                labelContainer.Width = info.NewSize.Width;
                labelContainer.Height = info.NewSize.Height;
            }
            base.OnRenderSizeChanged(info);
        }

        //
        // Gets or sets the cursor to be used when it is over clickable hot spots or when drag scrolling.
        //
        [Description("The cursor that appears when the mouse moves over a clickable hot spot.")]
        [DefaultValue(typeof(Cursor), "Hand")]
        public Cursor HotSpotCursor
        {
            get
            {
                return hotSpotCursor;
            }
            set
            {
                hotSpotCursor = value;
            }
        }

        //
        // Gets or sets the cursor for zoom in when it is mouse can be used to zoom in.
        //
        [Category("Zoom and Scroll")]
        [Description("The cursor that appears when the mouse can click to zoom in.")]
        [DefaultValue(null)]
        public Cursor ZoomInCursor
        {
            get
            {
                return zoomInCursor;
            }
            set
            {
                zoomInCursor = value;
            }
        }

        //
        // Gets or sets the cursor for zoom out when it is mouse can be used to zoom out.
        //
        [Category("Zoom and Scroll")]
        [Description("The cursor that appears when the mouse can click to zoom out.")]
        [DefaultValue(null)]
        public Cursor ZoomOutCursor
        {
            get
            {
                return zoomOutCursor;
            }
            set
            {
                zoomOutCursor = value;
            }
        }

        //
        // Gets or sets the cursor that shows zooming cannot be performed.
        //
        [Category("Zoom and Scroll")]
        [Description("The cursor that appears when the mouse is in zoom in/out mode, but the zoom in/out limit has been reached.")]
        [DefaultValue(null)]
        public Cursor NoZoomCursor
        {
            get
            {
                return noZoomCursor;
            }
            set
            {
                noZoomCursor = value;
            }
        }

        //
        // Gets or sets the cursor when it is mouse drag scrolling.
        //
        [Category("Zoom and Scroll")]
        [Description("The cursor that appears when the mouse can drag to scroll.")]
        [DefaultValue(null)]
        public Cursor ScrollCursor
        {
            get
            {
                return scrollCursor;
            }
            set
            {
                scrollCursor = value;
            }
        }

        //
        // Loads a cursor from a .cur resource
        //
        private Cursor loadCursor(string name)
        {
            Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("ChartDirector." + name);
            if (stream != null)
            {
                try
                {
                    return new Cursor(stream);
                }
                catch
                {
                }
                finally
                {
                    stream.Dispose();
                }
            }
            return null;
        }

        //
        // Resolve a cursor. If the cursor variable z is null, loads the cursor from a .cur
        // resource file and store in the cursor variable z.
        //
        private Cursor resolveCursor(ref Cursor z, string name)
        {
            if (z == null)
                z = loadCursor(name);
            return z;
        }

        //
        // Gets the cursor to use when the mouse is on the given location
        //
        private Cursor getCursor(MouseEventArgs e)
        {
            if (isDragScrolling)
            {
                //
                // Drag scrolling
                //
                if (scrollCursor != null)
                    return scrollCursor;

                // 
                // If scrollCursor is null, use the default cursors.
                // 
                switch (ScrollDirection)
                {
                    case WinChartDirection.Horizontal:
                        return Cursors.ScrollWE;
                    case WinChartDirection.Vertical:
                        return Cursors.ScrollNS;
                    default:
                        return Cursors.ScrollAll;
                }
            }

            if (isOnPlotArea)
            {
                switch (mouseUsage)
                {
                    // 
                    // Zoom-in cursor
                    // 
                    case WinChartMouseUsage.ZoomIn:
                        if (canZoomIn())
                            return resolveCursor(ref zoomInCursor, "zoomin.cur");
                        else
                            return resolveCursor(ref noZoomCursor, "nozoom.cur");

                    //
                    // Zoom-out cursor
                    //
                    case WinChartMouseUsage.ZoomOut:
                        if (canZoomOut())
                            return resolveCursor(ref zoomOutCursor, "zoomout.cur");
                        else
                            return resolveCursor(ref noZoomCursor, "nozoom.cur");

                }
            }

            //
            // Hot spot
            // 
            return isOnClickableHotSpot ? hotSpotCursor : ambientCursor;
        }

        //
        // Gets the plotarea that is visisble to the mouse, expanding the plot area for some distance
        // defined by plotAreaMouseMargin.
        //
        private int PlotAreaLeft { get { return cv.PlotAreaLeft; } }
        private int PlotAreaTop { get { return cv.PlotAreaTop; } }
        private int PlotAreaWidth { get { return cv.PlotAreaWidth; } }
        private int PlotAreaHeight { get { return cv.PlotAreaHeight; } }

        //
        // Returns if the position (x, y) is in the plot area.
        //
        private bool inPlotArea(double x, double y)
        {
            return cv.inPlotArea(toImageX(x), toImageY(y));
        }

        //
        // Sets the margin outside the plot area that will be visible to the mouse pointer.
        //
        public void setPlotAreaMouseMargin(int margin)
        {
            setPlotAreaMouseMargin2(margin, margin, margin, margin);
        }

        //
        // Sets the margin outside the plot area that will be visible to the mouse pointer.
        //
        public void setPlotAreaMouseMargin2(int leftMargin, int rightMargin, int topMargin, int bottomMargin)
        {
            cv.setPlotAreaMouseMargin(leftMargin, rightMargin, topMargin, bottomMargin);
        }

        public void setPlotAreaMouseMargin(int leftMargin, int rightMargin, int topMargin, int bottomMargin)
        {
            setPlotAreaMouseMargin2(leftMargin, rightMargin, topMargin, bottomMargin);
        }

        //
        // Gets the border width of the selection rectangle.
        //
        [Category("Zoom and Scroll")]
        [Description("The border width of the zoom/scroll region selection box.")]
        [DefaultValue(2)]
        public int SelectionBorderWidth
        {
            get
            {
                return selectBoxLineWidth;
            }

            set
            {
                selectBoxLineWidth = value;
                if (rect != null)
                    rect.StrokeThickness = selectBoxLineWidth;
            }
        }

        //
        // Gets the border color of the selection rectangle.
        //
        [Category("Zoom and Scroll")]
        [Description("The border color of the zoom/scroll region selection box.")]
        [DefaultValue(typeof(Color), "Black")]
        public Color SelectionBorderColor
        {
            get
            {
                return selectBoxLineColor;
            }

            set
            {
                selectBoxLineColor = value;
                if (rect != null)
                    rect.Stroke = new SolidColorBrush(selectBoxLineColor);
            }
        }

        //
        // Occurs when the selection rectangle is changed.
        //
        [Category("Zoom and Scroll")]
        [Description("Occurs when the selection rectangle is changed.")]
        public event WPFSelectionEventHandler SelectionChanged;

        // 
        // Raises the SelectionChanged event.
        // 
        protected virtual void OnSelectionChanged(WPFSelectionEventArgs e)
        {
            if (SelectionChanged != null)
                SelectionChanged(this, e);
        }

        //
        // Draws the selection rectangle.
        //
        private void drawRect(MouseEventArgs e, double x, double y, double w, double h)
        {
            if (rect == null)
                Children.Add(rect = new Rectangle());

            //
            // Update drag scroll state
            //
            if (SelectionChanged != null)
            {
                double fx = ViewPortWidth / toDisplayW(PlotAreaWidth);
                double fy = ViewPortHeight / toDisplayH(PlotAreaHeight);
                double vpx = ViewPortLeft + (x - toDisplayX(PlotAreaLeft)) * fx;
                double vpy = ViewPortTop + (y - toDisplayY(PlotAreaTop)) * fy;
                double vpw = w * fx;
                double vph = h * fy;
                OnSelectionChanged(new WPFSelectionEventArgs(e, true, vpx, vpy, vpw, vph));
            }

            rect.StrokeThickness = selectBoxLineWidth;

            rect.Stroke = new SolidColorBrush(selectBoxLineColor);
            rect.Width = w;
            rect.Height = h;
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            rect.Visibility = Visibility.Visible;
        }

        //
        // Sets the selection rectangle visible or invisible.
        //
        private void setRectVisible(MouseEventArgs e, bool b)
        {
            //
            // Update drag scroll state
            //
            if ((SelectionChanged != null) && (!b) && (rect != null) && (rect.Visibility == Visibility.Visible))
                OnSelectionChanged(new WPFSelectionEventArgs(e, false, 0, 0, 1, 1));

            if (rect != null)
                rect.Visibility = b ? Visibility.Visible : Visibility.Hidden;
        }

        //
        // Gets the mouse position in the chart when the mouse is over the chart.
        //
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int ChartMouseX
        {
            get
            {
                return (int)Math.Round(toImageX(Mouse.GetPosition(this).X));
            }
        }

        //
        // Gets the mouse position in the chart when the mouse is over the chart.
        //
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int ChartMouseY
        {
            get
            {
                return (int)Math.Round(toImageY(Mouse.GetPosition(this).Y));
            }
        }

        //
        // Returns true if the mouse is on the chart image.
        //
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsMouseOnChart
        {
            get
            {
                BaseChart c = Chart;
                if ((c == null) || (c.getWidth() <= 0) || (0 >= c.getHeight()))
                    return false;
                else
                    return CdCoreUtil.isBound(0, ChartMouseX, c.getWidth() - 1) &&
                        CdCoreUtil.isBound(0, ChartMouseY, c.getHeight() - 1);
            }
        }

        //
        // Returns true if the mouse is in the plot area.
        //
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsMouseOnPlotArea
        {
            get
            {
                return IsMouseOnChart && cv.inExtendedPlotArea(ChartMouseX, ChartMouseY);
            }
        }

        //
        // Gets the mouse x position in the plot area when the mouse is on the plot area. This is the same as 
        // ChartMouseX when the mouse is within the plot area, or it is clipped to the closer plot area edge if
        // the mouse is outside the plot area.
        //
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int PlotAreaMouseX
        {
            get
            {
                int ret = currentPlotAreaMouseX;
                return (ret >= 0) ? ret : (PlotAreaLeft + PlotAreaWidth);
            }
        }

        //
        // Gets the mouse y position in the plot area when the mouse is on the plot area. This is the same as 
        // ChartMouseY when the mouse is within the plot area, or it is clipped to the closer plot area edge if
        // the mouse is outside the plot area.
        //
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int PlotAreaMouseY
        {
            get
            {
                int ret = currentPlotAreaMouseY;
                return (ret >= 0) ? ret : (PlotAreaTop + PlotAreaHeight);
            }
        }

        //
        // Occurs when the mouse moves on the chart.
        //
        [Category("Mouse")]
        [Description("Occurs when the mouse moves on the chart.")]
        public event System.Windows.Input.MouseEventHandler MouseMoveChart;

        //
        // Raises the MouseMoveChart event.
        //
        protected virtual void OnMouseMoveChart(System.Windows.Input.MouseEventArgs e)
        {
            //
            // Do mouse move chart event.
            // 
            if (MouseMoveChart != null)
                MouseMoveChart(this, e);

            //
            // Do mouse move plot area event.
            //
            if (IsMouseOnPlotArea)
                processMouseMovePlotArea(e);
            else
                processMouseLeavePlotArea(e);
        }

        //
        // Occurs when the mouse leaves the chart.
        //
        [Category("Mouse")]
        [Description("Occurs when the mouse leaves the chart.")]
        public event System.EventHandler MouseLeaveChart;

        //
        // Raises the MouseLeaveChart event.
        //
        protected virtual void OnMouseLeaveChart(System.EventArgs e)
        {
            applyAutoHide("mouseleavechart");

            //
            // Do mouse leave plot area event (if necessary)
            //
            processMouseLeavePlotArea(e);

            //
            // Do mouse leave chart event.
            //
            if (MouseLeaveChart != null)
                MouseLeaveChart(this, e);
        }

        //
        // Handles when the mouse move within the plot area.
        //
        private void processMouseMovePlotArea(System.Windows.Input.MouseEventArgs e)
        {
            isInMouseMovePlotArea = true;
            currentPlotAreaMouseX = CdCoreUtil.bound(PlotAreaLeft, ChartMouseX, PlotAreaLeft + PlotAreaWidth);
            currentPlotAreaMouseY = CdCoreUtil.bound(PlotAreaTop, ChartMouseY, PlotAreaTop + PlotAreaHeight);

            OnMouseMovePlotArea(e);
        }

        //
        // Handles when the mouse leaves the plot area.
        //
        private void processMouseLeavePlotArea(System.EventArgs e)
        {
            if (isInMouseMovePlotArea)
            {
                isInMouseMovePlotArea = false;
                applyAutoHide("mouseleaveplotarea");
                OnMouseLeavePlotArea(e);
            }
        }

        //
        // Occurs when the mouse moves on the plot area.
        //
        [Category("Mouse")]
        [Description("Occurs when the mouse moves on the plot area.")]
        public event System.Windows.Input.MouseEventHandler MouseMovePlotArea;

        //
        // Raises the MouseMovePlotArea event.
        //
        protected virtual void OnMouseMovePlotArea(System.Windows.Input.MouseEventArgs e)
        {
            if (MouseMovePlotArea != null)
                MouseMovePlotArea(this, e);
        }

        //
        // Occurs when the mouse leaves the plot area.
        //
        [Category("Mouse")]
        [Description("Occurs when the mouse leaves the plot area.")]
        public event System.EventHandler MouseLeavePlotArea;

        //
        // Raises the MouseLeavePlotArea event.
        //
        protected virtual void OnMouseLeavePlotArea(System.EventArgs e)
        {
            if (MouseLeavePlotArea != null)
                MouseLeavePlotArea(this, e);
        }

        //
        // Remove the dynamic layer from the chart iff the eventId is the "now", or it matches the
        // eventId parameter in the removeDynamicLayer call.
        //
        public void removeDynamicLayer(String eventId)
        {
            removeDynamicLayerEventId = (eventId == null) ? eventId : eventId.ToLower();

            if (removeDynamicLayerEventId == "now")
                applyRemoveDynamicLayer(removeDynamicLayerEventId);
        }

        //
        // Apply removeDynamicLayer if the eventId match the current removeDynamicLayerEventId
        //
        private void applyRemoveDynamicLayer(string eventId)
        {
            eventId = (eventId == null) ? eventId : eventId.ToLower();
            if ((eventId != null) && (eventId == removeDynamicLayerEventId))
            {
                if (Chart != null)
                    // Remove the dynamic layer from the chart 
                    Chart.removeDynamicLayer();
                removeDynamicLayerEventId = null;

                // Redraw the chart to update the display
                updateDisplay();
            }
        }

        //
        // Repaint the chart.
        //
        public void updateDisplay()
        {
            updateDisplay(true);
        }

        //
        // Repaint the chart.
        //
        public void updateDisplay(bool repaintNow)
        {
            if (delayedChartUpdate > 0)
                //
                // OnPaint is in progress, so don't repaint now
                //
                delayedChartUpdate = Math.Max(delayedChartUpdate, repaintNow ? 3 : 2);
            else
            {
                //
                // Not in paint method, so repaint now
                //
                commitChartUpdate();
                if (repaintNow)
                    Update();
            }
        }

        private void applyAutoHide(String eventId)
        {
            applyRemoveDynamicLayer(eventId);
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double ViewPortLeft
        {
            get
            {
                return cv.ViewPortLeft;
            }
            set
            {
                cv.ViewPortLeft = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double ViewPortTop
        {
            get
            {
                return cv.ViewPortTop;
            }
            set
            {
                cv.ViewPortTop = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double ViewPortWidth
        {
            get
            {
                return cv.ViewPortWidth;
            }
            set
            {
                cv.ViewPortWidth = value;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double ViewPortHeight
        {
            get
            {
                return cv.ViewPortHeight;
            }
            set
            {
                cv.ViewPortHeight = value;
            }
        }

        private WinChartMouseUsage mouseUsage = WinChartMouseUsage.Default;
        private const WinChartMouseUsage defaultMouseUsage = WinChartMouseUsage.Default;
        // Mouse pointer behaviour for left button down and mouse move
        [Category("Zoom and Scroll")]
        [Description("Determines if the mouse is used for scolling or zooming.")]
        [DefaultValue(WinChartMouseUsage.Default)]
        public WinChartMouseUsage MouseUsage
        {
            get
            {
                return mouseUsage;
            }

            set
            {
                mouseUsage = value;
            }
        }

        //
        // The zoom ratio for each mouse wheel click. Set to zero to disable zooming with mouse wheel.
        //
        private const double defaultMouseWheelZoomRatio = 1.0;
        private double mouseWheelZoomRatio = 1.0;

        [Category("Zoom and Scroll")]
        [Description("The zoom ratio for each occurance of the mouse wheel event.")]
        [DefaultValue(1.0)]
        public double MouseWheelZoomRatio
        {
            get
            {
                return mouseWheelZoomRatio;
            }
            set
            {
                mouseWheelZoomRatio = value;
            }
        }

         // Scroll direction
        private const WinChartDirection defaultScrollDirection = WinChartDirection.Horizontal;
        [Category("Zoom and Scroll")]
        [Description("Determines whether to scroll horizontally or vertically or both for mouse drag scrolling.")]
        [DefaultValue(WinChartDirection.Horizontal)]
        public WinChartDirection ScrollDirection
        {
            get
            {
                return cv.ScrollDirection;
            }

            set
            {
                cv.ScrollDirection = value;
            }
        }

        // Zoom direction
        private const WinChartDirection defaultZoomDirection = WinChartDirection.Horizontal;
        [Category("Zoom and Scroll")]
        [Description("Determines whether to zoom horizontally or vertically or both.")]
        [DefaultValue(WinChartDirection.Horizontal)]
        public WinChartDirection ZoomDirection
        {
            get
            {
                return cv.ZoomDirection;
            }

            set
            {
                cv.ZoomDirection = value;
            }
        }

        //
        // The zoom in ratio for each zoom in mouse click.
        //

        // The zoom in ratio for each mouse click
        private const double defaultZoomInRatio = 2.0;
        [Category("Zoom and Scroll")]
        [Description("The zoom in ratio for each zoom in mouse click. Should be greater than 1.")]
        [DefaultValue(2.0)]
        public double ZoomInRatio
        {
            get
            {
                return cv.ZoomInRatio;
            }

            set
            {
                cv.ZoomInRatio = value;
            }
        }

        //
        // The zoom out ratio for each zoom out mouse click. Should be less than 1.
        //

        // The zoom out ratio for each mouse click
        private const double defaultZoomOutRatio = 0.5;
        [Category("Zoom and Scroll")]
        [Description("The zoom out ratio for each zoom out mouse click. Should be less than 1.")]
        [DefaultValue(0.5)]
        public double ZoomOutRatio
        {
            get
            {
                return cv.ZoomOutRatio;
            }

            set
            {
                cv.ZoomOutRatio = value;
            }
        }

        internal double ZoomXYRatio
        {
            get
            {
                return cv.ZoomXYRatio;
            }
        }

        //
        // The maximum width of the view port that can be zoomed out to, expressed as a ratio of the total 
        // viewable region.
        //
        [Category("Zoom and Scroll")]
        [Description("The maximum width of the view port that can be zoomed out to, expressed as a ratio of the total viewable region.")]
        [DefaultValue(1.0)]
        public double ZoomOutWidthLimit
        {
            get
            {
                return cv.ZoomOutWidthLimit;
            }

            set
            {
                cv.ZoomOutWidthLimit = value;
            }
        }

        // The default zoom in limit
        private const double defaultZoomInLimit = 0.01;

        //
        // The minimum width of the view port that can be zoomed in to, expressed as a ratio of the total 
        // viewable region.
        //
        [Category("Zoom and Scroll")]
        [Description("The minimum width of the view port that can be zoomed in to, expressed as a ratio of the total viewable region.")]
        [DefaultValue(0.01)]
        public double ZoomInWidthLimit
        {
            get
            {
                return cv.ZoomInWidthLimit;
            }

            set
            {
                cv.ZoomInWidthLimit = value;
            }
        }

        //
        // The maximum height of the view port that can be zoomed out to, expressed as a ratio of the total 
        // viewable region.
        //
        [Category("Zoom and Scroll")]
        [Description("The maximum height of the view port that can be zoomed out to, expressed as a ratio of the total viewable region.")]
        [DefaultValue(1.0)]
        public double ZoomOutHeightLimit
        {
            get
            {
                return cv.ZoomOutHeightLimit;
            }

            set
            {
                cv.ZoomOutHeightLimit = value;
            }
        }

        //
        // The minimum width of the view port that can be zoomed in to, expressed as a ratio of the total 
        // viewable region.
        //
        [Category("Zoom and Scroll")]
        [Description("The minimum width of the view port that can be zoomed in to, expressed as a ratio of the total viewable region.")]
        [DefaultValue(0.01)]
        public double ZoomInHeightLimit
        {
            get
            {
                return cv.ZoomInHeightLimit;
            }

            set
            {
                cv.ZoomInHeightLimit = value;
            }
        }

        // Determines if the zoom-in operation is allowed
        private bool canZoomIn()
        {
            return cv.canZoomIn();
        }

        // Determines if the zoom-out operation is allowed
        private bool canZoomOut()
        {
            return cv.canZoomOut();
        }

        //
        // Validate the new ViewPortLeft etc are within the ZoomInLimit and ZoomOutLimit. If out of
        // range, adjust to the limits so that it is within the valid range.
        //
        public void validateViewPort()
        {
            cv.validateViewPort();
        }

        // Mouse drag threshold
        private const int defaultMinDragAmount = 5;
        private int minDragAmount = defaultMinDragAmount;
        [Category("Zoom and Scroll")]
        [Description("The minimum mouse drag distance before it will be treated as a real drag. This avoids small mouse vibrations from triggering zoom/scroll operations.")]
        [DefaultValue(5)]
        public int MinimumDrag
        {
            get
            {
                return minDragAmount;
            }
            set
            {
                minDragAmount = value;
            }
        }

        // Determines if we have actually dragged the mouse pointer enough to dismiss mouse
        // vibration
        private bool isDrag(Point e, WinChartDirection d)
        {
            double dx = Math.Abs(e.X - plotAreaMouseDownXPos);
            double dy = Math.Abs(e.Y - plotAreaMouseDownYPos);

            switch (d)
            {
                case WinChartDirection.Horizontal:
                    return dx >= minDragAmount;
                case WinChartDirection.Vertical:
                    return dy >= minDragAmount;
                default:
                    return dx >= minDragAmount || dy >= minDragAmount;
            }
        }

        ///
        // When the mouse is over a clickable region in the image, the mouse pointer may change shape, etc. The
        // following variables record the position that the mouse pointer was last down, and the location of the
        // clickable area (if any).
        //
        private double plotAreaMouseDownXPos = -1.0;
        private double plotAreaMouseDownYPos = -1.0;
        private double plotAreaMouseDownXStart = 0.0;
        private double plotAreaMouseDownYStart = 0.0;

        private System.Windows.Shapes.Rectangle rect = null;
        private int selectBoxLineWidth = 2;
        private System.Windows.Media.Color selectBoxLineColor = Colors.Black;
        //
        // When the mouse moves over a clickable area on the image, the mouse pointer may change shapes and
        // ChartDirector may show a clickable-area pop up, etc. Doing these operations requires time. The following
        // variables help to compress the number of times these operations need to be carried out when the mouse moves
        // rapidly, so as to reduce sluggishness in the mouse.
        private bool pendingNeedUpdateChart = false;
        private bool pendingNeedUpdateImageMap = false;

        //
        // Prevent repeated view port update events from firing when there are too frequent
        //
        private int updateInterval = 20;
        private bool isHoldTimerActive = false;
        private long holdTimerActivateTime = 0;
        //
        // Sets the minimium gap between view port events
        //
        [Category("Zoom and Scroll")]
        [Description("The minimum gap interval between two ViewPortChanged events in milliseconds.")]
        [DefaultValue(20)]
        public int UpdateInterval
        {
            get
            {
                return updateInterval;
            }

            set
            {
                updateInterval = value;
            }
        }


        // false if mouse is not over the visible plot area
        private bool isInMouseMovePlotArea = false;

        //
        //Records the last mouse position if the mouse is over the visible plot area,
        //otherwise it is -1.
        //
        int currentPlotAreaMouseX = -1;
        int currentPlotAreaMouseY = -1;

        //
        //ID of the pending removeDynamicLayer call
        //
        private String removeDynamicLayerEventId = null;

        // Mouse down in plot are event
        // <summary>
        /// Handles when the plot area is mouse down.
        /// </summary>
        private void onPlotAreaMouseDown(MouseButtonEventArgs e)
        {
            //
            // Call MouseDown event
            //
            if (e.ChangedButton == MouseButton.Left)
            {
                Point ep = e.GetPosition(this);
                plotAreaMouseDownXPos = ep.X;
                plotAreaMouseDownYPos = ep.Y;
                plotAreaMouseDownXStart = ViewPortLeft;
                plotAreaMouseDownYStart = ViewPortTop;
            }
        }

        //
        // Handles when the mouse move over the plot area.
        //
        // <summary>
        /// Handles when the plot area is mouse move.
        /// </summary>
        private void onPlotAreaMouseMove(MouseEventArgs e)
        {
            // in base class, do nothing
        }

        //
        // Handles when the mouse moves out of the plot area.
        //
        // <summary>
        /// Handles when the plot area is mouse out.
        /// </summary>
        private void onPlotAreaMouseOut(EventArgs e)
        {
            // in base class, do nothing
        }

        //<summary>
        /// Gets the dragging region
        /// </summary>
        private void getDragZoomRect(Point e, out double x, out double y, out double w, out double h) {
            x = Math.Min(e.X, plotAreaMouseDownXPos);
            y = Math.Min(e.Y, plotAreaMouseDownYPos);
            w = Math.Abs(e.X - plotAreaMouseDownXPos);
            h = Math.Abs(e.Y - plotAreaMouseDownYPos);

            if (ZoomXYRatio > 0)
            {
                //
                // Constrain the drag region to the plot area's x/y aspect ratio
                //
                double plotAreaRatio = (double)PlotAreaWidth / (double)PlotAreaHeight;
                switch (Math.Sign(toImageW(w) - toImageH(h) * plotAreaRatio))
                {
                    case -1:
                        // too tall
                        w = toDisplayW(toImageH(h) * plotAreaRatio);
                        break;
                    case 1:
                        // too wide
                        h = toDisplayH(toImageW(w) / plotAreaRatio);
                        break;
                }
                //
                // Adjust the top left corner of the drag region if necessary
                //
                if (x == e.X)
                    x = plotAreaMouseDownXPos - w;
                if (y == e.Y)
                    y = plotAreaMouseDownYPos - h;
            }
        }

        //<summary>
        /// Handles when the plot area is mouse drag.
        /// </summary>
        private void onPlotAreaMouseDrag(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point ep = e.GetPosition(this);
                switch (mouseUsage)
                {
                    //
                    // Mouse Drag Zooming
                    //
                    case WinChartMouseUsage.ZoomIn:
                        bool needSelect = canZoomIn() && isDrag(ep, ZoomDirection);
                        if (needSelect)
                        {
                            double plotX,
                            plotY,
                            plotW,
                            plotH;
                            getDragZoomRect(ep, out plotX, out plotY, out plotW, out plotH);
                            switch (ZoomDirection)
                            {
                                case WinChartDirection.Horizontal:
                                    // zoom horizonally - zoom selection spans the entire plot area vertically
                                    drawRect(e, plotX, toDisplayY(PlotAreaTop), plotW, toDisplayH(PlotAreaHeight));
                                    break;
                                case WinChartDirection.Vertical:
                                    // zoom vertically - zoom selection spans the entire plot area horizontally
                                    drawRect(e, toDisplayX(PlotAreaLeft), plotY, toDisplayW(PlotAreaWidth), plotH);
                                    break;
                                default:
                                    // Zoom both horizontally and vertically - need x and y
                                    drawRect(e, plotX, plotY, plotW, plotH);
                                    break;
                            }

                        }
                        setRectVisible(e, needSelect);
                        break;

                    //
                    // Mouse drag scrolling
                    //
                    case WinChartMouseUsage.ScrollOnDrag:
                    case WinChartMouseUsage.ScrollOnDrop:
                    case WinChartMouseUsage.ReverseScrollOnDrag:
                    case WinChartMouseUsage.ReverseScrollOnDrop:
                        if (isDragScrolling || isDrag(ep, ScrollDirection))
                        {
                            isDragScrolling = true;
                            // Scroll the view port (the view port will pull the image with it, giving
                            // an immediate feel)
                            if ((mouseUsage == WinChartMouseUsage.ScrollOnDrag) || (mouseUsage == WinChartMouseUsage.ReverseScrollOnDrag))
                                onScroll(ep, false);
                            else
                            {
                                double shiftX = (ScrollDirection == WinChartDirection.Vertical) ? 0 :
                                    cv.getDragX(toImageW(ep.X - plotAreaMouseDownXPos));
                                double shiftY = (ScrollDirection == WinChartDirection.Horizontal) ? 0 :
                                    cv.getDragY(toImageH(ep.Y - plotAreaMouseDownYPos));
                                drawRect(e, toDisplayX(PlotAreaLeft) + toDisplayW(shiftX), toDisplayY(PlotAreaTop) +
                                    toDisplayH(shiftY), toDisplayW(PlotAreaWidth), toDisplayH(PlotAreaHeight));
                                setRectVisible(e, true);
                            }
                        }
                        break;
                }
            }
        }

        //<summary>
        /// Handles when the plot area is mouse up.
        /// </summary>
        private void onPlotAreaMouseUp(MouseButtonEventArgs _e)
        {
            if (_e.ChangedButton == MouseButton.Left)
            {
                // Interprets the operations
                Point ep = _e.GetPosition(this);
                setRectVisible(_e, false);
                switch (mouseUsage)
                {
                    case WinChartMouseUsage.ZoomIn:
                        if (canZoomIn())
                        {
                            if (isDrag(ep, ZoomDirection))
                                onDragZoom(ep);
                            else
                                onZoom(ep, ZoomInRatio);
                        }
                        break;

                    case WinChartMouseUsage.ZoomOut:
                        if (canZoomOut())
                            onZoom(ep, ZoomOutRatio);
                        break;

                    default:
                        if (isDragScrolling)
                        {
                            if ((mouseUsage == WinChartMouseUsage.ScrollOnDrop) || (mouseUsage == WinChartMouseUsage.ReverseScrollOnDrop))
                                onScroll(ep, true);
                            else
                                updateViewPort(false, true);
                        }
                        break;
                }

                isDragScrolling = false;
            }
        }

        private void onZoom(Point e, double zoomRatio)
        {
            // Will center at the clicked point, and zoom by the specified ratio
            if (cv.zoomAt(toImageX(e.X), toImageY(e.Y), zoomRatio))
                updateViewPort(true, true);
        }

        private void onScroll(Point e, bool needUpdateMap)
        {
            double deltaX = plotAreaMouseDownXPos - e.X;
            double deltaY = plotAreaMouseDownYPos - e.Y;

            if ((mouseUsage == WinChartMouseUsage.ReverseScrollOnDrag) || (mouseUsage == WinChartMouseUsage.ReverseScrollOnDrop))
            {
                // Reverse mouse drag scrolling
                deltaX = -deltaX;
                deltaY = -deltaY;
            }

            // Will scroll the view port just like a scrollbar, in proportion with the mouse drag
            // distance
            if (cv.dragScroll(plotAreaMouseDownXStart, plotAreaMouseDownYStart, toImageW(deltaX), toImageH(deltaY)))
                updateViewPort(true, needUpdateMap);
        }

        private void onDragZoom(Point e)
        {
            // Will zoom into the area enclosed by the mouse drag rectangle. The zoom operation will
            // select the largest rectangular area with an aspect ratio equals to that of the plot area
            // that can enclose the mouse drag rectangle, and select that rectangualr area as the new
            // view port.
            double x, y, w, h;
            getDragZoomRect(e, out x, out y, out w, out h);
            if (cv.zoomTo(toImageX(x), toImageY(y), toImageW(w), toImageH(h)))
                updateViewPort(true, true);
        }

        // Called when the container component size changes. The viewport should update to reflect
        // the new size.
        internal void updateViewPortIfNecessary(double newVpLeft, double newVpTop, double newVpWidth,
            double newVpHeight, bool updateMapNow)
        {
            if (cv.updateViewPortIfNecessary(newVpLeft, newVpTop, newVpWidth, newVpHeight))
                updateViewPort(true, updateMapNow);
        }

        public virtual void updateViewPort(bool needUpdateChart, bool needUpdateImageMap)
        {
            if (!isInViewPortChanged)
            {
                //
                // Can call the client event handler
                //

                // save the parameters as pending
                pendingNeedUpdateChart |= needUpdateChart;
                pendingNeedUpdateImageMap |= needUpdateImageMap;

                //
                // If within the holding timer period, do not allow client event handler be called now
                //
                if (isHoldTimerActive)
                {
                    // check if hold timer has expired
                    if ((DateTime.Now.Ticks - holdTimerActivateTime) < holdTimer.Interval.Ticks)
                        // do not allow client event handler be called now. The update will be
                        // processed when the holding timer expires.
                        return;
                    else
                    {
                        //
                        // if the hold timer has expired, it is time to reset it.
                        //
                        holdTimer.IsEnabled = false;
                        isHoldTimerActive = false;
                    }
                }

                // 
                // WinForm does update immediately.  WPF has no UpdateLayout method, so we 
                // note that the Update is pending and then do it later on MouseMove
                // commit any prior display update so they will apply to the old view port before the
                // view port changes
                // 
                if (pendingPaint && (delayedChartUpdate != 0))
                    delayedChartUpdate = 3;

                //
                // invoke the ViewChanged event for interested clients
                //
                isInViewPortChanged = true;

                // Validate the new ViewPortLeft etc are within the ZoomInLimit and ZoomOutLimit. If out
                // of range, adjust to the limits so that it is within the valid range.
                validateViewPort();

                OnViewPortChanged(new WPFViewPortEventArgs(pendingNeedUpdateChart, pendingNeedUpdateImageMap));
                isInViewPortChanged = false;
                pendingNeedUpdateChart = false;
                pendingNeedUpdateImageMap = false;

                //
                // Set a hold timer so that the next client event handler call can happen no sooner
                // than a specified time
                //
                if (updateInterval > 0)
                {
                    holdTimer.Interval = new TimeSpan(updateInterval * (long)TimeSpan.TicksPerMillisecond);
                    holdTimer.IsEnabled = true;
                    isHoldTimerActive = true;
                    holdTimerActivateTime = DateTime.Now.Ticks;
                }
            }
        }

        /// <summary>
        /// Handles the holdTimer after it expired.
        /// </summary>
        private void holdTimer_Tick(object sender, EventArgs e)
        {
            //
            // Reset the hold timer
            //
            holdTimer.IsEnabled = false;
            isHoldTimerActive = false;

            if (pendingNeedUpdateChart || pendingNeedUpdateImageMap)
            {
                //
                // Do the pending view port update
                //
                updateViewPort(pendingNeedUpdateChart, pendingNeedUpdateImageMap);
            }
            else if (pendingPaint)
            {
                //
                // Do the pending paint (if any)
                //
                Update();
            }
        }

        //
        // The IsInViewPortChanged property returns true if the ViewPortChanged event is in progress. This
        // can be used to avoid time consuming tasks in the ViewPortChanged event so as to keep the mouse 
        // responsive.
        //
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual bool IsInViewPortChangedEvent
        {
            get
            {
                return isInViewPortChanged;
            }
        }

        //
        // Occurs when the view port is changed by mouse actions or when updateViewPort is called.
        //
        [Category("Zoom and Scroll")]
        [Description("Occurs when the view port is changed by mouse actions or when updateViewPort is called.")]
        public event WPFViewPortEventHandler ViewPortChanged;

        //
        // Raises the ViewPortChanged event.
        //
        protected virtual void OnViewPortChanged(WPFViewPortEventArgs e)
        {
            //
            // Client event handler processing goes here
            //
            if (ViewPortChanged != null)
                ViewPortChanged(this, e);

            if (e.NeedUpdateChart && (vpControl != null))
                vpControl.updateDisplay();
        }

        //
        // [obsolete - called setFullRangeH / setFullRangeV instead] Sets the range of data that can be displayed.
        //
        public void setFullRange(String id, double minValue, double maxValue)
        {
            cv.setFullRange(id, minValue, maxValue);
        }

        //
        // [obsolete - called setFullRangeH / setFullRangeV instead] Sets the range of data that can be displayed.
        //
        public void setFullRange(String id, DateTime minValue, DateTime maxValue)
        {
            setFullRange(id, ChartDirector.Chart.CTime(minValue), ChartDirector.Chart.CTime(maxValue));
        }

        /// <summary>
        /// Updates the range of data that can be displayed on X-axis.
        /// </summary>
        public bool updateFullRangeH(String id, double minValue, double maxValue, int updateType)
        {
            return cv.updateFullRangeH(id, minValue, maxValue, updateType);
        }

        /// <summary>
        /// Updates the range of data that can be displayed on X-axis.
        /// </summary>
        public bool updateFullRangeH(String id, DateTime minValue, DateTime maxValue, int updateType)
        {
            return updateFullRangeH(id, ChartDirector.Chart.CTime(minValue), ChartDirector.Chart.CTime(maxValue), updateType);
        }

        /// <summary>
        /// Updates the range of data that can be displayed on Y-axis.
        /// </summary>
        public bool updateFullRangeV(String id, double minValue, double maxValue, int updateType)
        {
            return cv.updateFullRangeV(id, minValue, maxValue, updateType);
        }

        /// <summary>
        /// Updates the range of data that can be displayed on Y-axis.
        /// </summary>
        public bool updateFullRangeV(String id, DateTime minValue, DateTime maxValue, int updateType)
        {
            return updateFullRangeV(id, ChartDirector.Chart.CTime(minValue), ChartDirector.Chart.CTime(maxValue), updateType);
        }

        /// <summary>
        /// Clear all the fullRangeH and fullRangeV ranges set.
        /// </summary>
        public void clearAllRanges()
        {
            cv.clearAllRanges();
        }

        /// <summary>
        /// Return the data value of the specified axis at the specified relative position in the view port.
        /// </summary>
        public double getValueAtViewPort(String id, double ratio, bool isLogScale)
        {
            return cv.getValueAtViewPort(id, ratio, isLogScale);
        }

        /// <summary>
        /// Return the data value of the specified axis at the specified relative position in the view port.
        /// </summary>
        public double getValueAtViewPort(String id, double ratio)
        {
            return getValueAtViewPort(id, ratio, false);
        }

        /// <summary>
        /// Return the relative position in the view port at the given data value of the axis specified.
        /// </summary>
        public double getViewPortAtValue(String id, double value, bool isLogScale)
        {
            return cv.getViewPortAtValue(id, value, isLogScale);
        }

        /// <summary>
        /// Return the relative position in the view port at the given data value of the axis specified.
        /// </summary>
        public double getViewPortAtValue(String id, double ratio)
        {
            return getViewPortAtValue(id, ratio, false);
        }

        /// <summary>
        /// For the specified linear axis, adjust its axis scaling parameters to match the view port.
        /// </summary>
        public void syncLinearAxisWithViewPort(String id, Axis axis)
        {
            cv.syncLinearAxisWithViewPort(id, axis);
        }

        /// <summary>
        /// For the specified log axis, adjust its axis scaling parameters to match the view port.
        /// </summary>
        public void syncLogAxisWithViewPort(String id, Axis axis)
        {
            cv.syncLogAxisWithViewPort(id, axis);
        }

        /// <summary>
        /// For the specified date/time axis, adjust its axis scaling parameters to match the view port.
        /// </summary>
        public void syncDateAxisWithViewPort(String id, Axis axis)
        {
            cv.syncDateAxisWithViewPort(id, axis);
        }
    }
}
