namespace ChartDirector.Internal
{
    /// <summary>
    /// Makes the text of a label (a legend entry, a pie or pyramid label) from a template; mode
    /// 0 asks for the plain text.
    /// </summary>
    internal abstract class LabelFormatter
    {
        internal abstract string Format(string format, int mode);
    }
}
