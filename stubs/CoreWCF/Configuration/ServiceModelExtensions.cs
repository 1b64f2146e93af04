// Stand-in for CoreWCF, which NuGet does not serve here: the members that WebWcf (008) calls, with the
// SOAP work (messages, operations, faults) handed to SoapCore.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using SoapCore;

namespace CoreWCF.Configuration
{
    public static class ServiceModelExtensions
    {
        private const string InternalError = "The server was unable to process the request due to an internal error.";

        /// <summary>
        /// The SOAP services' own services. The fault of an unexpected exception tells its message
        /// only where the service's behaviour includes exception detail in faults.
        /// </summary>
        public static IServiceCollection AddServiceModelServices(this IServiceCollection services)
        {
            var accessor = new HttpContextAccessor();
            return services
                .AddHttpContextAccessor()
                .AddSoapCore()
                .AddSoapExceptionTransformer(exception =>
                    exception is FaultException || (accessor.HttpContext?.Items[typeof(ServiceBehaviorAttribute)] as ServiceBehaviorAttribute)?.IncludeExceptionDetailInFaults == true
                        ? exception.Message
                        : InternalError);
        }

        /// <summary>
        /// Serves the services that <paramref name="configureServices"/> adds: each endpoint takes
        /// the SOAP requests to its address in its binding's scheme (http, or https for Transport
        /// security), within the binding's limits.
        /// </summary>
        public static IApplicationBuilder UseServiceModel(this IApplicationBuilder app, Action<IServiceBuilder> configureServices)
        {
            var builder = new ServiceBuilder();
            configureServices(builder);

            foreach (var service in builder.Services)
            {
                var host = new ServiceHostBase();
                builder.HostConfigurations.FindAll(configuration => configuration.Service == service).ForEach(configuration => configuration.Configure(host));
                var behavior = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();

                foreach (var (_, contract, binding, address) in builder.Endpoints.FindAll(endpoint => endpoint.Service == service))
                {
                    var https = binding.SecurityMode == BasicHttpSecurityMode.Transport;
                    app.UseWhen(
                        context => context.Request.IsHttps == https && context.Request.Path.Equals(address, StringComparison.OrdinalIgnoreCase),
                        endpoint => endpoint
                            .Use((context, next) =>
                            {
                                context.Items[typeof(ServiceBehaviorAttribute)] = behavior;
                                var bodySize = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
                                if (bodySize is { IsReadOnly: false })
                                {
                                    bodySize.MaxRequestBodySize = Math.Min(binding.MaxBufferSize, binding.MaxReceivedMessageSize);
                                }

                                return next(context);
                            })
                            .UseSoapEndpoint(contract, soap =>
                            {
                                soap.Path = address;
                                soap.CaseInsensitivePath = true;
                                soap.SoapSerializer = SoapSerializer.DataContractSerializer;
                                soap.EncoderOptions = [new SoapEncoderOptions { MessageVersion = MessageVersion.Soap11, ReaderQuotas = binding.ReaderQuotas }];
                            }));
                }
            }

            return app;
        }
    }
}
