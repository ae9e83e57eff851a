// Stand-in for the connector's Windows sign-in and impersonation, which this host (Mono on
// Linux) does not have: requests run as the service account, whose impersonation context
// Mono gives as a no-op.
using System.Security.Principal;
using System.Web;

namespace SharePointConnector.Util
{
    public static class Auth
    {
        /// <summary>Sets the request's user for the calls that follow: here, the service account.</summary>
        public static void SetCurrentPrincipalFromSessionCookie()
        {
            HttpContext.Current.User = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        }

        /// <summary>Impersonates the request's user; null when there is none.</summary>
        public static WindowsImpersonationContext Impersonate()
        {
            var identity = HttpContext.Current.User == null ? null : HttpContext.Current.User.Identity as WindowsIdentity;
            return identity == null ? null : identity.Impersonate();
        }

        public static void UnImpersonate(WindowsImpersonationContext context)
        {
            if (context != null)
                context.Undo();
        }
    }
}
