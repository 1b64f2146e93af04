using Spectre.Console.Cli;

namespace Mirivio.Hosting.Spectre
{
    /// <summary>
    /// Base of the start commands' settings.
    /// </summary>
    public class MirivioCommandSettings : CommandSettings
    {
    }
}
