/*
 * For each call, creates a named client from the factory, points it at the product's server
 * endpoint, and passes it to the caller's delegate.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Mirivio.Types;
using Mirivio.Web.Core.Configuration;

namespace Mirivio.Web.Core.ServerAccess
{
    internal sealed class ServerGateway(IHttpClientFactory clientFactory, IProductContext productContext) : IServerGateway
    {
        public Task<T> Invoke<T>(ContextInfo context, Func<HttpClient, Task<T>> call)
        {
            var client = clientFactory.CreateClient(nameof(ServerGateway));
            client.BaseAddress = productContext.ServerEndpoint;
            // A null or empty database sends no database header.
            if (!string.IsNullOrEmpty(context.Database))
            {
                client.DefaultRequestHeaders.Add(ContextInfo.DatabaseHeader, context.Database);
            }

            return call(client);
        }
    }
}
