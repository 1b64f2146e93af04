// Stand-in for CoreWCF.Description.ServiceCredentials, part of the CoreWCF stand-in
// (Configuration/ServiceModelExtensions.cs): CoreWCF is not served here.
using CoreWCF.Security;

namespace CoreWCF.Description
{
    /// <summary>
    /// A service's credentials behaviour: how the user names and passwords of the callers are
    /// checked where a binding asks callers for them (the basic HTTP bindings as WebWcf sets them
    /// up, with security None or Transport, ask for none).
    /// </summary>
    public class ServiceCredentials
    {
        public UserNamePasswordServiceCredential UserNameAuthentication { get; } = new UserNamePasswordServiceCredential();
    }
}
