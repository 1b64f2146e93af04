using System;

namespace Mirivio.Hosting.Web.MirivioHosting
{
    /// <summary>
    /// What a start command hands to the web builder: the arguments left to the web host, the
    /// configuration files in order, the project and the product. The start command and the
    /// component it names are the caller's; the builder needs neither.
    /// </summary>
    public sealed class WebOptions
    {
        public WebOptions(Type commandType, Component component)
        {
        }

        public WebOptions(Component component)
        {
        }

        public string[] Args { get; set; }

        public string[] Configs { get; set; }

        public string Project { get; set; }

        public string Product { get; set; }
    }
}
