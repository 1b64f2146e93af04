using System;

namespace Mirivio.Langs
{
    /// <summary>
    /// Marks a class whose texts are not to be translated (command-line and technical texts).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class TranslateIgnoreAttribute : Attribute
    {
    }
}
