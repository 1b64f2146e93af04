namespace Mirivio.Hosting
{
    /// <summary>
    /// The product's programs that run as hosts.
    /// </summary>
    public enum Component
    {
        Server,
        WebApi,
        WebWCF
    }
}
