/*
 * Defines the start command that runs the web front end in its own process: Spectre.Console.Cli
 * binds the options into Settings, then OwnHosting builds web options from them and the unparsed
 * arguments, settles the product, picks the matching startup and runs the built host, returning
 * its result as the exit code.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Mirivio.Hosting;
using Mirivio.Hosting.Spectre;
using Mirivio.Hosting.Web;
using Mirivio.Web.Core.Startup;
using Spectre.Console.Cli;

namespace Mirivio.WebApi.Commands;

abstract class Start
{
    internal const string Description = "Starts Web as standalone process";
    internal const string Name = "start";
    internal static string Branch => "web";

    [Description(Description)]
    internal sealed class OwnHosting : AsyncCommand<Settings>
    {
        private readonly ILogger _logger;

        public OwnHosting(ILogger<Start> logger)
        {
            _logger = logger;
        }

        public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
        {
            var options = new Hosting.Web.MirivioHosting.WebOptions(typeof(Start), Hosting.Component.WebApi)
            {
                Args = context.Remaining.BackToArgs(),
                Configs = settings.Configs,
                Project = "MirivioWeb"
            };
            // The lambda captures options, so it can only be built once options exists.
            options.Product = settings.CalculateProduct(() => MirivioWebBuilder.CalculateContentPreferredProduct(options));
            // Only the exact, case-sensitive string "Premium" selects PremiumStartup; null or any
            // other value falls to StandardStartup.
            var startup = options.Product == "Premium"
                ? (BaseStartup)new PremiumStartup()
                : (BaseStartup)new StandardStartup();
            // await using disposes the host once the run finishes or throws.
            await using var app = MirivioWebBuilder.Build(options, settings, startup, _logger);
            return await app.RunWithCatchAsync();
        }
    }

    internal class Settings : MirivioCommandSettings, IProductSettings
    {
        [CommandOption("-c|--config-file")]
        [Description("Complementary configuration file (can be used many times in the order used)")]
        [Browsable(false)]
        public string[] Configs { get; set; }

        [CommandOption("--eventhub-endpoint")]
        public string EventHubEndpoint { get; set; }

        [CommandOption("-s|--server-endpoint")]
        [Description("Endpoint where dedicated server is listening on")]
        public string ServerEndpoint { get; set; }

        [CommandOption("--urls")]
        [Description("Indicates the IP addresses or host addresses with ports and protocols that the server should listen on for requests")]
        public string Urls { get; set; }

        /// <summary>
        /// Nullable so that an absent switch stays null rather than false.
        /// </summary>
        [CommandOption("--premium", IsHidden = true)]
        public bool? UsePremium { get; set; }

        [CommandOption("--standard", IsHidden = true)]
        public bool? UseStandard { get; set; }
    }
}
