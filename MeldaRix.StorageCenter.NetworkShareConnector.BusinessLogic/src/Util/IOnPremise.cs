/*
 * Access to the encryption key, AES encryption and decryption of keys, and id encoding from
 * base64.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

public interface IOnPremise
{
    string GetEncryptionKey();
    string DecryptKeyAES(string encryptedKey, string passPhrase);
    string EncodeId(string base64);
    string EncryptKeyAES(string key, string encryptionKey);
}
