using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace Mirivio.Types.Token
{
    /// <summary>
    /// Keeps the key pair in a PEM file that all the product's processes on the machine share: the
    /// file named by the setting Token:RsaKeyFile, else Mirivio/token-rsa.pem in the user's local
    /// application data. The first process that needs the key and finds no file creates it.
    /// </summary>
    public sealed class TokenRsaKeyService : ITokenRsaKeyService
    {
        private const string KeyFileSetting = "Token:RsaKeyFile";

        public TokenRsaKeyService(IConfiguration configuration)
        {
            var keyFile = configuration[KeyFileSetting]
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Mirivio", "token-rsa.pem");
            var rsa = RSA.Create();
            rsa.ImportFromPem(ReadOrCreate(Path.GetFullPath(keyFile)));
            PrivateKey = new RsaSecurityKey(rsa);
            PublicKey = new RsaSecurityKey(rsa.ExportParameters(false));
        }

        public SecurityKey PrivateKey { get; }

        public SecurityKey PublicKey { get; }

        private static string ReadOrCreate(string keyFile)
        {
            if (!File.Exists(keyFile))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
                using var rsa = RSA.Create(2048);
                // Written aside and moved into place, so that a process starting at the same time
                // reads either no file or the whole key; the first move wins.
                var temporary = keyFile + "." + Guid.NewGuid().ToString("N");
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                {
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                }

                using (var writer = new StreamWriter(temporary, options))
                {
                    writer.Write(rsa.ExportRSAPrivateKeyPem());
                }

                try
                {
                    File.Move(temporary, keyFile);
                }
                catch (IOException) when (File.Exists(keyFile))
                {
                    File.Delete(temporary);
                }
            }

            return File.ReadAllText(keyFile);
        }
    }
}
