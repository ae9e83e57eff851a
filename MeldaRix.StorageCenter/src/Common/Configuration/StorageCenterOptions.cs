/*
 * Holds the storage zone controller's settings in one ComponentOptionsBase, with nested groups for
 * proxy, download limits, health checks and shared encryption. Every Set method stores its
 * argument and succeeds, except SetStorageProvider, which parses a name and fails on an unknown
 * one. GetTrustedTLDsList turns the TrustedTLDs text into separate entries. The four dictionaries
 * hold name-to-value text.
 */
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration;

/// <summary>
/// The storage zone controller's own settings.
/// </summary>
public class StorageCenterOptions : ComponentOptionsBase
{
    public bool IsEnabled { get; set; }
    public string? StorageCenterId { get; set; }
    public string? StorageCenterUrl { get; set; }
    public string? ZoneId { get; set; }
    public bool IsMultiTenant { get; set; }
    public bool IsPrivateZone { get; set; }
    /// <summary>
    /// Nullable: null when never set, which differs from false.
    /// </summary>
    public bool? IsPrimaryConfigServer { get; set; }
    public string? ConfigServiceUrl { get; set; }
    public string? PrimaryConfigServiceUrl { get; set; }
    /// <summary>
    /// A Uri?, while the other service URLs are strings, so SetQueueServiceUrl takes a Uri.
    /// </summary>
    public Uri? QueueServiceUrl { get; set; }
    public string? MeldaRixUrl { get; set; }
    public string? MeldaRixDefaultUrl { get; set; }
    /// <summary>
    /// Only SetStorageProvider checks this value; the property setter accepts any
    /// StorageProviderType value.
    /// </summary>
    public StorageProviderType StorageProvider { get; set; }
    public string? StorageLocation { get; set; }
    public string? StorageUserName { get; set; }

    /// <summary>Protected storage password.</summary>
    public string? StorageTempData { get; set; }

    /// <summary>Protected passphrase.</summary>
    public string? TempData1 { get; set; }

    /// <summary>Protected zone secret.</summary>
    public string? TempData2 { get; set; }

    public bool UseAESEncryptionByDefault { get; set; }
    public bool IsHighConcurrencyEnabled { get; set; }
    public bool DisableThumbnailRendering { get; set; }
    public string? PathSelection { get; set; }
    public string? PathSelectionParams { get; set; }
    public bool IsFIPSOnlyModeEnabled { get; set; }
    /// <summary>
    /// Raw text; GetTrustedTLDsList splits it into entries.
    /// </summary>
    public string? TrustedTLDs { get; set; }

    /// <summary>Comma-separated host names trusted as Office Online discovery hosts.</summary>
    public string? TrustedDiscoveryHosts { get; set; }

    /// <summary>
    /// DomainControllers is raw text with no format check here.
    /// </summary>
    public string? DomainControllers { get; set; }
    public bool ValidateRequests { get; set; }
    public bool NSValidateRequests { get; set; }
    public bool QueueSDKRestricted { get; set; }
    public string? OriginClientIpRequestHeaderName { get; set; }
    public string? ClientHostIpRequestHeaderName { get; set; }
    public string? DownloadBlockedLogAPI { get; set; }
    /// <summary>
    /// TimeSpan; TimeSpan.Zero when never set.
    /// </summary>
    public TimeSpan UrlTimeout { get; set; }
    public string? BannedDownloads { get; set; }
    public string? ObmUploadCopyDir { get; set; }
    public bool DeferredDisabled { get; set; }
    public string? DebugUploadNotificationDir { get; set; }
    public string? DownloadBlockedIPs { get; set; }
    public bool UpdateCachedFileTimestamp { get; set; }
    public bool DisableEncryptUploadStreaming { get; set; }
    public bool DisableFlashUploadImprovements { get; set; }
    public bool AllowHttpDownloads { get; set; }
    public bool EnableEncryptUploadStreamingHashCheck { get; set; }
    public int MaxDownloadThreads { get; set; }
    public bool DisableUploadResume { get; set; }
    public bool DisableZeroLengthUploadAcknowledgment { get; set; }
    public TimeSpan DownloadTokenExpirationTime { get; set; }
    public string? OverridableUploadEncParams { get; set; }
    /// <summary>
    /// Nested groups are created at construction, so reading them never gives null unless null is
    /// assigned.
    /// </summary>
    public ProxyOptions Proxy { get; set; } = new();
    public DownloadLimitsOptions DownloadLimits { get; set; } = new();
    public HealthCheckOptions HealthCheck { get; set; } = new();
    public SharedEncryptionOptions SharedEncryption { get; set; } = new();

    /// <summary>Connector registrations carried over from the previous version: the values of its registry key, by name.</summary>
    public Dictionary<string, string>? StorageCenterInfo { get; set; }
    /// <summary>
    /// Nullable dictionaries: null and an empty dictionary are different states.
    /// </summary>
    public Dictionary<string, string>? SharePointInfo { get; set; }
    public Dictionary<string, string>? QueueServerInfo { get; set; }
    public Dictionary<string, string>? CIFSInfo { get; set; }

