/*
 * Startup variant that adds nothing to the base configuration.
 */
namespace Mirivio.WebApi;

internal sealed class StandardStartup : Startup
{
    public StandardStartup() { }
}
