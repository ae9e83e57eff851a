using System.Linq;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.Web.Shared
{
    public static class SharedUtils
    {
        /// <summary>
        /// The first address of X-Forwarded-For when a proxy set it, else the peer's address; null
        /// outside a request.
        /// </summary>
        public static string GetClientIpAddress()
        {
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
        }
    }
}
