using System.Reflection;

namespace Mirivio.Tools
{
    /// <summary>
    /// Product-wide facts: the version that the API documents carry and the premium switch that the
    /// premium startups turn on.
    /// </summary>
    public static class CoreTools
    {
        /// <summary>
        /// The product's dotted version, for example 1.0.0.0.
        /// </summary>
        public static string FullVersion { get; } = typeof(CoreTools).Assembly.GetName().Version.ToString();

        public static bool IsPremium { get; set; }
    }
}
