/*
 * Registers the "drop" command with a single example that is shown only in the command's own help.
 */
using Mirivio.Langs;
using Spectre.Console.Cli;

namespace DbMgr.Commands;

[TranslateIgnore]
internal static class DropCommandExtension
{
    internal static ICommandConfigurator AddDropCommand(this IConfigurator config)
    {
        return config
            .AddCommand<DropCommand>("drop")
            .WithDescription("Drop database")
            .WithExample(["drop", "exampleDb"]);
    }
}
