/*
 * Holds the server's command-line options: configuration files that can be given many times and
 * are read in that order, and the listen URLs handed to the web host.
 */
using System.ComponentModel;
using Mirivio.Hosting.Spectre;
using Spectre.Console.Cli;

namespace Mirivio.Server
{
    internal sealed class ServerOptions : MirivioCommandSettings
    {
        [CommandOption("-c|--config-file")]
        [Description("Complementary configuration file (can be used many times in the order used)")]
        [Browsable(false)]
        public string[] Configs { get; set; }

        [CommandOption("--urls")]
        [Description("Indicates the IP addresses or host addresses with ports and protocols that the server should listen on for requests")]
        public string Urls { get; set; }
    }
}
