using System;
using System.Drawing;

namespace ChartDirector
{
    //
    // Viewport control (the engine behind the Windows Forms and WPF viewport controls)
    //
    // The control shows a chart of the full data range. Its plot area stands for the whole range, and
    // the view port of the bound viewer is drawn on it as a rectangle that can be moved, resized,
    // selected anew or centered with the mouse. Mouse positions are in chart image pixels.
    //
    public class AbstractWinViewPortControl
    {
        //
        // The chart displayed in the viewport control
        //
        private BaseChart chart;
        public BaseChart Chart
        {
            get
            {
                return chart;
            }
            set
            {
                if ((chart = value) != null)
                    paintViewPort();
            }
        }

        //
        // The viewer whose view port this control shows and changes
        //
        private AbstractWinChartViewer viewer;
        public void setChartViewer(AbstractWinChartViewer viewer)
        {
            this.viewer = viewer;
        }

        //
        // Mouse behaviour
        //
        private bool dragOutsideToSelect = true;
        public bool DragOutsideToSelect
        {
            get
            {
                return dragOutsideToSelect;
            }
            set
            {
                dragOutsideToSelect = value;
            }
        }

        private bool dragInsideToMove = true;
        public bool DragInsideToMove
        {
            get
            {
                return dragInsideToMove;
            }
            set
            {
                dragInsideToMove = value;
            }
        }

        private bool dragBorderToResize = true;
        public bool DragBorderToResize
        {
            get
            {
                return dragBorderToResize;
            }
            set
            {
                dragBorderToResize = value;
            }
        }

        private bool clickToCenter = true;
        public bool ClickToCenter
        {
            get
            {
                return clickToCenter;
            }
            set
            {
                clickToCenter = value;
            }
        }

        //
        // Colors and line widths of the view port and the selection box
        //
        private Color viewPortFillColor = Color.Transparent;
        public Color ViewPortFillColor
        {
            get
            {
                return viewPortFillColor;
            }
            set
            {
                viewPortFillColor = value;
            }
        }

        private Color viewPortBorderColor = Color.FromArgb(0x7f, 0, 0, 0);
        public Color ViewPortBorderColor
        {
            get
            {
                return viewPortBorderColor;
            }
            set
            {
                viewPortBorderColor = value;
            }
        }

        private Color viewPortExternalColor = Color.FromArgb(0x7f, 0xff, 0xff, 0xff);
        public Color ViewPortExternalColor
        {
            get
            {
                return viewPortExternalColor;
            }
            set
            {
                viewPortExternalColor = value;
            }
        }

        private Color selectionBorderColor = Color.FromArgb(0x7f, 0, 0, 0);
        public Color SelectionBorderColor
        {
            get
            {
                return selectionBorderColor;
            }
            set
            {
                selectionBorderColor = value;
            }
        }

        private int viewPortBorderWidth = 1;
        public int ViewPortBorderWidth
        {
            get
            {
                return viewPortBorderWidth;
            }
            set
            {
                viewPortBorderWidth = value;
            }
        }

        private int selectionBorderWidth = 1;
        public int SelectionBorderWidth
        {
            get
            {
                return selectionBorderWidth;
            }
            set
            {
                selectionBorderWidth = value;
            }
        }

        //
        // The results of the last mouse event: the cursor to show (a position on the numeric key pad: 5
        // inside the view port, 4/6/8/2 its left/right/top/bottom border, 7/9/1/3 its corners, 0 elsewhere)
        // and what needs to be updated.
        //
        private int mouseCursor;
        public int MouseCursor
        {
            get
            {
                return mouseCursor;
            }
        }

        private bool needUpdateDisplay;
        public bool NeedUpdateDisplay
        {
            get
            {
                return needUpdateDisplay;
            }
        }

        private bool needUpdateChart;
        public bool NeedUpdateChart
        {
            get
            {
                return needUpdateChart;
            }
        }

        private bool needUpdateImageMap;
        public bool NeedUpdateImageMap
        {
            get
            {
                return needUpdateImageMap;
            }
        }

