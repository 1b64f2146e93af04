namespace ChartDirector
{
    /// <summary>
    /// Controls how the chart image is sized in the viewport control.
    /// </summary>
    public enum WinChartSizeMode
    {
        AutoSize = 2,           // Chart image is same size as viewport control 
        StretchImage = 1,       // Chart image is stretched to fit inside viewport control
    };
} // namespace ChartDirector
