using System;
using System.Text;
using Newtonsoft.Json;

namespace MeldaRix.Api.Models
{
    /// <summary>
    /// Where a connector item hangs in the cloud's tree: the cloud path of ids above it, its id,
    /// and the symbolic link (id and url of its parent) through which the user reached it.
    /// </summary>
    public class RemoteReference
    {
        public string ItemIdPath { get; set; }
        public string ChildItemId { get; set; }
        public string SymbolicLinkId { get; set; }
        public Uri SymbolicLinkParent { get; set; }

        /// <summary>
        /// The reference as URL-safe base64 of its JSON; urlEncode also escapes it for a query
        /// string.
        /// </summary>
        public string Encode(bool urlEncode)
        {
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return urlEncode ? Uri.EscapeDataString(encoded) : encoded;
        }

        public static RemoteReference Decode(string encoded)
        {
            if (string.IsNullOrEmpty(encoded))
            {
                return null;
            }
            string base64 = Uri.UnescapeDataString(encoded).Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            return JsonConvert.DeserializeObject<RemoteReference>(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
        }

        /// <summary>
        /// The iOS client sends the cloud path of ids down to the connector root
        /// ("/symlinkId/.../childId") rather than an encoded reference. Its first id is the
        /// symbolic link, its last the root itself; the link's parent comes from the known roots.
        /// </summary>
        public static RemoteReference DecodeiOS(Uri requestUri, string iosPath)
        {
            string[] ids = Uri.UnescapeDataString(iosPath ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (ids.Length == 0)
            {
                return null;
            }
            return new RemoteReference
            {
                SymbolicLinkId = ids[0],
                ChildItemId = ids[ids.Length - 1],
                ItemIdPath = "/" + string.Join("/", ids, 0, ids.Length - 1)
            };
        }
    }
}
