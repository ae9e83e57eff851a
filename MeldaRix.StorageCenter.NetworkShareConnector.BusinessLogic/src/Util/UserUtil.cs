using System.Security.Principal;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

public class UserUtil : IUserUtil
{
    private readonly IAuthService _authService;
    private readonly IHttpContextWrapper _httpContext;

    public UserUtil(IAuthService authService, IHttpContextWrapper httpContext)
    {
        _authService = authService;
        _httpContext = httpContext;
    }

    /// <summary>
    /// The DOMAIN\user that the work runs as. Without a Windows sign-in the work runs as the
    /// service account, so the name is the signed-in request user's.
    /// </summary>
    public string GetCurrentUserName()
    {
        var identity = _httpContext.User.Identity;
        return identity is WindowsIdentity
            ? _authService.RunImpersonated(() => WindowsIdentity.GetCurrent().Name)
            : identity?.Name;
    }
}
