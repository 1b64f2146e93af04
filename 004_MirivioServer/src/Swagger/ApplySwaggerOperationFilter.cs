using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.OpenApi.Models;
using Mirivio.Types;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Mirivio.Server.Swagger
{
    /// <summary>
    /// A business operation takes its database from the caller's ContextInfo, the header that it
    /// documents; a document asked for one database leaves it out, as the path names the database
    /// there (ApplySwaggerDocumentFilter).
    /// </summary>
    internal sealed class ApplySwaggerOperationFilter(IHttpContextAccessor accessor) : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            if (!operation.Tags.Any(tag => tag.Name == BusinessApi.Tag)
                || !string.IsNullOrEmpty(accessor.HttpContext?.Request.Headers[ContextInfo.DatabaseHeader]))
            {
                return;
            }

            operation.Parameters.Add(new OpenApiParameter
            {
                Name = ContextInfo.DatabaseHeader,
                In = ParameterLocation.Header,
                Required = true,
                Description = "Database name in database configuration file",
                Schema = new OpenApiSchema { Type = "string" }
            });
        }
    }
}