        //
        // Plot area of the chart in this control, kept by a viewer of its own (as the viewers keep theirs)
        //
        private readonly AbstractWinChartViewer metrics = new AbstractWinChartViewer();
        private int PlotAreaLeft { get { return metrics.PlotAreaLeft; } }
        private int PlotAreaTop { get { return metrics.PlotAreaTop; } }
        private int PlotAreaWidth { get { return metrics.PlotAreaWidth; } }
        private int PlotAreaHeight { get { return metrics.PlotAreaHeight; } }

        //
        // Check whether a point is in the plot area or not
        //
        public bool inPlotArea(double x, double y)
        {
            return metrics.inPlotArea(x, y);
        }

        //
        // Mouse drag state
        //
        private const int BorderMargin = 3;
        private bool isMouseDown;
        private bool isDragging;
        private int dragPosition;
        private double mouseDownX;
        private double mouseDownY;
        private double vpLeftAtStart;
        private double vpTopAtStart;
        private double vpWidthAtStart;
        private double vpHeightAtStart;
        private bool isSelecting;
        private double selectX;
        private double selectY;

        private void clearUpdateFlags()
        {
            needUpdateDisplay = false;
            needUpdateChart = false;
            needUpdateImageMap = false;
        }

        //
        // The view port edges in pixels
        //
        private double toPixelX(double vp)
        {
            return PlotAreaLeft + vp * PlotAreaWidth;
        }

        private double toPixelY(double vp)
        {
            return PlotAreaTop + vp * PlotAreaHeight;
        }

        //
        // The key pad position of (x, y) relative to the view port, as in MouseCursor.
        //
        private int getPosition(double x, double y)
        {
            if ((viewer == null) || (PlotAreaWidth <= 0) || (PlotAreaHeight <= 0))
                return 0;

            double left = toPixelX(viewer.ViewPortLeft);
            double right = toPixelX(viewer.ViewPortLeft + viewer.ViewPortWidth);
            double top = toPixelY(viewer.ViewPortTop);
            double bottom = toPixelY(viewer.ViewPortTop + viewer.ViewPortHeight);

            int h = 0;
            int v = 0;
            if (dragBorderToResize && (viewer.ZoomDirection != WinChartDirection.Vertical) && (y >= top - BorderMargin) && (y <= bottom + BorderMargin))
            {
                if (Math.Abs(x - left) <= BorderMargin)
                    h = -1;
                else if (Math.Abs(x - right) <= BorderMargin)
                    h = 1;
            }
            if (dragBorderToResize && (viewer.ZoomDirection != WinChartDirection.Horizontal) && (x >= left - BorderMargin) && (x <= right + BorderMargin))
            {
                if (Math.Abs(y - top) <= BorderMargin)
                    v = 1;
                else if (Math.Abs(y - bottom) <= BorderMargin)
                    v = -1;
            }
            if ((h != 0) || (v != 0))
                return 5 + h + 3 * v;

            if (dragInsideToMove && (x >= left) && (x <= right) && (y >= top) && (y <= bottom))
                return 5;
            return 0;
        }

        //
        // Mouse button pressed at (x, y)
        //
        public void handleMouseDown(double x, double y)
        {
            clearUpdateFlags();
            if (viewer == null)
                return;

            isMouseDown = true;
            isDragging = false;
            mouseDownX = x;
            mouseDownY = y;
            vpLeftAtStart = viewer.ViewPortLeft;
            vpTopAtStart = viewer.ViewPortTop;
            vpWidthAtStart = viewer.ViewPortWidth;
            vpHeightAtStart = viewer.ViewPortHeight;
            dragPosition = getPosition(x, y);
        }

