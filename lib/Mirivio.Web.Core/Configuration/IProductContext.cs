using System;

namespace Mirivio.Web.Core.Configuration
{
    /// <summary>
    /// The business server that the web product serves.
    /// </summary>
    public interface IProductContext
    {
        /// <summary>
        /// Where the business server listens: the setting server-endpoint.
        /// </summary>
        Uri ServerEndpoint { get; }
    }

    internal sealed class ProductContext(Uri serverEndpoint) : IProductContext
    {
        public Uri ServerEndpoint { get; } = serverEndpoint;
    }
}
