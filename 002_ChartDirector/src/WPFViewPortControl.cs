using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace ChartDirector
{
    //
    // ChartDirector for .NET has an additional WPFViewPortControl to complement the WPF ChartViewer. The
    // WPFViewPortControl shows the chart of the entire data range, so the user can pick the subrange 
    // to view in the smaller WPFChartViewer. 
    //

    /// <summary>
    /// The WPFViewPortControl provides the user an overview of the entire data range, and lets the user pick a
    /// subrange to view in detail.</summary>
    /// <remarks>
    /// <para>You can resize and move the viewport in the WPFViewPortControl using the mouse. When the viewport
    /// changes, it can inform the associated WPFChartViewer to change the chart to a new x axis scaling in real time.
    /// To do that, you need to set the ViewPortLeft and ViewPortWidth of the WPFChartViewer in the
    /// WPFViewPortChanged event handler.</para>
    /// <para>You can also make the WPFViewPortControl work in reverse. In that case, instead of communicating to a
    /// WPFChartViewer, the WPFViewPortChanged event handler can use event parameter to get the new position of the
    /// viewport, and update an associated chart programmatically.</para>
    /// <para>ChartDirector has a FinanceChart that displays financial data charts in 640 different date ranges,
    /// starting from 1 day, 2 days, 1 month, 6 months, 1 year, 2 years, up to 10 years, each at 10 different zoom
    /// levels. When such a chart is associated with a WPFViewPortControl, the viewport can snap to the standard date
    /// ranges, and the user can switch between the date ranges using the mouse wheel."</para> 
    /// </remarks>
    [System.Drawing.ToolboxBitmap (typeof(WPFViewPortControl), "winviewportcontrolicon.png")]
    [DescriptionAttribute("ChartDirector for .NET WPFViewPortControl")]
    public class WPFViewPortControl : Canvas
    {
        /// <summary>
        /// Initialize the static fields and properties of WPFViewPortControl
        /// </summary>
        static WPFViewPortControl()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(WPFViewPortControl),
                new FrameworkPropertyMetadata(typeof(WPFViewPortControl)));
            FrameworkElement.CursorProperty.OverrideMetadata(typeof(WPFViewPortControl),
                new FrameworkPropertyMetadata(OnCursorChanged));
        }

        private static Color toMediaColor(System.Drawing.Color c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        private static System.Drawing.Color fromMediaColor(Color c)
        {
            return System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        private void Update()
        { }

        /////////////////////////////////////////////////////////////////////////////////////////////
        // Member variables
        private readonly AbstractWinViewPortControl vpc = new AbstractWinViewPortControl();

        WinChartSizeMode winSizeMode = WinChartSizeMode.AutoSize;

        //
        // The data needed for mouse handling
        //
        private double mouseDownX = 0;
        private double mouseDownY = 0;

        //
        // The desktop cursor is saved in ambientCursor, so it can be restored when the chart does not want to
        // uses its own custom cursor.
        //
        private System.Windows.Input.Cursor ambientCursor = null;

        //
        // The cursor for each of the 9 areas (center, left edge, top edge, right edge, bottom edge, top-left, 
        // top-right, bottom-left, bottom-right) within the viewport control.
        //
        Cursor[] cursors = new Cursor[9];

        //
        // The following is for tracking the source of the Cursor change, so we know whether to take a new
        // ambientCursor.
        //
        bool isInSelf = false;

        /////////////////////////////////////////////////////////////////////////////////////////////
        // Constructor
        public WPFViewPortControl()
        {
            InitializeComponent();
        }

        /////////////////////////////////////////////////////////////////////////////////////////////
        // Layout methods

        private bool isDesignTime()
        {
            return DesignerProperties.GetIsInDesignMode(this);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            Size res = base.MeasureOverride(availableSize);
            if (isDesignTime())
                res = new Size(Math.Min(300, availableSize.Width), Math.Min(availableSize.Height, 200));

            return res;
        }

        // In case of a design time image, the label and the viewport overlay are scaled to the control size
        // using a ScaleTransform.
        private Image imgCtrl;
        private FrameworkElement labelContainer;
        private ScaleTransform containerScale;

        private void setImageFromStream(Stream stream)
        {
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = stream;
            img.EndInit();
            imgCtrl.Source = img;
        }

        private void setImageFromChart(BaseChart chart)
        {
            if (chart != null)
            {
                //
                // Creates a copy of the image from the .NET Imaging.Image. As it makes a copy, we do not need 
                // to keep the original Imaging.Image, so it can be discarded.
                //
                WriteableBitmap bmp = CdCoreUtil.outWriteableBitmap(chart.makeChart3(), imgCtrl.Source as WriteableBitmap); 
                if (bmp != imgCtrl.Source)
                    imgCtrl.Source = bmp;

                if (winSizeMode == WinChartSizeMode.AutoSize)
                {
                    Width = imgCtrl.Width = imgCtrl.Source.Width;
                    Height = imgCtrl.Height = imgCtrl.Source.Height;
                }
            }
            else
                imgCtrl.Source = null;
        }

        // Initialize Component
        private void InitializeComponent()
        {
            UseLayoutRounding = true;

            this.Children.Add(imgCtrl = new Image());
            imgCtrl.StretchDirection = StretchDirection.Both;

            if (isDesignTime())
            {
                imgCtrl.Stretch = Stretch.Fill;

                // In design mode, show a default "ViewPortControl" image.
                this.Children.Add(this.labelContainer = new Grid());
                TextBlock label = new TextBlock();
                ((Grid)labelContainer).Children.Add(label);
                label.Text = "Viewport Control";
                label.FontSize = 15;
                label.FontWeight = FontWeights.Bold;
                label.TextAlignment = TextAlignment.Center;
                label.TextWrapping = TextWrapping.Wrap;
                label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                label.VerticalAlignment = VerticalAlignment.Center;

                Stream stream = Assembly.GetExecutingAssembly().
                    GetManifestResourceStream("ChartDirector.viewportcontrolbg.gif");
                if (stream != null) setImageFromStream(stream);

                //
                // To simulate the occlusive effects of the viewport, we paint a layer of semi-transparent color
                // over the design time image to make the image appear darker, and then paint a viewport over it.
                //
                this.containerScale = new ScaleTransform(300, 200);
                RectangleGeometry outerContour = new RectangleGeometry(new Rect(0, 0, 1, 1));
                RectangleGeometry innerContour = new RectangleGeometry(new Rect(0.15, 0.15, 0.7, 0.7));
                Path path1 = new Path();
                path1.Fill = new SolidColorBrush(Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF));
                path1.Data = new CombinedGeometry(GeometryCombineMode.Exclude, outerContour, innerContour,
                    containerScale);
                this.Children.Add(path1);

                Path path2 = new Path();
                path2.StrokeThickness = 1;
                path2.Data = new CombinedGeometry(GeometryCombineMode.Exclude, innerContour, Geometry.Empty, 
                    containerScale);
                path2.Stroke = new SolidColorBrush(Color.FromArgb(0x80, 0x00, 0x00, 0x00));
                this.Children.Add(path2);
            }
            else
            {
                //
                // At runtime, this control works as an image control, displaying the chart.
                // 
                imgCtrl.Stretch = Stretch.None;
                imgCtrl.StretchDirection = StretchDirection.Both;
            }

            //
            // Set the cursors used for moving and resizing the viewport
            //
            setCursor(4, Cursors.SizeWE);
            setCursor(6, Cursors.SizeWE);
            setCursor(8, Cursors.SizeNS);
            setCursor(2, Cursors.SizeNS);
            setCursor(7, Cursors.SizeNWSE);
            setCursor(9, Cursors.SizeNESW);
            setCursor(1, Cursors.SizeNESW);
            setCursor(3, Cursors.SizeNWSE);
            setCursor(5, null);
        }

        //
        // Properties that are data binded - basically delegate Chart, DragInsideToMove, DragOutsideToSelect, 
        // DragBorderToResize, ClickToCenter to AbstractWinViewPortControl.
        //

        [System.ComponentModel.Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public BaseChart Chart
        {
            get { return vpc.Chart; }
            set
            {
                vpc.Chart = value;
                setImageFromChart(value);
            }
        }

        /// <summary>
        /// Gets or sets the WPFChartViewer associated with the WPFViewPortControl. When WPFChartViewer is associated with
        /// a WPFViewPortControl control, you can treat the pair as working in forward or reverse mode.
        /// </summary>
        /// <remarks>
        /// <para>In forward mode, the WPFChartViewer is the dominant part. You just need to setup the WPFChartViewer,
        /// and let it handle the WPFViewPortControl as well. This is the most elegant approach. However, this requires
        /// a dual-panel interface for the data in the WPFChartViewer and the WPFViewPortControl.</para>
        /// <para>In reverse mode, the WPFViewPortControl is the dominant part. This allows a single-panel interface, but
        /// requires you to handle the WPFViewPortChanged event in the WPFViewPortControl in order to scroll and zoom the
        /// WPFChartViewer.</para>
        /// <para>Usually you should set the WPFChartViewer property of the WPFViewPortControl in the Designer. If the
        /// WPFViewPortControl is created programmatically, you can set the value using the WPFChartViewer
        /// constructor.</para>
        /// </remarks>
        [System.ComponentModel.Browsable(false)]
        [Description("The WPFChartViewer that this control binds to")]
        [DefaultValue(null)]
        [TypeConverter(typeof(NameReferenceConverter))]
        public WPFChartViewer Viewer
        {
            get { return viewer; }
            set
            {
                // Clear previous binding
                if (viewer != null) viewer.vpControl = null;

                viewer = value;

                // Set new binding
                if (viewer != null) viewer.vpControl = this;
                vpc.setChartViewer(null != viewer ? viewer.cv : null);
            }
        }
        private WPFChartViewer viewer;

        // 
        // Property to allow control over the resizing of the chart image
        //
        /// <summary>
        /// Gets or sets the mode the size of the chart image is represented.
        /// The mode could either be AutoSize or StrechImage. In AutoSize, the WPFViewPortControl is sized so that it
        /// can exactly fit the chart. In StretchImage, the WPFViewPortControl is sized to the size specified by custom
        /// code, and the chart will be stretched to fit inside it.
        /// </summary>
        [Category("Layout")]
        [Description("Controls how the chart image is to be fitted inside the chart viewer")]
        [DefaultValue(WinChartSizeMode.AutoSize)]
        public WinChartSizeMode ChartSizeMode
        {
            get { return winSizeMode; }
            set
            {
                winSizeMode = value;

                //
                // At design time, the image stretching is fixed regardless of what the ChartSizeMode is. At
                // run time, we need to explicitly set it to stretchable.
                //
                if (isDesignTime()) return;
                if (winSizeMode == WinChartSizeMode.AutoSize)
                    imgCtrl.Stretch = Stretch.None;
                else
                    imgCtrl.Stretch = Stretch.Uniform;
            }
        }

        /// <summary>
        /// Gets or sets whether dragging outside the viewport in the control will result in a new viewport being
        /// selected. 
        /// </summary>
        [Category("Behavior")]
        [Description("Drag outside the viewport to select a region to move the viewport to")]
        [DefaultValue(true)]
        public bool DragOutsideToSelect
        {
            get { return vpc.DragOutsideToSelect; }
            set { vpc.DragOutsideToSelect = value; }
        }

        /// <summary>
        /// Gets or sets whether dragging inside the viewport will move the the viewport.
        /// </summary>
        [Category("Behavior")]
        [Description("Drag inside the viewport to move the viewport")]
        [DefaultValue(true)]
        public bool DragInsideToMove
        {
            get { return vpc.DragInsideToMove; }
            set { vpc.DragInsideToMove = value; }
        }

        /// <summary>
        /// Gets or sets whether dragging the viewport border will resize the viewport.
        /// </summary>
        [Category("Behavior")]
        [Description("Drag the viewport border to resize the viewport")]
        [DefaultValue(true)]
        public bool DragBorderToResize
        {
            get { return vpc.DragBorderToResize; }
            set { vpc.DragBorderToResize = value; }
        }

        /// <summary>
        /// Whether clicking on a point will center the viewport at that point.
        /// </summary>
        [Category("Behavior")]
        [Description("Click to center the viewport")]
        [DefaultValue(true)]
        public bool ClickToCenter
        {
            get { return vpc.ClickToCenter; }
            set { vpc.ClickToCenter = value; }
        }

        //
        // Property to control the view port color
        //

        /// <summary>
        /// Gets or sets the fill color of the viewport.
        /// </summary>
        [Category("Appearance")]
        [Description("The fill color of the viewport.")]
        [DefaultValue(typeof(Color), "Transparent")]
        public Color ViewPortFillColor
        {
            get { return toMediaColor(vpc.ViewPortFillColor); }
            set { vpc.ViewPortFillColor = fromMediaColor(value); }
        }

        /// <summary>
        /// Gets or sets the border color of the viewport.
        /// </summary>
        [Category("Appearance")]
        [Description("The border color of the viewport.")]
        [DefaultValue(typeof(Color), "0x7F000000")]
        public Color ViewPortBorderColor
        {
            get { return toMediaColor(vpc.ViewPortBorderColor); }
            set { vpc.ViewPortBorderColor = fromMediaColor(value); }
        }

        /// <summary>
        /// Gets or sets the border width of the viewport.
        /// </summary>
        [Category("Appearance")]
        [Description("The border width of the viewport.")]
        [DefaultValue(1)]
        public int ViewPortBorderWidth
        {
            get { return vpc.ViewPortBorderWidth; }
            set { vpc.ViewPortBorderWidth = value; }
        }

        /// <summary>
        /// Gets or sets the color of the region outside the viewport.
        /// </summary>
        [Category("Appearance")]
        [Description("The color outside of the viewport.")]
        [DefaultValue(typeof(Color), "0x7FFFFFFF")]
        public Color ViewPortExternalColor
        {
            get { return toMediaColor(vpc.ViewPortExternalColor); }
            set { vpc.ViewPortExternalColor = fromMediaColor(value); }
        }

        /// <summary>
        /// Gets or sets the border color of the selection box.
        /// </summary>
        [Category("Appearance")]
        [Description("The border color of the selection box.")]
        [DefaultValue(typeof(Color), "0x7F000000")]
        public Color SelectionBorderColor
        {
            get { return toMediaColor(vpc.SelectionBorderColor); }
            set { vpc.SelectionBorderColor = fromMediaColor(value); }
        }

        /// <summary>
        /// Gets or sets the border width of the selection box.
        /// </summary>
        [Category("Appearance")]
        [Description("The border width of the selection box.")]
        [DefaultValue(1)]
        public int SelectionBorderWidth
        {
            get { return vpc.SelectionBorderWidth; }
            set { vpc.SelectionBorderWidth = value; }
        }

        // 
        // Setting the cursor desktop cursor
        // 
        private static void OnCursorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WPFViewPortControl self = d as WPFViewPortControl;
            if (!(self.isInSelf))
                self.ambientCursor = e.NewValue as Cursor;
        }

        //
        // Set the ambient (desktop) cursor
        //
        private void setCursor(Cursor c)
        {
            isInSelf = true;
            this.Cursor = c;
            isInSelf = false;
        }

        // Convert a cursor position to an index into the array of the 9 positional cursors.
        static private int posToIndex(int p)
        {
            switch (p)
            {
                case 5: return 0;
                case 4: return 1;
                case 6: return 2;
                case 8: return 3;
                case 2: return 4;
                case 7: return 5;
                case 9: return 6;
                case 1: return 7;
                case 3: return 8;
                default: return -1;
            }
        }

        // Gets the WPF cursor corresponding to a position
        private Cursor getCursor(int p)
        {
            int index = posToIndex(p);
            return ((index != -1) && (cursors[index] != null)) ? cursors[index] : ambientCursor;
        }

        // Sets the WPF cursor corresponding to a position
        private void setCursor(int p, Cursor cursor)
        {
            if (p == 0)
                ambientCursor = cursor;
            else
            {
                int index = posToIndex(p);
                if ((index >= 0) && (index < cursors.Length))
                    cursors[index] = cursor;
            }
        }

        /////////////////////////////////////////////////////////////////////////////////////////////
        // Coordinate conversion

        // Compute the scale factor from display to image coordinates
        private double displayToImageX()
        {
            if (imgCtrl.Source == null) return 1;
            else if (imgCtrl.Stretch == Stretch.Uniform)
                return Math.Max(imgCtrl.Source.Width / imgCtrl.ActualWidth, imgCtrl.Source.Height / imgCtrl.ActualHeight);
            else
                return imgCtrl.Source.Width / imgCtrl.ActualWidth;
        }

        private double displayToImageY()
        {
            if (imgCtrl.Source == null) return 1;
            else if (imgCtrl.Stretch == Stretch.Uniform)
                return Math.Max(imgCtrl.Source.Width / imgCtrl.ActualWidth, imgCtrl.Source.Height / imgCtrl.ActualHeight);
            else
                return imgCtrl.Source.Height / imgCtrl.ActualHeight;
        }

        // Map the display x-coordinate to the image x-coordinate
        private double toImageX(double x)
        {
            if (imgCtrl.Source != null)
            {
                double factor = displayToImageX();
                switch (imgCtrl.HorizontalAlignment)
                {
                    case System.Windows.HorizontalAlignment.Left:
                        return x * factor;
                    case System.Windows.HorizontalAlignment.Right:
                        return x * factor - (ActualWidth * factor - imgCtrl.Source.Width);
                    default:
                        return x * factor - (ActualWidth * factor - imgCtrl.Source.Width) / 2.0;
                }
            }

            return x;
        }

        // Map the display y-coordinate to the image y-coordinate
        private double toImageY(double y)
        {
            if (imgCtrl.Source != null)
            {
                double factor = displayToImageY();
                switch (imgCtrl.VerticalAlignment)
                {
                    case VerticalAlignment.Top:
                        return y * factor;
                    case VerticalAlignment.Bottom:
                        return y * factor - (ActualHeight * factor - imgCtrl.Source.Height);
                    default:
                        return y * factor - (ActualHeight * factor - imgCtrl.Source.Height) / 2.0;
                }
            }

            return y;
        }

        /////////////////////////////////////////////////////////////////////////////////////////////
        // Mouse event handling

        //
        // Some operations is considered a "drag operation" if the mouse moves more than a margin from its original
        // position.
        //
        private bool isDrag(Point e)
        {
            if (viewer == null) return false;
            int minDrag = viewer.MinimumDrag;
            double moveX = Math.Abs(mouseDownX - e.X);
            double moveY = Math.Abs(mouseDownY - e.Y);
            return (moveX >= minDrag) || (moveY >= minDrag);
        }

        //
        // Mouse pressed event handler
        //
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.ChangedButton == MouseButton.Left)
                CaptureMouse();

            // Only handling left-button-down
            if ((viewer == null) || (e.ChangedButton != MouseButton.Left)) return;

            Point p = e.GetPosition(this);
            mouseDownX = p.X;
            mouseDownY = p.Y;
            vpc.handleMouseDown(toImageX(p.X), toImageY(p.Y));
        }

        //
        // Mouse released event handler
        //
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                ReleaseMouseCapture();
            base.OnMouseUp(e);

            if ((viewer == null) || (e.ChangedButton != MouseButton.Left)) return;

            Point p = e.GetPosition(this);
            vpc.handleMouseUp(toImageX(p.X), toImageY(p.Y));
            updateDisplayIfNecessary();
        }

        //
        // Mouse moved event handler
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (viewer == null) return;

            Point p = e.GetPosition(this);
            vpc.handleMouseMove(toImageX(p.X), toImageY(p.Y), isDrag(p));

            // We need to preserve the ambient cursor after updates. Since this is the only place that the cursor 
            // is updated automatically, we can save the cursor before and restore it after updates.
            Cursor cursor = ambientCursor;
            base.Cursor = getCursor(vpc.MouseCursor);
            ambientCursor = cursor;

            updateDisplayIfNecessary();
        }

        //
        // Whenever the mouse handling function means that the viewport control, we need to update ourselves.
        //
        private void updateDisplayIfNecessary()
        {
            if (vpc.NeedUpdateDisplay)
            {
                setImageFromChart(this.Chart);
                this.Update();
            }

            if (vpc.NeedUpdateChart || vpc.NeedUpdateImageMap)
                viewer.updateViewPort(vpc.NeedUpdateChart, vpc.NeedUpdateImageMap);
        }

        //
        // Update the display (the member variable "img" must have been updated with a  new chart)
        //
        public void updateDisplay()
        {
            vpc.paintViewPort();
            setImageFromChart(this.Chart);
            this.Update();
        }

        //
        // Resizing handler
        //
        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            imgCtrl.Width = info.NewSize.Width;
            double w = info.NewSize.Width;
            imgCtrl.Height = info.NewSize.Height;
            double h = info.NewSize.Height;

            if (labelContainer != null)
            {
                labelContainer.Width = w;
                labelContainer.Height = h;
            }

            if (containerScale != null)
            {
                containerScale.ScaleX = w;
                containerScale.ScaleY = h;
            }

            base.OnRenderSizeChanged(info);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            Point p = e.GetPosition(this);
            if ((viewer != null) && vpc.inPlotArea(toImageX(p.X), toImageY(p.Y)))
                viewer.applyMouseWheelAction(e);
        }
    } // class WPFViewPortControl

} // namespace ChartDirector
