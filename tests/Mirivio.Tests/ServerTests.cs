using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Mirivio.Tools;
using Mirivio.Types;

namespace Mirivio.Tests;

/// <summary>
/// The business server started as its program is (Mirivio.Server on a free localhost port), over
/// two databases of a configuration file of the test's own.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    private readonly Process _server;

    public ServerFixture()
    {
        Databases = new ExampleDatabases("exampleDb", "otherDb");
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Databases.Folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Mirivio.Server.dll"));
        start.ArgumentList.Add("--urls");
        start.ArgumentList.Add("http://127.0.0.1:0");
        start.Environment["MIRIVIO_DATABASES"] = Databases.ConfigFile;
        start.Environment["Token__RsaKeyFile"] = Databases.PathOf("token-rsa.pem");

        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var output = new StringBuilder();
        _server = new Process { StartInfo = start };
        _server.OutputDataReceived += (_, line) =>
        {
            lock (output)
            {
                output.AppendLine(line.Data);
            }

            var match = Regex.Match(line.Data ?? "", @"Now listening on: (http://\S+)");
            if (match.Success)
            {
                listening.TrySetResult(match.Groups[1].Value);
            }
        };
        _server.Start();
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        if (!listening.Task.Wait(TimeSpan.FromSeconds(60)))
        {
            Dispose();
            throw new InvalidOperationException("The server did not start:\n" + output);
        }

        Client = new HttpClient { BaseAddress = new Uri(listening.Task.Result) };
    }

    internal ExampleDatabases Databases { get; }

    internal HttpClient Client { get; }

    public void Dispose()
    {
        Client?.Dispose();
        _server.Kill();
        _server.WaitForExit();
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
        using var good = await RequestToken("exampleDb", ExampleDatabases.Password);
        using var bad = await RequestToken("exampleDb", "wrong");

        Assert.Equal(HttpStatusCode.OK, good.StatusCode);
        var token = (await good.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
        var payload = JsonDocument.Parse(Base64UrlDecode(token.Split('.')[1])).RootElement;
        Assert.Equal(ExampleDatabases.User, payload.GetProperty("sub").GetString());
        Assert.Equal("exampleDb", payload.GetProperty("db").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, bad.StatusCode);
    }

    [Fact]
    public async Task Invoke_WithAToken_ReturnsTheRowsOfTheTable()
    {
        using var response = await Invoke("exampleDb", await Token("exampleDb"), "ReadTable", """{"table":"Customers"}""");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var rows = await response.Content.ReadFromJsonAsync<JsonElement[]>();
        Assert.Equal(ExampleDatabases.CustomerNames, rows!.Select(row => row.GetProperty("Name").GetString()));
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
        using var response = await Invoke("otherDb", await Token("exampleDb"), "ListTables", "{}");

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    private Task<HttpResponseMessage> RequestToken(string database, string password)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/token")
        {
            Content = JsonContent.Create(new { user = ExampleDatabases.User, password })
        };
        request.Headers.Add(ContextInfo.DatabaseHeader, database);
        return server.Client.SendAsync(request);
    }

    private async Task<string> Token(string database)
    {
        using var response = await RequestToken(database, ExampleDatabases.Password);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString()!;
    }

    private Task<HttpResponseMessage> Invoke(string database, string? token, string method, string arguments)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/invoke/" + method)
        {
            Content = new StringContent(arguments, Encoding.UTF8, "application/json")
        };
        request.Headers.Add(ContextInfo.DatabaseHeader, database);
        if (token != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return server.Client.SendAsync(request);
    }

    private static byte[] Base64UrlDecode(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
