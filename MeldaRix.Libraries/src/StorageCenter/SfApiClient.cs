using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Security;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.Libraries.StorageCenter;

/// <summary>
/// Cloud API clients that act for the zone.
/// </summary>
public static class SfApiClient
{
    /// <summary>
    /// A client of the v3 API at the given host (the zone's configured cloud address when none is
    /// given), signed in as the zone's system user <c>&lt;zoneId&gt;*&lt;zoneUser&gt;</c> with the
    /// zone secret, and acting as the user <paramref name="userId"/> when one is given.
    /// </summary>
    public static IInternalMeldaRixClient GetMeldaRixClient(string? userId, string zoneUser, string? meldaRixHost)
    {
        var options = V6Config.Get<StorageCenterOptions>();
        var configuration = Configuration.Default();
        if (OnPremise.IsProxyConfigured())
        {
            configuration.ProxyConfiguration = OnPremise.GetProxyObject();
        }

        var zoneSecret = PlatformEncryption.UnprotectBase64(options.TempData2!);
        return new InternalMeldaRixClient(new MeldaRixAuthService().GetMeldaRixV3ApiBaseUrl(meldaRixHost), configuration)
        {
            CustomAuthentication = new ZoneAuthentication($"{options.ZoneId}*{zoneUser}", zoneSecret) { UserId = userId }
        };
    }
}
