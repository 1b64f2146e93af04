// Stand-in for CoreWCF.ServiceBehaviorAttribute, part of the CoreWCF stand-in
// (Configuration/ServiceModelExtensions.cs): CoreWCF is not served here.
using System;

namespace CoreWCF
{
    /// <summary>
    /// A service's behaviour; each service's description holds one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceBehaviorAttribute : Attribute
    {
        /// <summary>
        /// Whether the fault of an unexpected exception tells the caller its message; a
        /// FaultException's reason is told anyway.
        /// </summary>
        public bool IncludeExceptionDetailInFaults { get; set; }
    }
}
