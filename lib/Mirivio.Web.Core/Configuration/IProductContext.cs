using System;
using Mirivio.Web.Core.Enums;

namespace Mirivio.Web.Core.Configuration
{
    /// <summary>
    /// The web product that runs, and the business server that it serves.
    /// </summary>
    public interface IProductContext
    {
        ProductType ProductType { get; }

        /// <summary>
        /// Where the business server listens: the setting server-endpoint.
        /// </summary>
        Uri ServerEndpoint { get; }
    }

    internal sealed class ProductContext(ProductType productType, Uri serverEndpoint) : IProductContext
    {
        public ProductType ProductType { get; } = productType;

        public Uri ServerEndpoint { get; } = serverEndpoint;
    }
}
