using System;
using System.Collections.Generic;
using System.Xml;

namespace Mirivio.Web.Core.Configuration
{
    /// <summary>
    /// The binding limits of each service, by the service's name.
    /// </summary>
    public sealed class ServiceBindingOptions : Dictionary<string, BasicHttpBindingOptions>
    {
        public ServiceBindingOptions()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public BasicHttpBindingOptions GetBasicHttpBinding(string serviceName)
        {
            return this.GetValueOrDefault(serviceName);
        }
    }

    /// <summary>
    /// A basic HTTP binding's limits; the defaults are the binding's own.
    /// </summary>
    public sealed class BasicHttpBindingOptions
    {
        public int MaxBufferSize { get; set; } = 65536;

        public long MaxReceivedMessageSize { get; set; } = 65536;

        public ReaderQuotasOptions ReaderQuotas { get; set; }
    }

    /// <summary>
    /// The limits of the XML reader of a service's messages; the defaults are the reader's own.
    /// </summary>
    public sealed class ReaderQuotasOptions
    {
        public int MaxDepth { get; set; } = 32;

        public int MaxStringContentLength { get; set; } = 8192;

        public int MaxArrayLength { get; set; } = 16384;

        public int MaxBytesPerRead { get; set; } = 4096;

        public int MaxNameTableCharCount { get; set; } = 16384;

        public XmlDictionaryReaderQuotas ToReaderQuotas()
        {
            return new XmlDictionaryReaderQuotas
            {
                MaxDepth = MaxDepth,
                MaxStringContentLength = MaxStringContentLength,
                MaxArrayLength = MaxArrayLength,
                MaxBytesPerRead = MaxBytesPerRead,
                MaxNameTableCharCount = MaxNameTableCharCount
            };
        }
    }
}
