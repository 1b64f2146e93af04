/*
 * Sets up MVC and controller registration for the web API, both serialising with Newtonsoft.Json.
 * ConfigureApiMvc adds an exception filter to every action and keeps member names as written. It
 * also removes the reporting designer's and shared base-controller assemblies from the application
 * parts, so their controllers are not discovered here. ConfigureApiControllers applies the shared
 * JSON options, and the two sets of option callbacks run in the order they are registered.
 */
using System.Linq;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using DevExpress.AspNetCore.Reporting.ReportDesigner;
using Microsoft.Extensions.DependencyInjection;
using Mirivio.Web.Core.Attributes;
using Mirivio.Web.Core.Controllers;
using Mirivio.Web.Core.Extensions;

namespace Mirivio.WebApi.Extensions;

internal static class ServiceCollectionExtensions
{
    internal static IServiceCollection ConfigureApiMvc(this IServiceCollection services)
    {
        ApplicationPart[] excludedParts =
        [
            new AssemblyPart(typeof(ReportDesignerController).Assembly),
            new AssemblyPart(typeof(BaseController).Assembly)
        ];

        services
            .AddMvc(options => options.Filters.Add(new HandleExceptionApiAttribute()))
            .AddNewtonsoftJson(options => { options.UseCamelCasing(false); options.UseMemberCasing(); })
            .ConfigureApplicationPartManager(manager =>
            {
                var parts = manager.ApplicationParts;

                foreach (var excluded in excludedParts)
                {
                    // A new AssemblyPart is never the same object as the registered one, so parts
                    // are matched by assembly name; a part that is not present is skipped.
                    var part = parts.FirstOrDefault(part => part.Name == excluded.Name);
                    if (part is not null)
                        parts.Remove(part);
                }
            });
        return services;
    }

    internal static IServiceCollection ConfigureApiControllers(this IServiceCollection services)
    {
        services
            .AddControllers()
            .AddNewtonsoftJson(options => options.AddJsonOptions());
        return services;
    }
}
