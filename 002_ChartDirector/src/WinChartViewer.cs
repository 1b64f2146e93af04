/*
 * Hosts a rendered chart in a Windows Forms PictureBox and turns raw mouse input into chart
 * behaviour: hot spot events and tooltips, plot area tracking, click and wheel zooming, drag
 * scrolling, and a selection box drawn with four thin Label controls. Geometry, viewport and zoom
 * state are delegated to the cv helper. This control converts between display pixels and chart
 * image pixels with xScale/yScale whenever the image is stretched. OnMouseMove is the hub: it
 * raises delayedChartUpdate so that chart changes made by handlers during a move are committed
 * once, at the end. Viewport changes go through updateViewPort, which uses holdTimer to space
 * ViewPortChanged events at least UpdateInterval milliseconds apart.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;

namespace ChartDirector
{
    /// <summary>
    /// A PictureBox whose Image is normally rendered from the Chart property. The inherited
    /// SizeMode and Image are hidden from the designer and driven by ChartSizeMode instead.
    /// </summary>
    [DescriptionAttribute("ChartDirector for .NET WinChartViewer Control")]
    [System.Drawing.ToolboxBitmapAttribute(typeof(WinChartViewer), "winchartviewericon.png")]
    public class WinChartViewer : PictureBox
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolTip toolTip;
        /// <summary>
        /// Stopped on each tick and restarted by updateViewPort with UpdateInterval, so it
        /// throttles ViewPortChanged rather than ticking continuously.
        /// </summary>
        private System.Windows.Forms.Timer holdTimer;
        /// <summary>
        /// Caption shown only at design time; tryShowLabel stretches it over the whole control.
        /// </summary>
        private System.Windows.Forms.Label label;

        /// <summary>
        /// Holds the chart metrics, image map, viewport and zoom limits. Most plot area, hot spot
        /// and viewport queries are forwarded to it, with coordinates first converted to image
        /// pixels.
        /// </summary>
        internal readonly AbstractWinChartViewer cv = new AbstractWinChartViewer();

        //
        // Internal state
        //
        private bool imageFromChart = false;
        private string defaultToolTip = null;
        private WinChartSizeMode winSizeMode = WinChartSizeMode.AutoSize;
        /// <summary>
        /// Batching level for chart refreshes. 0 means no mouse move is in progress, so changes
        /// commit at once. OnMouseMove sets 1 on entry. 2 means a chart commit is pending, and 3
        /// means a commit plus a synchronous Update() is pending. OnMouseMove resolves the pending
        /// work and resets the level to 0.
        /// </summary>
        private int delayedChartUpdate = 0;
        /// <summary>
        /// Set by the Image setter and cleared by OnPaint. updateViewPort and holdTimer_Tick check
        /// it to force an Update() when the newest image has not been painted yet.
        /// </summary>
        private bool pendingPaint = false;

        /// <summary>
        /// Swaps in a freshly rendered chart image and disposes the previous image only when this
        /// control produced it. Images that callers assign through Image are therefore not disposed
        /// here. imageFromChart must be set after the assignment, because the Image setter resets
        /// it to false.
        /// </summary>
        private void setImageFromChart(BaseChart chart)
        {
            System.Drawing.Image oldImage = imageFromChart ? Image : null;
            // A null chart clears the displayed image.
            Image = (chart == null) ? null : chart.makeImage();
            imageFromChart = true;
            if (oldImage != null)
                oldImage.Dispose();
        }

        /// <summary>
        /// Ratio of chart image pixels to display pixels, horizontally. In AutoSize mode the
        /// control matches the image, so the ratio is 1. When stretched, a 600-pixel-wide image in
        /// a 300-pixel-wide control gives 2, so display x 50 maps to image x 100.
        /// </summary>
        private double xScale()
        {
            if ((ChartSizeMode == WinChartSizeMode.AutoSize) || (Image == null))
                return 1;
            else
                return (double)(Image.Width) / (double)(this.Width);
        }
        /// <summary>
        /// Vertical counterpart of xScale. For example, a 400-pixel-tall image in a 200-pixel-tall
        /// control gives 2.
        /// </summary>
        private double yScale()
        {
            if ((ChartSizeMode == WinChartSizeMode.AutoSize) || (Image == null))
                return 1;
            else
                return (double)(Image.Height) / (double)(this.Height);
        }
        /// <summary>
        /// The mapping has no offset, so widths and heights scale exactly like positions. That is
        /// why toImageW and toImageH simply reuse toImageX and toImageY.
        /// </summary>
        private double toImageX(int x)
        {
            return x * xScale();
        }
        private double toImageY(int y)
        {
            return y * yScale();
        }
        private double toImageW(int w)
        {
            return toImageX(w);
        }
        private double toImageH(int h)
        {
            return toImageY(h);
        }
        /// <summary>
        /// Image-to-display conversion, rounded to whole pixels. With xScale 2, image x 101 gives
        /// 50.5, and Math.Round's default round-to-even turns that into 50.
        /// </summary>
        private int toDisplayX(double x)
        {
            return (int)(Math.Round(x / xScale()));
        }
        private int toDisplayY(double y)
        {
            return (int)(Math.Round(y / yScale()));
        }
        private int toDisplayW(double w)
        {
            return toDisplayX(w);
        }
        private int toDisplayH(double h)
        {
            return toDisplayY(h);
        }

        [Category("Mouse")]
        [Description("Occurs when the mouse enters a hot spot.")]
        public event WinHotSpotEventHandler MouseEnterHotSpot;
        /// <summary>
        /// Shows the hot spot's title attribute as the tooltip when it is non-empty, and records
        /// that in hasTitleAttr so the leave handler knows to restore the default tooltip. A hot
        /// spot counts as clickable when its path attribute is non-empty and does not start with
        /// '~'. getCursor uses that flag to pick HotSpotCursor. Subscribers run after this state is
        /// updated.
        /// </summary>
        protected virtual void OnMouseEnterHotSpot(WinHotSpotEventArgs e)
        {
            string title = e["title"];
            hasTitleAttr = ((title != null) && (title != ""));
            if (hasTitleAttr)
                ShowToolTip(title);

            string path = e["path"];
            isOnClickableHotSpot = ((path != null) && (path != "") && (path[0] != '~'));

            if (MouseEnterHotSpot != null)
                MouseEnterHotSpot.Invoke(this, e);
        }

        [Category("Mouse")]
        [Description("Occurs when the mouse moves on a hot spot.")]
        public event WinHotSpotEventHandler MouseMoveHotSpot;
        protected virtual void OnMouseMoveHotSpot(WinHotSpotEventArgs e)
        {
            if (MouseMoveHotSpot != null)
                MouseMoveHotSpot.Invoke(this, e);
        }

        [Category("Mouse")]
        [Description("Occurs when the mouse remains stationary inside a hot sport for an amount of time.")]
        public event WinHotSpotEventHandler MouseHoverHotSpot;
        protected virtual void OnMouseHoverHotSpot(WinHotSpotEventArgs e)
        {
            if (MouseHoverHotSpot != null)
                MouseHoverHotSpot.Invoke(this, e);
        }

        [Category("Mouse")]
        [Description("Occurs when the mouse leaves a hot spot.")]
        public event WinHotSpotEventHandler MouseLeaveHotSpot;
        /// <summary>
        /// Restores the default tooltip only when the entered hot spot replaced it with a title.
        /// The clickable flag is cleared before subscribers see the event, so the cursor reverts on
        /// the same move.
        /// </summary>
        protected virtual void OnMouseLeaveHotSpot(WinHotSpotEventArgs e)
        {
            if (hasTitleAttr)
                ShowToolTip(GetDefaultToolTip());
            isOnClickableHotSpot = false;
            if (MouseLeaveHotSpot != null)
                MouseLeaveHotSpot.Invoke(this, e);
        }

        [Category("Mouse")]
        [Description("Occurs when a mouse button is released on a hot spot.")]
        public event WinHotSpotEventHandler MouseUpHotSpot;
        protected virtual void OnMouseUpHotSpot(WinHotSpotEventArgs e)
        {
            if (MouseUpHotSpot != null)
                MouseUpHotSpot.Invoke(this, e);
        }

        [Category("Mouse")]
        [Description("Occurs when a mouse button is pressed on a hot spot.")]
        public event WinHotSpotEventHandler MouseDownHotSpot;
        protected virtual void OnMouseDownHotSpot(WinHotSpotEventArgs e)
        {
            if (MouseDownHotSpot != null)
                MouseDownHotSpot.Invoke(this, e);
        }

        [Category("Action")]
        [Description("Occurs when a hot spot is clicked.")]
        public event WinHotSpotEventHandler ClickHotSpot;
        protected virtual void OnClickHotSpot(WinHotSpotEventArgs e)
        {
            if (ClickHotSpot != null)
                ClickHotSpot.Invoke(this, e);
        }

        [Category("Action")]
        [Description("Occurs when a hot spot is double-clicked.")]
        public event WinHotSpotEventHandler DoubleClickHotSpot;
        protected virtual void OnDoubleClickHotSpot(WinHotSpotEventArgs e)
        {
            if (DoubleClickHotSpot != null)
                DoubleClickHotSpot(this, e);
        }

        /// <summary>
        /// Hidden because validateChartSizeMode and OnPaint overwrite it from ChartSizeMode.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        new public PictureBoxSizeMode SizeMode
        {
            get { return base.SizeMode; }
            set { base.SizeMode = value; }
        }

        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        new public System.Drawing.Image Image
        {
            get { return base.Image; }
            // Each assignment first aligns the PictureBox sizing with ChartSizeMode, so the new
            // image is laid out in the right mode. It also marks the image as caller-owned, so a
            // later setImageFromChart will not dispose it.
            set
            {
                validateChartSizeMode();
                pendingPaint = true;            // Setting image takes long. So schedule repaint.
                base.Image = value;
                imageFromChart = false;
            }
        }

        /// <summary>
        /// Maps ChartSizeMode onto the inherited SizeMode. Other ChartSizeMode values leave
        /// SizeMode as it is. The inequality checks mean an unchanged SizeMode is not reassigned.
        /// </summary>
        private void validateChartSizeMode()
        {
            if (ChartSizeMode == WinChartSizeMode.AutoSize)
            {
                if (SizeMode != PictureBoxSizeMode.AutoSize)
                    SizeMode = PictureBoxSizeMode.AutoSize;
            }
            else if (ChartSizeMode == WinChartSizeMode.StretchImage)
            {
                if (SizeMode != PictureBoxSizeMode.StretchImage)
                    SizeMode = PictureBoxSizeMode.StretchImage;
            }
        }

        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public BaseChart Chart
        {
            get { return cv.Chart; }
            // Outside a mouse move, the chart is rendered and its metrics copied at once. Inside a
            // move, makeChart3 is called on the chart now, but rendering is deferred by raising
            // the level to at least 2. OnMouseMove then commits it once after all handlers,
            // however many times they assign Chart. A level of 3 is kept, so a requested repaint
            // is not lost.
            set
            {
                cv.Chart = value;
                if (Chart != null)
                {
                    if (delayedChartUpdate != 0)
                        Chart.makeChart3();
                }

                if (delayedChartUpdate == 0)
                    commitChartUpdate();
                else if (delayedChartUpdate < 2)
                    delayedChartUpdate = 2;
            }
        }

        /// <summary>
        /// Renders the chart into the control's image and then passes the chart to
        /// cv.setChartMetrics. With a null chart nothing happens, so the previous image stays on
        /// screen.
        /// </summary>
        private void commitChartUpdate()
        {
            if (Chart != null)
            {
                setImageFromChart(Chart);
                cv.setChartMetrics(Chart);
            }
        }

        [Category("Behavior"), Description("Controls how the chart image is to be fitted inside the chart viewer"), DefaultValue(WinChartSizeMode.AutoSize)]
        public WinChartSizeMode ChartSizeMode
        {
            get { return winSizeMode; }
            // Takes effect on the next Image assignment or paint through validateChartSizeMode,
            // but xScale and yScale read it immediately.
            set { winSizeMode = value; }
        }

        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public string ImageMap
        {
            set { cv.ImageMap = value; }
            get { return cv.ImageMap; }
        }

        [Category("Tool Tip"), Description("The default tool tip for the chart."), DefaultValue(null)]
        public string DefaultToolTip
        {
            // Shown when the mouse enters the control, and restored when leaving a hot spot that
            // had a title. A null value shows no tooltip.
            set { defaultToolTip = value; }
            get { return defaultToolTip; }
        }

        /// <summary>
        /// Assigning AutomaticDelay makes the ToolTip recompute its other three delays. Reading
        /// them back and assigning them through this control's properties lets the designer,
        /// refreshed by RefreshProperties.Repaint, show the derived values.
        /// </summary>
        [Category("Tool Tip"), Description("Sets the values of AutoPopDelay, InitialDelay and ReshowDelay to the appropriate values."), DefaultValue(500), RefreshProperties(RefreshProperties.Repaint)]
        public int AutomaticDelay
        {
            get { return toolTip.AutomaticDelay; }
            set
            {
                toolTip.AutomaticDelay = value;
                AutoPopDelay = toolTip.AutoPopDelay;
                InitialDelay = toolTip.InitialDelay;
                ReshowDelay = toolTip.ReshowDelay;
            }
        }

        [Category("Tool Tip"), Description("Determines the length of time the tool tip window remains visible if the pointer is stationary inside a tool tip region."), RefreshProperties(RefreshProperties.Repaint)]
        public int AutoPopDelay
        {
            get { return toolTip.AutoPopDelay; }
            set { toolTip.AutoPopDelay = value; }
        }

        /// <summary>
        /// The three delays are written to designer code only when they differ from what
        /// AutomaticDelay alone produces: AutoPopDelay times ten, InitialDelay equal, and
        /// ReshowDelay one fifth. With AutomaticDelay 500 and delays of 5000, 500 and 100, nothing
        /// is serialized. Changing any one delay makes all three serialize, because the other two
        /// ShouldSerialize methods reuse this test.
        /// </summary>
        public bool ShouldSerializeAutoPopDelay()
        {
            return (toolTip.AutoPopDelay != toolTip.AutomaticDelay * 10) ||
                (toolTip.InitialDelay != toolTip.AutomaticDelay) ||
                (toolTip.ReshowDelay != toolTip.AutomaticDelay / 5);
        }

        [Category("Tool Tip"), Description("Determines the length of time the pointer must remain stationary with a tool tip region before the tool tip window appears."), RefreshProperties(RefreshProperties.Repaint)]
        public int InitialDelay
        {
            get { return toolTip.InitialDelay; }
            set { toolTip.InitialDelay = value; }
        }

        public bool ShouldSerializeInitialDelay()
        {
            return ShouldSerializeAutoPopDelay();
        }

        [Category("Tool Tip"), Description("Determines the length of time it takes for subsequent tool tip windows to appear as the pointer moves from one tool tip region to another."), RefreshProperties(RefreshProperties.Repaint)]
        public int ReshowDelay
        {
            get { return toolTip.ReshowDelay; }
            set { toolTip.ReshowDelay = value; }
        }

        public bool ShouldSerializeReshowDelay()
        {
            return ShouldSerializeAutoPopDelay();
        }

        /// <summary>
        /// Takes control-relative pixels and converts them to image pixels before asking cv, so it
        /// works in both AutoSize and stretched modes. A null result means there is no hot spot at
        /// that point.
        /// </summary>
        public Hashtable GetHotSpot(int x, int y)
        {
            return cv.getHotSpot(toImageX(x), toImageY(y));
        }

        /// <summary>
        /// Passing null removes the tooltip. OnMouseLeaveHotSpot and OnMouseEnter rely on this when
        /// DefaultToolTip is null.
        /// </summary>
        public void ShowToolTip(string text)
        {
            toolTip.SetToolTip(this, null);
            toolTip.SetToolTip(this, text);
        }

        /// <summary>
        /// Created lazily and shared by every showEnhancedToolTip call. It is parented to the
        /// top-level control rather than to this viewer.
        /// </summary>
        private PictureBox enhancedToolTip = null;

        /// <summary>
        /// Get the enhanced tool tip control. Use the Image property of the control to set the tool tip image.
        /// </summary>
        /// <returns>The enhanced tool tip box.</returns>
        private PictureBox getEnhancedToolTip()
        {
            // Creating the box requires the viewer to already sit inside a top-level control,
            // because the box is added to TopLevelControl.Controls. BringToFront places it above
            // the controls already on that container.
            if (enhancedToolTip == null)
            {
                //
                // Creates enhanced tool tip control on demand
                //
                enhancedToolTip = new PictureBox();
                enhancedToolTip.Visible = false;
                enhancedToolTip.Size = new Size(1, 1);
                TopLevelControl.Controls.Add(enhancedToolTip);
                enhancedToolTip.BringToFront();

                //
                // Make the enhanced tool tip use a transparent background
                //
                enhancedToolTip.BackColor = Color.Transparent;
            }

            //
            // Return the enhanced tool tip box
            //
            return enhancedToolTip;
        }

        /// <summary>
        /// Show an enhanced tool tip with a text message.
        /// </summary>
        /// <param name="toolTip">The text message to display. An empty or null message hides the tool tip.</param>
        /// <param name="x">The x position of the pointer point of the tool tip.</param>
        /// <param name="y">The y position of the pointer point of the tool tip.</param>
        public PictureBox showEnhancedToolTip(string toolTip, int x, int y)
        {
            // Null or empty text takes the DrawArea overload's hide path.
            if (string.IsNullOrEmpty(toolTip))
            {
                return showEnhancedToolTip((DrawArea)null, x, y);
            }
            else
            {
                //
                // Create a DrawArea to display a tool tip box with the text message
                //
                DrawArea d = new DrawArea();
                // The DrawArea is sized to the measured text, so the tip box fits the message
                // exactly, and the text is drawn at its origin.
                TTFText t = d.text(toolTip, "Arial", 8);
                d.setSize(t.getWidth(), t.getHeight(), unchecked((int)0xff000000));
                t.draw(0, 0, 0);
                return showEnhancedToolTip(d, x, y);
            }
        }

        /// <summary>
        /// Show an enhanced tool tip with a DrawArea object.
        /// </summary>
        /// <param name="d">The DrawArea to use as the tool tip. 
        /// The tip's pointer positions at the (0, 0) of the DrawArea.</param>
        /// <param name="x">The x position of the pointer point of the tool tip.</param>
        /// <param name="y">The y position of the pointer point of the tool tip.</param>
        public PictureBox showEnhancedToolTip(DrawArea d, int x, int y)
        {
            //
            // Use the common enhanced tool tip
            //
            PictureBox pb = getEnhancedToolTip();

            if (d == null)
            {
                //
                // Null DrawArea - hides the tool tip
                //
                pb.Visible = false;
                return pb;
            }
            else
            {
                //
                // Convert the (x, y) position in current coordinates, which are relative to this
                // control, to a position relative to the common enhanced tool tip.
                //
                for (Control p = this; p != null; p = p.Parent)
                {
                    if (p == pb.Parent)
                        break;
                    else
                    {
                        // For example, a viewer at (10, 20) inside a panel at (100, 50) on the
                        // form turns (5, 5) into (115, 75) when the tip box belongs to the form.
                        x += p.Left;
                        y += p.Top;
                    }
                }

                //
                // Show the enhanced tool tip
                //
                System.Drawing.Image oldTipImage = pb.Image;
                // The old tip image is disposed only after the new one is assigned, so the box
                // never holds a disposed image.
                pb.Image = d.outImage();
                if (oldTipImage != null)
                    oldTipImage.Dispose();
                pb.Left = x;
                pb.Top = y;
                // The box takes the DrawArea's size. Its top-left corner, which is the DrawArea's
                // (0, 0), therefore sits on the pointer point.
                pb.Width = d.getWidth();
                pb.Height = d.getHeight();
                pb.Visible = true;
                return pb;
            }
        }

        /// <summary>
        /// Creates the tooltip and hold timer under components so Dispose releases them. It wires
        /// holdTimer to holdTimer_Tick for viewport throttling and builds the design-time caption
        /// label.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.holdTimer = new System.Windows.Forms.Timer(this.components);
            this.label = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            // 
            // holdTimer
            // 
            this.holdTimer.Tick += new System.EventHandler(this.holdTimer_Tick);
            // 
            // label
            // 
            this.label.BackColor = System.Drawing.Color.Transparent;
            this.label.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label.Location = new System.Drawing.Point(445, 16);
            this.label.Name = "label";
            this.label.Size = new System.Drawing.Size(100, 23);
            this.label.TabIndex = 0;
            this.label.Text = "ChartDirector Chart Viewer";
            this.label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);

        }

        public WinChartViewer()
        {
            //This call is required by the Windows Form Designer.
            InitializeComponent();

            // StretchImage with a 300x200 size gives a visible surface before any chart exists. At
            // run time, validateChartSizeMode replaces SizeMode on the first image or paint.
            SizeMode = PictureBoxSizeMode.StretchImage;
            Width = 300;
            Height = 200;

            // The label must be a child before tryShowLabel positions it. CreateControl forces the
            // window handle to exist from construction onwards.
            Controls.Add(label);
            tryShowLabel();

            CreateControl();
        }

        /// <summary>
        /// Only the tooltip and timer held in components are disposed here. Child controls are
        /// handled by the base Control disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Last MouseMove arguments processed. OnMouseLeave resets it, so a re-entry at the same
        /// point is not discarded as a repeat.
        /// </summary>
        private MouseEventArgs duplicatedMouseMoveFilter = null;
        /// <summary>
        /// Set by wheel zooming, so the image map refresh happens once, at the end of the next
        /// processed mouse move, rather than on every wheel notch.
        /// </summary>
        private bool delayImageMapUpdate = false;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            //
            // Handle if the MouseMove event is duplicated (is new position same as old position). 
            // This is a workaround for .NET duplicating the messages.
            //
            MouseEventArgs m = duplicatedMouseMoveFilter;
            if ((m != null) && (m.X == e.X) && (m.Y == e.Y) && (m.Button == e.Button) &&
                (m.Clicks == e.Clicks) && (m.Delta == e.Delta))
                return;
            duplicatedMouseMoveFilter = e;

            //
            // Mouse has moved - enables UpdateChartMetrics before any event handlers can get executed
            // since the handlers may change the chart.
            //
            delayedChartUpdate = 1;

            //
            // Update isOnPlotArea. Calls plot area handlers if mouse in/out moves into/out of the 
            // viewport area.
            //
            bool newIsOnPlotArea = isOnPlotArea;
            // While a plot area drag is in progress the mouse counts as on the plot area even
            // outside it, so the drag keeps reaching onPlotAreaMouseDrag until the button is
            // released. newIsOnPlotArea holds the value from before this update, so
            // onPlotAreaMouseOut runs only on the move that leaves.
            isOnPlotArea = isPlotAreaMouseDown || inPlotArea(e.X, e.Y);
            if (isOnPlotArea)
            {
                // Mouse is in plot area
                onPlotAreaMouseMove(e);
                if (isPlotAreaMouseDown)
                    onPlotAreaMouseDrag(e);
            }
            else if (newIsOnPlotArea)
                onPlotAreaMouseOut(e);

            // Call OnMouseMoveChart with the new mouse position
            OnMouseMoveChart(e);

            //
            // End the UpdateChartMetrics. Avoids redundant updates and paints if not needed. 
            // Ensures updates and paints occur if they are pending.
            //
            if (delayedChartUpdate > 1)
                commitChartUpdate();
            // Level 2 only commits the new image. Level 3 also paints synchronously, before hot
            // spot testing continues.
            if (delayedChartUpdate > 2)
                Update();
            // Resetting to 0 makes later Chart assignments and updateDisplay calls commit
            // immediately again.
            delayedChartUpdate = 0;

            //
            // Update the image map after the handlers
            //
            if (delayImageMapUpdate)
            {
                delayImageMapUpdate = false;
                // Runs after the handlers and the chart commit, so the image map request reflects
                // the final viewport of this move.
                if (!isPlotAreaMouseDown)
                    updateViewPort(false, true);
            }

            //
            // Handle mouse hot spot testing
            //
            Hashtable s = GetHotSpot(e.X, e.Y);
            // A non-null lastMouseMoveEventArgs means the pointer was on a hot spot at the
            // previous processed move.
            if (s == null)
            {
                //
                // Not on any hot spot. If on hot spot before, it has just exited the hotspot.
                //
                if (lastMouseMoveEventArgs != null)
                {
                    //
                    // Just left hot spot
                    //
                    OnMouseLeaveHotSpot(lastMouseMoveEventArgs);
                    lastMouseMoveEventArgs = null;
                }
            }
            else
            {
                //
                // On hot spot
                //
                WinHotSpotEventArgs newMouseMoveEventArgs = new WinHotSpotEventArgs(e, s);
                // Hot spots are compared by the identity of their attribute table. Moving within
                // one hot spot raises only MouseMoveHotSpot, while moving straight into another
                // raises leave, then enter, then move.
                if (lastMouseMoveEventArgs == null)
                {
                    //
                    // Just entered hot spot
                    //
                    OnMouseEnterHotSpot(newMouseMoveEventArgs);
                }
                else if (lastMouseMoveEventArgs.GetAttrValues() != s)
                {
                    //
                    // Just left a previous hot spot and entered a new hot spot
                    //
                    OnMouseLeaveHotSpot(lastMouseMoveEventArgs);
                    OnMouseEnterHotSpot(newMouseMoveEventArgs);
                }

                //
                // Mouse has moved over a hot spot.
                //
                OnMouseMoveHotSpot(newMouseMoveEventArgs);

                //
                // Remember last mouse event
                //
                lastMouseMoveEventArgs = newMouseMoveEventArgs;
            }

            //
            // Set the cursor to the right mouse cursor configured
            //
            base.Cursor = getCursor(e);
        }

        /// <summary>
        /// True only while OnMouseMove is running its handlers. Handlers can use it to know that
        /// Chart and updateDisplay changes will be deferred to the end of the move.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool IsInMouseMoveEvent
        {
            get { return delayedChartUpdate != 0; }
        }

        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool IsMouseDragging
        {
            get { return isPlotAreaMouseDown; }
        }

        private string GetDefaultToolTip()
        {
            return DefaultToolTip;
        }

        /// <summary>
        /// A ratio of exactly 1, which is the default, or any non-positive value disables both
        /// wheel zooming and the wheel auto focus.
        /// </summary>
        private bool mouseWheelZoomActive()
        {
            return (mouseWheelZoomRatio != 1) && (mouseWheelZoomRatio > 0);
        }

        /// <summary>
        /// Resets the tooltip to the default on entry. When wheel zoom is enabled, it also takes
        /// focus so wheel messages reach this control.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        {
            ShowToolTip(GetDefaultToolTip());
            base.OnMouseEnter(e);
            autoFocusIfNecessary(this);
        }

        /// <summary>
        /// Raises the leave events that OnMouseMove cannot: hot spot leave, plot area out and chart
        /// leave, in that order, then returns focus. Before that, any dynamic layer registered for
        /// "mouseleave" is removed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            applyAutoHide("mouseleave");
            duplicatedMouseMoveFilter = null;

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
            autoDeFocusIfNecessary();
        }

        /// <summary>
        /// Saves the form's active control before focusing `me`, so autoDeFocusIfNecessary can
        /// restore it on leave. Without a form, focus still moves but nothing is saved, so nothing
        /// is restored later.
        /// </summary>
        internal void autoFocusIfNecessary(Control me)
        {
            if (mouseWheelAutoFocus && mouseWheelZoomActive())
            {
                Form f = FindForm();
                if (f != null)
                {
                    activeControlSave = f.ActiveControl;
                    activeControlSaveUsed = true;
                }
                me.Focus();
            }
        }

        /// <summary>
        /// Restores focus only if autoFocusIfNecessary saved it. The flag is cleared first, so a
        /// second leave does nothing.
        /// </summary>
        internal void autoDeFocusIfNecessary()
        {
            if (activeControlSaveUsed)
            {
                activeControlSaveUsed = false;
                Form f = FindForm();
                if (f != null)
                    f.ActiveControl = activeControlSave;
            }
        }

        /// <summary>
        /// Hover is forwarded as MouseHoverHotSpot only when the last processed move ended on a hot
        /// spot, and it reuses that move's arguments.
        /// </summary>
        protected override void OnMouseHover(EventArgs e)
        {
            base.OnMouseHover(e);
            if (lastMouseMoveEventArgs != null)
                OnMouseHoverHotSpot(lastMouseMoveEventArgs);
        }

        /// <summary>
        /// MouseUpHotSpot is raised while IsMouseDragging is still true. The drag flag is then
        /// cleared before onPlotAreaMouseUp performs the zoom or scroll.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            Hashtable s = GetHotSpot(e.X, e.Y);
            if (s != null)
                OnMouseUpHotSpot(new WinHotSpotEventArgs(e, s));
            if (isPlotAreaMouseDown)
            {
                isPlotAreaMouseDown = false;
                onPlotAreaMouseUp(e);
            }
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Records where a plot area press started and which hot spot, if any, was pressed. OnClick
        /// and OnDoubleClick later raise their hot spot events with these stored arguments instead
        /// of hit-testing again.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (inPlotArea(e.X, e.Y))
            {
                isPlotAreaMouseDown = true;
                onPlotAreaMouseDown(e);
            }
            Hashtable s = GetHotSpot(e.X, e.Y);
            if (s != null)
            {
                lastMouseDownEventArgs = new WinHotSpotEventArgs(e, s);
                OnMouseDownHotSpot(lastMouseDownEventArgs);
            }
            else
            {
                // Clearing it means a click that started away from any hot spot raises no
                // ClickHotSpot.
                lastMouseDownEventArgs = null;
            }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // isDragScrolling suppresses ClickHotSpot while a drag scroll is in effect.
            // DoubleClickHotSpot has no such condition.
            if ((lastMouseDownEventArgs != null) && (!isDragScrolling))
                OnClickHotSpot(lastMouseDownEventArgs);
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            if (lastMouseDownEventArgs != null)
                OnDoubleClickHotSpot(lastMouseDownEventArgs);
        }

        /// <summary>
        /// The zoom centre is the live cursor position in chart image pixels, read through
        /// ChartMouseX/ChartMouseY rather than taken from e.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);

            //
            // apply mouse wheel action if mouse is over plot area
            //
            if (IsMouseOnPlotArea)
                applyMouseWheelAction(e, ChartMouseX, ChartMouseY);
        }

        /// <summary>
        /// A positive wheel delta passes 1/ratio and a negative one passes the ratio itself. With
        /// MouseWheelZoomRatio 0.9, one notch forward passes about 1.11 and one notch back passes
        /// 0.9 to cv.zoomAround. The chart update is requested now, and the image map refresh is
        /// left to the next mouse move.
        /// </summary>
        private void applyMouseWheelAction(MouseEventArgs e, double x, double y)
        {
            //
            // Apply the mouse wheel zooming
            //
            if (mouseWheelZoomActive() && cv.zoomAround(x, y,
                (e.Delta > 0) ? (1 / mouseWheelZoomRatio) : mouseWheelZoomRatio))
            {
                updateViewPort(true, false);
                delayImageMapUpdate = true;
            }
        }

        /// <summary>
        /// Applies the default mouse wheel behavior - the zoom in/out operation - centered at the center of the plot area.
        /// </summary>
        /// <param name="e">The MouseEventArgs parameter for the OnMouseWheel.</param>
        internal void applyMouseWheelAction(MouseEventArgs e)
        {
            // For example, a plot area with left 50 and width 400 gives a centre x of 250.
            applyMouseWheelAction(e, PlotAreaLeft + (PlotAreaWidth / 2.0), PlotAreaTop + (PlotAreaHeight / 2.0));
        }

        /// <summary>
        /// Keeps the design-time label covering the control after resizes.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs e)
        {
            tryShowLabel();
            base.OnLayout(e);
        }

        /// <summary>
        /// Clearing pendingPaint tells updateViewPort and holdTimer_Tick that no forced repaint is
        /// needed. In the designer the control shows its caption and a stretched background from an
        /// embedded resource. At run time, SizeMode is realigned with ChartSizeMode before
        /// painting.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            pendingPaint = false;
            if ((Site != null) && Site.DesignMode)
            {
                tryShowLabel();
                SizeMode = PictureBoxSizeMode.StretchImage;
                if (base.Image == null)
                {
                    System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ChartDirector.chartviewerbg.gif");
                    if (stream != null)
                    {
                        // The loaded image is copied into a new Bitmap so the stream can be
                        // closed. A GDI+ image created from a stream needs that stream for as long
                        // as the image lives.
                        using (var img = System.Drawing.Image.FromStream(stream))
                            base.Image = new System.Drawing.Bitmap(img);
                        stream.Close();
                    }
                }
            }
            else
                validateChartSizeMode();
            base.OnPaint(e);
        }

        /// <summary>
        /// The caption is visible only in design mode, where it is stretched over the whole
        /// control.
        /// </summary>
        private void tryShowLabel()
        {
            label.Visible = (Site != null) && Site.DesignMode;
            if (label.Visible)
            {
                label.Width = Width;
                label.Height = Height;
                label.Left = 0;
                label.Top = 0;
            }
        }

        //
        // Mouse cursors
        //

        [Category("Appearance"), Description("The default cursor that appears when the mouse moves over the control."), DefaultValue(typeof(Cursor), "Default")]
        public override Cursor Cursor
        {
            get { return base.Cursor; }
            // The value is also recorded as the ambient cursor, because OnMouseMove overwrites
            // base.Cursor on every move and falls back to ambientCursor.
            set { base.Cursor = ambientCursor = value; }
        }

        /// <summary>
        /// Used over hot spots that OnMouseEnterHotSpot marked as clickable.
        /// </summary>
        Cursor hotSpotCursor = Cursors.Default;
        Cursor ambientCursor = Cursors.Default;

        [Category("Appearance"), Description("The cursor that appears when the mouse moves over a clickable hot spot."), DefaultValue(typeof(Cursor), "Default")]
        public Cursor HotSpotCursor
        {
            get { return hotSpotCursor; }
            set { hotSpotCursor = value; }
        }

        /// <summary>
        /// A null value or Cursors.Default means the built-in cursor from an embedded resource is
        /// used. resolveCursor loads it on first need and stores it back into the field.
        /// </summary>
        private Cursor zoomInCursor = null;
        private Cursor zoomOutCursor = null;
        private Cursor noZoomCursor = null;
        private Cursor scrollCursor = null;

        [Category("Zoom and Scroll"), Description("The cursor that appears when the mouse can click to zoom in."), DefaultValue(null)]
        public Cursor ZoomInCursor
        {
            get { return zoomInCursor; }
            set { zoomInCursor = value; }
        }

        [Category("Zoom and Scroll"), Description("The cursor that appears when the mouse can click to zoom out."), DefaultValue(null)]
        public Cursor ZoomOutCursor
        {
            get { return zoomOutCursor; }
            set { zoomOutCursor = value; }
        }

        [Category("Zoom and Scroll"), Description("The cursor that appears when the mouse is in zoom in/out mode, but the zoom in/out limit has been reached."), DefaultValue(null)]
        public Cursor NoZoomCursor
        {
            get { return noZoomCursor; }
            set { noZoomCursor = value; }
        }

        [Category("Zoom and Scroll"), Description("The cursor that appears when the mouse can drag to scroll."), DefaultValue(null)]
        public Cursor ScrollCursor
        {
            get { return scrollCursor; }
            set { scrollCursor = value; }
        }

        /// <summary>
        /// Returns null when the named resource is absent. The stream is closed once the Cursor has
        /// been built from it.
        /// </summary>
        private Cursor loadCursor(string name)
        {
            System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().
                GetManifestResourceStream("ChartDirector." + name);

            if (stream == null) return null;
            Cursor result = new Cursor(stream);
            stream.Close();
            return result;
        }

        /// <summary>
        /// Because z is passed by ref, the first successful load is stored in the field and later
        /// moves reuse it. If the resource is missing, the field stays null and the load is retried
        /// on each call.
        /// </summary>
        private Cursor resolveCursor(ref Cursor z, string name)
        {
            if ((z == null) || (z == Cursors.Default))
                z = loadCursor(name);
            return z;
        }

        /// <summary>
        /// Priority order: drag scrolling first, then the zoom modes over the plot area, then the
        /// clickable hot spot cursor, and otherwise the ambient cursor. In ZoomIn or ZoomOut mode,
        /// the no-zoom cursor replaces the zoom cursor once that direction's limit is reached.
        /// </summary>
        private Cursor getCursor(MouseEventArgs e)
        {
            if (isDragScrolling)
            {
                if ((scrollCursor != null) && (scrollCursor != Cursors.Default))
                    return scrollCursor;

                // Without a custom ScrollCursor, the system pan cursor for ScrollDirection is
                // used. Any direction other than Horizontal or Vertical gets the two-dimensional
                // one.
                switch (ScrollDirection)
                {
                    case WinChartDirection.Horizontal: return Cursors.NoMoveHoriz;
                    case WinChartDirection.Vertical: return Cursors.NoMoveVert;
                    default: return Cursors.NoMove2D;
                }
            }
            if (isOnPlotArea)
                switch (mouseUsage)
                {
                    case WinChartMouseUsage.ZoomIn:
                        if (canZoomIn())
                            return resolveCursor(ref zoomInCursor, "zoomin.cur");
                        return resolveCursor(ref noZoomCursor, "nozoom.cur");
                    case WinChartMouseUsage.ZoomOut:
                        if (canZoomOut())
                            return resolveCursor(ref zoomOutCursor, "zoomout.cur");
                        return resolveCursor(ref noZoomCursor, "nozoom.cur");
                }
            // Other mouse usages, and zoom modes off the plot area, end up here.
            return isOnClickableHotSpot ? hotSpotCursor : ambientCursor;
        }

        //
        // Check if (x, y) in plot area
        //
        private bool inPlotArea(int x, int y)
        {
            // Converts to image pixels first, because cv keeps plot area geometry in image pixels,
            // as the toDisplay calls elsewhere show.
            return cv.inPlotArea(toImageX(x), toImageY(y));
        }

        /// <summary>
        /// These plot area values are in image pixels. Convert them with toDisplayX/Y/W/H before
        /// comparing them with mouse coordinates.
        /// </summary>
        private int PlotAreaLeft
        {
            get { return cv.PlotAreaLeft; }
        }

        private int PlotAreaTop
        {
            get { return cv.PlotAreaTop; }
        }

        private int PlotAreaWidth
        {
            get { return cv.PlotAreaWidth; }
        }

        private int PlotAreaHeight
        {
            get { return cv.PlotAreaHeight; }
        }

        /// <summary>
        /// Applies the same margin to all four sides.
        /// </summary>
        public void setPlotAreaMouseMargin(int margin)
        {
            setPlotAreaMouseMargin2(margin, margin, margin, margin);
        }

        public void setPlotAreaMouseMargin2(int leftMargin, int rightMargin, int topMargin, 
            int bottomMargin)
        {
            cv.setPlotAreaMouseMargin(leftMargin, rightMargin, topMargin, bottomMargin);
        }

        /// <summary>
        /// Same argument order as setPlotAreaMouseMargin2: left, right, top, bottom.
        /// </summary>
        public void setPlotAreaMouseMargin(int leftMargin, int rightMargin, int topMargin,
            int bottomMargin)
        {
            setPlotAreaMouseMargin2(leftMargin, rightMargin, topMargin, bottomMargin);
        }

        //
        // Mouse Drag Rectangle
        //
        private Label TopLine = null;
        /// <summary>
        /// The selection box is four thin Labels, one per edge, created on first use by
        /// createLines. Their parent depends on ClipSelectionRect at that moment.
        /// </summary>
        private Label BottomLine = null;
        private Label LeftLine = null;
        private Label RightLine = null;
        private int selectBoxLineWidth = 2;
        private Color selectBoxLineColor = Color.Black;
        private bool clipSelectBox = true;

        [Category("Zoom and Scroll"), Description("The border width of the zoom/scroll region selection box."), DefaultValue(2)]
        public int SelectionBorderWidth
        {
            get { return selectBoxLineWidth; }
            // Resizes any existing edges and re-anchors the bottom and right edges so they stay
            // inside the box. With top 10, height 100 and width 2, BottomLine.Top becomes 10 + 100
            // - 2 + 1 = 109.
            set
            {
                selectBoxLineWidth = value;
                if (TopLine != null)
                {
                    TopLine.Height = BottomLine.Height = LeftLine.Width = RightLine.Width =
                        selectBoxLineWidth;
                    BottomLine.Top = TopLine.Top + LeftLine.Height - BottomLine.Height + 1;
                    RightLine.Left = LeftLine.Left + TopLine.Width - RightLine.Width + 1;
                }
            }
        }

        [Category("Zoom and Scroll"), Description("The border color of the zoom/scroll region selection box."), DefaultValue(typeof(Color), "Black")]
        public Color SelectionBorderColor
        {
            get { return selectBoxLineColor; }
            set
            {
                selectBoxLineColor = value;
                if (TopLine != null)
                {
                    TopLine.BackColor = BottomLine.BackColor = LeftLine.BackColor = RightLine.BackColor =
                        selectBoxLineColor;
                }
            }
        }

        [Category("Zoom and Scroll"), Description("Determines whether to clip the selection box to the control or not."), DefaultValue(true)]
        public bool ClipSelectionRect
        {
            get { return clipSelectBox; }
            // Read only when the edge labels are created, so changing it later leaves
            // already-created labels where they are.
            set { clipSelectBox = value; }
        }

        [Category("Zoom and Scroll"), Description("Occurs when the selection rectangle is changed.")]
        public event WinSelectionEventHandler SelectionChanged;
        protected virtual void OnSelectionChanged(WinSelectionEventArgs e)
        {
            if (SelectionChanged != null)
                SelectionChanged.Invoke(this, e);
        }

        private void createLines()
        {
            TopLine = createLabel(true);
            BottomLine = createLabel(true);
            LeftLine = createLabel(false);
            RightLine = createLabel(false);
        }

        /// <summary>
        /// Horizontal edges are 1 pixel wide and selectBoxLineWidth tall, and vertical edges the
        /// reverse. All start hidden, and drawRect sets their real lengths. When clipping, edges
        /// are children of the viewer and are cut at its border. Otherwise they go on the top-level
        /// control and are brought to the front.
        /// </summary>
        private Label createLabel(bool horizontal)
        {
            Label r = new Label();
            r.BackColor = selectBoxLineColor;
            r.Visible = false;
            r.Size = new Size(horizontal ? 1 : selectBoxLineWidth,
                horizontal ? selectBoxLineWidth : 1);

            if (clipSelectBox)
                Controls.Add(r);
            else
            {
                TopLevelControl.Controls.Add(r);
                r.BringToFront();
            }
            return r;
        }

        /// <summary>
        /// Takes the box in this control's display pixels. It first reports the box to
        /// SelectionChanged as a viewport rectangle. It then converts the position into the edges'
        /// parent coordinates by adding each ancestor's offset.
        /// </summary>
        private void drawRect(MouseEventArgs e, int x, int y, int width, int height)
        {
            if (TopLine == null)
                createLines();

            if (SelectionChanged != null)
            {
                // Viewport units per display pixel of plot area. ViewPortWidth 0.5 over a plot
                // area 400 pixels wide on screen gives 0.00125. A box starting 80 pixels right of
                // the plot area's left edge and 200 pixels wide then maps to left ViewPortLeft +
                // 0.1 and width 0.25.
                double scaleX = ViewPortWidth / toDisplayW(PlotAreaWidth);
                double scaleY = ViewPortHeight / toDisplayH(PlotAreaHeight);
                double zoomViewPortLeft = ViewPortLeft + (x - toDisplayX(PlotAreaLeft)) * scaleX;
                double zoomViewPortTop = ViewPortTop + (y - toDisplayY(PlotAreaTop)) * scaleY;
                double zoomViewPortWidth = width * scaleX;
                double zoomViewPortHeight = height * scaleY;
                OnSelectionChanged(new WinSelectionEventArgs(e, true, zoomViewPortLeft, zoomViewPortTop, 
                    zoomViewPortWidth, zoomViewPortHeight));
            }

            Control p = this;
            // Stops at the edges' parent. When clipping, that parent is this control itself, so
            // the coordinates are left unchanged.
            while (p != null && p != TopLine.Parent)
            {
                x += p.Left;
                y += p.Top;
                p = p.Parent;
            }
            LeftLine.Left = BottomLine.Left = TopLine.Left = x;
            RightLine.Top = LeftLine.Top = TopLine.Top = y;
            TopLine.Width = BottomLine.Width = width;
            LeftLine.Height = RightLine.Height = height;
            // The far edges end on the box's last row and column. With y 10, height 100 and border
            // 2, the bottom edge covers rows 109 and 110.
            BottomLine.Top = TopLine.Top + LeftLine.Height - BottomLine.Height + 1;
            RightLine.Left = LeftLine.Left + TopLine.Width - RightLine.Width + 1;
        }

        /// <summary>
        /// Edges are created only when showing, so hiding before any box exists does nothing.
        /// Hiding a box that is currently shown raises SelectionChanged with false and the values
        /// 0, 0, 1, 1.
        /// </summary>
        private void setRectVisible(MouseEventArgs e, bool b)
        {
            if (b && (TopLine == null))
                createLines();

            if ((SelectionChanged != null) && (!b) && (TopLine != null) && TopLine.Visible)
                OnSelectionChanged(new WinSelectionEventArgs(e, false, 0, 0, 1, 1));

            if (TopLine != null)
                LeftLine.Visible = RightLine.Visible = TopLine.Visible = BottomLine.Visible = b;
        }

        //
        // Mouse Move Chart event
        //
        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int ChartMouseX
        {
            // Reads the live cursor position rather than an event argument, then converts it to
            // client and then image pixels and rounds it. It can therefore differ from the
            // position carried by the event being handled.
            get
            {
                return (int)Math.Round(toImageX(PointToClient(Control.MousePosition).X));
            }
        }

        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int ChartMouseY
        {
            get
            {
                return (int)Math.Round(toImageY(PointToClient(Control.MousePosition).Y));
            }
        }

        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool IsMouseOnChart
        {
            // A null chart, or a chart whose width or height is not positive, counts as off the
            // chart before the position is checked against the last pixel indices width-1 and
            // height-1.
            get
            {
                BaseChart c = Chart;
                if ((c == null) || !(c.getWidth() > 0) || !(c.getHeight() > 0))
                    return false;
                return ((CdCoreUtil.isBound(0, ChartMouseX, c.getWidth() - 1)) &&
                    (CdCoreUtil.isBound(0, ChartMouseY, c.getHeight() - 1)));
            }
        }

        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool IsMouseOnPlotArea
        {
            get
            {
                // Uses cv.inExtendedPlotArea, a different test from the inPlotArea used by
                // OnMouseMove and OnMouseDown. This property drives the MouseMovePlotArea events
                // and wheel zooming.
                return (IsMouseOnChart && (cv.inExtendedPlotArea(ChartMouseX, ChartMouseY)));
            }
        }

        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int PlotAreaMouseX
        {
            // Before the mouse has ever moved over the plot area, the stored value is -1 and the
            // right edge is returned. After leaving, the last clamped position is kept.
            get { int v = currentPlotAreaMouseX; return (v < 0) ? (PlotAreaLeft + PlotAreaWidth) : v; }
        }

        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int PlotAreaMouseY
        {
            // Likewise falls back to the bottom edge until the first plot area move.
            get { int v = currentPlotAreaMouseY; return (v < 0) ? (PlotAreaTop + PlotAreaHeight) : v; }
        }

        [Category("Mouse"), Description("Occurs when the mouse moves on the chart.")]
        public event MouseEventHandler MouseMoveChart;
        /// <summary>
        /// MouseMoveChart subscribers run first, then plot area tracking, so MouseMovePlotArea
        /// handlers run after chart handlers on the same move.
        /// </summary>
        protected virtual void OnMouseMoveChart(MouseEventArgs e)
        {
            if (MouseMoveChart != null)
                MouseMoveChart(this, e);

            if (IsMouseOnPlotArea)
                processMouseMovePlotArea(e);
            else
                processMouseLeavePlotArea(e);
        }

        [Category("Mouse"), Description("Occurs when the mouse leaves the chart.")]
        public event EventHandler MouseLeaveChart;
        /// <summary>
        /// Removes any dynamic layer registered for "mouseleavechart" before the plot area leave
        /// handling, which checks "mouseleaveplotarea".
        /// </summary>
        protected virtual void OnMouseLeaveChart(EventArgs e)
        {
            applyAutoHide("mouseleavechart");
            processMouseLeavePlotArea(e);
            if (MouseLeaveChart != null)
                MouseLeaveChart(this, e);
        }

        //
        // variables to track internal states
        //
        private bool isOnClickableHotSpot = false;
        /// <summary>
        /// Set from inPlotArea in OnMouseMove, and kept true throughout a plot area drag.
        /// </summary>
        private bool isOnPlotArea = false;
        /// <summary>
        /// Set when any button press starts inside the plot area, and cleared on button up.
        /// </summary>
        private bool isPlotAreaMouseDown = false;
        /// <summary>
        /// Set once a left-button drag passes MinimumDrag in a scroll mode, and cleared on
        /// left-button release. It selects the scroll cursor and suppresses ClickHotSpot.
        /// </summary>
        private bool isDragScrolling = false;
        /// <summary>
        /// Re-entrancy guard: updateViewPort calls made from within a ViewPortChanged handler are
        /// ignored while it is set.
        /// </summary>
        private bool isInViewPortChanged = false;

        //
        // variables to remember last hot spot event.
        //
        private WinHotSpotEventArgs lastMouseMoveEventArgs = null;
        /// <summary>
        /// Arguments from the last press on a hot spot, reused by OnClick and OnDoubleClick. It is
        /// null when the press missed every hot spot.
        /// </summary>
        private WinHotSpotEventArgs lastMouseDownEventArgs = null;
        /// <summary>
        /// Set only when the entered hot spot carried a non-empty title.
        /// </summary>
        private bool hasTitleAttr = false;

        //
        // When mouse move in plot area
        //

        private bool isInMouseMovePlotArea = false;
        /// <summary>
        /// -1 until the first plot area move. PlotAreaMouseX substitutes the right edge until then.
        /// </summary>
        private int currentPlotAreaMouseX = -1;
        private int currentPlotAreaMouseY = -1;

        /// <summary>
        /// Clamps the live mouse position to the plot area, far edges included, before raising the
        /// event. With left 50 and width 400, a ChartMouseX of 470 is reported as 450 and 30 as 50.
        /// </summary>
        private void processMouseMovePlotArea(MouseEventArgs e)
        {
            //
            // Make sure the coordinates are within the plot area (before invoking events)
            //
            isInMouseMovePlotArea = true;
            currentPlotAreaMouseX = CdCoreUtil.bound(PlotAreaLeft, ChartMouseX, PlotAreaLeft + PlotAreaWidth);
            currentPlotAreaMouseY = CdCoreUtil.bound(PlotAreaTop, ChartMouseY, PlotAreaTop + PlotAreaHeight);

            OnMouseMovePlotArea(e);
        }

        /// <summary>
        /// MouseLeavePlotArea fires once per visit, because only processMouseMovePlotArea sets the
        /// flag. Repeated moves outside the plot area do not raise it again.
        /// </summary>
        private void processMouseLeavePlotArea(EventArgs e)
        {
            if (isInMouseMovePlotArea)
            {
                isInMouseMovePlotArea = false;
                applyAutoHide("mouseleaveplotarea");
                OnMouseLeavePlotArea(e);
            }
        }

        [Category("Mouse"), Description("Occurs when the mouse moves on the plot area.")]
        public event MouseEventHandler MouseMovePlotArea;
        protected virtual void OnMouseMovePlotArea(MouseEventArgs e)
        {
            if (MouseMovePlotArea != null)
                MouseMovePlotArea(this, e);
        }

        [Category("Mouse"), Description("Occurs when the mouse leaves the plot area.")]
        public event EventHandler MouseLeavePlotArea;
        protected virtual void OnMouseLeavePlotArea(EventArgs e)
        {
            if (MouseLeavePlotArea != null)
                MouseLeavePlotArea(this, e);
        }

        //
        // Dynamic layers
        //

        private string removeDynamicLayerEventId = null;

        /// <summary>
        /// Registers the event name on which the chart's dynamic layer is removed; "now" removes it
        /// at once. Non-null ids are lowercased, so matching is case-insensitive. Only one name is
        /// held: a new call replaces it, and null cancels it. This control checks "mouseleave",
        /// "mouseleavechart" and "mouseleaveplotarea" through applyAutoHide.
        /// </summary>
        public void removeDynamicLayer(string eventId)
        {
            removeDynamicLayerEventId = (eventId == null) ? eventId : eventId.ToLower();
            if (removeDynamicLayerEventId == "now")
                applyRemoveDynamicLayer(removeDynamicLayerEventId);
        }

        /// <summary>
        /// Acts only when eventId matches the registered name. The registration is then cleared so
        /// it fires once, and the display is refreshed, which is deferred when inside a mouse move.
        /// </summary>
        private void applyRemoveDynamicLayer(string eventId)
        {
            eventId = (eventId == null) ? eventId : eventId.ToLower();
            if ((eventId != null) && (eventId == removeDynamicLayerEventId))
            {
                if (Chart != null)
                    Chart.removeDynamicLayer();
                removeDynamicLayerEventId = null;
                updateDisplay();
            }
        }

        /// <summary>
        /// Update the content of an existing <see cref="WinChartViewer"/>.
        /// </summary>
        public void updateDisplay()
        {
            updateDisplay(true);
        }

        /// <summary>
        /// Update the content of the <see cref="WinChartViewer"/> control.
        /// </summary>
        /// <param name="repaintNow">Determines if the control is refreshed even if it is in an event. If this is
        /// set to false, the control will delay the refresh until the event returns.</param>
        public void updateDisplay(bool repaintNow)
        {
            // Inside a mouse move, only the batching level is raised and never lowered: 3 when a
            // repaint is wanted, otherwise 2. Outside a move, the chart is committed immediately
            // and Update() paints synchronously when repaintNow is true.
            if (delayedChartUpdate > 0)
                delayedChartUpdate = Math.Max(delayedChartUpdate, repaintNow ? 3 : 2);
            else
            {
                commitChartUpdate();
                if (repaintNow)
                    Update();
            }
        }

        /// <summary>
        /// Callers pass lowercase names to match the lowercased registration in removeDynamicLayer.
        /// </summary>
        private void applyAutoHide(string eventId)
        {
            applyRemoveDynamicLayer(eventId);
        }

        //
        // A "viewport" defines a logical rectangular area that can be used to display a part or the whole chart image. 
        //

        /// <summary>
        /// Gets and sets the left boundary of the viewport expressed as a ratio of the chart width.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public double ViewPortLeft
        {
            get { return cv.ViewPortLeft; }
            set { cv.ViewPortLeft = value; }
        }

        /// <summary>
        /// Gets and sets the top boundary of the viewport expressed as a ratio of the chart height.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public double ViewPortTop
        {
            get { return cv.ViewPortTop; }
            set { cv.ViewPortTop = value; }
        }

        /// <summary>
        /// Gets and sets the width of the viewport expressed as a ratio of the chart width.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public double ViewPortWidth
        {
            get { return cv.ViewPortWidth; }
            set { cv.ViewPortWidth = value; }
        }

        /// <summary>
        /// Gets and sets the height of the viewport expressed as a ratio of the chart height.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public double ViewPortHeight
        {
            get { return cv.ViewPortHeight; }
            set { cv.ViewPortHeight = value; }
        }

        //
        // Mouse usage configuration
        //

        WinChartMouseUsage mouseUsage = WinChartMouseUsage.Default;
        /// <summary>
        /// These default constants feed the DefaultValue attributes. Designer serialization skips a
        /// property whose value equals its DefaultValue, so they must match the real initial
        /// values.
        /// </summary>
        private const WinChartMouseUsage defaultMouseUsage = WinChartMouseUsage.Default;

        [Category("Zoom and Scroll"), Description("Determines if the mouse is used for scolling or zooming."), DefaultValue(defaultMouseUsage)]
        public WinChartMouseUsage MouseUsage
        {
            // Selects what a left-button click or drag in the plot area does. Default matches none
            // of the zoom or scroll cases in onPlotAreaMouseDrag and onPlotAreaMouseUp, so it
            // leaves the viewport alone.
            get { return mouseUsage; }
            set { mouseUsage = value; }
        }

        /// <summary>
        /// The default of 1.0 leaves wheel zooming off; see mouseWheelZoomActive.
        /// </summary>
        private double mouseWheelZoomRatio = 1.0;
        private const double defaultMouseWheelZoomRatio = 1.0;

        [Category("Zoom and Scroll"), Description("The zoom ratio for each occurance of the mouse wheel event."), DefaultValue(defaultMouseWheelZoomRatio)]
        public double MouseWheelZoomRatio
        {
            get { return mouseWheelZoomRatio; }
            set { mouseWheelZoomRatio = value; }
        }

        /// <summary>
        /// Takes effect only while wheel zooming is active.
        /// </summary>
        private bool mouseWheelAutoFocus = true;

        [Category("Zoom and Scroll"), Description("Determines whether to temporarily set the WinChartViewer as the active control when the mouse is over it so that it can receive mouse wheel events for zooming."), DefaultValue(true)]
        public bool MouseWheelAutoFocus
        {
            get { return mouseWheelAutoFocus; }
            set { mouseWheelAutoFocus = value; }
        }

        /// <summary>
        /// Focus saved by autoFocusIfNecessary. activeControlSaveUsed says whether a value was
        /// saved, because the saved control may itself be null.
        /// </summary>
        private Control activeControlSave = null;
        private bool activeControlSaveUsed = false;

        /// <summary>
        /// The real defaults for these properties live in cv, since their getters read from it.
        /// These constants only feed DefaultValue and must be kept equal to cv's initial values.
        /// </summary>
        private const WinChartDirection defaultScrollDirection = WinChartDirection.Horizontal;
        private const WinChartDirection defaultZoomDirection = WinChartDirection.Horizontal;
        private const double defaultZoomInRatio = 2.0;
        private const double defaultZoomOutRatio = 0.5;
        private const double defaultZoomInLimit = 0.01;

        [Category("Zoom and Scroll"), Description("Determines whether to scroll horizontally or vertically or both for mouse drag scrolling."), DefaultValue(defaultScrollDirection)]
        public WinChartDirection ScrollDirection
        {
            get { return cv.ScrollDirection; }
            set { cv.ScrollDirection = value; }
        }

        [Category("Zoom and Scroll"), Description("Determines whether to zoom horizontally or vertically or both."), DefaultValue(defaultZoomDirection)]
        public WinChartDirection ZoomDirection
        {
            get { return cv.ZoomDirection; }
            set { cv.ZoomDirection = value; }
        }

        [Category("Zoom and Scroll"), Description("The zoom in ratio for each zoom in mouse click. Should be greater than 1."), DefaultValue(defaultZoomInRatio)]
        public double ZoomInRatio
        {
            get { return cv.ZoomInRatio; }
            set { cv.ZoomInRatio = value; }
        }

        [Category("Zoom and Scroll"), Description("The zoom out ratio for each zoom out mouse click. Should be less than 1."), DefaultValue(defaultZoomOutRatio)]
        public double ZoomOutRatio
        {
            get { return cv.ZoomOutRatio; }
            set { cv.ZoomOutRatio = value; }
        }

        /// <summary>
        /// Read by getDragZoomRect: a positive value locks drag-zoom boxes to the plot area's
        /// width-to-height ratio.
        /// </summary>
        internal double ZoomXYRatio
        {
            get { return cv.ZoomXYRatio; }
        }

        [Category("Zoom and Scroll"), Description("The maximum width of the viewport that can be zoomed out to, expressed as a ratio of the total viewable region."), DefaultValue(1.0)]
        public double ZoomOutWidthLimit
        {
            get { return cv.ZoomOutWidthLimit; }
            set { cv.ZoomOutWidthLimit = value; }
        }

        [Category("Zoom and Scroll"), Description("The minimum width of the viewport that can be zoomed in to, expressed as a ratio of the total viewable region."), DefaultValue(defaultZoomInLimit)]
        public double ZoomInWidthLimit
        {
            get { return cv.ZoomInWidthLimit; }
            set { cv.ZoomInWidthLimit = value; }
        }

        [Category("Zoom and Scroll"), Description("The maximum height of the viewport that can be zoomed out to, expressed as a ratio of the total viewable region."), DefaultValue(1.0)]
        public double ZoomOutHeightLimit
        {
            get { return cv.ZoomOutHeightLimit; }
            set { cv.ZoomOutHeightLimit = value; }
        }

        [Category("Zoom and Scroll"), Description("The minimum width of the viewport that can be zoomed in to, expressed as a ratio of the total viewable region."), DefaultValue(defaultZoomInLimit)]
        public double ZoomInHeightLimit
        {
            get { return cv.ZoomInHeightLimit; }
            set { cv.ZoomInHeightLimit = value; }
        }

        //
        // zoom limit tests
        //
        private bool canZoomIn()
        {
            return cv.canZoomIn();
        }
        private bool canZoomOut()
        {
            return cv.canZoomOut();
        }

        /// <summary>
        /// Validates the current viewport against the defined limits for the viewport and zoom level.
        /// </summary>
        public void validateViewPort()
        {
            // Also called by updateViewPort before each ViewPortChanged event.
            cv.validateViewPort();
        }

        private int minDragAmount = defaultMinDragAmount;
        /// <summary>
        /// -1 until the first left-button press in the plot area.
        /// </summary>
        private int plotAreaMouseDownXPos = -1;
        private int plotAreaMouseDownYPos = -1;
        /// <summary>
        /// Viewport origin captured at press time. onScroll passes this start and the total
        /// displacement to cv.dragScroll on every step, rather than applying step-by-step deltas.
        /// </summary>
        private double plotAreaMouseDownXStart = 0;
        private double plotAreaMouseDownYStart = 0;
        private const int defaultMinDragAmount = 5;

        [Category("Zoom and Scroll"), Description("The minimum mouse drag distance before it will be treated as a real drag. This avoids small mouse vibrations from triggering zoom/scroll operations."), DefaultValue(defaultMinDragAmount)]
        public int MinimumDrag
        {
            get { return minDragAmount; }
            set { minDragAmount = value; }
        }

        /// <summary>
        /// Only the axis matching the direction counts. With MinimumDrag 5, a move of (3, 8) from
        /// the press point is a drag for Vertical and for the default both-axis case, but not for
        /// Horizontal.
        /// </summary>
        private bool isDrag(MouseEventArgs e, WinChartDirection d)
        {
            int diffX = Math.Abs(e.X - plotAreaMouseDownXPos);
            int diffY = Math.Abs(e.Y - plotAreaMouseDownYPos);
            switch (d)
            {
                case WinChartDirection.Horizontal:
                    return (diffX >= minDragAmount);
                case WinChartDirection.Vertical:
                    return (diffY >= minDragAmount);
                default:
                    return (diffX >= minDragAmount) || (diffY >= minDragAmount);
            }
        }

        /// <summary>
        /// Only left-button presses record the anchor and the starting viewport.
        /// </summary>
        private void onPlotAreaMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                plotAreaMouseDownXPos = e.X;
                plotAreaMouseDownYPos = e.Y;
                plotAreaMouseDownXStart = ViewPortLeft;
                plotAreaMouseDownYStart = ViewPortTop;
            }
        }

        private void onPlotAreaMouseMove(MouseEventArgs e)
        {
        }

        private void onPlotAreaMouseOut(EventArgs e)
        {
        }

        /// <summary>
        /// Normalises the press point and the current point into a box with its top-left corner
        /// first. When ZoomXYRatio is positive, the shorter side, compared in image pixels against
        /// the plot area's width-to-height ratio, is lengthened to match. For example, with no
        /// stretch and a 400x200 plot area (ratio 2), w 100 and h 80 give 100 - 160 &lt; 0, so w
        /// becomes 160.
        /// </summary>
        private void getDragZoomRect(MouseEventArgs e, out int x, out int y, out int w, out int h)
        {
            x = Math.Min(e.X, plotAreaMouseDownXPos);
            y = Math.Min(e.Y, plotAreaMouseDownYPos);
            w = Math.Abs(e.X - plotAreaMouseDownXPos);
            h = Math.Abs(e.Y - plotAreaMouseDownYPos);
            if (ZoomXYRatio > 0)
            {
                double xyRatio = (double)PlotAreaWidth / (double)PlotAreaHeight;
                switch (Math.Sign(toImageW(w) - toImageH(h) * xyRatio))
                {
                    case -1:
                        w = toDisplayW(toImageH(h) * xyRatio);
                        break;
                    case 1:
                        h = toDisplayH(toImageW(w) / xyRatio);
                        break;
                }
                // x equals e.X only when the mouse is at or left of the anchor. The box must then
                // end at the anchor, so its left edge becomes the anchor minus the adjusted width.
                if (x == e.X)
                    x = plotAreaMouseDownXPos - w;
                if (y == e.Y)
                    y = plotAreaMouseDownYPos - h;
            }
        }

        /// <summary>
        /// Handles left-button drags only. In ZoomIn mode, a box is shown while zoom-in is possible
        /// and the drag passes MinimumDrag. For Horizontal zoom it spans the full plot area height,
        /// and for Vertical the full width. In the scroll modes, once the threshold is passed, drag
        /// scrolling stays on until release. The Drag variants scroll live, while the Drop variants
        /// only move an outline of the plot area.
        /// </summary>
        private void onPlotAreaMouseDrag(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                switch (mouseUsage)
                {
                    case WinChartMouseUsage.ZoomIn:
                        bool draw = canZoomIn() && isDrag(e, ZoomDirection);
                        if (draw)
                        {
                            int x, y, w, h;
                            getDragZoomRect(e, out x, out y, out w, out h);
                            switch (ZoomDirection)
                            {
                                case WinChartDirection.Horizontal:
                                    drawRect(e, x, toDisplayY(PlotAreaTop), w, toDisplayH(PlotAreaHeight));
                                    break;
                                case WinChartDirection.Vertical:
                                    drawRect(e, toDisplayX(PlotAreaLeft), y, toDisplayW(PlotAreaWidth), h);
                                    break;
                                default:
                                    drawRect(e, x, y, w, h);
                                    break;
                            }
                        }
                        // Called even when draw is false, so a box shown earlier is hidden once
                        // the drag falls back under the threshold or zoom-in stops being possible.
                        setRectVisible(e, draw);
                        break;
                    case WinChartMouseUsage.ScrollOnDrag:
                    case WinChartMouseUsage.ScrollOnDrop:
                    case WinChartMouseUsage.ReverseScrollOnDrag:
                    case WinChartMouseUsage.ReverseScrollOnDrop:
                        if (isDragScrolling || isDrag(e, ScrollDirection))
                        {
                            isDragScrolling = true;
                            if ((mouseUsage == WinChartMouseUsage.ScrollOnDrag) || (mouseUsage == WinChartMouseUsage.ReverseScrollOnDrag))
                                onScroll(e, false);
                            else
                            {
                                // The offset comes from cv.getDragX/getDragY in image pixels and
                                // is converted back to display pixels. The locked axis gets 0, so
                                // the outline moves only along ScrollDirection.
                                double scrollXAdjusted = (ScrollDirection == WinChartDirection.Vertical) ? 0 : cv.getDragX(toImageX(e.X - plotAreaMouseDownXPos));
                                double scrollYAdjusted = (ScrollDirection == WinChartDirection.Horizontal) ? 0 : cv.getDragY(toImageY(e.Y - plotAreaMouseDownYPos));
                                drawRect(e, toDisplayX(PlotAreaLeft) + toDisplayW(scrollXAdjusted), toDisplayY(PlotAreaTop) + toDisplayH(scrollYAdjusted), toDisplayW(PlotAreaWidth), toDisplayH(PlotAreaHeight));
                                setRectVisible(e, true);
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Hides the selection box first, then applies the action. In ZoomIn, a real drag zooms to
        /// the box and a plain click zooms by ZoomInRatio at the point. ZoomOut zooms by
        /// ZoomOutRatio. The Drop scroll modes apply the scroll now, and the Drag modes, which
        /// already moved the chart, request only the image map update.
        /// </summary>
        private void onPlotAreaMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                setRectVisible(e, false);
                switch (mouseUsage)
                {
                    case WinChartMouseUsage.ZoomIn:
                        if (canZoomIn())
                        {
                            if (isDrag(e, ZoomDirection))
                                onDragZoom(e);
                            else
                                onZoom(e, ZoomInRatio);
                        }
                        break;
                    case WinChartMouseUsage.ZoomOut:
                        if (canZoomOut())
                            onZoom(e, ZoomOutRatio);
                        break;
                    default: /* Drag scrollings */
                        if (isDragScrolling)
                        {
                            if ((mouseUsage == WinChartMouseUsage.ScrollOnDrop) || (mouseUsage == WinChartMouseUsage.ReverseScrollOnDrop))
                                onScroll(e, true);
                            else
                                updateViewPort(false, true);
                        }
                        break;
                }
                // Cleared on every left-button release, including in zoom modes where it was never
                // set.
                isDragScrolling = false;
            }
        }

        /// <summary>
        /// The click point is converted to image pixels. ViewPortChanged is requested for both
        /// chart and image map only when cv reports that the viewport changed.
        /// </summary>
        private void onZoom(MouseEventArgs e, double zoomRatio)
        {
            if (cv.zoomAt(toImageX(e.X), toImageY(e.Y), zoomRatio))
                updateViewPort(true, true);
        }

        // x and y is the total mouse drag displacement
        private void onScroll(MouseEventArgs e, bool needUpdateMap)
        {
            // The displacement is the press point minus the current point, so dragging right by 40
            // gives x = -40. The Reverse modes negate it to 40. Each call scrolls from the
            // viewport captured at press time.
            int x = plotAreaMouseDownXPos - e.X;
            int y = plotAreaMouseDownYPos - e.Y;
            if ((mouseUsage == WinChartMouseUsage.ReverseScrollOnDrag) || (mouseUsage == WinChartMouseUsage.ReverseScrollOnDrop))
            {
                x = -x;
                y = -y;
            }
            if (cv.dragScroll(plotAreaMouseDownXStart, plotAreaMouseDownYStart, toImageW(x), toImageH(y)))
                updateViewPort(true, needUpdateMap);
        }

        /// <summary>
        /// Uses the same box that onPlotAreaMouseDrag drew, converted to image pixels.
        /// </summary>
        private void onDragZoom(MouseEventArgs e)
        {
            int x, y, w, h;
            getDragZoomRect(e, out x, out y, out w, out h);
            if (cv.zoomTo(toImageX(x), toImageY(y), toImageW(w), toImageH(h)))
                updateViewPort(true, true);
        }

        /// <summary>
        /// ViewPortChanged is requested only when cv reports that the new viewport differs from the
        /// current one.
        /// </summary>
        internal void updateViewPortIfNecessary(double newVpLeft, double newVpTop, double newVpWidth, 
            double newVpHeight, bool updateMapNow)
        {
            if (cv.updateViewPortIfNecessary(newVpLeft, newVpTop, newVpWidth, newVpHeight))
                updateViewPort(true, updateMapNow);
        }

        /// <summary>
        /// In milliseconds. A value of 0 or less disables throttling, so every request raises
        /// ViewPortChanged at once.
        /// </summary>
        private int updateInterval = 20;

        [Category("Zoom and Scroll"), Description("The minimum gap interval between two ViewPortChanged events in milliseconds."), DefaultValue(20)]
        public int UpdateInterval
        {
            get { return updateInterval; }
            set { updateInterval = value; }
        }

        // To prevent events to duplicate, we need to wait in between events
        private bool pendingNeedUpdateChart = false;
        private bool pendingNeedUpdateImageMap = false;
        private bool isHoldTimerActive = false;
        /// <summary>
        /// DateTime ticks of the last ViewPortChanged. They let updateViewPort tell whether the
        /// interval has passed even before the timer ticks.
        /// </summary>
        private long holdTimerActivateTime = 0;

        /// <summary>
        /// Requests are merged into the pending flags. If a ViewPortChanged was raised less than
        /// UpdateInterval ago, the call returns and holdTimer_Tick replays the merged request
        /// later. Ticks are 100 ns, so 20 ms is 200000 ticks. Otherwise the viewport is validated,
        /// the event is raised with the merged flags, the flags are cleared and the hold timer
        /// restarts.
        /// </summary>
        public virtual void updateViewPort(bool needUpdateChart, bool needUpdateImageMap)
        {
            if (!isInViewPortChanged)
            {
                pendingNeedUpdateChart |= needUpdateChart;
                pendingNeedUpdateImageMap |= needUpdateImageMap;
                if (isHoldTimerActive)
                {
                    if ((DateTime.Now.Ticks - holdTimerActivateTime) < holdTimer.Interval * 10000)
                        return;
                    holdTimer.Enabled = false;
                    isHoldTimerActive = false;
                }
                // When the newest image has not been painted and a mouse move is in progress, this
                // makes the end of that move call Update().
                if (pendingPaint && (delayedChartUpdate != 0))
                    delayedChartUpdate = 3;
                isInViewPortChanged = true;
                validateViewPort();
                OnViewPortChanged(new WinViewPortEventArgs(pendingNeedUpdateChart,
                    pendingNeedUpdateImageMap));
                isInViewPortChanged = false;
                pendingNeedUpdateChart = false;
                pendingNeedUpdateImageMap = false;
                if (updateInterval > 0)
                {
                    holdTimer.Interval = updateInterval;
                    holdTimer.Enabled = true;
                    isHoldTimerActive = true;
                    holdTimerActivateTime = DateTime.Now.Ticks;
                }
            }
        }

        // Timer method to ensure update interval
        private void holdTimer_Tick(object sender, EventArgs e)
        {
            // The timer is one-shot, so it stops on each tick. Requests held back during the
            // interval are replayed now, which restarts the timer. If nothing is pending, an
            // unpainted image is painted instead.
            holdTimer.Enabled = false;
            isHoldTimerActive = false;
            if (pendingNeedUpdateChart || pendingNeedUpdateImageMap)
                updateViewPort(pendingNeedUpdateChart, pendingNeedUpdateImageMap);
            else if (pendingPaint)
                Update();
        }

        [Browsable(false), DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public virtual bool IsInViewPortChangedEvent
        {
            get { return isInViewPortChanged; }
        }

        /// <summary>
        /// Linked control that is refreshed after ViewPortChanged whenever the event asks for a
        /// chart update.
        /// </summary>
        internal WinViewPortControl vpControl = null;

        [Category("Zoom and Scroll"), Description("Occurs when the viewport is changed by mouse actions or when updateViewPort is called.")]
        public event WinViewPortEventHandler ViewPortChanged;
        /// <summary>
        /// Subscribers run before vpControl refreshes, so it sees whatever the handlers changed.
        /// </summary>
        protected virtual void OnViewPortChanged(WinViewPortEventArgs e)
        {
            if (ViewPortChanged != null)
                ViewPortChanged.Invoke(this, e);
            if (e.NeedUpdateChart && (vpControl != null))
                vpControl.updateDisplay();
        }

        //
        // Full Range configuration
        //

        /// <summary>
        /// Define the full X axis range or the full Y axis range of the chart.
        /// </summary>
        /// <param name="id">The ID string for the X or Y axis.</param>
        /// <param name="minValue">The full range minimum value for the X or Y axis.</param>
        /// <param name="maxValue">The full range maximum value for the X or Y axis.</param>
        public void setFullRange(string id, double minValue, double maxValue)
        {
            cv.setFullRange(id, minValue, maxValue);
        }

        /// <summary>
        /// Define the full X axis range or the full Y axis range of the chart using date/time data type.
        /// </summary>
        /// <param name="id">The ID string for the X or Y axis.</param>
        /// <param name="minValue">The full range minimum value for the X or Y axis.</param>
        /// <param name="maxValue">The full range maximum value for the X or Y axis.</param>
        public void setFullRange(string id, DateTime minValue, DateTime maxValue)
        {
            // Dates are converted with Chart.CTime, so both overloads feed the same numeric range
            // stored in cv.
            setFullRange(id, ChartDirector.Chart.CTime(minValue), ChartDirector.Chart.CTime(maxValue));
        }

        /// <summary>
        /// Update the full X axis range of the chart.
        /// </summary>
        /// <param name="id">The ID string for the X axis.</param>
        /// <param name="minValue">The full range minimum value for the X axis.</param>
        /// <param name="maxValue">The full range maximum value for the X axis.</param>
        /// <returns><c>true</c> if the update is effective. <c>false</c> if the update is ignored.</returns>
        public bool updateFullRangeH(string id, double minValue, double maxValue, int updateType)
        {
            return cv.updateFullRangeH(id, minValue, maxValue, updateType);
        }

        /// <summary>
        /// Update the full X axis range of the chart using date/time data type.
        /// </summary>
        /// <param name="id">The ID string for the X axis.</param>
        /// <param name="minValue">The full range minimum value for the X axis.</param>
        /// <param name="maxValue">The full range maximum value for the X axis.</param>
        /// <returns><c>true</c> if the update is effective. <c>false</c> if the update is ignored.</returns>
        public bool updateFullRangeH(string id, DateTime minValue, DateTime maxValue, int updateType)
        {
            return updateFullRangeH(id, ChartDirector.Chart.CTime(minValue), ChartDirector.Chart.CTime(maxValue), updateType);
        }

        public bool updateFullRangeV(string id, double minValue, double maxValue, int updateType)
        {
            return cv.updateFullRangeV(id, minValue, maxValue, updateType);
        }

        public bool updateFullRangeV(string id, DateTime minValue, DateTime maxValue, int updateType)
        {
            return updateFullRangeV(id, ChartDirector.Chart.CTime(minValue), ChartDirector.Chart.CTime(maxValue), updateType);
        }

        /// <summary>
        /// Clear all ranges defined by the setFullRange method.
        /// </summary>
        public void clearAllRanges()
        {
            cv.clearAllRanges();
        }

        public double getValueAtViewPort(string id, double ratio, bool isLogScale)
        {
            return cv.getValueAtViewPort(id, ratio, isLogScale);
        }

        public double getValueAtViewPort(string id, double ratio)
        {
            // Linear scale is assumed when isLogScale is omitted.
            return getValueAtViewPort(id, ratio, false);
        }

        public double getViewPortAtValue(string id, double value, bool isLogScale)
        {
            return cv.getViewPortAtValue(id, value, isLogScale);
        }

        /// <summary>
        /// Linear scale is assumed when isLogScale is omitted.
        /// </summary>
        public double getViewPortAtValue(string id, double ratio)
        {
            return getViewPortAtValue(id, ratio, false);
        }

        public void syncLinearAxisWithViewPort(string id, Axis axis)
        {
            cv.syncLinearAxisWithViewPort(id, axis);
        }

        public void syncLogAxisWithViewPort(string id, Axis axis)
        {
            cv.syncLogAxisWithViewPort(id, axis);
        }

        public void syncDateAxisWithViewPort(string id, Axis axis)
        {
            cv.syncDateAxisWithViewPort(id, axis);
        }

    }
}
