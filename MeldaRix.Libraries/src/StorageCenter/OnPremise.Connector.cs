using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.Libraries.StorageCenter;

/// <summary>
/// What the connectors need of the installed zone: its secret, its cloud and the directory.
/// </summary>
public static partial class OnPremise
{
    /// <summary>
    /// The zone secret, kept protected in the zone's settings.
    /// </summary>
    public static string GetZoneSecret() => PlatformEncryption.UnprotectBase64(V6Config.Get<StorageCenterOptions>().TempData2!);

    /// <summary>
    /// A zone with a cloud address answers to a control plane.
    /// </summary>
    public static bool HasControlPlane() => V6Config.Get<StorageCenterOptions>().MeldaRixUrl.HasValue();

    /// <summary>
    /// Stand-in for the directory (Active Directory) look-up of a signed-in user's email address:
    /// without a domain here, users sign in with their email address as the account name, so an
    /// account name that is an email address is the answer and any other has none.
    /// </summary>
    public static bool GetEmailIdFromADContext(ref string email, string windowsName)
    {
        if (windowsName.HasValue() && windowsName.Contains('@') && !windowsName.Contains('\\'))
        {
            email = windowsName;
            return true;
        }

        return false;
    }
}
