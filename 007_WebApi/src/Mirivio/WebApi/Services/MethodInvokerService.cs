/*
 * The web API's method-invoker service; it adds nothing and passes the business invoker, product
 * context and RSA key service to its base class.
 */
using Mirivio.Types.Token;
using Mirivio.Web.Core.Business;
using Mirivio.Web.Core.Configuration;

namespace Mirivio.WebApi.Services;

internal sealed class MethodInvokerService : InternalMethodInvokerService
{
    public MethodInvokerService(BusinessInvoker businessInvoker, IProductContext productContext, ITokenRsaKeyService credentialService)
        : base(businessInvoker, productContext, credentialService) { }
}
