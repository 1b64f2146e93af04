using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Mirivio.Web.Core.Extensions
{
    public static class NewtonsoftJsonOptionsExtensions
    {
        /// <summary>
        /// The JSON of the web products: enums by name; an object met again on its own path is not
        /// written again.
        /// </summary>
        public static MvcNewtonsoftJsonOptions AddJsonOptions(this MvcNewtonsoftJsonOptions options)
        {
            options.SerializerSettings.Converters.Add(new StringEnumConverter());
            options.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            return options;
        }
    }
}
