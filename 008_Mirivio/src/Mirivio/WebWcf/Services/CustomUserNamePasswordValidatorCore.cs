/*
 * Username and password validator, plus the host hook that installs it. ConfigureCredentials,
 * called per host by the service builder, switches username authentication to custom mode and
 * points it at a new instance of this class.
 */
using System;
using System.Threading.Tasks;
using CoreWCF;
using CoreWCF.Description;
using CoreWCF.IdentityModel.Selectors;
using CoreWCF.Security;

namespace Mirivio.WebWcf.Services;

class CustomUserNamePasswordValidatorCore : UserNamePasswordValidator
{
    public override ValueTask ValidateAsync(string userName, string password)
        => ValueTask.CompletedTask;

    [Obsolete("Implementers should override ValidateAsync.")]
    public override void Validate(string userName, string password)
    {
    }

    internal static void ConfigureCredentials(ServiceHostBase host)
    {
        var creds = host.Description.Behaviors.Find<ServiceCredentials>();

        // An existing ServiceCredentials behavior is reused so its other settings stay and the
        // collection never holds two of that type.
        if (creds == null)
        {
            creds = new ServiceCredentials();
            host.Description.Behaviors.Add(creds);
        }

        creds.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
        creds.UserNameAuthentication.CustomUserNamePasswordValidator = new CustomUserNamePasswordValidatorCore();
    }
}
