/*
 * Runs the server's command-line app, with the own-hosting start command as the default when no
 * command is named.
 */
using System.Threading.Tasks;
using Mirivio.Hosting.Spectre;
using Mirivio.Server.Commands;
using Spectre.Console.Cli;

internal class Program
{
    private static async Task Main(string[] args)
    {
        await new MirivioCommandApp()
            .Configure(app => app.SetDefaultCommand<Start.OwnHosting>()
                .WithData(Mirivio.Hosting.Component.Server))
            .RunAsync(args, Mirivio.Hosting.Component.Server);
    }
}
