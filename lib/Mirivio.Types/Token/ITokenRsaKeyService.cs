using Microsoft.IdentityModel.Tokens;

namespace Mirivio.Types.Token
{
    /// <summary>
    /// The RSA key pair of the application tokens: the business server signs them with the private
    /// key, every host checks them with the public key.
    /// </summary>
    public interface ITokenRsaKeyService
    {
        SecurityKey PrivateKey { get; }

        SecurityKey PublicKey { get; }
    }
}
