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
    /// The DOMAIN\user that the work runs as. Without Windows the work runs as the service
    /// account, so the name is the signed-in request user's.
    /// </summary>
    public string GetCurrentUserName()
    {
        return OperatingSystem.IsWindows()
            ? _authService.RunImpersonated(() => WindowsIdentity.GetCurrent().Name)
            : _httpContext.User.Identity?.Name;
    }
}
