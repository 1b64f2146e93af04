// Stand-in for CoreWCF.ServiceHostBase, part of the CoreWCF stand-in
// (Configuration/ServiceModelExtensions.cs): CoreWCF is not served here.
using CoreWCF.Description;

namespace CoreWCF
{
    /// <summary>
    /// The host of a service, as its configuration actions see it.
    /// </summary>
    public class ServiceHostBase
    {
        internal ServiceHostBase()
        {
            Description.Behaviors.Add(new ServiceBehaviorAttribute());
        }

        public ServiceDescription Description { get; } = new ServiceDescription();
    }
}
