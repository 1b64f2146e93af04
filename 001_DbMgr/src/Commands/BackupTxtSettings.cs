/*
 * Extends the backup settings with an optional configuration file path.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace DbMgr.Commands;

internal class BackupTxtSettings : BackupSettings
{
    /// <summary>
    /// The square brackets make this argument optional in Spectre.Console, so it may be null.
    /// </summary>
    [CommandArgument(1, "[config-filename]")]
    [Description("Path to backup configuration file")]
    public string? ConfigFileName { get; set; }
}
