using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Options;

namespace Mirivio.Web.Core.Policy
{
    /// <summary>
    /// The default policy of the web products: a caller authenticated by the application token
    /// (Bearer) that serves the database of the call. Named policies and the fallback policy are
    /// those of the authorization options.
    /// </summary>
    public sealed class AuthorizationPolicyProvider(IOptions<AuthorizationOptions> options) : IAuthorizationPolicyProvider
    {
        private static readonly AuthorizationPolicy ServicePolicy = new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme)
            .RequireAuthenticatedUser()
            .AddRequirements(new ServiceRequirement())
            .Build();

        private readonly DefaultAuthorizationPolicyProvider _options = new DefaultAuthorizationPolicyProvider(options);

        public Task<AuthorizationPolicy> GetDefaultPolicyAsync()
        {
            return Task.FromResult(ServicePolicy);
        }

        public Task<AuthorizationPolicy> GetFallbackPolicyAsync()
        {
            return _options.GetFallbackPolicyAsync();
        }

        public Task<AuthorizationPolicy> GetPolicyAsync(string policyName)
        {
            return _options.GetPolicyAsync(policyName);
        }
    }
}