        //
        // Mouse moved to (x, y). isDrag tells if the mouse has moved far enough from where the button was
        // pressed to count as a drag.
        //
        public void handleMouseMove(double x, double y, bool isDrag)
        {
            clearUpdateFlags();
            if (!isMouseDown)
            {
                mouseCursor = getPosition(x, y);
                return;
            }
            if (!isDragging && !isDrag)
                return;

            isDragging = true;
            mouseCursor = dragPosition;
            if (dragPosition == 0)
            {
                if (dragOutsideToSelect)
                {
                    isSelecting = true;
                    selectX = x;
                    selectY = y;
                    paintViewPort();
                    needUpdateDisplay = true;
                }
            }
            else if (dragPosition == 5)
            {
                double dx = (viewer.ScrollDirection == WinChartDirection.Vertical) ? 0 : (x - mouseDownX) / PlotAreaWidth;
                double dy = (viewer.ScrollDirection == WinChartDirection.Horizontal) ? 0 : (y - mouseDownY) / PlotAreaHeight;
                setViewPort(vpLeftAtStart + dx, vpTopAtStart + dy, vpWidthAtStart, vpHeightAtStart, false);
            }
            else
            {
                resizeViewPort((x - mouseDownX) / PlotAreaWidth, (y - mouseDownY) / PlotAreaHeight);
            }
        }

        //
        // Mouse button released at (x, y)
        //
        public void handleMouseUp(double x, double y)
        {
            clearUpdateFlags();
            if (!isMouseDown)
                return;
            isMouseDown = false;

            if (isSelecting)
            {
                isSelecting = false;
                selectViewPort(Math.Min(mouseDownX, x), Math.Min(mouseDownY, y), Math.Abs(x - mouseDownX), Math.Abs(y - mouseDownY));
                paintViewPort();
                needUpdateDisplay = true;
            }
            else if (isDragging)
            {
                needUpdateImageMap = dragPosition != 0;
            }
            else if (clickToCenter)
            {
                double left = (viewer.ScrollDirection == WinChartDirection.Vertical) ? vpLeftAtStart : (x - PlotAreaLeft) / PlotAreaWidth - vpWidthAtStart / 2;
                double top = (viewer.ScrollDirection == WinChartDirection.Horizontal) ? vpTopAtStart : (y - PlotAreaTop) / PlotAreaHeight - vpHeightAtStart / 2;
                setViewPort(left, top, vpWidthAtStart, vpHeightAtStart, true);
            }

            isDragging = false;
            mouseCursor = getPosition(x, y);
        }

        //
        // Move the edges of the view port that the drag started on by (dx, dy), as ratios of the full range.
        //
        private void resizeViewPort(double dx, double dy)
        {
            int h = (dragPosition - 1) % 3 - 1;
            int v = (dragPosition - 1) / 3 - 1;

            double left = vpLeftAtStart;
            double right = vpLeftAtStart + vpWidthAtStart;
            if (h < 0)
                left = Math.Max(Math.Max(0, right - viewer.MaxViewPortWidth()), Math.Min(left + dx, right - viewer.MinViewPortWidth()));
            else if (h > 0)
                right = Math.Min(Math.Min(1, left + viewer.MaxViewPortWidth()), Math.Max(right + dx, left + viewer.MinViewPortWidth()));

            double top = vpTopAtStart;
            double bottom = vpTopAtStart + vpHeightAtStart;
            if (v > 0)
                top = Math.Max(Math.Max(0, bottom - viewer.MaxViewPortHeight()), Math.Min(top + dy, bottom - viewer.MinViewPortHeight()));
            else if (v < 0)
                bottom = Math.Min(Math.Min(1, top + viewer.MaxViewPortHeight()), Math.Max(bottom + dy, top + viewer.MinViewPortHeight()));

            setViewPort(left, top, right - left, bottom - top, false);
        }