    /// <summary>
    /// Splits on commas, semicolons and spaces, trims each piece and drops empty ones. For example,
    /// "com; net,,org " gives com, net and org, and null or "" gives no entries. A new array is
    /// built on every call.
    /// </summary>
    public IEnumerable<string> GetTrustedTLDsList()
        => (TrustedTLDs ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// These setters store the value unchanged and always succeed, so an empty URL or id is stored
    /// as it is.
    /// </summary>
    public CallResult SetIsEnabled(bool value) { IsEnabled = value; return CallResult.Success(); }
    public CallResult SetStorageCenterId(string? value) { StorageCenterId = value; return CallResult.Success(); }
    public CallResult SetStorageCenterUrl(string? value) { StorageCenterUrl = value; return CallResult.Success(); }
    public CallResult SetZoneId(string? value) { ZoneId = value; return CallResult.Success(); }
    public CallResult SetIsMultitenant(bool value) { IsMultiTenant = value; return CallResult.Success(); }
    /// <summary>
    /// Takes a plain bool, so this setter never writes null into the nullable property.
    /// </summary>
    public CallResult SetIsPrimaryConfigServer(bool value) { IsPrimaryConfigServer = value; return CallResult.Success(); }
    public CallResult SetConfigServiceUrl(string? value) { ConfigServiceUrl = value; return CallResult.Success(); }
    public CallResult SetPrimaryConfigServiceUrl(string? value) { PrimaryConfigServiceUrl = value; return CallResult.Success(); }
    public CallResult SetQueueServiceUrl(Uri? value) { QueueServiceUrl = value; return CallResult.Success(); }
    public CallResult SetMeldaRixUrl(string? value) { MeldaRixUrl = value; return CallResult.Success(); }
    public CallResult SetStorageLocation(string? value) { StorageLocation = value; return CallResult.Success(); }
    public CallResult SetStorageUserName(string? value) { StorageUserName = value; return CallResult.Success(); }
    public CallResult SetStorageTempData(string? value) { StorageTempData = value; return CallResult.Success(); }
    public CallResult SetTempData1(string? value) { TempData1 = value; return CallResult.Success(); }
    public CallResult SetTempData2(string? value) { TempData2 = value; return CallResult.Success(); }

    /// <summary>
    /// Takes the provider by name, in any letter case; an unknown name fails.
    /// </summary>
    public CallResult SetStorageProvider(string? value)
    {
        // TryParse ignores letter case and also accepts numeric text, so IsDefined rejects numbers
        // with no named member: "7" fails unless some member has the value 7. A null or empty
        // value fails at TryParse, and the message then shows empty quotes.
        if (!Enum.TryParse<StorageProviderType>(value, true, out var provider) || !Enum.IsDefined(provider))
            return CallResult.Fail($"Unknown storage provider '{value}'.");
        // Reached only with a named member; a failed call leaves the earlier provider in place.
        StorageProvider = provider;
        return CallResult.Success();
    }
}

public class ProxyOptions
{
    public bool IsEnabled { get; set; }
    public string? Address { get; set; }
    /// <summary>
    /// Unchecked int: 0 or a value above 65535 is stored as given.
    /// </summary>
    public int Port { get; set; }
    public HttpProxyAuthType AuthType { get; set; }
    public string? UserName { get; set; }
    public string? Domain { get; set; }

    /// <summary>Protected proxy password.</summary>
    public string? Password { get; set; }

    public bool BypassOnLocal { get; set; }
    /// <summary>
    /// Raw text with no format check.
    /// </summary>
    public string? BypassList { get; set; }

    public CallResult SetIsEnabled(bool value) { IsEnabled = value; return CallResult.Success(); }
    /// <summary>
    /// Only IsEnabled and Password have Set methods in this group.
    /// </summary>
    public CallResult SetPassword(string? value) { Password = value; return CallResult.Success(); }
}

public class DownloadLimitsOptions
{
    public bool IsEnabled { get; set; }
    /// <summary>
    /// Unchecked int; zero or negative values are stored as given.
    /// </summary>
    public int MaxDownloadAttemptsPerToken { get; set; }
}

public class HealthCheckOptions
{
    public string? UserDataPath { get; set; }
    public string? HostName { get; set; }
    public string? HeartbeatSpace { get; set; }
    /// <summary>
    /// Thresholds are plain ints, with no check that a warning level is below its dropout or
    /// offline level.
    /// </summary>
    public int LongPrepTaskWarning { get; set; }
    public int LongPrepTaskOffline { get; set; }
    public int LongPrepTaskCountDropout { get; set; }
    public int BusyPrepTaskCountWarning { get; set; }
    public int BusyPrepTaskCountDropout { get; set; }
    public int S3DeferredQueueOffline { get; set; }
    public bool DisableAutoOffline { get; set; }
    public bool DisableHealthCheckOnHeartbeat { get; set; }
}

public class SharedEncryptionOptions
{
    public bool ProtectedConfig { get; set; }
    /// <summary>
    /// Plain text here; ProtectedConfig is a separate flag, and nothing in this class ties the two
    /// together.
    /// </summary>
    public string? SecretKey { get; set; }
}
