using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Mirivio.Types;

namespace Mirivio.Web.Core.Policy
{
    /// <summary>
    /// Meets the <see cref="ServiceRequirement"/> for an authenticated caller whose token names the
    /// database of the call (the ContextInfo given as the resource); a call that names no database
    /// asks for the authenticated caller alone.
    /// </summary>
    public sealed class ServiceRequirementHandler : AuthorizationHandler<ServiceRequirement>
    {
        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, ServiceRequirement requirement)
        {
            var database = (context.Resource as ContextInfo)?.Database;
            if (context.User.Identity?.IsAuthenticated == true
                && (database == null || context.User.FindFirst(ContextInfo.DatabaseClaim)?.Value == database))
            {
                context.Succeed(requirement);
            }

            return Task.CompletedTask;
        }
    }
}
