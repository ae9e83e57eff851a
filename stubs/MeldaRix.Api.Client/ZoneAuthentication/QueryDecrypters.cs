// Stand-in for the zone query decrypters of the maker's zone-authentication library. They read
// what the cloud stand-in hands out (stubs/MeldaRix.Api.Client/Client/CloudData.cs,
// EncryptForZone): the key is SHA-256 of the zone secret; RC4 values are base64 of the stream,
// AES values base64 of the IV followed by the AES-256-CBC cipher text.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MeldaRix.Libraries.Security.Cryptography;

namespace MeldaRix.Security.ZoneAuthentication.QueryEncryption
{
    public interface IQueryDecrypter
    {
        string Decrypt(string value, ZoneSecret zoneSecret);
    }

    public abstract class QueryDecrypter : IQueryDecrypter
    {
        private readonly ZoneSecretFinder _finder;

        protected QueryDecrypter(ZoneSecretFinder finder)
        {
            _finder = finder;
        }

        /// <summary>Decrypts with the zone's current secret, then with its previous one.</summary>
        public string Decrypt(string value, ZoneSecret zoneSecret)
        {
            var secrets = _finder.Find(zoneSecret.ZoneId) ?? zoneSecret;
            var bytes = Convert.FromBase64String(value);
            try
            {
                return Encoding.UTF8.GetString(Decrypt(bytes, Key(secrets.Secret)));
            }
            catch (CryptographicException) when (!string.IsNullOrEmpty(secrets.PreviousSecret))
            {
                return Encoding.UTF8.GetString(Decrypt(bytes, Key(secrets.PreviousSecret)));
            }
        }

        protected abstract byte[] Decrypt(byte[] value, byte[] key);

        private static byte[] Key(string secret)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(secret));
            }
        }
    }

    public class RC4QueryDecrypter : QueryDecrypter
    {
        public RC4QueryDecrypter(ZoneSecretFinder finder) : base(finder)
        {
        }

        protected override byte[] Decrypt(byte[] value, byte[] key)
        {
            using (var rc4 = MeldaRixRC4.Create())
            {
                rc4.Key = key;
                return rc4.TransformFinalBlock(value, 0, value.Length);
            }
        }
    }

    public class AesQueryDecrypter : QueryDecrypter
    {
        public AesQueryDecrypter(ZoneSecretFinder finder) : base(finder)
        {
        }

        protected override byte[] Decrypt(byte[] value, byte[] key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = value.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(value, 16, value.Length - 16);
                }
            }
        }
    }
}
