// Stand-in for CoreWCF.Description.ServiceDescription, part of the CoreWCF stand-in
// (Configuration/ServiceModelExtensions.cs): CoreWCF is not served here.
using System.Collections.Generic;

namespace CoreWCF.Description
{
    public class ServiceDescription
    {
        /// <summary>
        /// The service's behaviours, at most one of each type.
        /// </summary>
        public KeyedByTypeCollection<object> Behaviors { get; } = new KeyedByTypeCollection<object>();
    }
}
