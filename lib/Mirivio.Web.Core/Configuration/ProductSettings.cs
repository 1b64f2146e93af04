namespace Mirivio.Web.Core.Configuration
{
    /// <summary>
    /// A web product's settings, from the configuration section named after the product (for
    /// example WebWCF:ServiceBinding:TokenService:MaxReceivedMessageSize).
    /// </summary>
    public sealed class ProductSettings
    {
        public ServicesBehaviorOptions ServiceBehavior { get; set; } = new ServicesBehaviorOptions();

        public ServiceBindingOptions ServiceBinding { get; set; } = new ServiceBindingOptions();
    }
}
