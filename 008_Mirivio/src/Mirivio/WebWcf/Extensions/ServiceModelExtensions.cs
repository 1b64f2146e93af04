/*
 * Wires the two business services into CoreWCF. It reads ProductSettings and works out which URL
 * schemes the host listens on. For each service, it adds one BasicHttp endpoint per scheme at a
 * fixed .svc path. TokenService also gets the custom username validator hook. Both services have
 * fault exception detail set from per-service behavior options.
 */
using System.Collections.Generic;
using System.Linq;
using CoreWCF;
using CoreWCF.Channels;
using CoreWCF.Configuration;
using CoreWCF.Description;
using Mirivio.Langs;
using Mirivio.Net.Types;
using Mirivio.Web.Core.Configuration;
using Mirivio.Web.Core.Extensions;
using Mirivio.WebWcf.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Mirivio.WebWcf.Extensions;

[TranslateIgnore]
static class ServiceModelExtensions
{
    /// <summary>
    /// Runs against the built WebApplication, because it reads ProductSettings from its service
    /// provider and the "urls" key from its configuration.
    /// </summary>
    internal static IApplicationBuilder ConfigureServiceModelServices(this WebApplication appBuilder)
        => ((IApplicationBuilder)appBuilder).UseServiceModel(serviceBuilder =>
        {
            var options = appBuilder.Services.GetRequiredService<IOptions<ProductSettings>>().Value;

            // Zbieranie schematów z konfiguracji (Binding)
            var schemes = appBuilder.Configuration["urls"]
                ?.Split(";").Select(url => url.Substring(0, url.IndexOf(':'))).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

            if (schemes == null || schemes.Count == 0)
            {
                schemes = new List<string> { "http", "https" };
            }

            // Konfiguracja usług z uwzględnieniem Binding
            serviceBuilder
                .ConfigureServiceHostBase<TokenService>(CustomUserNamePasswordValidatorCore.ConfigureCredentials)
                .ConfigureServiceHostBase<TokenService>(host => ConfigureHostBehavior<TokenService>(host, options.ServiceBehavior))
                .ConfigureServiceHostBase<MethodInvokerService>(host => ConfigureHostBehavior<MethodInvokerService>(host, options.ServiceBehavior))
                .AddServiceWithEndpoint<TokenService, ITokenService>(options.ServiceBinding, "/Business/TokenService.svc", schemes)
                .AddServiceWithEndpoint<MethodInvokerService, IMethodInvokerService>(options.ServiceBinding, "/Business/MethodInvokerService.svc", schemes);
        });

    /// <summary>
    /// Registers the service once, then adds one endpoint per scheme on the same path. An http and
    /// an https endpoint therefore share the path and differ only in binding security. A null
    /// scheme list adds the service with no endpoints.
    /// </summary>
    private static IServiceBuilder AddServiceWithEndpoint<TService, TContract>(this IServiceBuilder serviceBuilder,
        ServiceBindingOptions? bindingOptions, string servicePath, List<string>? schemes)
        where TService : class
    {
        serviceBuilder.AddService<TService>();
        schemes?.ForEach(scheme =>
        {
            // Scheme matching ignores case. Only "https" gets transport security; every other
            // scheme gets an unsecured binding.
            var securityMode = scheme.ToLower() == "https" ? BasicHttpSecurityMode.Transport: BasicHttpSecurityMode.None;
            serviceBuilder.AddServiceEndpointWithBinding<TService, TContract>(bindingOptions, securityMode, servicePath);
        });
        return serviceBuilder;
    }

    private static void AddServiceEndpointWithBinding<TService, TContract>(
        this IServiceBuilder serviceBuilder, ServiceBindingOptions? srvBindingOptions, BasicHttpSecurityMode securityMode, string servicePath)
    {
        var bind = new BasicHttpBinding(securityMode);
        // Settings are looked up by the service class name, e.g. "TokenService". With no options
        // or no entry, the binding keeps its BasicHttpBinding defaults.
        var options = srvBindingOptions?.GetBasicHttpBinding(typeof(TService).Name);

        if (options != null)
        {
            bind.MaxBufferSize = options.MaxBufferSize;
            bind.MaxReceivedMessageSize = options.MaxReceivedMessageSize;

            if (options.ReaderQuotas != null)
            {
                // Reader quotas are replaced only when configured; otherwise the binding's default
                // quotas stay.
                bind.ReaderQuotas = options.ReaderQuotas.ToReaderQuotas();
            }
        }

        serviceBuilder.AddServiceEndpoint<TService, TContract>(bind, servicePath);
    }


    private static void ConfigureHostBehavior<TService>(ServiceHostBase host, ServicesBehaviorOptions options)
    {
        // Changes nothing when the host description has no ServiceBehaviorAttribute.
        var serviceBehavior = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();
        if (serviceBehavior != null)
        {
            // A service without its own behavior entry gets exception details in faults turned
            // off.
            serviceBehavior.IncludeExceptionDetailInFaults = options.GetServiceBehavior(typeof(TService).Name)?.IncludeExceptionDetailInFaults ?? false;
        }
    }
}
