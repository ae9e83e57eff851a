/*
 * Exposes OnPremise's key and ID helpers and the shared EncryptionService string encryption
 * through the IOnPremise instance interface. Every member only forwards its arguments.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    using MeldaRix.Libraries.Security.Cryptography;

    public class OnPremiseWrapper : IOnPremise
    {
        public string GetEncryptionKey()
        {
            return OnPremise.GetEncryptionKey();
        }

        /// <summary>
        /// Decrypts a base64 string with the given passphrase via the EncryptionService singleton.
        /// EncryptKeyAES below produces that base64 form.
        /// </summary>
        public string DecryptKeyAES(string encryptedKey, string passPhrase)
        {
            return EncryptionService.Instance.DecryptFromBase64(encryptedKey, passPhrase);
        }

        public string EncodeId(string base64)
        {
            return OnPremise.EncodeId(base64);
        }

        public string EncryptKeyAES(string key, string encryptionKey)
        {
            return EncryptionService.Instance.EncryptToBase64(key, encryptionKey);
        }
    }
}
