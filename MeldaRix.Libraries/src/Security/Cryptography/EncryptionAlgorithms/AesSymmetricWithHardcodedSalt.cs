/*
 * Password-based AES with one fixed salt: PBKDF2 with SHA-1 and 1000 iterations turns the key
 * string into both the AES key and the IV, so the same key and text always give the same
 * ciphertext. Encrypt writes the text as UTF-8 through a CryptoStream using the Aes.Create
 * defaults. Decrypt reverses it, and when the instance was built with useDecryptDecompression it
 * also inflates a raw deflate stream after decryption. GetStringBytes is the virtual hook that
 * decides how the key string becomes bytes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace MeldaRix.Libraries.Security.Cryptography.EncryptionAlgorithms;

public class AesSymmetricWithHardcodedSalt : IEncryptionAlgorithm
{
    /// <summary>
    /// Shared by every instance and call; changing it makes everything encrypted earlier
    /// unreadable.
    /// </summary>
    private static readonly byte[] Salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

    private readonly bool _useDecryptDecompression;

    public AesSymmetricWithHardcodedSalt(bool useDecryptDecompression)
    {
        _useDecryptDecompression = useDecryptDecompression;
    }

    public byte[] Encrypt(string data, string encryptionKey)
    {
        using (Aes aesAlg = Aes.Create())
        {
            // One derivation supplies both values: with the default 256-bit key and 128-bit block,
            // 32 + 16 = 48 bytes, the first 32 for the key and the next 16 for the IV.
            byte[] derivedBytes = GenerateDerivedBytes(encryptionKey, Salt, (aesAlg.KeySize / 8) + (aesAlg.BlockSize / 8));
            aesAlg.Key = derivedBytes.AsSpan(0, (aesAlg.KeySize / 8)).ToArray();
            aesAlg.IV = derivedBytes.AsSpan((aesAlg.KeySize / 8), (aesAlg.BlockSize / 8)).ToArray();

            using (var msEncrypt = new MemoryStream())
            {
                using (var csEncrypt = new CryptoStream(msEncrypt, aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV), CryptoStreamMode.Write))
                using (var swEncrypt = new StreamWriter(csEncrypt, Encoding.UTF8))
                {
                    swEncrypt.Write(data);
                }

                // Read only after the writer and crypto stream are disposed, since disposing
                // flushes the final padded block.
                return msEncrypt.ToArray();
            }
        }
    }

    public string Decrypt(byte[] encryptedData, string encryptionKey)
    {
        // Create an Aes object with the specified key and IV.
        using (Aes aesAlg = Aes.Create())
        {
            byte[] derivedBytes = GenerateDerivedBytes(encryptionKey, Salt, (aesAlg.KeySize / 8) + (aesAlg.BlockSize / 8));
            aesAlg.Key = derivedBytes.AsSpan(0, (aesAlg.KeySize / 8)).ToArray();
            aesAlg.IV = derivedBytes.AsSpan((aesAlg.KeySize / 8), (aesAlg.BlockSize / 8)).ToArray();

            using var msDecrypt = new MemoryStream(encryptedData);
            using var csDecrypt = new CryptoStream(msDecrypt, aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV), CryptoStreamMode.Read);

            Stream stream = csDecrypt;
            if (_useDecryptDecompression)
            {
                // Inflation comes after decryption, so the decrypted plaintext must itself be
                // deflate data.
                stream = new DeflateStream(csDecrypt, CompressionMode.Decompress);
            }

            using var srDecrypt = new StreamReader(stream);
            return srDecrypt.ReadToEnd();
        }
    }

    /// <summary>
    /// length is in bytes and is converted to bits for the generator, so a request for 48 yields 48
    /// bytes of key material.
    /// </summary>
    public byte[] GenerateDerivedBytes(string encryptionKey, byte[] salt, int length)
    {
        var generator = new Pkcs5S2ParametersGenerator(new Sha1Digest());
        generator.Init(GetStringBytes(encryptionKey), salt, 1000);

        if (generator.GenerateDerivedMacParameters(length * 8) is KeyParameter kp)
        {
            return kp.GetKey();
        }

        throw new EncryptionException("Could not get derived bytes from encryption key");
    }

    protected virtual byte[] GetStringBytes(string input)
    {
        return Strings.ToUtf8ByteArray(input);
    }
}
