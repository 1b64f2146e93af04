/*
 * Serves WSDL documents embedded as assembly resources. Each soap:address location is rewritten to
 * the host the client used and the port the server listens on for that scheme. Addresses for
 * schemes the server does not listen on are removed. One static cache, shared by all instances,
 * holds the last generated document, keyed by service name and request host. A static lock
 * serialises both its regeneration and its read in Invoke.
 */
using Mirivio.Langs;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using System.Reflection;
using Mirivio.Tools;

namespace Mirivio.WebWcf;

[TranslateIgnore]
public class WsdlMiddleware
{
    private readonly IServer _server;
    private readonly RequestDelegate _next;
    /// <summary>
    /// Holds a single document, so requests alternating between two services or two host names
    /// rebuild it each time.
    /// </summary>
    private static (string Content, string ContentType) wsdlCache;
    /// <summary>
    /// Set only after a successful build; while it is false, every request repeats the resource
    /// lookup.
    /// </summary>
    private static bool wsdlLoaded = false;
    private static string wsdlLoadedName;
    private static string wsdlLoadedHost;
    private static readonly object wsdlLock = new();

    public WsdlMiddleware(RequestDelegate next, IServer server)
    {
        _next = next;
        _server = server;
    }

    public async Task Invoke(HttpContext context) 
    {
        
        (string Content, string ContentType) response;
        // Build and copy happen under one lock, so content and content type always come from the
        // same generation.
        lock (wsdlLock)
        {
            GenerateWsdlResponse(_server, context);
            response = wsdlCache;
        }
        context.Response.ContentType = response.ContentType;
        await context.Response.WriteAsync(response.Content);
    }

    private static void GenerateWsdlResponse(IServer server, HttpContext context)
    {

        // Example: /Business/TokenService.svc/wsdl splits into "", Business, TokenService.svc and
        // wsdl. Dropping "wsdl" and taking the last part gives TokenService.svc, and the text
        // before its first dot gives TokenService.
        var wsdlName = context.Request.Path.ToString().Split("/").Where( s => s != "wsdl").LastOrDefault().Split(".").FirstOrDefault();

        if (wsdlLoaded && wsdlLoadedName == wsdlName && wsdlLoadedHost == context.Request.Host.Host)
        {
            return;
        }

        // Until a resource is found, the reply is a plain-text message naming the service, and
        // wsdlLoaded stays false.
        wsdlCache = new("Brak serwisu o nazwie " + wsdlName, "text/plain");
        wsdlLoaded = false;

        var currentAssembly = typeof(WsdlMiddleware).Assembly;
        var resourceNames = currentAssembly.GetManifestResourceNames();

        // Takes the first resource whose name without extension ends with the service name, e.g.
        // one ending in TokenService.wsdl for TokenService.
        string resourceName = resourceNames.Where(r => Path.GetFileNameWithoutExtension(r).EndsWith(wsdlName)).FirstOrDefault();

        if (!resourceName.IsNullOrEmpty())
        {
            using var stream = currentAssembly.GetManifestResourceStream(resourceName);
            using var streamReader = new StreamReader(stream);
            var text = streamReader.ReadToEnd();
            XmlDocument wsdlDoc = new XmlDocument();
            wsdlDoc.LoadXml(text);

            XmlNamespaceManager nsManager = new XmlNamespaceManager(wsdlDoc.NameTable);
            nsManager.AddNamespace("soap", "http://schemas.xmlsoap.org/wsdl/soap/");

            XmlNodeList nl = wsdlDoc.DocumentElement.SelectNodes("descendant::soap:address", nsManager);
            var ar = GetHostedUri(server);



            foreach (XmlNode node in nl)
            {
                XmlNode attr = node.Attributes.GetNamedItem("location");
                // Only the location prefix decides the scheme: anything not starting with https is
                // treated as http.
                string prot = attr.Value.StartsWith("https") ? "https" : "http";

                if (ar.ContainsKey(prot))
                {
                    var parsedUri = ar[prot];
                    var servicePath = context.Request.Path.ToString();
                    if (servicePath.EndsWith("/wsdl"))
                    {
                        servicePath = servicePath[..^5];
                    }
                    attr.Value = $"{prot}://{context.Request.Host.Host}:{parsedUri.Port}{servicePath}";
                }
                else
                {
                    // With no listener for this scheme, the element containing this address is
                    // removed from its own parent.
                    node.ParentNode.ParentNode.RemoveChild(node.ParentNode);
                }
            }

            wsdlCache = new(wsdlDoc.OuterXml, "application/xml");
            wsdlLoaded = true;
            wsdlLoadedName = wsdlName;
            wsdlLoadedHost = context.Request.Host.Host;
            return;
        }

    }
    private static Dictionary<string, Uri> GetHostedUri(IServer server)
    {
        Dictionary<string, Uri> map = new();
        foreach (string address in server?.Features.Get<IServerAddressesFeature>()?.Addresses)
        {
            if (TryParseUriString(address, out var uri))
            {
                // TryAdd keeps the first address per scheme, so a later binding with the same
                // scheme adds no port.
                map.TryAdd(uri.Scheme, uri);
            }
        }

        return map;
    }

    private static bool TryParseUriString(string address, out Uri uri)
    {
        var portSplitStr = address.Split(":");
        var scheme = portSplitStr[0].ToLower();

        if (portSplitStr.Length < 2 || (scheme != "http" && scheme != "https"))
        {
            uri = null;
            return false;
        }

        var port = scheme == "http" ? 80 : 443;
        var host = "localhost";

        if (int.TryParse(portSplitStr[^1], out int portFromAddress))
        {
            // A last part of 0, a negative number or a non-number leaves the default port of 80 or
            // 443.
            if (portFromAddress > 0)
            {
                port = portFromAddress;
            }
        }

        uri = new Uri($"{scheme}://{host}:{port}");
        return true;

    }
}
