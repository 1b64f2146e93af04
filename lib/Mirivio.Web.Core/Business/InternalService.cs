using System;
using System.Net.Http;
using System.ServiceModel;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Mirivio.Types.Token;
using Mirivio.Web.Core.Configuration;

namespace Mirivio.Web.Core.Business
{
    /// <summary>
    /// Base of the token and method-invoker services. A service made through the parameterless
    /// constructor (the SOAP host makes them so) takes what it needs from the services of the
    /// request that it serves, when first needed.
    /// </summary>
    public abstract class InternalService
    {
        private BusinessInvoker _businessInvoker;
        private ITokenRsaKeyService _credentialService;

        protected InternalService()
        {
        }

        protected InternalService(BusinessInvoker businessInvoker, IProductContext productContext, ITokenRsaKeyService credentialService)
        {
            _businessInvoker = businessInvoker;
            _credentialService = credentialService;
        }

        protected BusinessInvoker BusinessInvoker => _businessInvoker ??= FromRequest<BusinessInvoker>();

        protected ITokenRsaKeyService CredentialService => _credentialService ??= FromRequest<ITokenRsaKeyService>();

        /// <summary>
        /// The server's answer; its refusal is a fault with the server's reason.
        /// </summary>
        protected static async Task<string> Answer(Task<string> call)
        {
            try
            {
                return await call;
            }
            catch (HttpRequestException e) when (e.StatusCode != null)
            {
                throw new FaultException(e.Message);
            }
        }

        private static T FromRequest<T>()
        {
            return new HttpContextAccessor().HttpContext.RequestServices.GetRequiredService<T>();
        }
    }
}
