using System;
using System.Linq;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Mirivio.Server.Swagger
{
    /// <summary>
    /// An enum's schema tells what each of its values means, for example "0 = Empty, 1 = Silver".
    /// </summary>
    internal sealed class ApplySwaggerEnumTypesSchemaFilter : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            if (context.Type.IsEnum)
            {
                schema.Description = string.Join(", ", Enum.GetNames(context.Type)
                    .Select(name => $"{Convert.ToInt64(Enum.Parse(context.Type, name))} = {name}"));
            }
        }
    }
}
