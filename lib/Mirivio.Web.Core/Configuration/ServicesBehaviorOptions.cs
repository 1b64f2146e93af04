using System;
using System.Collections.Generic;

namespace Mirivio.Web.Core.Configuration
{
    /// <summary>
    /// The behaviour of each service, by the service's name.
    /// </summary>
    public sealed class ServicesBehaviorOptions : Dictionary<string, ServiceBehaviorOptions>
    {
        public ServicesBehaviorOptions()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public ServiceBehaviorOptions GetServiceBehavior(string serviceName)
        {
            return this.GetValueOrDefault(serviceName);
        }
    }

    public sealed class ServiceBehaviorOptions
    {
        /// <summary>
        /// Whether a fault tells the caller what went wrong in the service.
        /// </summary>
        public bool IncludeExceptionDetailInFaults { get; set; }
    }
}
