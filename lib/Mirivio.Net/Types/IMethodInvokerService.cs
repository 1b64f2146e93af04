using System.ServiceModel;
using System.Threading.Tasks;

namespace Mirivio.Net.Types
{
    /// <summary>
    /// Runs a business method on the database that the caller's application token was given for.
    /// </summary>
    [ServiceContract]
    public interface IMethodInvokerService
    {
        /// <summary>
        /// The method's result as JSON; its arguments are a JSON object of strings (or empty).
        /// </summary>
        [OperationContract]
        Task<string> Invoke(string token, string method, string arguments);
    }
}
