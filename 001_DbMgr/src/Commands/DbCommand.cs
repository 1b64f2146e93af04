using System;
using DbMgr.Extensions;
using Mirivio.Business.App;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DbMgr.Commands;

/// <summary>
/// A command on one database: it finds the database by name, logs the step, runs it (in a progress
/// display with --progress) and on failure prints the error and exits with 1.
/// </summary>
internal abstract class DbCommand<TSettings> : Command<TSettings>
    where TSettings : DbSettings
{
    public override int Execute(CommandContext context, TSettings settings)
    {
        var console = AnsiConsole.Console;

        try
        {
            var database = settings.GetDatabase();
            var step = Markup.Escape(Step(settings));
            console.Log(step, settings);

            if (settings.IsProgress())
            {
                console.Progress().Start(progress => Run(database, settings, new Infrastructure.ProgressListener(progress)));
            }
            else
            {
                Run(database, settings, null);
            }

            console.Log(step, settings, true);
            return 0;
        }
        catch (Exception e)
        {
            console.Error(Markup.Escape(e.Message));
            return 1;
        }
    }

    protected abstract string Step(TSettings settings);

    protected abstract void Run(Database database, TSettings settings, Infrastructure.ProgressListener? listener);
}
