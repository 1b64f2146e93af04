/*
 * The web API's token service; it hands the business invoker, product context and RSA key service
 * unchanged to its base.
 */
using Mirivio.Types.Token;
using Mirivio.Web.Core.Business;
using Mirivio.Web.Core.Configuration;

namespace Mirivio.WebApi.Services;

internal sealed class TokenService : InternalTokenService
{
    public TokenService(BusinessInvoker businessInvoker, IProductContext productContext, ITokenRsaKeyService credentialService)
        : base(businessInvoker, productContext, credentialService) { }
}
