/*
 * Relays the dynamic API to the business server. A call under /api outside the docs path names its
 * database as its first segment, /api/{database}/{rest}; once the caller's Bearer token is checked
 * for that database, it goes to the server's /api/{rest} for that database and the server's answer
 * comes back as it is. CreateRequest and ForwardResponse carry a request to the server and its
 * answer back; the docs middleware uses them for swagger.json too.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Mirivio.Types;
using Mirivio.Web.Core.ServerAccess;

namespace Mirivio.WebApi.DynamicApi;

internal sealed class DynamicApiMiddleware
{
    private const string ApiPath = "/api";

    private readonly RequestDelegate _next;
    private readonly IServerGateway _gateway;
    private readonly IAuthorizationService _authorization;
    private readonly IAuthorizationPolicyProvider _policies;

    public DynamicApiMiddleware(RequestDelegate next, IServerGateway gateway, IAuthorizationService authorization, IAuthorizationPolicyProvider policies)
    {
        _next = next;
        _gateway = gateway;
        _authorization = authorization;
        _policies = policies;
    }

    public async Task Invoke(HttpContext context)
    {
        // "", database, rest: a call without both is none of the API's.
        var segments = context.Request.Path.Value.Substring(ApiPath.Length).Split('/', 3);
        if (segments.Length < 3 || segments[1].Length == 0)
        {
            await _next(context);
            return;
        }

        var database = ContextInfo.DB(segments[1]);
        var authorization = await _authorization.AuthorizeAsync(context.User, database, await _policies.GetDefaultPolicyAsync());
        if (!authorization.Succeeded)
        {
            if (context.User.Identity?.IsAuthenticated == true)
                await context.ForbidAsync();
            else
                await context.ChallengeAsync();
            return;
        }

        using var request = CreateRequest(context.Request, $"{ApiPath}/{segments[2]}");
        await ForwardResponse(context, _gateway.Invoke(database, client => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted)));
    }

    /// <summary>
    /// The request to the server: the caller's method, query, headers and body on the server's path.
    /// The server's host and the database are the gateway's to give.
    /// </summary>
    internal static HttpRequestMessage CreateRequest(HttpRequest request, string path)
    {
        var message = new HttpRequestMessage(new HttpMethod(request.Method), path + request.QueryString);
        if (request.ContentLength > 0 || request.Headers.TransferEncoding.Count > 0)
            message.Content = new StreamContent(request.Body);

        foreach (var (name, values) in request.Headers)
        {
            if (name.Equals(HeaderNames.Host, StringComparison.OrdinalIgnoreCase) || name.Equals(ContextInfo.DatabaseHeader, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!message.Headers.TryAddWithoutValidation(name, values.ToArray()))
                message.Content?.Headers.TryAddWithoutValidation(name, values.ToArray());
        }

        return message;
    }

    /// <summary>
    /// The server's answer as this response: status, headers and body; the body's framing is this
    /// response's own.
    /// </summary>
    internal static async Task ForwardResponse(HttpContext context, Task<HttpResponseMessage> response)
    {
        using var message = await response;
        context.Response.StatusCode = (int)message.StatusCode;

        foreach (var (name, values) in message.Headers.Concat(message.Content.Headers))
        {
            if (!name.Equals(HeaderNames.TransferEncoding, StringComparison.OrdinalIgnoreCase))
                context.Response.Headers[name] = values.ToArray();
        }

        await message.Content.CopyToAsync(context.Response.Body, context.RequestAborted);
    }
}
