/*
 * Runs Mirivio.Server as a separate process over two example databases, exampleDb and otherDb, and
 * tests its HTTP API. ServerFixture owns the databases, the process and an HttpClient aimed at the
 * address the process reported; through IClassFixture, xUnit shares one fixture across all
 * ServerTests and disposes it after them. Tokens come from POST /api/token, with the database
 * named in a header rather than the body. The tests decode a token's payload, pass it as a Bearer
 * credential to /api/invoke/{method}, and check the status codes for a missing or mismatched
 * token. Dispose releases the client first, then stops the server, then deletes the folder it ran
 * in.
 */
using System.Buffers.Text;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Mirivio.Tools;
using Mirivio.Types;

namespace Mirivio.Tests;

/// <summary>
/// The business server started as its program is (Mirivio.Server on a free localhost port), over
/// two databases of a configuration file of the test's own.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    private readonly ProgramProcess _server;

    public ServerFixture()
    {
        // Two databases exist so that a token issued for one can be tried against the other.
        Databases = new ExampleDatabases("exampleDb", "otherDb");
        // The server runs inside the databases folder. Double-underscore variable names map to
        // nested configuration keys such as Token:RsaKeyFile; the WebApi and WebWcf fixtures pass
        // the same key path.
        _server = new ProgramProcess("Mirivio.Server", Databases.Folder, new Dictionary<string, string?>
        {
            ["MIRIVIO_DATABASES"] = Databases.ConfigFile,
            ["Token__RsaKeyFile"] = Databases.PathOf("token-rsa.pem")
        });
        Client = new HttpClient { BaseAddress = _server.Address };
    }

    internal ExampleDatabases Databases { get; }

    internal HttpClient Client { get; }

    internal Task<HttpResponseMessage> RequestToken(string database, string password)
    {
        // The body carries only user and password; the database travels in the
        // ContextInfo.DatabaseHeader header.
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/token")
        {
            Content = JsonContent.Create(new { user = ExampleDatabases.User, password })
        };
        request.Headers.Add(ContextInfo.DatabaseHeader, database);
        // The status is not checked here, so callers can assert on failures as well.
        return Client.SendAsync(request);
    }

    internal async Task<string> Token(string database)
    {
        using var response = await RequestToken(database, ExampleDatabases.Password);
        // This assumes a successful answer and reads the "token" property of its JSON body.
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    public void Dispose()
    {
        Client.Dispose();
        _server.Dispose();
        Databases.Dispose();
    }
}

public sealed class ServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    [Fact]
    public async Task Docs_DescribeTheApiWithItsBearerScheme()
    {
        using var docs = JsonDocument.Parse(await server.Client.GetStringAsync("/api/docs/swagger.json"));
        var root = docs.RootElement;

        Assert.Equal("Mirivio.WebApi", root.GetProperty("info").GetProperty("title").GetString());
        // The document's version must equal CoreTools.FullVersion, as the test project sees it.
        Assert.Equal(CoreTools.FullVersion, root.GetProperty("info").GetProperty("version").GetString());
        var bearer = root.GetProperty("components").GetProperty("securitySchemes").GetProperty("Bearer");
        Assert.Equal("http", bearer.GetProperty("type").GetString());
        Assert.Equal("Bearer", bearer.GetProperty("scheme").GetString());
        var paths = root.GetProperty("paths").EnumerateObject().Select(path => path.Name).ToList();
        Assert.Contains("/api/token", paths);
        Assert.Contains("/api/invoke/{method}", paths);
    }

    [Fact]
    public async Task Token_IsGivenForGoodCredentialsOnly()
    {
        using var good = await server.RequestToken("exampleDb", ExampleDatabases.Password);
        using var bad = await server.RequestToken("exampleDb", "wrong");

        Assert.Equal(HttpStatusCode.OK, good.StatusCode);
        var token = (await good.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
        // A JWT payload is the second dot-separated segment, in base64url form. Decoding it only
        // reads the claims; the signature is not checked here.
        var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(token.Split('.')[1])).RootElement;
        Assert.Equal(ExampleDatabases.User, payload.GetProperty("sub").GetString());
        // The "db" claim ties the token to the database named in the request header when it was
        // issued.
        Assert.Equal("exampleDb", payload.GetProperty("db").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
    }

    [Fact]
    public async Task Invoke_WithAToken_ReturnsTheRowsOfTheTable()
    {
        using var response = await Invoke("exampleDb", await server.Token("exampleDb"), "ReadTable", """{"table":"Customers"}""");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var rows = await response.Content.ReadFromJsonAsync<JsonElement[]>();
        Assert.Equal(ExampleDatabases.CustomerNames, rows!.Select(row => row.GetProperty("Name").GetString()));
        // Row 1 is Nowak, whose NULL City must stay a JSON null rather than being dropped or
        // turned into text.
        Assert.Equal(JsonValueKind.Null, rows![1].GetProperty("City").ValueKind);
    }

    [Fact]
    public async Task Invoke_WithoutAToken_IsRefused()
    {
        using var response = await Invoke("exampleDb", null, "ListTables", "{}");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task Invoke_OnAnotherDatabaseThanTheTokens_IsForbidden()
    {
        // The token is valid but was issued for exampleDb while the header names otherDb, so the
        // expected answer is 403 rather than 401.
        using var response = await Invoke("otherDb", await server.Token("exampleDb"), "ListTables", "{}");

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    /// <summary>
    /// Posts the JSON arguments to /api/invoke/&lt;method&gt;, with the database in the header and
    /// the token, if any, as a Bearer credential.
    /// </summary>
    private Task<HttpResponseMessage> Invoke(string database, string? token, string method, string arguments)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/invoke/" + method)
        {
            Content = new StringContent(arguments, Encoding.UTF8, "application/json")
        };
        request.Headers.Add(ContextInfo.DatabaseHeader, database);
        // A null token means no Authorization header is sent at all.
        if (token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return server.Client.SendAsync(request);
    }
}
