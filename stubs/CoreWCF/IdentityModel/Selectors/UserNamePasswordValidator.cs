// Stand-in for CoreWCF.IdentityModel.Selectors.UserNamePasswordValidator, part of the CoreWCF stand-in
// (Configuration/ServiceModelExtensions.cs): CoreWCF is not served here.
using System;
using System.Threading.Tasks;

namespace CoreWCF.IdentityModel.Selectors
{
    /// <summary>
    /// Checks a caller's user name and password; a refusal is an exception.
    /// </summary>
    public abstract class UserNamePasswordValidator
    {
        public abstract ValueTask ValidateAsync(string userName, string password);

        [Obsolete("Implementers should override ValidateAsync.")]
        public abstract void Validate(string userName, string password);
    }
}
