using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Mirivio.Hosting
{
    public static class HostExtensions
    {
        /// <summary>
        /// Runs the host until it is shut down and returns the exit code: 0, or 1 after logging the
        /// fault that stopped it. The caller disposes the host.
        /// </summary>
        public static async Task<int> RunWithCatchAsync(this IHost host)
        {
            try
            {
                await host.StartAsync();
                await host.WaitForShutdownAsync();
                return 0;
            }
            catch (Exception e)
            {
                host.Services.GetRequiredService<ILoggerFactory>().CreateLogger(typeof(HostExtensions).Namespace)
                    .LogCritical(e, "Host stopped by a fault");
                return 1;
            }
        }
    }
}
