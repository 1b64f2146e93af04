/*
 * Adds the backup file path, which is required, to the database-name settings.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace DbMgr.Commands;

internal class BackupSettings : DbSettings
{
    [CommandArgument(0, "<backup_filename>")]
    [Description("Path to backup file")]
    public string? BackupFileName { get; set; }
}
