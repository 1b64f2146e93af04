// Stand-in for CoreWCF.Configuration.IServiceBuilder, part of the CoreWCF stand-in
// (Configuration/ServiceModelExtensions.cs): CoreWCF is not served here.
using System;
using CoreWCF.Channels;

namespace CoreWCF.Configuration
{
    /// <summary>
    /// The services that a host serves and their endpoints.
    /// </summary>
    public interface IServiceBuilder
    {
        IServiceBuilder AddService<TService>()
            where TService : class;

        /// <summary>
        /// An endpoint of the service at the address (a path of this host) for the contract, which
        /// the service is resolved by from the request's services.
        /// </summary>
        IServiceBuilder AddServiceEndpoint<TService, TContract>(Binding binding, string address);

        /// <summary>
        /// An action on the service's host, applied when the services are set up; it may come
        /// before the service is added.
        /// </summary>
        IServiceBuilder ConfigureServiceHostBase<TService>(Action<ServiceHostBase> configureServiceHost);
    }
}
