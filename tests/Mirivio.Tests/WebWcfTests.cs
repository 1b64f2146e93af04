/*
 * Runs Mirivio.WebWcf as a separate process next to a Mirivio.Server from its own ServerFixture,
 * and talks to it in SOAP 1.1 over plain HTTP. Call builds each envelope from the contract
 * namespace and the operation's named parameters, posts it to /Business/<service>.svc with a
 * matching SOAPAction, and returns the single element inside the response Body: the operation's
 * response or a Fault. GetToken and Invoke wrap Call for the two services, and the token from
 * GetToken feeds later Invoke calls. Other tests read the WSDL, whose soap:address uses the
 * request's Host header with the port the process actually bound. Extra instances from StartWebWcf
 * get their own endpoint and environment, and the test disposes them.
 */
using System.Buffers.Text;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace Mirivio.Tests;

/// <summary>
/// The business server and WebWcf beside it (Mirivio.WebWcf on a free localhost port, http only),
/// which reaches the server at --server-endpoint and checks the tokens with the server's key.
/// </summary>
public sealed class WebWcfFixture : IDisposable
{
    public WebWcfFixture()
    {
        Server = new ServerFixture();
        // The environment is empty, so the key path added by StartWebWcf is the only override.
        WebWcf = StartWebWcf(Server, Server.Client.BaseAddress!.ToString(), new Dictionary<string, string?>());
        Client = new HttpClient { BaseAddress = WebWcf.Address };
    }

    internal ServerFixture Server { get; }

    internal ProgramProcess WebWcf { get; }

    internal HttpClient Client { get; }

    internal static ProgramProcess StartWebWcf(ServerFixture server, string serverEndpoint, Dictionary<string, string?> environment)
    {
        // This writes into the caller's dictionary, which is then passed on to the process whole.
        environment["Token__RsaKeyFile"] = server.Databases.PathOf("token-rsa.pem");
        return new ProgramProcess("Mirivio.WebWcf", server.Databases.Folder, environment, "--server-endpoint", serverEndpoint);
    }

    public void Dispose()
    {
        Client.Dispose();
        WebWcf.Dispose();
        Server.Dispose();
    }
}

public sealed class WebWcfTests(WebWcfFixture fixture) : IClassFixture<WebWcfFixture>
{
    /// <summary>
    /// This is the generic fault text expected when exception details are not included.
    /// </summary>
    private const string InternalError = "The server was unable to process the request due to an internal error.";
    /// <summary>
    /// Request and response elements are named in this namespace, and the SOAPAction built in Call
    /// uses the same URI.
    /// </summary>
    private static readonly XNamespace Contract = "http://tempuri.org/";
    private static readonly XNamespace Envelope = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Wsdl = "http://schemas.xmlsoap.org/wsdl/";
    private static readonly XNamespace WsdlSoap = "http://schemas.xmlsoap.org/wsdl/soap/";

