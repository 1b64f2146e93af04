using System;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.OpenApi.Models;
using Mirivio.Types;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Mirivio.Server.Swagger
{
    /// <summary>
    /// A document asked for one database (the WebApi relays it with the caller's ContextInfo) names
    /// where that database's API is called: /api/{database}, which the WebApi relays to this server's
    /// /api; the paths are then given relative to it.
    /// </summary>
    internal sealed class ApplySwaggerDocumentFilter(IHttpContextAccessor accessor) : IDocumentFilter
    {
        private const string ApiPath = "/api";

        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            string database = accessor.HttpContext?.Request.Headers[ContextInfo.DatabaseHeader];
            if (string.IsNullOrEmpty(database))
            {
                return;
            }

            swaggerDoc.Servers = [new OpenApiServer { Url = $"{ApiPath}/{Uri.EscapeDataString(database)}" }];
            var paths = new OpenApiPaths();
            foreach (var path in swaggerDoc.Paths.Where(path => path.Key.StartsWith(ApiPath + "/")))
            {
                paths.Add(path.Key.Substring(ApiPath.Length), path.Value);
            }

            swaggerDoc.Paths = paths;
        }
    }
}
