using Microsoft.IdentityModel.Tokens;

namespace Mirivio.Types.Token
{
    public static class TokenRsaKeyServiceExtensions
    {
        /// <summary>
        /// How every host checks an application token: its signature with the public key, and its
        /// lifetime; the tokens carry no issuer or audience to check.
        /// </summary>
        public static TokenValidationParameters TokenValidation(this ITokenRsaKeyService keys)
        {
            return new TokenValidationParameters
            {
                IssuerSigningKey = keys.PublicKey,
                ValidateIssuer = false,
                ValidateAudience = false
            };
        }
    }
}
