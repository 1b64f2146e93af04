// Stand-in for CoreWCF's service builder (CoreWCF.Configuration), part of the CoreWCF stand-in
// (Configuration/ServiceModelExtensions.cs): CoreWCF is not served here.
using System;
using System.Collections.Generic;
using CoreWCF.Channels;

namespace CoreWCF.Configuration
{
    /// <summary>
    /// Records calls for UseServiceModel; unlike CoreWCF, a binding other than BasicHttpBinding
    /// makes AddServiceEndpoint throw InvalidCastException.
    /// </summary>
    internal sealed class ServiceBuilder : IServiceBuilder
    {
        internal List<Type> Services { get; } = [];

        internal List<(Type Service, Type Contract, BasicHttpBinding Binding, string Address)> Endpoints { get; } = [];

        internal List<(Type Service, Action<ServiceHostBase> Configure)> HostConfigurations { get; } = [];

        public IServiceBuilder AddService<TService>()
            where TService : class
        {
            Services.Add(typeof(TService));
            return this;
        }

        public IServiceBuilder AddServiceEndpoint<TService, TContract>(Binding binding, string address)
        {
            Endpoints.Add((typeof(TService), typeof(TContract), (BasicHttpBinding)binding, address));
            return this;
        }

        public IServiceBuilder ConfigureServiceHostBase<TService>(Action<ServiceHostBase> configureServiceHost)
        {
            HostConfigurations.Add((typeof(TService), configureServiceHost));
            return this;
        }
    }
}
