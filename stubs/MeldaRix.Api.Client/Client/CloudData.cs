// Stand-in for the maker's cloud service: the client stand-in answers every call from the JSON data
// file named by the environment variable MELDARIX_CLOUD, and writes back what the code sends
// (tokens, published events, favorites). The format is in the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldaRix.Api.Client
{
    internal class CloudData
    {
        public const string Variable = "MELDARIX_CLOUD";

        public List<Account> Accounts { get; set; } = new List<Account>();
        public List<CloudZone> Zones { get; set; } = new List<CloudZone>();
        public List<CloudUser> Users { get; set; } = new List<CloudUser>();
        public List<CloudItem> Items { get; set; } = new List<CloudItem>();
        public List<JObject> Events { get; set; } = new List<JObject>();
        public List<JObject> Favorites { get; set; } = new List<JObject>();
        public Dictionary<string, string> Tokens { get; set; } = new Dictionary<string, string>();

        [JsonExtensionData]
        public IDictionary<string, JToken> Other { get; set; } = new Dictionary<string, JToken>();

        private static readonly object Gate = new object();

        public static T Read<T>(Func<CloudData, T> answer)
        {
            lock (Gate)
            {
                return answer(Load());
            }
        }

        public static T Update<T>(Func<CloudData, T> answer)
        {
            lock (Gate)
            {
                var data = Load();
                var result = answer(data);
                var path = FilePath();
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                System.IO.File.WriteAllText(temp, JsonConvert.SerializeObject(data, Formatting.Indented, Settings));
                System.IO.File.Replace(temp, path, null);
                return result;
            }
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc
        };

        private static string FilePath()
        {
            var path = Environment.GetEnvironmentVariable(Variable);
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                throw new HttpRequestException("The cloud service cannot be reached: " + Variable + " names no data file.");
            }
            return path;
        }

        private static CloudData Load()
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return JsonConvert.DeserializeObject<CloudData>(System.IO.File.ReadAllText(FilePath()), Settings) ?? new CloudData();
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Works out who calls: the account from the first label of the client's host, then the
        /// zone (zone authentication, secret checked) or the user (OAuth token).
        /// </summary>
        public Caller Authorize(IMeldaRixClient client)
        {
            var host = client.BaseUri.Host;
            var subdomain = host.Split('.')[0];
            var account = Accounts.FirstOrDefault(a => string.Equals(a.Subdomain, subdomain, StringComparison.OrdinalIgnoreCase));
            if (account == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "No account is served at " + host);
            }

            var caller = new Caller { Account = account, ControlPlane = host.Substring(host.IndexOf('.') + 1) };
            var zoneAuth = client.CustomAuthentication as ZoneAuthentication;
            string userId;
            if (zoneAuth != null)
            {
                var zoneId = (zoneAuth.ZoneUser ?? "").Split('*')[0];
                caller.Zone = Zones.FirstOrDefault(z => z.Id == zoneId);
                if (caller.Zone == null || caller.Zone.Secret != zoneAuth.Secret)
                {
                    throw new ODataException(HttpStatusCode.Unauthorized, "Zone authentication failed for " + zoneAuth.ZoneUser);
                }
                if (caller.Zone.AccountId != account.Id && !caller.Zone.Tenants.Contains(account.Id))
                {
                    throw new ODataException(HttpStatusCode.Forbidden, "The zone does not serve account " + account.Id);
                }
                userId = zoneAuth.UserId;
            }
            else if (client.AccessToken == null || !Tokens.TryGetValue(client.AccessToken, out userId))
            {
                throw new ODataException(HttpStatusCode.Unauthorized, "The request carries no valid credentials");
            }

            if (!string.IsNullOrEmpty(userId))
            {
                caller.User = Users.FirstOrDefault(u => u.Id == userId && u.AccountId == account.Id);
                if (caller.User == null)
                {
                    throw new ODataException(HttpStatusCode.Unauthorized, "Unknown user " + userId);
                }
            }
            return caller;
        }

        public static string IdFromUri(Uri uri)
        {
            var text = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
            var open = text.LastIndexOf('(');
            return open < 0 ? null : text.Substring(open + 1).TrimEnd(')').Trim('\'');
        }

        public static Uri EntityUri(IMeldaRixClient client, string entity, string id)
        {
            return new Uri(client.BaseUri.AbsoluteUri.TrimEnd('/') + "/" + entity + "(" + id + ")");
        }

        /// <summary>A sent object as it is stored, without its empty members.</summary>
        public static JObject ToStored(object value)
        {
            return JObject.FromObject(value, JsonSerializer.Create(Settings));
        }

        /// <summary>Copies a stored object, so an answer never hands out the stored one.</summary>
        public static T Copy<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, Settings), Settings);
        }

        /// <summary>
        /// Encrypts a value of the zone's file metadata for the zone query decrypters: the key is
        /// SHA-256 of the zone secret; RC4 gives base64 of the stream, AES-256-CBC base64 of IV
        /// followed by the cipher text.
        /// </summary>
        public static string EncryptForZone(string value, string secret, bool aes)
        {
            byte[] key;
            using (var sha = SHA256.Create())
            {
                key = sha.ComputeHash(Encoding.UTF8.GetBytes(secret));
            }
            var plain = Encoding.UTF8.GetBytes(value);
            if (!aes)
            {
                return Convert.ToBase64String(Rc4(key, plain));
            }
            using (var cipher = Aes.Create())
            {
                cipher.Key = key;
                cipher.GenerateIV();
                using (var encryptor = cipher.CreateEncryptor())
                {
                    var body = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    return Convert.ToBase64String(cipher.IV.Concat(body).ToArray());
                }
            }
        }

        private static byte[] Rc4(byte[] key, byte[] data)
        {
            var s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            for (int i = 0, j = 0; i < 256; i++)
            {
                j = (j + s[i] + key[i % key.Length]) & 255;
                var t = s[i]; s[i] = s[j]; s[j] = t;
            }
            var output = new byte[data.Length];
            for (int n = 0, i = 0, j = 0; n < data.Length; n++)
            {
                i = (i + 1) & 255;
                j = (j + s[i]) & 255;
                var t = s[i]; s[i] = s[j]; s[j] = t;
                output[n] = (byte)(data[n] ^ s[(s[i] + s[j]) & 255]);
            }
            return output;
        }
    }

    internal class Caller
    {
        public Account Account;
        public string ControlPlane;
        public CloudZone Zone;
        public CloudUser User;
    }

    internal class CloudZone
    {
        public string Id { get; set; }
        public string Secret { get; set; }
        public string AccountId { get; set; }
        public List<string> Tenants { get; set; } = new List<string>();
        public bool IsSecure { get; set; }
    }

    internal class CloudUser
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string AccountId { get; set; }
        public List<string> Roles { get; set; }
    }

    internal class CloudItem
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
        public string ParentId { get; set; }
        public string AccountId { get; set; }
        public string ZoneId { get; set; }
        public string FilePath { get; set; }
        public long? FileSizeBytes { get; set; }
        public DateTime? CreationDate { get; set; }
        public string CreatorId { get; set; }
        public string DlpStatus { get; set; }
    }
}
