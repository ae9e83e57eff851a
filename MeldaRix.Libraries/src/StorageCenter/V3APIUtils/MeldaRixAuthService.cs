using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter.V3APIUtils;

public interface IMeldaRixAuthService
{
    string GetV3MappingUrl(string domainUrl);

    string GetMeldaRixV3ApiBaseUrl(string? mappedHost);
}

/// <summary>
/// Finds the cloud API (v3) address of an account.
/// </summary>
public class MeldaRixAuthService : IMeldaRixAuthService
{
    /// <summary>
    /// The address that serves the v3 API for the account's domain: the domain's own address,
    /// without a trailing slash.
    /// </summary>
    public string GetV3MappingUrl(string domainUrl) => domainUrl.TrimEnd('/');

    /// <summary>
    /// The v3 API base of the given host, or of the zone's configured cloud address when no host
    /// is given.
    /// </summary>
    public string GetMeldaRixV3ApiBaseUrl(string? mappedHost)
    {
        var baseUrl = string.IsNullOrEmpty(mappedHost)
            ? new Uri(V6Config.Get<StorageCenterOptions>().MeldaRixUrl!).GetLeftPart(UriPartial.Authority)
            : mappedHost.Contains("://") ? mappedHost : $"https://{mappedHost}";
        return GetV3MappingUrl(baseUrl) + "/sf/v3";
    }
}
