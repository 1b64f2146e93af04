using System;

namespace Mirivio.Hosting.Web.MirivioHosting
{
    /// <summary>
    /// What a start command hands to the web builder: the component and its command, the arguments
    /// left to the web host, the configuration files in order, the project and the product.
    /// </summary>
    public sealed class WebOptions
    {
        public WebOptions(Type commandType, Component component)
        {
            CommandType = commandType;
            Component = component;
        }

        public WebOptions(Component component)
            : this(null, component)
        {
        }

        public Type CommandType { get; }

        public Component Component { get; }

        public string[] Args { get; set; }

        public string[] Configs { get; set; }

        public string Project { get; set; }

        public string Product { get; set; }
    }
}
