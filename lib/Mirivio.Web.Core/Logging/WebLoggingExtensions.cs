using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpLogging;
using Microsoft.Extensions.DependencyInjection;

namespace Mirivio.Web.Logging.Extensions
{
    public static class WebLoggingExtensions
    {
        /// <summary>
        /// A request's log line: method, path and query, status and duration.
        /// </summary>
        public static IServiceCollection ConfigureMirivioWebLogging(this IServiceCollection services)
        {
            return services.AddHttpLogging(logging =>
            {
                logging.LoggingFields = HttpLoggingFields.RequestMethod | HttpLoggingFields.RequestPath | HttpLoggingFields.RequestQuery
                    | HttpLoggingFields.ResponseStatusCode | HttpLoggingFields.Duration;
                logging.CombineLogs = true;
            });
        }

        /// <summary>
        /// Logs each request with the fields that <see cref="ConfigureMirivioWebLogging"/> set.
        /// </summary>
        public static WebApplication ConfigureMirivioRequestLogging(this WebApplication app)
        {
            app.UseHttpLogging();
            return app;
        }
    }
}
