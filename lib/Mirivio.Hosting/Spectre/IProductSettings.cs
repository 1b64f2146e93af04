using System;
using Mirivio.Hosting.Web;

namespace Mirivio.Hosting.Spectre
{
    /// <summary>
    /// Settings with the hidden --premium / --standard switches; null where a switch is absent.
    /// </summary>
    public interface IProductSettings
    {
        bool? UsePremium { get; }

        bool? UseStandard { get; }
    }

    public static class ProductSettingsExtensions
    {
        /// <summary>
        /// "Premium" for --premium, "Standard" for --standard, else what the preferred product says
        /// (which may be null).
        /// </summary>
        public static string CalculateProduct(this IProductSettings settings, Func<string> preferredProduct)
        {
            if (settings.UsePremium == true)
            {
                return nameof(MirivioHostingProduct.Premium);
            }

            if (settings.UseStandard == true)
            {
                return nameof(MirivioHostingProduct.Standard);
            }

            return preferredProduct();
        }
    }
}
