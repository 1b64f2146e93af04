using System;
using System.Threading.Tasks;
using DbMgr.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Spectre.Console.Cli;

namespace Mirivio.Hosting.Spectre
{
    /// <summary>
    /// Spectre's command app over a service collection with logging, so that commands get their
    /// ILogger&lt;T&gt;; before a command runs it shows the program's banner.
    /// </summary>
    public sealed class MirivioCommandApp
    {
        private readonly CommandApp _app;

        public MirivioCommandApp()
        {
            var services = new ServiceCollection();
            services.AddLogging(builder => builder.AddConsole());
            _app = new CommandApp(new TypeRegistrar(services));
            _app.Configure(config => config.SetInterceptor(new BannerInterceptor(this)));
        }

        internal Component Component { get; private set; }

        public MirivioCommandApp Configure(Action<CommandApp> configure)
        {
            configure(_app);
            return this;
        }

        /// <summary>
        /// Runs the command that the arguments name and returns its exit code, which also becomes the
        /// process's exit code.
        /// </summary>
        public async Task<int> RunAsync(string[] args, Component component)
        {
            Component = component;
            var exitCode = await _app.RunAsync(args);
            Environment.ExitCode = exitCode;
            return exitCode;
        }
    }
}
