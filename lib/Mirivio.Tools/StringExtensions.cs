namespace Mirivio.Tools
{
    public static class StringExtensions
    {
        /// <summary>
        /// The product's texts are written in Polish. A text comes back translated for the current UI
        /// culture where a translation is known; none is shipped, so each text comes back as written.
        /// </summary>
        public static string Translate(this string text)
        {
            return text;
        }

        public static bool IsNullOrEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }
    }
}