        //
        // Move the view port to a rectangle selected in pixels, within the zoom limits of the viewer.
        //
        private void selectViewPort(double x, double y, double w, double h)
        {
            double left = vpLeftAtStart;
            double width = vpWidthAtStart;
            if (viewer.ZoomDirection != WinChartDirection.Vertical)
            {
                width = Math.Max(viewer.MinViewPortWidth(), Math.Min(w / PlotAreaWidth, viewer.MaxViewPortWidth()));
                left = (x - PlotAreaLeft + w / 2) / PlotAreaWidth - width / 2;
            }

            double top = vpTopAtStart;
            double height = vpHeightAtStart;
            if (viewer.ZoomDirection != WinChartDirection.Horizontal)
            {
                height = Math.Max(viewer.MinViewPortHeight(), Math.Min(h / PlotAreaHeight, viewer.MaxViewPortHeight()));
                top = (y - PlotAreaTop + h / 2) / PlotAreaHeight - height / 2;
            }

            setViewPort(left, top, width, height, true);
        }

        //
        // Change the view port of the viewer; if it has changed, the viewer's chart and this control must
        // be updated, and also the image map if the mouse action is over.
        //
        private void setViewPort(double left, double top, double width, double height, bool updateImageMap)
        {
            if (viewer.updateViewPortIfNecessary(left, top, width, height))
            {
                paintViewPort();
                needUpdateDisplay = true;
                needUpdateChart = true;
                needUpdateImageMap = updateImageMap;
            }
        }

        //
        // Draw the view port (and the selection box while selecting) on the dynamic layer of the chart.
        //
        public void paintViewPort()
        {
            if (chart == null)
                return;

            DrawArea d = chart.makeChart3();
            metrics.setChartMetrics(chart);
            d.initDynamicLayer();
            if ((viewer == null) || (PlotAreaWidth <= 0) || (PlotAreaHeight <= 0))
                return;

            int plotRight = PlotAreaLeft + PlotAreaWidth;
            int plotBottom = PlotAreaTop + PlotAreaHeight;
            int left = (int)Math.Round(toPixelX(viewer.ViewPortLeft));
            int right = (int)Math.Round(toPixelX(viewer.ViewPortLeft + viewer.ViewPortWidth));
            int top = (int)Math.Round(toPixelY(viewer.ViewPortTop));
            int bottom = (int)Math.Round(toPixelY(viewer.ViewPortTop + viewer.ViewPortHeight));

            //
            // The plot area outside the view port, and the inside of the view port
            //
            int externalColor = toChartColor(viewPortExternalColor);
            if (top > PlotAreaTop)
                d.rect(PlotAreaLeft, PlotAreaTop, plotRight, top - 1, externalColor, externalColor);
            if (bottom < plotBottom)
                d.rect(PlotAreaLeft, bottom + 1, plotRight, plotBottom, externalColor, externalColor);
            if (left > PlotAreaLeft)
                d.rect(PlotAreaLeft, top, left - 1, bottom, externalColor, externalColor);
            if (right < plotRight)
                d.rect(right + 1, top, plotRight, bottom, externalColor, externalColor);
            int fillColor = toChartColor(viewPortFillColor);
            d.rect(left, top, right, bottom, fillColor, fillColor);

            drawBox(d, left, top, right, bottom, toChartColor(viewPortBorderColor), viewPortBorderWidth);
            if (isSelecting)
            {
                drawBox(d, (int)Math.Round(Math.Min(mouseDownX, selectX)), (int)Math.Round(Math.Min(mouseDownY, selectY)),
                    (int)Math.Round(Math.Max(mouseDownX, selectX)), (int)Math.Round(Math.Max(mouseDownY, selectY)),
                    toChartColor(selectionBorderColor), selectionBorderWidth);
            }
        }

        private static void drawBox(DrawArea d, int left, int top, int right, int bottom, int color, int lineWidth)
        {
            for (int i = 0; i < lineWidth; ++i)
                d.rect(left - i, top - i, right + i, bottom + i, color, ChartDirector.Chart.Transparent);
        }

        //
        // A System.Drawing.Color as a chart color (0xAARRGGBB, where alpha 0 is opaque and 0xff transparent)
        //
        private static int toChartColor(Color c)
        {
            return ((0xff - c.A) << 24) | (c.R << 16) | (c.G << 8) | c.B;
        }
    }
}
