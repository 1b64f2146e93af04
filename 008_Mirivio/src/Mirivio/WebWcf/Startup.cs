/*
 * Startup for the WebWCF product. It registers options, HTTP context access, an HTTP client,
 * logging, API options, the CoreWCF services and the two business contracts as transient services.
 * Its pipeline answers WSDL GET requests with WsdlMiddleware in a separate branch. All other
 * requests continue into the CoreWCF service model, followed by exception handling and request
 * logging middleware.
 */
using CoreWCF.Configuration;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Mirivio.Langs;
using Mirivio.Net.Types;
using Mirivio.Web.Core.Enums;
using Mirivio.Web.Core.Extensions;
using Mirivio.Web.Core.Middleware;
using Mirivio.Web.Core.Startup;
using Mirivio.Web.Logging.Extensions;
using Mirivio.WebWcf.Extensions;
using Microsoft.AspNetCore.Http;
using System;

namespace Mirivio.WebWcf;

[TranslateIgnore]
class Startup : BaseStartup
{
    public Startup() : base(ProductType.WebWCF)
    {
    }

    public override void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        => services
            .AddOptions()
            .AddHttpContextAccessor()
            .AddHttpClient()
            .ConfigureMirivioWebLogging()
            .ConfigureApiOptions(configuration, ProductType)
            .ConfigureApiServices(serviceCollection => serviceCollection
                .AddServiceModelServices()
                .AddTransient<ITokenService, Services.TokenService>()
                .AddTransient<IMethodInvokerService, Services.MethodInvokerService>()
            );

    public override void Configure(WebApplication app, IWebHostEnvironment env)
    {
        // MapWhen gives matching requests their own pipeline, so WSDL reads never reach the
        // service model or the middleware registered below.
        app.MapWhen(context => IsWsdlRequest(context), appBuilder =>
        {
            appBuilder.UseWsdlMiddleware();
        });

        app.ConfigureServiceModelServices()
           .UseMiddleware<ExceptionHandlerMiddleware>()
           .UseMiddleware<RequestResponseLoggingMiddleware>();
    }

    private bool IsWsdlRequest(HttpContext context)
    {
        string path = context.Request.Path.ToString().ToLower();
        // Matching ignores case. Example: GET /Business/TokenService.svc?wsdl or
        // .../TokenService.svc/wsdl matches. A POST to the same .svc path does not, so SOAP calls
        // reach CoreWCF.
        return (context.Request.Method.ToUpper() == "GET" && (path.EndsWith(".svc") || path.EndsWith("wsdl") || context.Request.Query.ContainsKey("wsdl")));
    }

}
