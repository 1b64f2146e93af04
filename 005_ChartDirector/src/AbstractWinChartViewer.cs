using ChartDirector.Internal;
using System;
using System.Collections;
using System.Collections.Generic;

namespace ChartDirector
{
    //
    // Interactive chart viewer (abstract base class)
    //
    public class AbstractWinChartViewer
    {
        //
        // The chart object inside this viewer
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
                {
                    ImageMap = null;
                    updateSingularAxes(chart);
                }
            }
        }

        //
        // Get the plot area area left, top, width, height metrics of the current chart
        //
        private int plotAreaLeft = -1;
        public int PlotAreaLeft
        {
            get
            {
                return plotAreaLeft;
            }
        }
        private int plotAreaTop = -1;
        public int PlotAreaTop
        {
            get
            {
                return plotAreaTop;
            }
        }
        private int plotAreaWidth = -1;
        public int PlotAreaWidth
        {
            get
            {
                return plotAreaWidth;
            }
        }
        private int plotAreaHeight = -1;
        public int PlotAreaHeight
        {
            get
            {
                return plotAreaHeight;
            }
        }


        //
        // Set the plot area metrics based on a newly generated chart
        //
        public void setChartMetrics(BaseChart c)
        {
            plotAreaLeft = (int)c.getProperty(516);
            plotAreaTop = (int)c.getProperty(520);
            plotAreaWidth = (int)c.getProperty(518) - plotAreaLeft;
            plotAreaHeight = (int)c.getProperty(514) - plotAreaTop;
        }

        //
        // Check whether a point is in the plot area or not
        //
        public bool inPlotArea(double x, double y)
        {
            return ArrayUtil.b((double)plotAreaLeft, x, (double)(plotAreaLeft + plotAreaWidth)) && ArrayUtil.b((double)plotAreaTop, y, (double)(plotAreaTop + plotAreaHeight));
        }


        //
        // Check whether a point is in the plot area or its rectangular extension
        //
        public bool inExtendedPlotArea(double x, double y)
        {
            int ag = plotAreaTop - topMouseMargin;
            int ah = plotAreaTop + plotAreaHeight + bottomMouseMargin;
            int ai = plotAreaLeft - leftMouseMargin;
            int aj = plotAreaLeft + plotAreaWidth + rightMouseMargin;
            return x >= ai && x <= aj && y >= ag && y <= ah;
        }


        //
        // Sets the margin increments of the plot area for mouse hover detection outside the plot area.
        //
        private const int DefaultMouseMargin = 5;
        private int leftMouseMargin = 5;
        private int rightMouseMargin = 5;
        private int topMouseMargin = 5;
        private int bottomMouseMargin = 5;
        public void setPlotAreaMouseMargin(int leftMargin, int rightMargin, int topMargin, int bottomMargin)
        {
            leftMouseMargin = leftMargin;
            rightMouseMargin = rightMargin;
            topMouseMargin = topMargin;
            bottomMouseMargin = bottomMargin;
        }

        // Scroll direction
        //
        private WinChartDirection scrollDirection;
        public WinChartDirection ScrollDirection
        {
            get
            {
                return scrollDirection;
            }
            set
            {
                scrollDirection = value;
            }
        }
        private const WinChartDirection DefaultScrollDirection = WinChartDirection.Horizontal;


        //
        // Zoom direction
        //
        private WinChartDirection zoomDirection;
        public WinChartDirection ZoomDirection
        {
            get
            {
                return zoomDirection;
            }
            set
            {
                zoomDirection = value;
            }
        }
        private const WinChartDirection DefaultZoomDirection = WinChartDirection.Horizontal;


        //
        // Zoom in ratio
        //
        private double zoomInRatio = 2;
        public double ZoomInRatio
        {
            get
            {
                return zoomInRatio;
            }
            set
            {
                if (value > 0)
                    zoomInRatio = value;
            }
        }
        private const double DefaultZoomInRatio = 2d;


        //
        // Zoom out ratio
        //
        private double zoomOutRatio = 0.5;
        public double ZoomOutRatio
        {
            get
            {
                return zoomOutRatio;
            }
            set
            {
                if (value > 0)
                    zoomOutRatio = value;
            }
        }
        private const double DefaultZoomOutRatio = 0.5;



        //
        // Width to height ratio of the view port when the aspect ratio is kept
        //
        private double zoomXYRatio;
        public double ZoomXYRatio
        {
            get
            {
                if (ZoomDirection != WinChartDirection.KeepAspectRatio)
                    zoomXYRatio = 0;
                else if (zoomXYRatio == 0)
                    zoomXYRatio = ViewPortWidth / ViewPortHeight;
                return zoomXYRatio;
            }
        }


        //
        // Zoom limits
        //
        private double zoomInWidthLimit = 0.01;
        private double zoomOutWidthLimit = 1;

        /// <summary>
        /// Got the zoom out limit in terms of view port width.
        /// </summary>
        public double ZoomOutWidthLimit
        {
            get
            {
                return zoomOutWidthLimit;
            }

            set
            {
                zoomOutWidthLimit = ArrayUtil.c(1e-30, value, 1.0);
            }
        }
        internal double MaxViewPortWidth()
        {
            if (ZoomXYRatio > 0)
                return System.Math.Min(zoomOutWidthLimit, zoomOutHeightLimit * ZoomXYRatio);
            return zoomOutWidthLimit;
        }


        /// <summary>
        /// Got the zoom in limit in terms of view port width.
        /// </summary>
        public double ZoomInWidthLimit
        {
            get
            {
                return zoomInWidthLimit;
            }

            set
            {
                zoomInWidthLimit = ArrayUtil.c(1e-30, value, 1.0);
            }
        }
        internal double MinViewPortWidth()
        {
            if (ZoomXYRatio > 0)
                return System.Math.Max(zoomInWidthLimit, zoomInHeightLimit * ZoomXYRatio);
            return zoomInWidthLimit;
        }


        /// <summary>
        /// Got the zoom out limit in terms of view port height.
        /// </summary>
        public double ZoomOutHeightLimit
        {
            get
            {
                return zoomOutHeightLimit;
            }

            set
            {
                zoomOutHeightLimit = ArrayUtil.c(1e-30, value, 1.0);
            }
        }
        internal double MaxViewPortHeight()
        {
            if (ZoomXYRatio > 0)
                return System.Math.Min(zoomOutWidthLimit / ZoomXYRatio, zoomOutHeightLimit);
            return zoomOutHeightLimit;
        }


        /// <summary>
        /// Got the zoom in limit in terms of view port height.
        /// </summary>
        public double ZoomInHeightLimit
        {
            get
            {
                return zoomInHeightLimit;
            }

            set
            {
                zoomInHeightLimit = ArrayUtil.c(1e-30, value, 1.0);
            }
        }
        internal double MinViewPortHeight()
        {
            if (ZoomXYRatio > 0)
                return System.Math.Max(zoomInWidthLimit / ZoomXYRatio, zoomInHeightLimit);
            return zoomInHeightLimit;
        }
        private double zoomOutHeightLimit = 1;
        private double zoomInHeightLimit = 0.01;


        //
        // Check if the view port can be zoomned in or out
        //
        public bool canZoomIn()
        {
            return zoomDirection != WinChartDirection.Vertical && viewPortWidth > MinViewPortWidth() || zoomDirection != WinChartDirection.Horizontal && viewPortHeight
                 > MinViewPortHeight();
        }

        public bool canZoomOut()
        {
            return zoomDirection != WinChartDirection.Vertical && viewPortWidth < MaxViewPortWidth() || zoomDirection != WinChartDirection.Horizontal && viewPortHeight
                 < MaxViewPortHeight();
        }


        //
        // Make sure the view port is inside the full range, and its size is valid.
        //
        public void validateViewPort()
        {
            viewPortWidth = ArrayUtil.c(0.0, viewPortWidth, 1.0);
            viewPortHeight = ArrayUtil.c(0.0, viewPortHeight, 1.0);
            viewPortLeft = ArrayUtil.c(0, viewPortLeft, 1 - viewPortWidth);
            viewPortTop = ArrayUtil.c(0, viewPortTop, 1 - viewPortHeight);
        }


        //
        // Utility function to move or zoom the view port.
        //
        // @param direction - the direction of the change
        // @param left - the new x-coordinate of the left edge of the view port
        // @param width - the new width of the view port
        // @param top - the new y-coordinate of the top edge of the view port
        // @param height - the new height of the view port
        // Regardless of @c direction, @c width and @c height must have valid values.
        //
        // @return true if the view port is changed.
        //
        private bool moveViewPort(WinChartDirection direction, double left, double width, double top, double height)
        {
            double vpLeft_ = viewPortLeft;
            double vpTop_ = viewPortTop;
            double vpWidth_ = viewPortWidth;
            double vpHeight_ = viewPortHeight;

            if (width < viewPortWidth && vpWidth_ < MinViewPortWidth() || direction == WinChartDirection.Vertical)
            {
                if (height < viewPortHeight && vpHeight_ < MinViewPortHeight() || direction == WinChartDirection.Horizontal)
                    return false;
            }

            if (ZoomXYRatio > 0)
            {
                if (width != viewPortWidth)
                {
                    height = width / ZoomXYRatio;
                    vpWidth_ = ArrayUtil.c(MinViewPortWidth(), width, MaxViewPortWidth());
                    left -= (vpWidth_ - width) / 2;
                    vpHeight_ = vpWidth_ / ZoomXYRatio;
                    top -= (vpHeight_ - height) / 2;
                }

                vpLeft_ = ArrayUtil.c(0.0, left, 1 - vpWidth_);
                vpTop_ = ArrayUtil.c(0.0, top, 1 - vpHeight_);
            }
            else
            {
                if (direction != WinChartDirection.Vertical)
                {
                    if (width != viewPortWidth)
                    {
                        vpWidth_ = ArrayUtil.c(MinViewPortWidth(), width, MaxViewPortWidth());
                        left -= (vpWidth_ - width) / 2;
                    }

                    vpLeft_ = ArrayUtil.c(0.0, left, 1 - vpWidth_);
                }

                if (direction != WinChartDirection.Horizontal)
                {
                    if (height != viewPortHeight)
                    {
                        vpHeight_ = ArrayUtil.c(MinViewPortHeight(), height, MaxViewPortHeight());
                        top -= (vpHeight_ - height) / 2;
                    }

                    vpTop_ = ArrayUtil.c(0.0, top, 1 - vpHeight_);
                }
            }

            return updateViewPortIfNecessary(vpLeft_, vpTop_, vpWidth_, vpHeight_);
        }
        //
        // The updateViewPortIfNecessary is an optimized version of validateViewPort. It makes sure the view
        // port is inside the full range, its size is valid, and checks if it has changed.
        //
        // @param newVpLeft - the new x-coordinate of the left edge of the view port
        // @param newVpTop - the new y-coordinate of the top edge of the view port
        // @param newVpWidth - the new width of the view port
        // @param newVpHeight - the new height of the view port
        //
        // @return true if the view port is changed.
        //
        public bool updateViewPortIfNecessary(double newVpLeft, double newVpTop, double newVpWidth, double newVpHeight)
        {
            double vpLeft_ = viewPortLeft;
            double vpTop_ = viewPortTop;
            double vpWidth_ = viewPortWidth;
            double vpHeight_ = viewPortHeight;

            //
            // Make sure the view port is inside the full range, and its size is valid.
            //
            viewPortLeft = newVpLeft;
            viewPortTop = newVpTop;
            viewPortWidth = newVpWidth;
            viewPortHeight = newVpHeight;
            validateViewPort();


            //
            // Check if they are the same as the new values.
            //
            return vpLeft_ != viewPortLeft || vpTop_ != viewPortTop || vpWidth_ != viewPortWidth || vpHeight_ != viewPortHeight;
        }


        //
        // Scroll the view port by horizontal and vertical distances.
        //
        // @param vpLeftAtStart - the saved value of the ViewPort's x position at the beginning of the
        // dragging operation.
        // @param vpTopAtStart - the saved value of the ViewPort's y position at the beginning of the
        // dragging operation.
        // @param dx - the horizontal drag distance in pixels. Must be the value returned by getDragX().
        // @param dy - the vertical drag distance in pixels. Must be the value returned by getDragY().
        //
        // @return true if the view port is changed.
        //
        // In interactive applications, this method should be used in the onMouseMovePlotArea with
        // Dragging mouse mode, and is used to do realtime scrolling of the chart as the mouse is dragged,
        //
        public bool dragScroll(double vpLeftAtStart, double vpTopAtStart, double dx, double dy)
        {
            return moveViewPort(scrollDirection, vpLeftAtStart + (viewPortWidth * dx) / plotAreaWidth, viewPortWidth, vpTopAtStart + (viewPortHeight * dy) / plotAreaHeight, viewPortHeight);
        }


        //
        // Get the horizontal distance to actually use for the horizontal mouse dragged offset.
        //
        // @param offsetX - the horizontal distance between the mouse position and its position when the drag
        // started.
        //
        // @return the horizontal distance to use. Usually value will be the same as the parameter offsetX.
        //
        public double getDragX(double offsetX)
        {
            if ((offsetX < 0) && (viewPortLeft + viewPortWidth - (viewPortWidth * offsetX) / plotAreaWidth > 1))
                return System.Math.Min(0, (int)System.Math.Floor((viewPortLeft
                     + viewPortWidth - 1) * plotAreaWidth / viewPortWidth));
            else if ((offsetX > 0) && ((viewPortWidth * offsetX) / plotAreaWidth > viewPortLeft))
                return System.Math.Max(0, (int)System.Math.Ceiling(
                    viewPortLeft * plotAreaWidth / viewPortWidth));
            else
                return offsetX;
        }


        //
        // Get the vertical distance to actually use for the vertical mouse dragged offset.
        //
        // @param offsetY - the vertical distance between the mouse position and its position when the drag
        // started.
        //
        // @return the vertical distance to use. Usually value will be the same as the parameter offsetY.
        //
        public double getDragY(double offsetY)
        {
            if ((offsetY < 0) && (viewPortTop + viewPortHeight - ((viewPortHeight * offsetY) / plotAreaHeight) > 1))
                return System.Math.Min(0, (int)System.Math.Floor((viewPortTop + viewPortHeight - 1)
                     * plotAreaHeight / viewPortHeight));
            else if ((offsetY > 0) && ((viewPortHeight * offsetY) / plotAreaHeight > viewPortTop))
                return System.Math.Max(0, (int)System.Math.Ceiling(viewPortTop * plotAreaHeight / viewPortHeight));
            else
                return offsetY;
        }


        //
        // Zoom the view port to a selected rectangular region.
        //
        // @param x - left coordinate of the selected rectangular region.
        // @param y - top coordinate of the selected rectangular region.
        // @param w - width of the selected rectangular region.
        // @param h - height of the selected rectangular region.
        //
        // @return true if the view port is changed.
        //
        // In interactive applications, this method should be used in the onPlotAreaClicked event handler
        // when the Zoom In mouse mode is in use.
        //
        public bool zoomTo(double x, double y, double w, double h)
        {
            double vpWidth_ = (viewPortWidth * w) / plotAreaWidth;
            double vpHeight_ = (viewPortHeight * h) / plotAreaHeight;
            return moveViewPort(zoomDirection, viewPortLeft + (viewPortWidth * (x - plotAreaLeft)) / plotAreaWidth, vpWidth_, viewPortTop + (viewPortHeight * (y - plotAreaTop)) / plotAreaHeight, vpHeight_);
        }


        //
        // Zoom the view port by a ratio around a given center point.
        //
        // @param x - x-coordinate of the center point.
        // @param y - y-coordinate of the center point.
        // @param zoomRatio - the zoom ratio
        //
        // @return true if the view port is changed.
        //
        public bool zoomAt(double x, double y, double zoomRatio)
        {
            double vpWidth_ = viewPortWidth / zoomRatio;
            double vpHeight_ = viewPortHeight / zoomRatio;
            return moveViewPort(zoomDirection, viewPortLeft + ((x - plotAreaLeft) * viewPortWidth) / plotAreaWidth - vpWidth_ / 2, vpWidth_, viewPortTop + ((y - plotAreaTop) * viewPortHeight) / plotAreaHeight -
                 vpHeight_ / 2, vpHeight_);
        }


        //
        // Zoom the view port by a ratio around a given center point.
        //
        // @param x - x-coordinate of the center point.
        // @param y - y-coordinate of the center point.
        // @param r - the zoom ratio to use, bounded by the ViewPort width and height's zoom limit
        //
        // @return true if the view port is changed.
        //
        public bool zoomAround(double x, double y, double r)
        {
            if (r <= 0 || r == 1)
                return false;

            double newRatioX = zoomDirection == WinChartDirection.Vertical ? 1 : r;
            double newRatioY = zoomDirection == WinChartDirection.Horizontal ? 1 : r;

            double limitedVpWidth = ArrayUtil.c(MinViewPortWidth(), viewPortWidth * newRatioX, MaxViewPortWidth());
            double newVpLeft = viewPortLeft + ((x - plotAreaLeft) * (viewPortWidth - limitedVpWidth)) / plotAreaWidth;

            double limitedVpHeight = ArrayUtil.c(MinViewPortHeight(), viewPortHeight * newRatioY, MaxViewPortHeight());
            double newVpTop = viewPortTop + ((y - plotAreaTop) * (viewPortHeight - limitedVpHeight)) / plotAreaHeight;

            return updateViewPortIfNecessary(newVpLeft, newVpTop, limitedVpWidth, limitedVpHeight);
        }



        //
        // View port x-coordinate
        //
        private double viewPortLeft;
        public double ViewPortLeft
        {
            get
            {
                return viewPortLeft;
            }

            set
            {
                viewPortLeft = value;
            }
        }


        //
        // View port y-coordinate
        //
        private double viewPortTop;
        public double ViewPortTop
        {
            get
            {
                return viewPortTop;
            }

            set
            {
                viewPortTop = value;
            }
        }


        //
        // View port width
        //
        private double viewPortWidth = 1;
        public double ViewPortWidth
        {
            get
            {
                return viewPortWidth;
            }

            set
            {
                viewPortWidth = value;
            }
        }


        //
        // View port height
        //
        private double viewPortHeight = 1;
        public double ViewPortHeight
        {
            get
            {
                return viewPortHeight;
            }

            set
            {
                viewPortHeight = value;
            }
        }


        //
        // The list of axes with a maxValue equal to the minValue.
        //
        private List<PendingAxisSync> pendingAxisSyncs = new List<PendingAxisSync>();
        private const double DefaultZoomInLimit = 0.01;


        //
        // The pre-defined data ranges.
        //
        private Dictionary<string, double> fullRanges = new Dictionary<string, double>();


        //
        // Get the minimum/maximum values of a pre-defined data range.
        //
        // @param id - id of the data range. Returns 0 if id is not defined.
        //

        private double getRangeValue(string id)
        {
            return ArrayUtil.a<string, double>(fullRanges, id, 0.0);
        }


        //
        // Define the minimum/maximum values of a pre-defined data range.
        //
        // @param id - id of the data range.
        // @param val - value to be associated with id.
        //
        private void setRangeValue(string id, double val)
        {
            fullRanges[id] = val;
        }


        //
        // Define a pre-defined data range.
        //
        // @param id - id of the data range.
        // @param minValue - the minimum value of the range.
        // @param maxValue - the maximum value of the range.
        //
        public void setFullRange(string id, double minValue, double maxValue)
        {
            setRangeValue(id + "_min", minValue);
            setRangeValue(id + "_max", maxValue);
        }


        //
        // Update the full range of a horizontal axis.
        //
        // @param id - axis id.
        // @param minValue - the minimum value of the full range.
        // @param maxValue - the maximum value of the full range.
        // @param updateType - the method for adjusting the view port when the range is changed.
        //
        // @return true if the full range has changed.
        //
        public bool updateFullRangeH(string id, double minValue, double maxValue, int updateType)
        {
            return updateFullRange(id, minValue, maxValue, updateType, true);
        }


        //
        // Update the full range of a vertical axis.
        //
        // @param id - axis id.
        // @param minValue - the minimum value of the full range.
        // @param maxValue - the maximum value of the full range.
        // @param updateType - the method for adjusting the view port when the range is changed.
        //
        // @return true if the full range has changed.
        //
        public bool updateFullRangeV(string id, double minValue, double maxValue, int updateType)
        {
            return updateFullRange(id, minValue, maxValue, updateType, false);
        }


        //
        // Update the full range of an axis.
        //
        private bool updateFullRange(string id, double minValue, double maxValue, int updateType, bool isHorizontal)
        {
            double curMinValue_ = getRangeValue(id + "_min");
            double curMaxValue_ = getRangeValue(id + "_max");

            if (curMinValue_ == minValue && curMaxValue_ == maxValue)
                return false;

            //
            // Save the old view port value of the axis before changing the full range. New view port values will be
            // calculated to preserve this value.
            //
            double vpValueMin_ = getValueAtViewPort(id, isHorizontal ? ViewPortLeft : 1 - ViewPortTop - ViewPortHeight, false);
            double vpValueMax_ = getValueAtViewPort(id, isHorizontal ? ViewPortLeft + ViewPortWidth : 1 - ViewPortTop, false);

            //
            // Set the new values
            //
            setFullRange(id, minValue, maxValue);
            if (curMinValue_ == curMaxValue_ || minValue == maxValue)
                return true;

            //
            // Adjust the view port according to the update type
            //
            bool ret_ = updateType == 0;
            if (!ret_)
            {
                double vpValueShift_ = 0;
                if (updateType == 2)
                {
                    //
                    // Shift with the maximum value
                    //
                    vpValueShift_ = maxValue - curMaxValue_;
                }
                else if (updateType == 3)
                {
                    //
                    // Shift with the minimum value
                    //
                    vpValueShift_ = minValue - curMinValue_;
                }

                ret_ = vpValueShift_ != 0;
                if (ret_)
                {
                    vpValueMin_ += vpValueShift_;
                    vpValueMax_ += vpValueShift_;
                }

                double vpMin_ = getViewPortAtValue(id, vpValueMin_, false);
                double vpMax_ = getViewPortAtValue(id, vpValueMax_, false);
                if (vpMin_ > vpMax_)
                    ArrayUtil.a<double>(ref vpMin_, ref vpMax_);

                if (vpMin_ <= 0.0 && vpMax_ >= 1.0)
                {
                    vpMin_ = 0;
                    vpMax_ = 1.0;
                    ret_ = true;
                }
                else if (vpMin_ < 0.0)
                {
                    vpMax_ = System.Math.Min(1.0, vpMax_ - vpMin_);
                    vpMin_ = 0;
                    ret_ = true;
                }
                else if (vpMax_ > 1.0)
                {
                    vpMin_ = System.Math.Max(0.0, vpMin_ + 1.0 - vpMax_);
                    vpMax_ = 1.0;
                    ret_ = true;
                }

                if (isHorizontal)
                {
                    ViewPortLeft = vpMin_;
                    ViewPortWidth = vpMax_ - vpMin_;
                }
                else
                {
                    ViewPortTop = 1 - vpMax_;
                    ViewPortHeight = vpMax_ - vpMin_;
                }
            }

            //
            // If the view port size or zoom out limits remains fixed in value (ie. ZoomOutWidthLimit and
            // ZoomOutHeightLimit), when the full range changes in size, the zoom in limit (which is
            // defined as a % of full range in size) will change proportionally. This may lead to excessive
            // zooming in when the full range extends in size, and insufficient zooming in when the full range
            // reduces in size. The following code adjusts the zoom in limit proportionally to the full range
            // size to preserve the intended zooming behavior.
            //
            if (updateType != 0)
            {
                double ratio_ = System.Math.Abs((curMaxValue_ - curMinValue_) / (maxValue - minValue));
                if (isHorizontal)
                    ZoomInWidthLimit = System.Math.Min(1.0, ZoomInWidthLimit * ratio_);
                else
                    ZoomInHeightLimit = System.Math.Min(1.0, ZoomInHeightLimit * ratio_);
            }

            return ret_;
        }


        //
        // Clear all ranges.
        //
        public void clearAllRanges()
        {
            fullRanges.Clear();
            pendingAxisSyncs.Clear();
        }


        //
        // Utility function to get the value at a given relative position of a pre-defined data range.
        //
        // @param id - id of the data range.
        // @param ratio - the relative position. 0 represents the lower bound and 1 represents the upper bound.
        // @param isLogScale - whether the range uses a logarithmic scale.
        //
        // @return the value at the given position, or the lower bound if the range has zero length.
        //
        public double getValueAtViewPort(string id, double ratio, bool isLogScale=false)
        {
            double minValue_ = getRangeValue(id + "_min");
            double maxValue_ = getRangeValue(id + "_max");
            if (minValue_ == maxValue_)
                return minValue_;
            return isLogScale ? minValue_ * System.Math.Pow(System.Math.Abs(maxValue_ / minValue_), ratio) : minValue_ + (maxValue_ - minValue_) * ratio;
        }


        //
        // Utility method to get the position of a value on the view port.
        //
        // @param id - id of the data range.
        // @param value - the value.
        // @param isLogScale - whether the range uses a logarithmic scale.
        //
        // @return the relative position of the value. 0 represents the lower bound and 1 represents the
        // upper bound.
        //
        public double getViewPortAtValue(string id, double value, bool isLogScale = false)
        {
            double minValue_ = getRangeValue(id + "_min");
            double maxValue_ = getRangeValue(id + "_max");
            return isLogScale ? System.Math.Log(value / minValue_) / System.Math.Log(maxValue_ /
                 minValue_) : (value - minValue_) / (maxValue_ - minValue_);
        }


        //
        // Utility method to synchronize an axis with the view port.
        //
        // @param id - the id of the defined full range of the axis.
        // @param axis - the axis to synchronize.
        //

        public void syncLinearAxisWithViewPort(string id, Axis axis)
        {
            syncAxisWithViewPort(axis, id, 3);
        }
        
        
        public void syncLogAxisWithViewPort(string id, Axis axis)
        {
            syncAxisWithViewPort(axis, id, 4);
        }
        
        
        public void syncDateAxisWithViewPort(string id, Axis axis)
        {
            syncAxisWithViewPort(axis, id, 5);
        }


        //
        // Utility method to synchronize an axis with the view port.
        //
        // @param axis - the axis to synchronize.
        // @param id - the id of the defined full range of the axis.
        // @param scaleType - the type of the axis scale.
        //
        private void syncAxisWithViewPort(Axis axis, string id, int scaleType)
        {
            double minValue_ = getRangeValue(id + "_min");
            double maxValue_ = getRangeValue(id + "_max");
            if (minValue_ != maxValue_)
            {
                // Normal case - not the singular case, so no issue.

                bool isXAxis_ = !axis.af();

                double vpMin_ = isXAxis_ ? ViewPortLeft : 1 - ViewPortTop - ViewPortHeight;
                double vpMax_ = isXAxis_ ? ViewPortLeft + ViewPortWidth : 1 - ViewPortTop;
                switch (scaleType)
                {
                    case 4:
                        axis.setLogScale(getValueAtViewPort(id, vpMin_, true), getValueAtViewPort(id, vpMax_, true));
                        break;
                    case 5:
                        axis.setDateScale(getValueAtViewPort(id, vpMin_), getValueAtViewPort(id, vpMax_));
                        break;
                    default:
                        axis.setLinearScale(getValueAtViewPort(id, vpMin_), getValueAtViewPort(id, vpMax_));
                        break;
                }

                axis.setRounding(false, false);
                return;
            }

            //
            // This is the singular case where the axis range is zero or too tiny.  Will need to perform auto-scale
            // and set it to the range, and also update the full range.
            //
            pendingAxisSyncs.Add(new PendingAxisSync(axis, id));
        }


        //
        // Update all axes ranges that are originally singular. The chart is laid out first if there are
        // such axes.
        //
        private void updateSingularAxes(BaseChart c)
        {
            if (pendingAxisSyncs.Count > 0)
                c.layout();

            for (int i = 0; i < pendingAxisSyncs.Count; ++i)
            {
                PendingAxisSync ie = pendingAxisSyncs[i];
                double minValue_ = getRangeValue(ie.TargetId + "_min");
                double maxValue_ = getRangeValue(ie.TargetId + "_max");

                if (minValue_ == maxValue_)
                {
                    // Singular axis - need to update the full range

                    bool isXAxis_ = !ie.TargetAxis.af();

                    double vpMin_ = isXAxis_ ? ViewPortLeft : 1 - ViewPortTop - ViewPortHeight;
                    double range_ = isXAxis_ ? ViewPortWidth : ViewPortHeight;

                    minValue_ = ie.TargetAxis.getMinValue();
                    maxValue_ = ie.TargetAxis.getMaxValue();
                    minValue_ = ((minValue_ * (vpMin_ + range_)) - (maxValue_ * vpMin_)) / range_;
                    maxValue_ = (maxValue_ - (1 - vpMin_ - range_) * minValue_) / (vpMin_ + range_);
                    setFullRange(ie.TargetId, minValue_, maxValue_);
                }
            }

            pendingAxisSyncs.Clear();
        }
        //
        // An entry in the singular axis list.
        //
        private class PendingAxisSync
        {
            internal Axis TargetAxis;
            internal string TargetId;
            internal PendingAxisSync(Axis axis, string id)
            {
                TargetAxis = axis;
                TargetId = id;
            }
        };


        //
        // The area map for handing mouse events.
        //
        private string imageMap;
        public string ImageMap
        {
            get
            {
                return imageMap;
            }
            set
            {
                imageMap = value;
                if (imageMap == null)
                    imageMapHandler = null;
                else
                    imageMapHandler = new ImageMapHitTester(imageMap);
            }
        }


        //
        // Get the image map handler at the given mouse position.
        //
        public Hashtable getHotSpot(double x, double y)
        {
            return imageMapHandler?.HitTest((int)System.Math.Round(x), (int)System.Math.Round(y), true);
        }
        private ImageMapHitTester imageMapHandler;
    }
}
