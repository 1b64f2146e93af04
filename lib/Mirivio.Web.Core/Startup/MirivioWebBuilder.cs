using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Mirivio.Hosting.Spectre;
using Mirivio.Hosting.Web.MirivioHosting;
using Spectre.Console.Cli;

namespace Mirivio.Web.Core.Startup
{
    /// <summary>
    /// Builds a web product's host from what its start command parsed.
    /// </summary>
    public static class MirivioWebBuilder
    {
        /// <summary>
        /// The web projects whose installation may prefer a product.
        /// </summary>
        public enum WebProduct
        {
            MirivioWeb
        }

        /// <summary>
        /// The host: configuration from the arguments left by the command, then from the
        /// configuration files in order, then from the options the command took (--urls,
        /// --server-endpoint, ...) under their long names; the web root of the startup under the
        /// program's folder; the startup's services and request pipeline.
        /// </summary>
        public static WebApplication Build(WebOptions options, MirivioCommandSettings settings, BaseStartup startup, ILogger logger)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = options.Args,
                ContentRootPath = AppContext.BaseDirectory,
                WebRootPath = startup.WebRootPath
            });

            foreach (var config in options.Configs ?? [])
            {
                logger.LogInformation("Configuration file {File}", config);
                builder.Configuration.AddJsonFile(Path.GetFullPath(config), optional: false, reloadOnChange: false);
            }

            builder.Configuration.AddInMemoryCollection(OptionValues(settings));
            startup.ConfigureServices(builder.Services, builder.Configuration);

            var app = builder.Build();
            startup.Configure(app, app.Environment);
            return app;
        }

        /// <summary>
        /// The product that the installation of the content web project (options.Project) prefers.
        /// No such installation comes with these programs, so none: the caller takes Standard.
        /// </summary>
        public static string CalculateContentPreferredProduct(WebOptions options)
        {
            return null;
        }

        private static IEnumerable<KeyValuePair<string, string>> OptionValues(MirivioCommandSettings settings)
        {
            foreach (var property in settings.GetType().GetProperties())
            {
                var option = property.GetCustomAttribute<CommandOptionAttribute>();
                if (option != null && option.LongNames.Count > 0 && property.GetValue(settings) is string value)
                {
                    yield return new KeyValuePair<string, string>(option.LongNames[0], value);
                }
            }
        }
    }
}
