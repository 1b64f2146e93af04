namespace ChartDirector.Internal
{
    /// <summary>
    /// A shape drawn as one unit: a legend icon, or a shape registered with a DrawArea and placed
    /// in text.
    /// </summary>
    internal abstract class DrawLayer
    {
        internal virtual int GetWidth()
        {
            return 0;
        }

        internal virtual int GetHeight()
        {
            return 0;
        }

        internal abstract void Render(DrawArea d, int x, int y);
    }
}
