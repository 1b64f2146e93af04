// Stand-in for CoreWCF.Security.UserNamePasswordServiceCredential and UserNamePasswordValidationMode,
// part of the CoreWCF stand-in (Configuration/ServiceModelExtensions.cs): CoreWCF is not served here.
using CoreWCF.IdentityModel.Selectors;

namespace CoreWCF.Security
{
    public sealed class UserNamePasswordServiceCredential
    {
        public UserNamePasswordValidationMode UserNamePasswordValidationMode { get; set; }

        /// <summary>
        /// The validator of the mode Custom.
        /// </summary>
        public UserNamePasswordValidator CustomUserNamePasswordValidator { get; set; }
    }

    public enum UserNamePasswordValidationMode
    {
        Windows,
        Custom
    }
}
