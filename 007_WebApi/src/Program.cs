/*
 * Runs the web API's command-line app, defaulting to the own-hosting start command with component
 * data.
 */
using Mirivio.Hosting.Spectre;
using Spectre.Console.Cli;

await new MirivioCommandApp()
    .Configure(x => x.SetDefaultCommand<Mirivio.WebApi.Commands.Start.OwnHosting>().WithData(Mirivio.Hosting.Component.WebApi))
    .RunAsync(args, Mirivio.Hosting.Component.WebApi);
