// Stand-in for CoreWCF.BasicHttpBinding, part of the CoreWCF stand-in
// (Configuration/ServiceModelExtensions.cs): CoreWCF is not served here.
using System.Xml;
using CoreWCF.Channels;

namespace CoreWCF
{
    /// <summary>
    /// SOAP 1.1 over HTTP (security None) or HTTPS (Transport), with the binding's limits on the
    /// messages it takes; the defaults are the binding's own.
    /// </summary>
    public class BasicHttpBinding : Binding
    {
        public BasicHttpBinding(BasicHttpSecurityMode securityMode)
        {
            SecurityMode = securityMode;
        }

        public int MaxBufferSize { get; set; } = 65536;

        public long MaxReceivedMessageSize { get; set; } = 65536;

        public XmlDictionaryReaderQuotas ReaderQuotas { get; set; } = new XmlDictionaryReaderQuotas();

        internal BasicHttpSecurityMode SecurityMode { get; }
    }
}
