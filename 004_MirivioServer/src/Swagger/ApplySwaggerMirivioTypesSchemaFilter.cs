using Microsoft.OpenApi.Models;
using Mirivio.Types;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Mirivio.Server.Swagger
{
    /// <summary>
    /// A schema of the product's value types carries the type's name as its title.
    /// </summary>
    internal sealed class ApplySwaggerMirivioTypesSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            if (context.Type.Namespace == typeof(Amount).Namespace)
            {
                schema.Title = context.Type.Name;
            }
        }
    }
}
