// Stand-in for the connector's sign-in (the session cookie of a Windows sign-in) and impersonation,
// which this host (Mono on Linux) does not have: a caller signs in with HTTP Basic as an account of
// the setting SignInUsers ("name:password;..."), the name being the user's email address, and the
// work runs as the service account, whose impersonation context Mono gives as a no-op.
using System;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace SharePointConnector.Util
{
    public static class Auth
    {
        /// <summary>Sets the request's user for the calls that follow; an unknown caller is anonymous.</summary>
        public static void SetCurrentPrincipalFromSessionCookie()
        {
            var context = HttpContext.Current;
            var header = context.Request.Headers["Authorization"] ?? "";
            var name = "";
            if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string credentials;
                try
                {
                    credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                }
                catch (FormatException)
                {
                    credentials = "";
                }
                foreach (var account in (OnPremise.ReadFromConfigFile("SignInUsers") ?? "").Split(';'))
                    if (account.Length > 0 && account == credentials)
                        name = credentials.Substring(0, credentials.IndexOf(':'));
            }
            context.User = new GenericPrincipal(new GenericIdentity(name, name == "" ? "" : "Basic"), new string[0]);
        }

        /// <summary>Impersonates the request's user (here: the service account); null when there is none.</summary>
        public static WindowsImpersonationContext Impersonate()
        {
            var user = HttpContext.Current.User;
            return user == null || !user.Identity.IsAuthenticated ? null : WindowsIdentity.GetCurrent().Impersonate();
        }

        public static void UnImpersonate(WindowsImpersonationContext context)
        {
            if (context != null)
                context.Undo();
        }
    }
}
