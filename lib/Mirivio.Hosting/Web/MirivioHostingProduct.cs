/*
 * The two products; CalculateProduct returns their names as product text.
 */
namespace Mirivio.Hosting.Web
{
    public enum MirivioHostingProduct
    {
        Standard,
        Premium
    }
}
