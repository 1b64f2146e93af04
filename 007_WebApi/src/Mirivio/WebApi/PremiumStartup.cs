/*
 * Startup variant whose constructor switches on the shared premium flag.
 */
namespace Mirivio.WebApi;

internal sealed class PremiumStartup : Startup
{
    public PremiumStartup()
    {
        Tools.CoreTools.IsPremium = true;
    }
}
