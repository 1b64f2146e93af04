/*
 * Turns an action's unhandled exception into a logged error and a 500 answer that carries only the
 * exception's message.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Mirivio.Web.Core.Attributes
{
    /// <summary>
    /// An action's exception becomes the API's error answer: 500 with {"Message": ...}.
    /// </summary>
    public sealed class HandleExceptionApiAttribute : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext context)
        {
            context.HttpContext.RequestServices.GetRequiredService<ILogger<HandleExceptionApiAttribute>>()
                .LogError(context.Exception, "{Action} failed", context.ActionDescriptor.DisplayName);
            context.Result = new ObjectResult(Error(context.Exception)) { StatusCode = StatusCodes.Status500InternalServerError };
            // Marking the exception handled stops it from propagating further, so the client
            // receives this result instead.
            context.ExceptionHandled = true;
        }

        /// <summary>
        /// Only the message is kept, as an object with one Message property; the exception's type,
        /// stack and inner exceptions stay out of the answer.
        /// </summary>
        internal static object Error(Exception exception)
        {
            return new { exception.Message };
        }
    }
}
