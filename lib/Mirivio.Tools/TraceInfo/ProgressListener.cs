namespace Mirivio.Tools.TraceInfo
{
    /// <summary>
    /// Receives the progress of a long business operation: a message starts each step, the percent
    /// tells how far the step is.
    /// </summary>
    public abstract class ProgressListener
    {
        protected internal abstract void WritePercent(int v);

        protected internal abstract void WriteMessage(string message);
    }
}
