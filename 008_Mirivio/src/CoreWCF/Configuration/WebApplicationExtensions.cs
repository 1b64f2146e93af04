/*
 * Lets a WebApplication register CoreWCF directly: after a null check, it forwards the
 * configuration callback to the IApplicationBuilder UseServiceModel overload and returns the same
 * app as an IHost.
 */
using System;
using CoreWCF.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace CoreWCF.Configuration
{
    static class WebApplicationExtensions
    {
        public static IHost UseServiceModel(this WebApplication app, Action<IServiceBuilder> configureServices)
        {
            if (app == null)
            {
                throw new ArgumentNullException(nameof(app));
            }
            ((IApplicationBuilder)app).UseServiceModel(configureServices);

            return app;
        }
    }
}
