/*
 * Registers the web API's services and builds its request pipeline for both start-up variants.
 * ConfigureServices chains logging, options, authentication, controllers, MVC, CORS and the token
 * and invoker services. Configure orders the middleware so that CORS, authentication and
 * authorization sit between routing and the controller endpoints. Two path-based branches follow
 * the endpoints: docs requests go to the Swagger middleware, and every other /api request goes to
 * the dynamic API middleware.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Mirivio.Net.Types;
using Mirivio.Types.Token;
using Mirivio.Web.Core.Enums;
using Mirivio.Web.Core.Extensions;
using Mirivio.Web.Core.Middleware;
using Mirivio.Web.Core.Policy;
using Mirivio.Web.Core.Startup;
using Mirivio.Web.Logging.Extensions;
using Mirivio.WebApi.DynamicApi;
using Mirivio.WebApi.Extensions;
using Mirivio.WebApi.Services;
using Mirivio.WebApi.Swagger;

namespace Mirivio.WebApi;

internal abstract class Startup()
    : BaseStartup(ProductType.WebApi)
{
    /// <summary>
    /// Folder name used as the web root for this product.
    /// </summary>
    protected override internal string WebRootPath => "wwwroot-webapi";

    public override void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services
            .AddOptions()
            .AddHttpContextAccessor()
            .AddHttpClient()
            .ConfigureMirivioWebLogging()
            .ConfigureApiOptions(configuration, ProductType)
            .ConfigureApiAuthentication()
            .ConfigureApiControllers()
            .ConfigureApiMvc()
            .ConfigureCors(configuration)
            .ConfigureApiServices(serviceCollection =>
            {
                // These two are singletons, shared by every request, so they must hold no
                // per-request state.
                serviceCollection.AddSingleton<IAuthorizationHandler, ServiceRequirementHandler>();
                serviceCollection.AddSingleton<IAuthorizationPolicyProvider, AuthorizationPolicyProvider>();
                // A single RSA key service instance is shared by all the transient token and
                // method-invoker services below.
                serviceCollection.AddSingleton<ITokenRsaKeyService, TokenRsaKeyService>();
                serviceCollection.AddTransient<ITokenService, TokenService>();
                serviceCollection.AddTransient<IMethodInvokerService, MethodInvokerService>();
            });
    }

    public override void Configure(WebApplication app, IWebHostEnvironment env)
    {
        // First, so that every step below sees the client's address and scheme that a proxy forwards.
        app.UseForwardedHeaders(new ForwardedHeadersOptions { ForwardedHeaders = Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedFor | Microsoft.AspNetCore.HttpOverrides.ForwardedHeaders.XForwardedProto });
        // Only in Development are exception details shown and HTTPS redirection applied.
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
            app.UseHttpsRedirection();
        }

        app.ConfigureMirivioRequestLogging();
        app.UseStaticFiles();
        // CORS, authentication and authorization must come after routing and before the endpoints,
        // so they can see the endpoint metadata that routing selects.
        app.UseRouting();
        app.UseCors();
        app.UseAuthentication();
        app.UseAuthorization();
        // Placed after authorization, so requests rejected there never reach this logging.
        app.UseMiddleware<RequestResponseLoggingMiddleware>();
        app.UseEndpoints(builder => builder.MapControllers());
        // Map moves the docs prefix into PathBase, so the Swagger middleware sees only the
        // remainder, such as /sales/index.html.
        app.Map(SwaggerDynamicApiMiddleware.ApiDocsPath, builder => builder.UseMiddleware<SwaggerDynamicApiMiddleware>());
        // Any other path under /api that is not under the docs path is handled by the dynamic API
        // middleware.
        app.MapWhen(context => context.Request.Path.StartsWithSegments("/api")
            && !context.Request.Path.StartsWithSegments(SwaggerDynamicApiMiddleware.ApiDocsPath), x => x.UseMiddleware<DynamicApiMiddleware>());
    }
}
