using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Mirivio.Web.Core.Attributes;

namespace Mirivio.Web.Core.Middleware
{
    /// <summary>
    /// Logs an exception that the rest of the pipeline let through and answers 500 with the API's
    /// error body, where the response has not started yet.
    /// </summary>
    public sealed class ExceptionHandlerMiddleware(RequestDelegate next, ILogger<ExceptionHandlerMiddleware> logger)
    {
        public async Task Invoke(HttpContext context)
        {
            try
            {
                await next(context);
            }
            catch (Exception e)
            {
                logger.LogError(e, "{Method} {Path} failed", context.Request.Method, context.Request.Path);
                if (context.Response.HasStarted)
                {
                    throw;
                }

                context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                await context.Response.WriteAsJsonAsync(HandleExceptionApiAttribute.Error(e), new JsonSerializerOptions());
            }
        }
    }
}
