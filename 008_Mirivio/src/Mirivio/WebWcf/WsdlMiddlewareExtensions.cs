/*
 * Adds WsdlMiddleware to a pipeline; UseMiddleware supplies the next delegate and resolves the
 * IServer argument from services.
 */
using Microsoft.AspNetCore.Builder;

namespace Mirivio.WebWcf;

public static class WsdlMiddlewareExtensions
{
    public static IApplicationBuilder UseWsdlMiddleware(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<WsdlMiddleware>();
    }
}