    [Fact]
    public async Task TokenService_GivesATokenForGoodCredentials_AndAFaultForBadOnes()
    {
        var good = await GetToken(fixture.Client, ExampleDatabases.Password);
        var bad = await GetToken(fixture.Client, "wrong");

        // The text of GetTokenResult is the JWT itself.
        var token = good.Element(Contract + "GetTokenResult")!.Value;
        using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(token.Split('.')[1]));
        Assert.Equal("exampleDb", payload.RootElement.GetProperty("db").GetString());
        Assert.Equal(ExampleDatabases.User, payload.RootElement.GetProperty("sub").GetString());
        // The Fault element is in the SOAP envelope namespace, while its faultstring child has no
        // namespace.
        Assert.Equal(Envelope + "Fault", bad.Name);
        // The fault string reports the server's HTTP status for the rejected credentials.
        Assert.Equal("401 Unauthorized", bad.Element("faultstring")!.Value);
    }

    [Fact]
    public async Task MethodInvokerService_ReturnsTheMethodsResult()
    {
        var token = (await GetToken(fixture.Client, ExampleDatabases.Password)).Element(Contract + "GetTokenResult")!.Value;

        var result = await Invoke(fixture.Client, token, "ReadTable", """{"table":"Customers"}""");

        var rows = JsonSerializer.Deserialize<JsonElement[]>(result.Element(Contract + "InvokeResult")!.Value);
        Assert.Equal(ExampleDatabases.CustomerNames, rows!.Select(row => row.GetProperty("Name").GetString()));
    }

    [Fact]
    public async Task MethodInvokerService_RefusesATokenNotSignedWithTheKey()
    {
        var token = (await GetToken(fixture.Client, ExampleDatabases.Password)).Element(Contract + "GetTokenResult")!.Value;

        // Replacing the last four characters changes only the signature segment and keeps the
        // header and payload intact, so only the signature check can reject this token.
        var fault = await Invoke(fixture.Client, token[..^4] + "AAAA", "ListTables", "");

        Assert.Equal("The application token is not valid", fault.Element("faultstring")!.Value);
    }

    [Fact]
    public async Task Faults_TellTheExceptionOnlyWhereTheServiceBehaviourIncludesIt()
    {
        // The token comes from the working fixture instance, because the new instance has no
        // reachable server to issue one.
        var token = (await GetToken(fixture.Client, ExampleDatabases.Password)).Element(Contract + "GetTokenResult")!.Value;
        // No server at that endpoint: each call fails unexpectedly.
        var environment = new Dictionary<string, string?> { ["WebWCF__ServiceBehavior__TokenService__IncludeExceptionDetailInFaults"] = "true" };
        // Nothing listens on port 1 at localhost, so every call to the server fails to connect.
        using var webWcf = WebWcfFixture.StartWebWcf(fixture.Server, "http://127.0.0.1:1", environment);
        using var client = new HttpClient { BaseAddress = webWcf.Address };

        var detailed = await GetToken(client, ExampleDatabases.Password);
        var plain = await Invoke(client, token, "ListTables", "");

        // TokenService has details enabled, so its fault carries the connection error text.
        Assert.Contains("Connection refused", detailed.Element("faultstring")!.Value);
        // MethodInvokerService has no such setting, so it returns only the generic text.
        Assert.Equal(InternalError, plain.Element("faultstring")!.Value);
    }

    [Fact]
    public async Task Wsdl_AddressesTheRequestsHostAtTheBoundPort_WithoutHttps()
    {
        var request = new HttpRequestMessage(HttpMethod.Get, "/Business/TokenService.svc?wsdl");
        // The host in the WSDL comes from this header. The header's port 8080 is not used; the
        // checks below expect the port the process bound.
        request.Headers.Host = "mirivio.test:8080";
        using var response = await fixture.Client.SendAsync(request);

        Assert.Equal("application/xml", response.Content.Headers.ContentType?.MediaType);
        var wsdl = XElement.Parse(await response.Content.ReadAsStringAsync());
        var addresses = wsdl.Descendants(WsdlSoap + "address").Select(address => address.Attribute("location")!.Value);
        // Exactly one address is expected, with the http scheme and the bound port.
        Assert.Equal([$"http://mirivio.test:{fixture.WebWcf.Address.Port}/Business/TokenService.svc"], addresses);
        // The first operation of the first portType must be GetToken.
        Assert.Equal("GetToken", wsdl.Element(Wsdl + "portType")!.Element(Wsdl + "operation")!.Attribute("name")!.Value);

        // Asked on another host, through the path that ends in wsdl, it gives the service's path on that host.
        var other = new HttpRequestMessage(HttpMethod.Get, "/Business/TokenService.svc/wsdl");
        other.Headers.Host = "other.test:8080";
        using var otherResponse = await fixture.Client.SendAsync(other);
        var otherAddresses = XElement.Parse(await otherResponse.Content.ReadAsStringAsync()).Descendants(WsdlSoap + "address")
            .Select(address => address.Attribute("location")!.Value);
        Assert.Equal([$"http://other.test:{fixture.WebWcf.Address.Port}/Business/TokenService.svc"], otherAddresses);
    }

    [Fact]
    public async Task Wsdl_OfAnUnknownService_SaysThereIsNone()
    {
        // For a service it does not know, the answer is plain text instead of a WSDL document.
        using var response = await fixture.Client.GetAsync("/Business/OrderService.svc?wsdl");

        Assert.Equal("text/plain", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal("Brak serwisu o nazwie OrderService", await response.Content.ReadAsStringAsync());
    }

    private static Task<XElement> GetToken(HttpClient client, string password)
    {
        // Every token request here names exampleDb and the example user; only the password varies.
        return Call(client, "TokenService", "GetToken", ("database", "exampleDb"), ("user", ExampleDatabases.User), ("password", password));
    }

    private static Task<XElement> Invoke(HttpClient client, string token, string method, string arguments)
    {
        // The method name and the JSON arguments are sent as plain string elements; empty
        // arguments are passed as an empty string.
        return Call(client, "MethodInvokerService", "Invoke", ("token", token), ("method", method), ("arguments", arguments));
    }

    /// <summary>
    /// A SOAP 1.1 call; the answer's body element (the operation's response, or a fault).
    /// </summary>
    private static async Task<XElement> Call(HttpClient client, string service, string operation, params (string Name, string Value)[] parameters)
    {
        // For GetToken this gives Envelope, Body, GetToken and then one child per parameter, such
        // as database holding "exampleDb"; every element below Body is in the contract namespace.
        var envelope = new XElement(Envelope + "Envelope",
            new XElement(Envelope + "Body",
                new XElement(Contract + operation, parameters.Select(parameter => new XElement(Contract + parameter.Name, parameter.Value)))));
        var request = new HttpRequestMessage(HttpMethod.Post, $"/Business/{service}.svc")
        {
            Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
        };
        request.Headers.Add("SOAPAction", $"\"http://tempuri.org/I{service}/{operation}\"");
        using var response = await client.SendAsync(request);
        // The body is parsed whatever the HTTP status, so faults come back as elements too.
        // Single() throws unless Body has exactly one child.
        return XElement.Parse(await response.Content.ReadAsStringAsync()).Element(Envelope + "Body")!.Elements().Single();
    }
}
