/*
 * Sealed concrete type over InternalTokenService; its class name keys per-service options.
 */
using Mirivio.Web.Core.Business;

namespace Mirivio.WebWcf.Services;

sealed class TokenService : InternalTokenService
{
}
