using System;
using System.Net.Http;
using System.Threading.Tasks;
using Mirivio.Types;

namespace Mirivio.Web.Core.ServerAccess
{
    /// <summary>
    /// The way to the business server.
    /// </summary>
    public interface IServerGateway
    {
        /// <summary>
        /// Makes the call with a client to the server's endpoint whose requests carry the context
        /// (the database in the header <see cref="ContextInfo.DatabaseHeader"/>).
        /// </summary>
        Task<T> Invoke<T>(ContextInfo context, Func<HttpClient, Task<T>> call);
    }
}
