using System.ServiceModel;
using System.Threading.Tasks;

namespace Mirivio.Net.Types
{
    /// <summary>
    /// Gives a user of a database the application token that the business server signs.
    /// </summary>
    [ServiceContract]
    public interface ITokenService
    {
        /// <summary>
        /// The token for the user of the database (a name in the database configuration file).
        /// </summary>
        [OperationContract]
        Task<string> GetToken(string database, string user, string password);
    }
}
