/*
 * Defines the standalone start command. Spectre.Console.Cli parses Settings, and OwnHosting turns
 * them into hosting options for the WebWCF component. It then builds the web application with the
 * WCF Startup, runs it and disposes it when the run ends. The Description text is shared by the
 * attribute on OwnHosting.
 */
using System;
using System.ComponentModel;
using Mirivio.Hosting;
using Mirivio.Hosting.Spectre;
using Mirivio.Web.Core.Startup;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Mirivio.WebWcf.Commands;

abstract class Start
{
    internal const string Description = "Starts WebWCF as standalone process";
    internal const string Branch = "wcf";
    internal const string Name = "start";

    [Description(Description)]
    internal sealed class OwnHosting : AsyncCommand<Settings>
    {
        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        public OwnHosting(Microsoft.Extensions.Logging.ILogger<Start> logger)
        {
            _logger = logger;
        }

        public override async System.Threading.Tasks.Task<int> ExecuteAsync(CommandContext context, Settings settings)
        {
            var hostingOptions = new Hosting.Web.MirivioHosting.WebOptions((typeof(Start)), Hosting.Component.WebWCF)
            {
                // Arguments the command parser did not consume are converted by BackToArgs and
                // passed to the host as Args, next to the repeatable config files.
                Args = context.Remaining.BackToArgs(),
                Configs = settings.Configs,
            };

            var application = MirivioWebBuilder.Build(hostingOptions, settings, new Startup(), _logger);

            // The finally block disposes the application whether the run returns an exit code or
            // throws.
            try
            {
                return await application.RunWithCatchAsync();
            }
            finally
            {
                if (application != null)
                {
                    await application.DisposeAsync();
                }
            }
        }
    }

    internal class Settings : Hosting.Spectre.MirivioCommandSettings
    {
        [CommandOption("-c|--config-file")]
        [Description("Complementary configuration file (can be used many times in the order used)")]
        [Browsable(false)]
        public string[] Configs { get; set; }

        [CommandOption("--urls")]
        [Description("Indicates the IP addresses or host addresses with ports and protocols that the server should listen on for requests")]
        public string Urls { get; set; }
    }
}
