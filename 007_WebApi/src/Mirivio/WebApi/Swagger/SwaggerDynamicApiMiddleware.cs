/*
 * Serves per-database Swagger documentation under the docs path. Invoke splits the remaining path
 * with PathResult and then picks one of four outcomes. It returns 404, redirects a bare database
 * name to its index page, fetches that database's swagger.json from the business server through
 * the gateway, or builds a Swagger UI middleware for that database for this request only. The
 * database name is always the first segment, and a dot in the last segment marks a file request.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Mirivio.Tools;
using Mirivio.Types;
using Mirivio.Web.Core.Business;
using Mirivio.Web.Core.ServerAccess;
using Mirivio.WebApi.DynamicApi;
using Swashbuckle.AspNetCore.SwaggerUI;

namespace Mirivio.WebApi.Swagger;

internal sealed class SwaggerDynamicApiMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IWebHostEnvironment _hosting;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IServerGateway _gateway;

    internal const string ApiDocsPath = "/api/docs";
    private const string SwaggerJson = "/swagger.json";
    private const string IndexHtml = "/index.html";
    private const string SwaggerCss = "/swagger.css";
    private const string DocumentTitle = "Mirivio.WebApi Docs";

    public SwaggerDynamicApiMiddleware(RequestDelegate next, IWebHostEnvironment hosting, ILoggerFactory loggerFactory, IServerGateway gateway)
    {
        _next = next;
        _hosting = hosting;
        _loggerFactory = loggerFactory;
        _gateway = gateway;
    }

    public Task Invoke(HttpContext context)
    {
        var path = context.Request.Path.Value.AsSpan();
        var pathBase = context.Request.PathBase.Value.AsSpan();

        // Room for only two segments, since valid paths have at most a database name and a file
        // name.
        Span<Range> ranges = stackalloc Range[2];
        var result = PathResult.Analyze(path, ranges);

        if (result.IsNotFound)
            return NotFound(context);

        if (result.IsRedirect)
            return Redirect(context.Response, $"{pathBase}{result.DbNameSegment}{IndexHtml}");

        if (result.IsSwaggerJson)
            return SwaggerJsonFromServer(context, result.DbName);

        return InvokeSwaggerUIMiddleware(context, in result);
    }

    private static Task NotFound(HttpContext context)
    {
        context.Response.StatusCode = StatusCodes.Status404NotFound;
        return Task.CompletedTask;
    }

    private Task InvokeSwaggerUIMiddleware(HttpContext context, in PathResult result)
    {
        var requestPathBase = context.Request.PathBase.Value;
        var routePrefix = result.DbNameSegment.ToString();
        var dbName = result.DbName.ToString();

        // RoutePrefix is the database name, so the UI middleware matches index and asset requests
        // under that segment and passes everything else to _next.
        var conf = new SwaggerUIOptions
        {
            RoutePrefix = dbName,
            DocumentTitle = DocumentTitle
        };
        // A depth of -1 hides the models section of the Swagger UI.
        conf.DefaultModelsExpandDepth(-1);
        // With PathBase /api/docs and database sales, the endpoint is
        // /api/docs/sales/swagger.json, and that request comes back into Invoke as the
        // swagger.json case.
        conf.SwaggerEndpoint($"{requestPathBase}{routePrefix}{SwaggerJson}", $"{CoreTools.FullVersion}{dbName}");
        conf.InjectStylesheet($"{requestPathBase}{SwaggerCss}");

        var middleware = new SwaggerUIMiddleware(_next, _hosting, _loggerFactory, conf);
        return middleware.Invoke(context);
    }

    private Task SwaggerJsonFromServer(HttpContext context, ReadOnlySpan<char> dbName)
    {
        // The server is asked for its own docs JSON, scoped by ContextInfo to the requested
        // database, and its response is relayed to the client unchanged by the shared forwarding
        // helper.
        var request = DynamicApiMiddleware.CreateRequest(context.Request, $"{ApiDocsPath}{SwaggerJson}");
        var response = _gateway.Invoke(ContextInfo.DB(dbName.ToString()), async client =>
        {
            var serverResponse = await client.SendAsync(request);
            return serverResponse;
        });
        return DynamicApiMiddleware.ForwardResponse(context, response);
    }

    private static Task Redirect(HttpResponse response, string location)
    {
        // A permanent redirect, which browsers may cache, so the target must stay stable.
        response.StatusCode = StatusCodes.Status301MovedPermanently;
        response.Headers.Location = (StringValues)location;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Holds spans into the request path, so as a ref struct it can't outlive Invoke and is passed
    /// by in instead of being copied.
    /// </summary>
    private readonly ref struct PathResult
    {
        private readonly ReadOnlySpan<char> _dbName;
        private readonly ReadOnlySpan<char> _pathToDbName;
        /// <summary>
        /// Sentinel meaning no database; both spans then stay empty.
        /// </summary>
        private static readonly Range s_defaultRange = ..;

        private PathResult(ReadOnlySpan<char> path, in Range range, bool isRedirect, bool isNotFound, bool isSwaggerJson)
        {
            IsRedirect = isRedirect;
            IsNotFound = isNotFound;
            IsSwaggerJson = isSwaggerJson;

            // Ranges compare by their indices, so a split range such as 0..5 never equals the
            // sentinel's 0..^0.
            if (range.Equals(s_defaultRange))
                return;

            _dbName = Slice(path, in range);
            var (offset, length) = range.GetOffsetAndLength(path.Length);
            // Steps back one character to include the slash before the name, for example /sales;
            // the path must therefore have a character before the name, which the leading slash of
            // a request path provides.
            _pathToDbName = path.Slice(offset - 1, length + 1);
        }

        internal ReadOnlySpan<char> DbName => _dbName;
        internal ReadOnlySpan<char> DbNameSegment => _pathToDbName;
        internal bool IsRedirect { get; }
        internal bool IsNotFound { get; }
        public bool IsSwaggerJson { get; }

        internal static PathResult Analyze(ReadOnlySpan<char> path, Span<Range> ranges)
        {
            // Empty entries from leading, trailing or doubled slashes are dropped; with room for
            // only two ranges, any further slashes stay inside the second range.
            int rangeLength = path.Split(ranges, '/', StringSplitOptions.RemoveEmptyEntries);
            if (rangeLength == 0)
                return new PathResult(path, in s_defaultRange, true, false, false);

            var isSwaggerJson = path.EndsWith(SwaggerJson);

            if (rangeLength == 1)
            {
                var dbName = Slice(path, in ranges[0]);

                // One segment without a dot, such as sales, is a database name and is redirected;
                // with a dot, such as index.html or swagger.json, it is served with an empty
                // database name.
                if (!dbName.Contains('.'))
                    return new PathResult(path, in ranges[0], true, false, isSwaggerJson);

                return new PathResult(path, in s_defaultRange, false, false, isSwaggerJson);
            }

            if (rangeLength == 2)
            {
                var dbName = Slice(path, in ranges[1]);

                // Two segments need a file as the second one: /sales/index.html is served for
                // sales, while /sales/other returns 404.
                if (!dbName.Contains('.'))
                    return new PathResult(path, in s_defaultRange, false, true, isSwaggerJson);

                return new PathResult(path, in ranges[0], false, false, isSwaggerJson);
            }

            return new PathResult(path, in s_defaultRange, false, true, isSwaggerJson);
        }

        private static ReadOnlySpan<char> Slice(ReadOnlySpan<char> path, in Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(path.Length);
            var slice = path.Slice(offset, length);
            return slice;
        }
    }
}
