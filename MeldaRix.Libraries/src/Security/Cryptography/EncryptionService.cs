/*
 * Always encrypts with the GCM algorithm, but decrypts by trying a fixed list of algorithms in
 * turn and returning the first result that does not throw. The Base64 helpers wrap the byte
 * methods. A leading '~' on a Base64 string sends it only to the legacy algorithm that inflates
 * after decrypting. Failures of single algorithms are logged at debug level, and only total
 * failure reaches callers, as EncryptionException.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Exceptions;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security.Cryptography.EncryptionAlgorithms;
using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.Libraries.Security.Cryptography;

public class EncryptionService : IEncryptionService
{
    /// <summary>
    /// Shared instance for callers without dependency injection; it logs through SzcLogger.
    /// </summary>
    public static IEncryptionService Instance { get; } = new EncryptionService(new SzcLogger<EncryptionService>());

    private readonly ILogger<EncryptionService> _logger;
    private readonly IEncryptionAlgorithm[] _defaultDecryptionOrder;
    // default encryption algorithm
    private readonly IEncryptionAlgorithm _aes = new AesWithEmbeddedMacSaltNonce();
    private readonly IEncryptionAlgorithm _aesNoUtf = new AesWithEmbeddedMacSaltNonceNoUtf();
    private readonly IEncryptionAlgorithm _legacyAes = new AesSymmetricWithHardcodedSalt(false);
    private readonly IEncryptionAlgorithm _legacyAesNoUtf = new AesSymmetricWithHardcodedSaltNoUtf(false);
    private readonly IEncryptionAlgorithm _legacyAesWithDecryptDecompression = new AesSymmetricWithHardcodedSalt(true);

    public EncryptionService(ILogger<EncryptionService> logger)
    {
        _logger = logger;
        // The tagged GCM formats are tried first and the legacy ones last; the decompressing
        // legacy variant is left out here and is reached only for '~' values.
        _defaultDecryptionOrder =
        [
            _aes,
            _aesNoUtf,
            _legacyAes,
            _legacyAesNoUtf
        ];
    }

    public byte[] Encrypt(string data, string encryptionKey)
    {
        return DoEncrypt(_aes, data, encryptionKey);
    }

    public string EncryptToBase64(string data, string encryptionKey)
    {
        return Encrypt(data, encryptionKey).ToBase64();
    }

    public string Decrypt(byte[] encryptedData, string encryptionKey)
    {
        return DoDecrypt(_defaultDecryptionOrder, encryptedData, encryptionKey);
    }

    public string DecryptFromBase64(string encryptedBase64String, string encryptionKey)
    {
        if (IsCompressedEncryptedValue(encryptedBase64String, out string rawBase64String))
        {
            // Example: "~QUJD" becomes "QUJD" and is tried only with the decompressing legacy
            // algorithm, with no fallback to the default order.
            return DoDecrypt([_legacyAesWithDecryptDecompression], rawBase64String.FromBase64(), encryptionKey);
        }

        return Decrypt(encryptedBase64String.FromBase64(), encryptionKey);
    }

    private byte[] DoEncrypt(IEncryptionAlgorithm alg, string data, string encryptionKey)
    {
        using var encryptionScope = MeldaRix.StorageCenter.Common.Extensions.LoggerExtensions.BeginScope(_logger, nameof(DoEncrypt));
        // Null or empty plaintext is rejected before any algorithm runs.
        if (string.IsNullOrEmpty(data))
        {
            throw new ArgumentException(nameof(data));
        }
        if (string.IsNullOrEmpty(encryptionKey))
        {
            throw new ArgumentException(nameof(encryptionKey));
        }

        try
        {
            return alg.Encrypt(data, encryptionKey);
        }
        catch (Exception exc)
        {
            // Any algorithm failure is wrapped, so callers only ever see EncryptionException.
            throw new EncryptionException("Encryption failed", exc);
        }
    }

    private string DoDecrypt(IEnumerable<IEncryptionAlgorithm> algorithms, byte[] encryptedData, string encryptionKey)
    {
        using var encryptionScope = MeldaRix.StorageCenter.Common.Extensions.LoggerExtensions.BeginScope(_logger, nameof(DoDecrypt));
        if (encryptedData == null || encryptedData.Length == 0)
        {
            throw new ArgumentException(nameof(encryptedData));
        }
        if (string.IsNullOrEmpty(encryptionKey))
        {
            throw new ArgumentException(nameof(encryptionKey));
        }

        // The first algorithm that returns without throwing wins, even if a later one would
        // produce different text.
        foreach (IEncryptionAlgorithm algorithm in algorithms)
        {
            try
            {
                return algorithm.Decrypt(encryptedData, encryptionKey);
            }
            catch (Exception exc)
            {
                _logger.LogDebug(exc, $"Decryption using {algorithm.GetType().Name} failed");
            }
        }

        throw new EncryptionException("Decryption failed using all algorithms");
    }

    private static bool IsCompressedEncryptedValue(string? input, out string rawBase64String)
    {
        // A lone "~" (length 1) does not count as prefixed and goes on to normal Base64 decoding;
        // null also gives false, with rawBase64String null.
        bool hasCompressPrefix = input?.Length > 1 && input[0] == '~';
        rawBase64String = hasCompressPrefix ? input.AsSpan(1).ToString() : input;

        return hasCompressPrefix;
    }
}
