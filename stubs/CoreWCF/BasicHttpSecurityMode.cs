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
