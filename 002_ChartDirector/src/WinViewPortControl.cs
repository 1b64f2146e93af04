using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Reflection;

namespace ChartDirector
{
    [ToolboxBitmap(typeof(WinViewPortControl), "winviewportcontrolicon.png")]
    [Description("ChartDirector for .NET WinViewPortControl")]
    public class WinViewPortControl : PictureBox
    {
        private WinChartViewer viewer;
        private Label label;
        private readonly AbstractWinViewPortControl vpc = new AbstractWinViewPortControl();
        private bool imageFromChart = false;
        private WinChartSizeMode winSizeMode = WinChartSizeMode.AutoSize;

        private int mouseDownX = 0;
        private int mouseDownY = 0;

        private Cursor ambientCursor = Cursors.Default;
        private Cursor[] cursors = new Cursor[9];

        public WinViewPortControl() : base()
        {
            InitializeComponent();
            initialize();
        }

        public WinViewPortControl(IContainer container)
        {
            container.Add(this);
            InitializeComponent();
            initialize();
        }

        private void initialize()
        {
            SizeMode = PictureBoxSizeMode.StretchImage;
            Width = 300;
            Height = 200;
            setCursor(4, Cursors.SizeWE);
            setCursor(6, Cursors.SizeWE);
            setCursor(8, Cursors.SizeNS);
            setCursor(2, Cursors.SizeNS);
            setCursor(7, Cursors.SizeNWSE);
            setCursor(9, Cursors.SizeNESW);
            setCursor(1, Cursors.SizeNESW);
            setCursor(3, Cursors.SizeNWSE);
            setCursor(5, null);
            Controls.Add(label);
        }

        private void setImageFromChart(BaseChart chart)
        {
            Image oldImage = imageFromChart ? Image : null;
            Image = null != chart ? chart.makeImage() : null;
            imageFromChart = true;
            if (null != oldImage)
                oldImage.Dispose();
        }

        /// <summary>
        /// Gets or sets the <see cref="BaseChart">Chart</see> that this
        /// WinViewPortControl should display.
        /// </summary>
        /// <value>
        /// The <see cref="BaseChart">Chart</see> to display.
        /// </value>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
        Browsable(false)]
        public BaseChart Chart
        {
            get
            {
                return vpc.Chart;
            }
            set
            {
                setImageFromChart(vpc.Chart = value);
            }
        }

