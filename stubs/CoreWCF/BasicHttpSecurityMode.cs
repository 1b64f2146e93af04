// Stand-in for CoreWCF.BasicHttpSecurityMode, part of the CoreWCF stand-in
// (Configuration/ServiceModelExtensions.cs): CoreWCF is not served here.
namespace CoreWCF
{
    public enum BasicHttpSecurityMode
    {
        /// <summary>
        /// Plain HTTP.
        /// </summary>
        None,

        /// <summary>
        /// HTTPS.
        /// </summary>
        Transport
    }
}
