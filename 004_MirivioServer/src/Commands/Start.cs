/*
 * Runs the server as a standalone process from the command line. The nested command builds a host
 * from the parsed options through ServerHostedService.MakeHost, adding one extra service, then
 * runs that host and returns its result.
 */
using Microsoft.Extensions.Logging;
using Mirivio.Hosting;
using Spectre.Console.Cli;
using System.ComponentModel;
using Microsoft.AspNetCore.Builder;
using Mirivio.Hosting.Exiting;
using Mirivio.Net.Business.Idle;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Mirivio.Install;

namespace Mirivio.Server.Commands
{
    abstract class Start
    {
        /// <summary>
        /// Text, branch and command name kept as constants so the command can be described and
        /// registered by these values.
        /// </summary>
        internal const string Description = "Starts server as standalone process";
        internal const string Branch = "server";
        internal const string Name = "start";


        [Description(Description)]
        internal sealed class OwnHosting : AsyncCommand<ServerOptions>
        {
            private readonly ILogger<Start> logger;
            public OwnHosting(ILogger<Start> logger)
            {
                this.logger = logger;
            }

            public override async Task<int> ExecuteAsync(CommandContext context, ServerOptions serverSettings)
            {
                using IHost app = ServerHostedService.MakeHost(serverSettings,
                    logger,
                    context,
                    x =>
                    {
                        // One shared LoginsCounter instance serves every IIdleMarker request in
                        // this host.
                        x.AddSingleton<IIdleMarker, LoginsCounter>();
                    });

                // The exit code from RunWithCatchAsync becomes the command's exit code; the using
                // declaration disposes the host once it returns.
                return await app.RunWithCatchAsync();
            }
        }
    }
}