        /// <summary>
        /// Gets or sets the image that WinViewPortControl displays. (Should not be used.)
        /// </summary>
        /// <value>
        /// The image to display.
        /// </value>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
        Browsable(false)]
        public new Image Image
        {
            get
            {
                return base.Image;
            }
            set
            {
                validateChartSizeMode();
                base.Image = value;
                imageFromChart = false;
            }
        }

        /// <summary>
        /// Gets or sets the the WinChartViewer that this WinViewPortControl binds.
        /// </summary>
        /// <value>
        /// The WinChartViewer that this WinViewPortControl binds.
        /// </value>
        [Category("Behavior"),
         Description("The WinChartViewer that this control binds"),
        DefaultValue((string)null)]
        public WinChartViewer Viewer
        {
            get
            {
                return viewer;
            }
            set
            {
                if (null != viewer) viewer.vpControl = null;
                viewer = value;
                if (null != viewer) viewer.vpControl = this;
                vpc.setChartViewer(null != viewer ? viewer.cv : null);
            }
        }

        /// <summary>
        /// Gets or sets a value controlling how the chart image is fitted
        /// inside this control.
        /// </summary>
        /// <value>
        /// One of the WinChartSizeMode values. The default is WinChartSizeMode.AutoSize.
        /// </value>
        [Category("Behavior"),
         Description("Controls how the chart image is to be fitted inside the chart viewer"),
        DefaultValue(WinChartSizeMode.AutoSize)]
        public WinChartSizeMode ChartSizeMode
        {
            get
            {
                return winSizeMode;
            }
            set
            {
                winSizeMode = value;
            }
        }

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

        /// <summary>
        /// Specifies how the image is positioned within the PictureBox. (Should not be used.)
        /// </summary>
        /// <value>
        /// One of the PictureBoxSizeMode values.
        /// </value>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
        Browsable(false)]
        public new PictureBoxSizeMode SizeMode
        {
            get
            {
                return base.SizeMode;
            }
            set
            {
                base.SizeMode = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if draggin outside the viewport should
        /// select a new region in the chart viewer.
        /// </summary>
        /// <value>
        /// If True, you can drag outside the viewport to select a new region in the chart viewer.
        /// </value>
        [Category("Behavior"),
         Description("Drag outside the viewport to select a region to move the viewport to"),
        DefaultValue(true)]
        public bool DragOutsideToSelect
        {
            get
            {
                return vpc.DragOutsideToSelect;
            }
            set
            {
                vpc.DragOutsideToSelect = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if draggin the viewport should
        /// move the viewport.
        /// </summary>
        /// <value>
        /// If True, you can drag the viewport move the viewort.
        /// </value>
        [Category("Behavior"),
         Description("Drag inside the viewport to move the viewport"),
        DefaultValue(true)]
        public bool DragInsideToMove
        {
            get
            {
                return vpc.DragInsideToMove;
            }
            set
            {
                vpc.DragInsideToMove = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if draggin border should
        /// resize the viewport.
        /// </summary>
        /// <value>
        /// If True, you can drag border to resize the viewort.
        /// </value>
        [Category("Behavior"),
         Description("Drag the viewport border to resize the viewport"),
        DefaultValue(true)]
        public bool DragBorderToResize
        {
            get
            {
                return vpc.DragBorderToResize;
            }
            set
            {
                vpc.DragBorderToResize = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating if clicking a point should move
        /// the viewport center to that point.
        /// </summary>
        /// <value>
        /// If True, you can click to center the viewport.
        /// </value>
        [Category("Behavior"),
         Description("Click to center the viewport"),
        DefaultValue(true)]
        public bool ClickToCenter
        {
            get
            {
                return vpc.ClickToCenter;
            }
            set
            {
                vpc.ClickToCenter = value;
            }
        }

        /// <summary>
        /// Gets or sets a fill color for the viewport
        /// </summary>
        /// <value>
        /// The fill color for the viewport control
        /// The default is a transparent color.
        /// </value>
        [Category("Appearance"),
        Description("The fill color of the viewport."),
        DefaultValue(typeof(Color), "Transparent")]
        public Color ViewPortFillColor
        {
            get
            {
                return vpc.ViewPortFillColor;
            }
            set
            {
                vpc.ViewPortFillColor = value;
            }
        }

        /// <summary>
        /// Gets or sets a border color for the viewport
        /// </summary>
        /// <value>
        /// The border color for the viewport control
        /// The default is semi-transparent black (0x7f000000).
        /// </value>
        [Category("Appearance"),
        Description("The border color of the viewport."),
        DefaultValue(typeof(Color), "0x7F000000")]
        public Color ViewPortBorderColor
        {
            get
            {
                return vpc.ViewPortBorderColor;
            }
            set
            {
                vpc.ViewPortBorderColor = value;
            }
        }

        /// <summary>
        /// Gets or sets a border writh for the viewport
        /// </summary>
        /// <value>
        /// The border width for the viewport control
        /// The default value is 1.
        /// </value>
        [Category("Appearance"),
        Description("The border width of the viewport."),
        DefaultValue(1)]
        public int ViewPortBorderWidth
        {
            get
            {
                return vpc.ViewPortBorderWidth;
            }
            set
            {
                vpc.ViewPortBorderWidth = value;
            }
        }

        /// <summary>
        /// Gets or sets an external color for the viewport (the color
        /// outside of the viewport.
        /// </summary>
        /// <value>
        /// The external color for the viewport (the color outside of
        /// the viewport.
        /// The default is semi-transparent white (0x7fffffff).
        /// </value>
        [Category("Appearance"),
        Description("The color outside of the viewport."),
        DefaultValue(typeof(Color), "0x7FFFFFFF")]
        public Color ViewPortExternalColor
        {
            get
            {
                return vpc.ViewPortExternalColor;
            }
            set
            {
                vpc.ViewPortExternalColor = value;
            }
        }

        /// <summary>
        /// Gets or sets a border color for the selection box
        /// </summary>
        /// <value>
        /// The border color for the selection box
        /// The default is semi-transparent black (0x7f000000).
        /// </value>
        [Category("Appearance"),
        Description("The border color of the selection box."),
        DefaultValue(typeof(Color), "0x7F000000")]
        public Color SelectionBorderColor
        {
            get
            {
                return vpc.SelectionBorderColor;
            }
            set
            {
                vpc.SelectionBorderColor = value;
            }
        }

        /// <summary>
        /// Gets or sets a border width for the selection box
        /// </summary>
        /// <value>
        /// The border width for the selection box
        /// The default value is 1.
        /// </value>
        [Category("Appearance"),
        Description("The border width of the selection box."),
        DefaultValue(1)]
        public int SelectionBorderWidth
        {
            get
            {
                return vpc.SelectionBorderWidth;
            }
            set
            {
                vpc.SelectionBorderWidth = value;
            }
        }

        /// <summary>
        /// Gets or sets the cursor that appears when the mouse moves over the control
        /// </summary>
        /// <returns>
        /// The default is cursors.default.
        /// </returns>
        /// <value>
        /// An object of the Cursor class. The object can be defined using the Cursors class or loaded
        /// from a cursor file using a Cursor constructor.
        /// </value>
        [Category("Appearance"),
        Description("The default cursor that appears when the mouse moves over the control."),
        DefaultValue(typeof(Cursor), "Default")]
        public override Cursor Cursor
        {
            get
            {
                return base.Cursor;
            }
            set
            {
                base.Cursor = ambientCursor = value;
            }
        }

        private int posToIndex(int p)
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

        private Cursor getCursor(int p)
        {
            int i = posToIndex(p);
            return ((i == -1) || (cursors[i] == null)) ? ambientCursor : cursors[i];
        }

        public void setCursor(int p, Cursor cursor)
        {
            if (p == 0)
                ambientCursor = cursor;
            else
            {
                int i = posToIndex(p);
                if ((i >= 0) && (i < cursors.Length))
                    cursors[i] = cursor;
            }
        }

        private double toImageX(int x)
        {
            Rectangle rc = base.ClientRectangle;
            double xScale = (null != Image) && (rc.Width > 0) ? (double)Image.Width / rc.Width : 1;
            return x * xScale + rc.Left;
        }

        private double toImageY(int y)
        {
            Rectangle rc = base.ClientRectangle;
            double yScale = (null != Image) && (rc.Height > 0) ? (double)Image.Height / rc.Height : 1;
            return y * yScale + rc.Top;
        }

        private bool isDrag(MouseEventArgs e)
        {
            if (null == viewer) return false;
            int minDrag = viewer.MinimumDrag;
            int distX = Math.Abs(mouseDownX - e.X);
            int distY = Math.Abs(mouseDownY - e.Y);
            return (distX >= minDrag) || (distY >= minDrag);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if ((null == viewer) || (e.Button != MouseButtons.Left)) return;
            mouseDownX = e.X;
            mouseDownY = e.Y;
            vpc.handleMouseDown(toImageX(e.X), toImageY(e.Y));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if ((null == viewer) || (e.Button != MouseButtons.Left)) return;
            vpc.handleMouseUp(toImageX(e.X), toImageY(e.Y));
            updateDisplayIfNecessary();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (null == viewer) return;
            vpc.handleMouseMove(toImageX(e.X), toImageY(e.Y), isDrag(e));
            base.Cursor = getCursor(vpc.MouseCursor);
            updateDisplayIfNecessary();
        }

        private void updateDisplayIfNecessary()
        {
            if (vpc.NeedUpdateDisplay)
            {
                setImageFromChart(Chart);
                Update();
            }
            if (vpc.NeedUpdateChart || vpc.NeedUpdateImageMap)
                viewer.updateViewPort(vpc.NeedUpdateChart, vpc.NeedUpdateImageMap);
        }

        public void updateDisplay()
        {                       
            vpc.paintViewPort();
            setImageFromChart(Chart);
            Update();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            tryShowLabel();
            base.OnLayout(e);
        }

        private void tryShowLabel()
        {
            label.Visible = (null != Site) && Site.DesignMode;
            if (label.Visible)
            {
                label.Width = Width;
                label.Height = Height;
                label.Left = 0;
                label.Top = 0;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if ((null != Site) && Site.DesignMode)
            {
                SizeMode = PictureBoxSizeMode.StretchImage;

                if (null == base.Image)
                {
                    var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ChartDirector.viewportcontrolbg.gif");
                    if (stream != null)
                    {
                        using (var img = Image.FromStream(stream))
                            base.Image = new Bitmap(img);
                        stream.Close();
                    }
                }

                base.OnPaint(e);
                Rectangle rc = base.ClientRectangle;
                int viewPortLeft = rc.Left + rc.Width * 15 / 100;
                int viewPortRight = rc.Left + rc.Width * 85 / 100;
                int viewPortTop = rc.Top + rc.Height * 15 / 100;
                int viewPortBottom = rc.Top + rc.Height * 85 / 100;

                using (var brush = new SolidBrush(Color.FromArgb(128, 255, 255, 255)))
                using (var pen = new Pen(Color.FromArgb(127, 0, 0, 0)))
                {
                    e.Graphics.FillRectangle(brush, rc.Left, rc.Top, viewPortLeft, rc.Height);
                    e.Graphics.FillRectangle(brush, viewPortRight, rc.Top, Width - viewPortRight, rc.Height);
                    e.Graphics.FillRectangle(brush, viewPortLeft, rc.Top, viewPortRight - viewPortLeft, viewPortTop - rc.Top);
                    e.Graphics.FillRectangle(brush, viewPortLeft, viewPortBottom, viewPortRight - viewPortLeft, rc.Bottom - viewPortBottom);
                    e.Graphics.DrawRectangle(pen, viewPortLeft, viewPortTop, viewPortRight - viewPortLeft, viewPortBottom - viewPortTop);
                }
            }
            else
            {
                validateChartSizeMode();
                base.OnPaint(e);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            if (null != viewer) viewer.autoFocusIfNecessary(this);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (null != viewer) viewer.autoDeFocusIfNecessary();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if ((null != viewer) && vpc.inPlotArea(toImageX(e.X), toImageY(e.Y)))
                viewer.applyMouseWheelAction(e);
        }

        /// <summary>
        /// Releases the unmanaged resources used by the PictureBox and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">
        /// true to release both managed and unmanaged resources; false to release only
        /// unmanaged resources.
        /// </param>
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
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            // 
            // label
            // 
            this.label.BackColor = System.Drawing.Color.Transparent;
            this.label.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label.Location = new System.Drawing.Point(445, 16);
            this.label.Name = "label";
            this.label.Size = new System.Drawing.Size(100, 23);
            this.label.TabIndex = 0;
            this.label.Text = "Viewport Control";
            this.label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
    }
}
