using Microsoft.AspNetCore.Authorization;

namespace Mirivio.Web.Core.Policy
{
    /// <summary>
    /// The caller's application token serves the database of the call: a token is given for one
    /// database (its claim "db").
    /// </summary>
    public sealed class ServiceRequirement : IAuthorizationRequirement
    {
        internal const string DatabaseClaim = "db";
    }
}
