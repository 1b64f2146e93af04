/*
 * Runs Mirivio.WebApi as a separate process in front of a Mirivio.Server from its own
 * ServerFixture, and checks what it serves. It serves a Swagger UI for each database, the server's
 * OpenAPI document relayed under /api/docs/<db>/swagger.json, and calls relayed under
 * /api/<db>/... with a token the server issued. The server starts first because the WebApi gets
 * its address through --server-endpoint, along with the same RSA key file path; disposal runs in
 * reverse order. StartWebApi also launches extra instances with more arguments for the
 * HTTPS-redirect and banner tests, and those tests dispose the instances themselves. The fixture's
 * client does not follow redirects, so 301 and 307 answers reach the assertions.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Mirivio.Types;

namespace Mirivio.Tests;

/// <summary>
/// The business server and the WebApi beside it (Mirivio.WebApi on a free localhost port), which
/// reaches the server at --server-endpoint and checks the tokens with the server's key.
/// </summary>
public sealed class WebApiFixture : IDisposable
{
    public WebApiFixture()
    {
        Server = new ServerFixture();
        // This needs the server's address, so it has to come after the ServerFixture is created.
        WebApi = StartWebApi(Server);
        // With AllowAutoRedirect off, the redirect test sees the 301 itself instead of the page it
        // points to.
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = WebApi.Address };
    }

    internal ServerFixture Server { get; }

    internal ProgramProcess WebApi { get; }

    internal HttpClient Client { get; }

    /// <summary>
    /// The WebApi in a terminal of 256 colours, so that its banner comes with its colour.
    /// </summary>
    internal static ProgramProcess StartWebApi(ServerFixture server, params string[] args)
    {
        // TERM names a 256-colour terminal. COLORTERM and NO_COLOR are removed so that values
        // inherited from the test runner cannot change the colour mode the banner test expects.
        var environment = new Dictionary<string, string?>
        {
            ["Token__RsaKeyFile"] = server.Databases.PathOf("token-rsa.pem"),
            ["TERM"] = "xterm-256color",
            ["COLORTERM"] = null,
            ["NO_COLOR"] = null
        };
        // The caller's extra arguments are spread after the endpoint, and ProgramProcess then
        // appends --urls.
        return new ProgramProcess("Mirivio.WebApi", server.Databases.Folder, environment, ["--server-endpoint", server.Client.BaseAddress!.ToString(), .. args]);
    }

    public void Dispose()
    {
        Client.Dispose();
        WebApi.Dispose();
        Server.Dispose();
    }
}

public sealed class WebApiTests(WebApiFixture fixture) : IClassFixture<WebApiFixture>
{
    [Fact]
    public async Task Docs_Index_IsTheSwaggerUiOfTheDatabase()
    {
        using var index = await fixture.Client.GetAsync("/api/docs/exampleDb/index.html");
        var html = await index.Content.ReadAsStringAsync();
        var script = await fixture.Client.GetStringAsync("/api/docs/exampleDb/index.js");
        using var stylesheet = await fixture.Client.GetAsync("/api/docs/swagger.css");

        Assert.Equal(HttpStatusCode.OK, index.StatusCode);
        Assert.Equal("text/html", index.Content.Headers.ContentType?.MediaType);
        Assert.Contains("<title>Mirivio.WebApi Docs</title>", html);
        // The stylesheet is shared by all databases, so it is linked outside the database's path.
        Assert.Contains("href='/api/docs/swagger.css'", html);
        // The script points Swagger UI at the relayed document of this database.
        Assert.Contains("\"urls\":[{\"url\":\"/api/docs/exampleDb/swagger.json\"", script);
        Assert.Equal("text/css", stylesheet.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task Docs_Database_RedirectsPermanentlyToItsIndex()
    {
        using var response = await fixture.Client.GetAsync("/api/docs/exampleDb");

        Assert.Equal(HttpStatusCode.MovedPermanently, response.StatusCode);
        // OriginalString keeps the relative Location exactly as the WebApi sent it.
        Assert.Equal("/api/docs/exampleDb/index.html", response.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task Docs_SwaggerJson_IsTheServersDocumentOfTheDatabase()
    {
        // The relayed document is fetched without a token.
        var relayed = await fixture.Client.GetStringAsync("/api/docs/exampleDb/swagger.json");
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/docs/swagger.json");
        // Asked directly, the server takes the database from the header rather than from the path.
        request.Headers.Add(ContextInfo.DatabaseHeader, "exampleDb");
        using var own = await fixture.Server.Client.SendAsync(request);

        // The texts must match exactly, so the servers URL checked next comes from the server's
        // own document for that database.
        Assert.Equal(await own.Content.ReadAsStringAsync(), relayed);
        using var document = JsonDocument.Parse(relayed);
        Assert.Equal("/api/exampleDb", document.RootElement.GetProperty("servers")[0].GetProperty("url").GetString());
    }

    [Fact]
    public async Task Docs_OtherPaths_AreNotFound()
    {
        // An unknown file under a database and a path three segments deep must both give 404.
        using var other = await fixture.Client.GetAsync("/api/docs/exampleDb/other");
        using var deeper = await fixture.Client.GetAsync("/api/docs/a/b/c");

        Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, deeper.StatusCode);
    }

    [Fact]
    public async Task Api_WithAValidToken_ReturnsTheServersAnswer_AndWithoutOne_IsRefused()
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/exampleDb/invoke/ReadTable")
        {
            Content = new StringContent("""{"table":"Customers"}""", Encoding.UTF8, "application/json")
        };
        // The token comes straight from the server, yet the WebApi accepts it, because both
        // processes use the same key file.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await fixture.Server.Token("exampleDb"));
        using var relayed = await fixture.Client.SendAsync(request);
        // The server gives its document to anyone; relayed as the dynamic API, it needs the token.
        using var refused = await fixture.Client.GetAsync("/api/exampleDb/docs/swagger.json");

        Assert.Equal(HttpStatusCode.OK, relayed.StatusCode);
        var rows = await relayed.Content.ReadFromJsonAsync<JsonElement[]>();
        Assert.Equal(ExampleDatabases.CustomerNames, rows!.Select(row => row.GetProperty("Name").GetString()));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        // The 401 carries exactly one WWW-Authenticate challenge, with the Bearer scheme.
        Assert.Equal("Bearer", refused.Headers.WwwAuthenticate.Single().Scheme);
    }

    [Fact]
    public async Task Api_WithATokenOfAnotherDatabase_IsForbidden()
    {
        // Even a GET of the documentation under /api/otherDb checks the token's db claim.
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/otherDb/docs/swagger.json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await fixture.Server.Token("exampleDb"));
        using var response = await fixture.Client.SendAsync(request);

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task BehindAProxy_ARequestForwardedFromHttps_IsNotRedirectedToHttps()
    {
        // In Development the WebApi redirects plain http to https.
        using var webApi = WebApiFixture.StartWebApi(fixture.Server, "--environment", "Development", "--https_port", "8443");
        // This extra instance is disposed when the test ends, leaving the fixture's instance
        // unchanged.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = webApi.Address };
        using var plain = await client.GetAsync("/api/docs/exampleDb/index.html");
        var request = new HttpRequestMessage(HttpMethod.Get, "/api/docs/exampleDb/index.html");
        // This header says the original request used https; with it, the same path is served
        // instead of redirected.
        request.Headers.Add("X-Forwarded-Proto", "https");
        using var forwarded = await client.SendAsync(request);

        // Plain http gets 307 Temporary Redirect in Development.
        Assert.Equal(HttpStatusCode.TemporaryRedirect, plain.StatusCode);
        Assert.Equal(HttpStatusCode.OK, forwarded.StatusCode);
    }

    [Fact]
    public void Banner_ShowsPremiumInDarkRed_WithPremium_AndStandardInRedOtherwise()
    {
        using var premium = WebApiFixture.StartWebApi(fixture.Server, "--premium");
        // Two extra instances are started, one with --premium and one without, and compared by
        // their first line of output.
        using var standard = WebApiFixture.StartWebApi(fixture.Server);

        // Colours 1 (maroon, the console's dark red) and 9 (red) of the 256.
        Assert.Equal("\u001b[38;5;1mMirivio WebApi Premium\u001b[0m", premium.Output.Split(Environment.NewLine)[0]);
        // Splitting on Environment.NewLine takes the first collected line, so the banner must be
        // printed before anything else. In these codes, 38;5;n selects 256-colour foreground n and
        // 0 resets it.
        Assert.Equal("\u001b[38;5;9mMirivio WebApi Standard\u001b[0m", standard.Output.Split(Environment.NewLine)[0]);
    }
}
