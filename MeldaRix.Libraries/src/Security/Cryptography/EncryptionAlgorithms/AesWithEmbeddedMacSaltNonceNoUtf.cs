/*
 * GCM variant that turns the key string into one byte per character instead of UTF-8.
 */
using Org.BouncyCastle.Utilities;

namespace MeldaRix.Libraries.Security.Cryptography.EncryptionAlgorithms;

public class AesWithEmbeddedMacSaltNonceNoUtf : AesWithEmbeddedMacSaltNonce
{
    protected override byte[] GetStringBytes(string input)
    {
        return Strings.ToByteArray(input);
    }
}
