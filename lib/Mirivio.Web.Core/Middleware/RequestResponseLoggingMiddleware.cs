/*
 * When Debug logging is on, logs the whole request body and rewinds it for later middleware. It
 * then swaps the response stream for a memory buffer, lets the pipeline write into it, and copies
 * the buffer to the real stream, logging its text. With Debug off, the request passes straight
 * through.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Mirivio.Web.Core.Middleware
{
    /// <summary>
    /// Logs each request's and response's body at Debug level (when that level is on).
    /// </summary>
    public sealed class RequestResponseLoggingMiddleware(RequestDelegate next, ILogger<RequestResponseLoggingMiddleware> logger)
    {
        public async Task Invoke(HttpContext context)
        {
            if (!logger.IsEnabled(LogLevel.Debug))
            {
                await next(context);
                return;
            }

            context.Request.EnableBuffering();
            var request = await new StreamReader(context.Request.Body, leaveOpen: true).ReadToEndAsync();
            // Without the rewind, the next middleware would read an empty body.
            context.Request.Body.Position = 0;
            logger.LogDebug("Request {Method} {Path}{Query}: {Body}", context.Request.Method, context.Request.Path, context.Request.QueryString, request);

            var body = context.Response.Body;
            using var buffer = new MemoryStream();
            context.Response.Body = buffer;

            try
            {
                await next(context);
            }
            finally
            {
                // In finally, so that even when next throws, the original stream is put back and
                // the bytes written so far reach the client.
                context.Response.Body = body;
                buffer.Position = 0;
                var response = await new StreamReader(buffer).ReadToEndAsync();
                // Reading left the buffer at its end, so it is rewound again before the copy.
                buffer.Position = 0;
                await buffer.CopyToAsync(body);
                logger.LogDebug("Response {StatusCode} to {Method} {Path}: {Body}", context.Response.StatusCode, context.Request.Method, context.Request.Path, response);
            }
        }
    }
}
