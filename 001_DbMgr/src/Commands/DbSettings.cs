/*
 * Base settings for commands that act on a named database, plus a helper that looks that name up.
 */
using System.ComponentModel;
using Mirivio.Business.App;
using Spectre.Console.Cli;

namespace DbMgr.Commands;

internal class DbSettings : BaseSettings
{
    [CommandArgument(0, "<database_name>")]
    [Description("Database name in database configuration file")]
    public string? DatabaseName { get; set; }
}

internal static class DbSettingsExtensions
{
    /// <summary>
    /// Passes DatabaseName unchanged to the BusApplication.Instance indexer.
    /// </summary>
    internal static Database GetDatabase(this DbSettings settings)
    {
        return BusApplication.Instance[settings.DatabaseName];
    }
}
