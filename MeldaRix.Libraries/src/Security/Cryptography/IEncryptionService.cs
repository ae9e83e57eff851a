/*
 * Contracts for text encryption. IEncryptionService adds Base64 forms to the byte-array Encrypt
 * and Decrypt pair that IEncryptionAlgorithm also has, and EncryptionException is the library
 * exception for this area, with or without an inner exception.
 */
namespace MeldaRix.Libraries.Security.Cryptography;

/// <summary>
/// Encrypts text under a passphrase; decryption tries every algorithm the product has used.
/// </summary>
public interface IEncryptionService
{
    byte[] Encrypt(string data, string encryptionKey);

    string EncryptToBase64(string data, string encryptionKey);

    string Decrypt(byte[] encryptedData, string encryptionKey);

    string DecryptFromBase64(string encryptedBase64String, string encryptionKey);
}

public interface IEncryptionAlgorithm
{
    byte[] Encrypt(string data, string encryptionKey);

    string Decrypt(byte[] encryptedData, string encryptionKey);
}

public class EncryptionException : MeldaRix.Libraries.Exceptions.LibraryException
{
    public EncryptionException(string message) : base(message)
    {
    }

    public EncryptionException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
