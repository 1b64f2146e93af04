/*
 * Registers the "backup" command with its description and usage example, also showing that example
 * in the application-wide help.
 */
using System.Collections.Generic;
using Mirivio.Langs;
using Spectre.Console.Cli;

namespace DbMgr.Commands;

[TranslateIgnore]
internal static class BackupCommandExtension
{
    /// <summary>
    /// Flagged as main, so it also appears in the top-level help.
    /// </summary>
    private static readonly IEnumerable<Example> Examples =
    [
        new(["backup", "exampleDb", "exampleDb.bac"], true)
    ];

    internal static ICommandConfigurator AddBackupCommand(this IConfigurator config)
    {
        return config.AddAppExamples(Examples)
            .AddCommand<BackupCommand>("backup")
            .WithDescription("Backup database")
            .AddExamples(Examples);
    }
}
