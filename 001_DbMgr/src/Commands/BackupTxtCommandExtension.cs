/*
 * Registers the "backuptxt" command, which writes the database to text files, and adds its example
 * to both the application-level and the command-level help.
 */
using System.Collections.Generic;
using Mirivio.Langs;
using Spectre.Console.Cli;

namespace DbMgr.Commands;

[TranslateIgnore]
internal static class BackupTxtCommandExtension
{
    /// <summary>
    /// Marked main so AddAppExamples lists it in the root help as well.
    /// </summary>
    private static readonly IEnumerable<Example> Examples =
    [
        new(["backuptxt", "exampleDb", "exampleDb.zip"], true)
    ];

    internal static ICommandConfigurator AddBackupTxtCommand(this IConfigurator config)
    {
        return config.AddAppExamples(Examples)
            .AddCommand<BackupTxtCommand>("backuptxt")
            .WithDescription("Backup database to text files")
            .AddExamples(Examples);
    }
}
