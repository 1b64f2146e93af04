namespace Mirivio.Web.Core.Enums
{
    /// <summary>
    /// The web products that a startup configures.
    /// </summary>
    public enum ProductType
    {
        WebApi,
        WebWCF
    }
}
