using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Mirivio.Web.Core.Enums;

namespace Mirivio.Web.Core.Startup
{
    /// <summary>
    /// A web product's startup: its services, its request pipeline and its web root, which
    /// <see cref="MirivioWebBuilder"/> applies.
    /// </summary>
    public abstract class BaseStartup
    {
        protected BaseStartup(ProductType productType)
        {
            ProductType = productType;
        }

        public ProductType ProductType { get; }

        /// <summary>
        /// The web root's folder, relative to the program's folder.
        /// </summary>
        protected internal virtual string WebRootPath => "wwwroot";

        public abstract void ConfigureServices(IServiceCollection services, IConfiguration configuration);

        public abstract void Configure(WebApplication app, IWebHostEnvironment env);
    }
}
