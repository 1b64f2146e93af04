using Microsoft.AspNetCore.Authorization;

namespace Mirivio.Web.Core.Policy
{
    /// <summary>
    /// The caller's application token serves the database of the call: a token is given for one
    /// database (its claim ContextInfo.DatabaseClaim).
    /// </summary>
    public sealed class ServiceRequirement : IAuthorizationRequirement
    {
    }
}
