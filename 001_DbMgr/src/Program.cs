/*
 * Builds a Spectre.Console.Cli app, registers the backup, text backup and drop commands, and runs
 * it on the command-line arguments.
 */
using DbMgr.Commands;
using DbMgr.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console.Cli;

namespace DbMgr;

internal static class Program
{
    internal static int Main(string[] args)
    {
        var app = new CommandApp(new TypeRegistrar(new ServiceCollection()));
        app.Configure(config =>
        {
            config.SetApplicationName("DbMgr");
            config.AddBackupCommand();
            config.AddBackupTxtCommand();
            config.AddDropCommand();
        });
        // For these commands the result is 0 on success or 1 after a printed error, and becomes
        // the process exit code.
        return app.Run(args);
    }
}
