namespace ChartDirector.Internal
{
    /// <summary>
    /// How TextFlow sizes its lines. DrawArea.CreateText takes it as its last argument, and text
    /// boxes pass it through setCompactMode. A nested block gets (TextBoxModes)(-1), which changes
    /// nothing.
    /// </summary>
    internal enum TextBoxModes
    {
        /// <summary>
        /// The default: font metrics, switching to c when the angle is not a multiple of 90.
        /// </summary>
        Left = 0,

        /// <summary>
        /// Font metrics on every line, whatever the angle (legend entries).
        /// </summary>
        b = 1,

        /// <summary>
        /// The ink bounds of the glyphs size the last line of the text.
        /// </summary>
        c = 2,

        /// <summary>
        /// The ink bounds of the glyphs size every line (compact labels).
        /// </summary>
        d = 3
    }
}
