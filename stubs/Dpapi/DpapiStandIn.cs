// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used where
// OperatingSystem.IsWindows() is false. Data is sealed with AES-GCM under a random machine key kept
// in a key file; the optional entropy is bound in as associated data, so it must match on unprotect.
using System.Security.Cryptography;

namespace MeldaRix.Stubs.Dpapi;

public static class DpapiStandIn
{
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] data, byte[]? entropy, string keyFile)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipher = new byte[data.Length];
        using (var aes = new AesGcm(LoadOrCreateKey(keyFile), TagSize))
            aes.Encrypt(nonce, data, cipher, tag, entropy);
        return [.. nonce, .. tag, .. cipher];
    }

    /// <summary>
    /// Throws <see cref="CryptographicException"/> when the data was not protected with this key
    /// and entropy.
    /// </summary>
    public static byte[] Unprotect(byte[] data, byte[]? entropy, string keyFile)
    {
        if (data.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        var plain = new byte[data.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(LoadOrCreateKey(keyFile), TagSize))
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain, entropy);
        return plain;
    }

    private static byte[] LoadOrCreateKey(string keyFile)
    {
        if (!File.Exists(keyFile))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(keyFile))!);
            try
            {
                using var stream = new FileStream(keyFile, FileMode.CreateNew, FileAccess.Write);
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                stream.Write(RandomNumberGenerator.GetBytes(KeySize));
            }
            catch (IOException) when (File.Exists(keyFile))
            {
                // Another process created it first.
            }
        }

        var key = File.ReadAllBytes(keyFile);
        if (key.Length != KeySize)
            throw new CryptographicException($"The machine key file '{keyFile}' is damaged.");
        return key;
    }
}
