using System.ServiceModel;
using System.Threading.Tasks;
using Microsoft.IdentityModel.JsonWebTokens;
using Mirivio.Net.Types;
using Mirivio.Types;
using Mirivio.Types.Token;
using Mirivio.Web.Core.Configuration;

namespace Mirivio.Web.Core.Business
{
    /// <summary>
    /// Runs a business method at the business server for the holder of an application token, on
    /// the database that the token was given for. The token is checked with the public key of the
    /// RSA key service.
    /// </summary>
    public abstract class InternalMethodInvokerService : InternalService, IMethodInvokerService
    {
        protected InternalMethodInvokerService()
        {
        }

        protected InternalMethodInvokerService(BusinessInvoker businessInvoker, IProductContext productContext, ITokenRsaKeyService credentialService)
            : base(businessInvoker, productContext, credentialService)
        {
        }

        public async Task<string> Invoke(string token, string method, string arguments)
        {
            var validation = await new JsonWebTokenHandler().ValidateTokenAsync(token, CredentialService.TokenValidation());
            if (!validation.IsValid)
            {
                throw new FaultException("The application token is not valid");
            }

            var database = validation.Claims.TryGetValue(ContextInfo.DatabaseClaim, out var claim) ? claim as string : null;
            return await Answer(BusinessInvoker.Invoke(ContextInfo.DB(database), token, method, arguments));
        }
    }
}
