namespace ChartDirector.Internal
{
    /// <summary>
    /// Turns the text of a FormattedTextBox into the text shown, with the argument the box was
    /// made with (for example the index of the item the box labels).
    /// </summary>
    internal delegate string TextFormatter(string text, object arg);
}
