using System;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Mirivio.Types.Token;
using Mirivio.Web.Core.Business;
using Mirivio.Web.Core.Configuration;
using Mirivio.Web.Core.Enums;
using Mirivio.Web.Core.ServerAccess;

namespace Mirivio.Web.Core.Extensions
{
    public static class ApiServiceCollectionExtensions
    {
        /// <summary>
        /// The setting that names where the business server listens (the start command's
        /// --server-endpoint).
        /// </summary>
        public const string ServerEndpointSetting = "server-endpoint";

        /// <summary>
        /// The business server's own default address.
        /// </summary>
        public const string DefaultServerEndpoint = "http://localhost:5000";

        /// <summary>
        /// The product's settings from the configuration section named after it, and the product
        /// context with the business server's endpoint.
        /// </summary>
        public static IServiceCollection ConfigureApiOptions(this IServiceCollection services, IConfiguration configuration, ProductType productType)
        {
            services.Configure<ProductSettings>(configuration.GetSection(productType.ToString()));
            services.AddSingleton<IProductContext>(new ProductContext(new Uri(configuration[ServerEndpointSetting] ?? DefaultServerEndpoint)));
            return services;
        }

        /// <summary>
        /// Callers present the application token that the business server signed (Bearer); it is
        /// checked with the public key of the RSA key service.
        /// </summary>
        public static IServiceCollection ConfigureApiAuthentication(this IServiceCollection services)
        {
            services.AddAuthorization();
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer();
            services.AddOptions<JwtBearerOptions>(JwtBearerDefaults.AuthenticationScheme)
                .Configure<ITokenRsaKeyService>((jwt, keys) => jwt.TokenValidationParameters = keys.TokenValidation());
            return services;
        }

        /// <summary>
        /// The default CORS policy lets the origins of the setting Cors:Origins call the API.
        /// </summary>
        public static IServiceCollection ConfigureCors(this IServiceCollection services, IConfiguration configuration)
        {
            var origins = configuration.GetSection("Cors:Origins").Get<string[]>() ?? [];
            return services.AddCors(cors => cors.AddDefaultPolicy(policy => policy.WithOrigins(origins).AllowAnyHeader().AllowAnyMethod()));
        }

        /// <summary>
        /// The way to the business server (gateway and business invoker), the product's own
        /// services, and the RSA key service that checks the application tokens where the product
        /// registered none.
        /// </summary>
        public static IServiceCollection ConfigureApiServices(this IServiceCollection services, Action<IServiceCollection> configure)
        {
            services.AddSingleton<IServerGateway, ServerGateway>();
            services.AddTransient<BusinessInvoker>();
            configure(services);
            services.TryAddSingleton<ITokenRsaKeyService, TokenRsaKeyService>();
            return services;
        }
    }
}
