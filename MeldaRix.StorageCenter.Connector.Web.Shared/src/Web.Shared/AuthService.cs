using System;
using System.Security.Principal;

namespace MeldaRix.StorageCenter.Web.Shared.Authentication
{
    public interface IAuthService
    {
        void RunImpersonated(Action action, WindowsIdentity identity = null);
        T RunImpersonated<T>(Func<T> func, WindowsIdentity identity = null);
    }

    /// <summary>
    /// Runs work as the signed-in Windows user (or the given identity), so the share's own
    /// permissions decide. Where the request user has no Windows identity (no Windows sign-in, as
    /// on hosts without Windows) the work runs as the service account. Exceptions pass unchanged.
    /// </summary>
    public class AuthService : IAuthService
    {
        private readonly HttpContextUtils.IHttpContextWrapper _httpContext = new HttpContextUtils.HttpContextWrapper();

        public void RunImpersonated(Action action, WindowsIdentity identity = null)
        {
            RunImpersonated<object>(() => { action(); return null; }, identity);
        }

        public T RunImpersonated<T>(Func<T> func, WindowsIdentity identity = null)
        {
            WindowsIdentity user = identity ?? CurrentWindowsUser();
            if (user == null)
            {
                return func();
            }
            return WindowsIdentity.RunImpersonated(user.AccessToken, func);
        }

        private WindowsIdentity CurrentWindowsUser()
        {
            if (HttpContextUtils.HttpContextWrapper.Accessor == null || HttpContextUtils.HttpContextWrapper.Accessor.HttpContext == null)
            {
                return null;
            }
            return _httpContext.User.Identity as WindowsIdentity;
        }
    }
}
