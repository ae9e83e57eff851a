/*
 * Same legacy AES, but the key string becomes one byte per character rather than UTF-8 bytes.
 */
using Org.BouncyCastle.Utilities;

namespace MeldaRix.Libraries.Security.Cryptography.EncryptionAlgorithms;

public class AesSymmetricWithHardcodedSaltNoUtf : AesSymmetricWithHardcodedSalt
{
    public AesSymmetricWithHardcodedSaltNoUtf(bool useDecryptDecompression) : base(useDecryptDecompression)
    {
    }

    protected override byte[] GetStringBytes(string input)
    {
        return Strings.ToByteArray(input);
    }
}
