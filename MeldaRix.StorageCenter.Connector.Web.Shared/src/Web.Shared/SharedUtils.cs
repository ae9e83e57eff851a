using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
#if !NETFRAMEWORK
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
#endif

namespace MeldaRix.StorageCenter.Web.Shared
{
    public static class SharedUtils
    {
        /// <summary>
        /// The parameters that a client appends to the upload URLs it was handed.
        /// </summary>
        public static readonly string[] AllowedClientQueryStringParameters = { "byteOffset", "index", "hash", "filehash", "filesize", "finish", "fmt" };

        /// <summary>
        /// Every parameter of the query string, and apart those of them that are allowed from the client.
        /// </summary>
        public static void ParseQueryString(string query, string[] allowed, out NameValueCollection queryString, out NameValueCollection clientParameters)
        {
            queryString = HttpUtility.ParseQueryString(query ?? "");
            clientParameters = new NameValueCollection();
            foreach (string key in queryString)
            {
                if (key != null && allowed.Contains(key, StringComparer.OrdinalIgnoreCase))
                {
                    clientParameters.Set(key, queryString[key]);
                }
            }
        }

        /// <summary>
        /// The first address of X-Forwarded-For when a proxy set it, else the peer's address; null
        /// outside a request.
        /// </summary>
        public static string GetClientIpAddress()
        {
#if NETFRAMEWORK
            var context = HttpContext.Current;
            if (context == null)
            {
                return null;
            }
            string forwarded = context.Request.Headers["X-Forwarded-For"];
            if (!string.IsNullOrEmpty(forwarded))
            {
                return forwarded.Split(',')[0].Trim();
            }
            return context.Request.UserHostAddress;
#else
            var context = HttpContextWrapper.Accessor != null ? HttpContextWrapper.Accessor.HttpContext : null;
            if (context == null)
            {
                return null;
            }
            string forwarded = context.Request.Headers["X-Forwarded-For"].FirstOrDefault();
            if (!string.IsNullOrEmpty(forwarded))
            {
                return forwarded.Split(',')[0].Trim();
            }
            return context.Connection.RemoteIpAddress != null ? context.Connection.RemoteIpAddress.ToString() : null;
#endif
        }
    }
}
