using System.Security.Cryptography;
using System.Text;

namespace StorageCenter.Libraries.Encryption
{
    public static class Wrapper
    {
        public static Md5Object CreateMD5Object()
        {
            return new Md5Object();
        }
    }

    public class Md5Object
    {
        /// <summary>The MD5 of the data.</summary>
        public byte[] GetBytes(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        /// <summary>The MD5 of the text's UTF-8 bytes, as lower-case hex.</summary>
        public string GetMd5Sum(string text)
        {
            return EncryptionLibrary.Utils.BytesToHex(GetBytes(Encoding.UTF8.GetBytes(text)));
        }
    }
}

namespace StorageCenter.EncryptionLibrary
{
    public static class Utils
    {
        /// <summary>Lower-case hex, as clients send their hashes.</summary>
        public static string BytesToHex(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString();
        }
    }
}
