/*
 * Maps two POST endpoints. The token endpoint takes no token: it finds the database named by the
 * request header, checks the user's password on it, counts the login and returns a one-hour
 * RSA-signed token with the user and database name as claims. The invoke endpoint requires that
 * token, finds the database again from the same header, refuses tokens whose database claim
 * differs, and runs the named method. Both endpoints share TryFindDatabase, which turns an
 * ArgumentException from the lookup into 404 with its message.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Mirivio.Business.App;
using Mirivio.Net.Business.Idle;
using Mirivio.Types;
using Mirivio.Types.Token;

namespace Mirivio.Server
{
    /// <summary>
    /// The business API: POST /api/token gives a user of the database a token, POST
    /// /api/invoke/{method} runs a business method on the database for the token's holder. The
    /// database is the one that the caller's ContextInfo names in the X-Mirivio-Database header.
    /// </summary>
    internal static class BusinessApi
    {
        internal const string Tag = "Business";
        /// <summary>
        /// Each token's Expires is set to its creation time in UTC plus this span.
        /// </summary>
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

        internal static void MapBusinessApi(this WebApplication app)
        {
            // Anonymous because this is how a caller gets its first token; the Produces calls only
            // describe responses for the API documents.
            app.MapPost("/api/token", Token)
                .AllowAnonymous()
                .WithTags(Tag)
                .WithSummary("Application token for a user of the database")
                .Produces<TokenResponse>()
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces<string>(StatusCodes.Status404NotFound);
            // Requests without a valid bearer token are stopped with 401 before Invoke runs.
            app.MapPost("/api/invoke/{method}", Invoke)
                .RequireAuthorization()
                .WithTags(Tag)
                .WithSummary("Runs a business method on the database")
                .Produces<object>()
                .Produces<string>(StatusCodes.Status400BadRequest)
                .Produces(StatusCodes.Status401Unauthorized)
                .Produces(StatusCodes.Status403Forbidden)
                .Produces<string>(StatusCodes.Status404NotFound);
        }

        /// <summary>
        /// The request record is bound from the JSON body; keys, idleMarker and loggerFactory come
        /// from the service container.
        /// </summary>
        private static IResult Token(HttpContext context, TokenRequest request, ITokenRsaKeyService keys, IIdleMarker idleMarker, ILoggerFactory loggerFactory)
        {
            if (!TryFindDatabase(context, out var database, out var notFound))
            {
                return notFound;
            }

            // A wrong user or password returns 401 before any login is counted or logged.
            if (!database.CheckUser(request.User, request.Password))
            {
                return Results.Unauthorized();
            }

            var logins = idleMarker.MarkLogin();
            loggerFactory.CreateLogger(typeof(BusinessApi)).LogInformation("Login of {User} to {Database} ({Logins} logins so far)", request.User, database.Name, logins);

            // Invoke later compares the database claim set here with the header's database.
            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity([new Claim(JwtRegisteredClaimNames.Sub, request.User), new Claim(ContextInfo.DatabaseClaim, database.Name)]),
                Expires = DateTime.UtcNow.Add(TokenLifetime),
                SigningCredentials = new SigningCredentials(keys.PrivateKey, SecurityAlgorithms.RsaSha256)
            });
            return Results.Ok(new TokenResponse(token));
        }

        /// <summary>
        /// Without arguments in the body, arguments stays null and is passed on as is.
        /// </summary>
        private static IResult Invoke(HttpContext context, string method, Dictionary<string, string> arguments = null)
        {
            if (!TryFindDatabase(context, out var database, out var notFound))
            {
                return notFound;
            }

            // A token serves the database it was given for.
            if (context.User.FindFirstValue(ContextInfo.DatabaseClaim) != database.Name)
            {
                // A token issued for another database gets 403 even when it is otherwise valid.
                return Results.Forbid();
            }

            // Only an ArgumentException becomes 400 with its message; any other exception
            // propagates.
            try
            {
                return Results.Ok(database.Invoke(method, arguments));
            }
            catch (ArgumentException e)
            {
                return Results.BadRequest(e.Message);
            }
        }

        private static bool TryFindDatabase(HttpContext context, out Database database, out IResult notFound)
        {
            try
            {
                database = BusApplication.Instance[context.Request.Headers[ContextInfo.DatabaseHeader]];
                notFound = null;
                return true;
            }
            catch (ArgumentException e)
            {
                database = null;
                notFound = Results.NotFound(e.Message);
                return false;
            }
        }

        internal sealed record TokenRequest(string User, string Password);

        internal sealed record TokenResponse(string Token);
    }
}
