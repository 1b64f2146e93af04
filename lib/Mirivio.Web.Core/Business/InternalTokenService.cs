/*
 * Forwards a database user's credentials to the business server through BusinessInvoker and
 * returns the server's token. Answer turns a refusal by the server into a fault.
 */
using System.Threading.Tasks;
using Mirivio.Net.Types;
using Mirivio.Types;
using Mirivio.Types.Token;
using Mirivio.Web.Core.Configuration;

namespace Mirivio.Web.Core.Business
{
    /// <summary>
    /// Gives a user of a database the application token from the business server.
    /// </summary>
    public abstract class InternalTokenService : InternalService, ITokenService
    {
        /// <summary>
        /// This constructor is for the SOAP host; BusinessInvoker is then taken from the current
        /// request's services.
        /// </summary>
        protected InternalTokenService()
        {
        }

        protected InternalTokenService(BusinessInvoker businessInvoker, IProductContext productContext, ITokenRsaKeyService credentialService)
            : base(businessInvoker, productContext, credentialService)
        {
        }

        public Task<string> GetToken(string database, string user, string password)
        {
            return Answer(BusinessInvoker.GetToken(ContextInfo.DB(database), user, password));
        }
    }
}
