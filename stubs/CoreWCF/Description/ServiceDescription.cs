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
