/*
 * Supplies the console banner's product name and colour for the web API. The product is computed
 * once in the constructor through the settings; the fallback derives a preferred product from web
 * options that name the hosting web project. Premium shows dark red and every other product red,
 * while a null product is displayed as Standard.
 */
using Mirivio.Hosting.Spectre;
using Mirivio.Hosting.Banner;
using Mirivio.Hosting.Web.MirivioHosting;
using Mirivio.Web.Core.Startup;

namespace Mirivio.WebApi;

internal sealed class WebApiBanner : IBanner
{
    private readonly string _product;

    public WebApiBanner(IProductSettings settings)
    {
        _product = settings.CalculateProduct(() => CalculateContentPreferredProduct(settings));
    }
    ConsoleColor IBanner.Color
        => _product == nameof(Mirivio.Hosting.Web.MirivioHostingProduct.Premium) ? ConsoleColor.DarkRed : ConsoleColor.Red;
    string IBanner.Product => _product ?? nameof(Mirivio.Hosting.Web.MirivioHostingProduct.Standard);

    private static string CalculateContentPreferredProduct(IProductSettings settings)
    {
        var options = new WebOptions(Hosting.Component.WebApi)
        {
            Project = $"Mirivio.Hosting.{nameof(MirivioWebBuilder.WebProduct.MirivioWeb)}"
        };
        return settings.CalculateProduct(() => MirivioWebBuilder.CalculateContentPreferredProduct(options));
    }
}
