/*
 * Builds the server's web host from the start command's options. The builder is created from the
 * arguments the command left, and the given configuration files are added on top. Then the
 * services, the JWT bearer validation drawn from the RSA key service, the caller's registrations,
 * the middleware and the business endpoints are added, in that order.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Mirivio.Hosting.Spectre;
using Mirivio.Server.Swagger.Extensions;
using Mirivio.Types.Token;
using Spectre.Console.Cli;

namespace Mirivio.Server
{
    internal static class ServerHostedService
    {
        /// <summary>
        /// The server's web host: the arguments left by the command and the configuration files in
        /// order, Kestrel on --urls (default http://localhost:5000), the API documents, the business
        /// API with its bearer tokens, and the caller's registrations.
        /// </summary>
        internal static IHost MakeHost(ServerOptions options, ILogger logger, CommandContext context, Action<IServiceCollection> register)
        {
            // The command's unparsed arguments go back to the builder as plain args, so its own
            // command-line configuration still sees them.
            var builder = WebApplication.CreateBuilder(context.Remaining.BackToArgs());

            // A null Configs means no extra files. The files are added in the given order, so a
            // later file overrides keys of an earlier one. Each path is made absolute against the
            // current directory, and a missing file is an error because optional is false.
            foreach (var config in options.Configs ?? [])
            {
                logger.LogInformation("Configuration file {File}", config);
                builder.Configuration.AddJsonFile(Path.GetFullPath(config), optional: false, reloadOnChange: false);
            }

            if (options.Urls != null)
            {
                builder.WebHost.UseUrls(options.Urls);
            }

            builder.Services
                .AddHttpContextAccessor()
                .AddEndpointsApiExplorer()
                .ConfigureSwagger()
                .AddSingleton<ITokenRsaKeyService, TokenRsaKeyService>()
                .AddAuthorization()
                .AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
                .AddJwtBearer();
            // The bearer handler takes its validation parameters from the singleton key service
            // when its options are first built.
            builder.Services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
                .Configure<ITokenRsaKeyService>((jwt, keys) => jwt.TokenValidationParameters = keys.TokenValidation());
            // The caller's registrations are added last, before Build, so they are in the host's
            // container.
            register(builder.Services);

            var app = builder.Build();
            // Authentication must run before authorization so that the user is set when
            // RequireAuthorization checks it.
            app.UseAuthentication();
            app.UseAuthorization();
            app.ConfigureSwagger();
            app.MapBusinessApi();
            return app;
        }
    }
}
