/*
 * Intercept finds the entry assembly's first concrete IBanner class and builds it through Create,
 * then prints one line with the component and any product. Create hands the banner the parsed
 * settings only when the banner has an IProductSettings constructor and the settings implement
 * that interface.
 */
using System;
using System.Linq;
using System.Reflection;
using Mirivio.Hosting.Banner;
using Spectre.Console;
using Spectre.Console.Cli;

namespace Mirivio.Hosting.Spectre
{
    /// <summary>
    /// Shows "Mirivio {component} {product}" in the colour of the program's banner once the command's
    /// settings are parsed (a banner may take them to work out the product).
    /// </summary>
    internal sealed class BannerInterceptor(MirivioCommandApp app) : ICommandInterceptor
    {
        public void Intercept(CommandContext context, CommandSettings settings)
        {
            // If there is no entry assembly or no such class, the line is printed plain and has no
            // product.
            var bannerType = Assembly.GetEntryAssembly()?.GetTypes()
                .FirstOrDefault(type => typeof(IBanner).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract);
            var banner = bannerType == null ? null : Create(bannerType, settings);
            var text = $"Mirivio {app.Component}";

            // For example, component WebApi with product Premium gives "Mirivio WebApi Premium",
            // and a null product leaves "Mirivio WebApi".
            if (banner?.Product != null)
            {
                text += " " + banner.Product;
            }

            var style = banner == null ? Style.Plain : new Style(Color.FromConsoleColor(banner.Color));
            AnsiConsole.Write(new Text(text + Environment.NewLine, style));
        }

        private static IBanner Create(Type bannerType, CommandSettings settings)
        {
            var withSettings = bannerType.GetConstructor([typeof(IProductSettings)]);
            if (withSettings != null && settings is IProductSettings productSettings)
            {
                return (IBanner)withSettings.Invoke([productSettings]);
            }

            // Otherwise the class needs a public parameterless constructor, or Activator throws.
            return (IBanner)Activator.CreateInstance(bannerType);
        }
    }
}
