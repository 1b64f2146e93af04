/*
 * Holds two flags, one for the chart and one for the image map, that a receiver can read or reset
 * before whatever code raised the event looks at them again.
 */
using System;

namespace ChartDirector
{
    public class WinViewPortEventArgs : EventArgs
    {
        private bool needUpdateChart;
        private bool needUpdateMap;

        /// <summary>
        /// Internal, so only code in this assembly builds it.
        /// </summary>
        internal WinViewPortEventArgs(bool needUpdateChart, bool needUpdateImageMap)
        {
            this.needUpdateChart = needUpdateChart;
            this.needUpdateMap = needUpdateImageMap;
        }

        public bool NeedUpdateChart
        {
            get
            {
                return needUpdateChart;
            }
            set
            {
                needUpdateChart = value;
            }
        }

        public bool NeedUpdateImageMap
        {
            get
            {
                return needUpdateMap;
            }
            set
            {
                needUpdateMap = value;
            }
        }
    }
}
