/*
 * Authenticated AES-GCM with a fresh random IV and salt on every call, both appended to the output
 * so Decrypt needs only the key string. The key is derived by PBKDF2 with SHA-512 and 1000
 * iterations. The text is UTF-8 encoded and deflate-compressed before encryption, and inflated
 * after decryption. The output holds the ciphertext and 16-byte tag, then the 16-byte IV, then the
 * 16-byte salt.
 */
using System;
using System.IO;
using System.IO.Compression;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace MeldaRix.Libraries.Security.Cryptography.EncryptionAlgorithms;

public class AesWithEmbeddedMacSaltNonce : IEncryptionAlgorithm
{
    private static readonly int InitVectorSize = 16;
    private static readonly int SaltSize = 16;

    public byte[] Encrypt(string data, string encryptionKey)
    {
        var iv = GenerateSecureRandomBytes(InitVectorSize);
        var salt = GenerateSecureRandomBytes(SaltSize);

        var e = new AesEngine();
        // The AES block size of 16 sets both the derived key length (16 bytes, so AES-128) and the
        // tag length (16 × 8 = 128 bits).
        var aeadParms = new AeadParameters(new KeyParameter(GenerateDerivedBytes(encryptionKey, salt, e.GetBlockSize())), e.GetBlockSize() * 8, iv);
        var gcmBlockCipher = new GcmBlockCipher(e);
        gcmBlockCipher.Init(true, aeadParms);

        byte[] compressed = Compress(Strings.ToUtf8ByteArray(data));

        // Example: 10 compressed bytes give 10 + 16 tag = 26 from GetOutputSize, plus 16 IV and 16
        // salt, for 58 bytes.
        byte[] res = new byte[gcmBlockCipher.GetOutputSize(compressed.Length) + iv.Length + salt.Length];
        int oLen = gcmBlockCipher.ProcessBytes(compressed, 0, compressed.Length, res, 0);
        int outLen = gcmBlockCipher.DoFinal(res, oLen);

        // The IV and salt go right after the tag, where Decrypt expects them.
        Array.Copy(iv, 0, res, oLen + outLen, iv.Length);
        Array.Copy(salt, 0, res, oLen + outLen + iv.Length, salt.Length);
        return res;
    }

    public string Decrypt(byte[] encryptedData, string encryptionKey)
    {
        // Everything but the last 32 bytes is ciphertext with tag; in the 58-byte example that is
        // 26 bytes, with the IV at offset 26 and the salt at 42. Input shorter than 32 bytes makes
        // this negative and the slices throw.
        int encDataLength = encryptedData.Length - InitVectorSize - SaltSize;
        byte[] salt = encryptedData.AsSpan(encDataLength + InitVectorSize, SaltSize).ToArray();
        byte[] iv = encryptedData.AsSpan(encDataLength, InitVectorSize).ToArray();
        var e = new AesEngine();
        var aeadParms = new AeadParameters(new KeyParameter(GenerateDerivedBytes(encryptionKey, salt, e.GetBlockSize())), e.GetBlockSize() * 8, iv);
        var gcmBlockCipher = new GcmBlockCipher(e);
        gcmBlockCipher.Init(false, aeadParms);

        byte[] decryptedData = new byte[gcmBlockCipher.GetOutputSize(encDataLength)];
        int oLen = gcmBlockCipher.ProcessBytes(encryptedData, 0, encDataLength, decryptedData, 0);
        // DoFinal checks the tag and throws when the key or data is wrong, which lets
        // EncryptionService move on to the next algorithm.
        gcmBlockCipher.DoFinal(decryptedData, oLen);

        return Strings.FromUtf8ByteArray(Decompress(decryptedData));
    }

    private static byte[] Compress(byte[] input)
    {
        using var ms = new MemoryStream();
        using var zip = new DeflateStream(ms, CompressionLevel.Optimal);
        zip.Write(input, 0, input.Length);
        // Closing the deflate stream flushes its final block before the buffer is read.
        zip.Close();
        return ms.ToArray();
    }

    private static byte[] Decompress(byte[] input)
    {
        using var inStream = new MemoryStream(input);
        using var zip = new DeflateStream(inStream, CompressionMode.Decompress);
        using var outStream = new MemoryStream();
        zip.CopyTo(outStream);
        zip.Close();
        return outStream.ToArray();
    }

    public byte[] GenerateSecureRandomBytes(int length)
    {
        var res = new byte[length];
        new SecureRandom().NextBytes(res);
        return res;
    }

    public byte[] GenerateDerivedBytes(string encryptionKey, byte[] salt, int length)
    {
        var generator = new Pkcs5S2ParametersGenerator(new Sha512Digest());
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
