using System.Linq;
using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using Mirivio.Business.App;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Mirivio.Server.Swagger
{
    /// <summary>
    /// Describes the dynamic API: the {method} of an invoke is one of the business methods.
    /// </summary>
    internal sealed class ApplySwaggerDynamicApiDescriptionAttribute : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var method = operation.Parameters?.FirstOrDefault(parameter => parameter.Name == "method" && parameter.In == ParameterLocation.Path);
            if (method?.Schema != null)
            {
                method.Schema.Enum = Database.BusinessMethods.Select(name => (IOpenApiAny)new OpenApiString(name)).ToList();
            }
        }
    }
}
