using System;
using System.Threading.Tasks;

namespace CoreWCF.IdentityModel.Selectors
{
    /// <summary>
    /// Checks a caller's user name and password; a refusal is an exception.
    /// </summary>
    public abstract class UserNamePasswordValidator
    {
        public virtual ValueTask ValidateAsync(string userName, string password)
        {
#pragma warning disable CS0618
            Validate(userName, password);
#pragma warning restore CS0618
            return ValueTask.CompletedTask;
        }

        [Obsolete("Implementers should override ValidateAsync.")]
        public virtual void Validate(string userName, string password)
        {
            throw new NotImplementedException("Implementers should override ValidateAsync.");
        }
    }
}
