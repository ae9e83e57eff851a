/*
 * Settings classes for the controller's components, each ComponentOptionsBase subclass holding one
 * component's values as typed properties. Every Set method assigns its argument as given and
 * always returns CallResult.Success, so nothing here checks ranges, nulls or formats.
 * QueueSettings, IcapClientSettings and CommandLineScannerSettings are plain groups nested in the
 * scan task options, which create them eagerly. CicoServiceState and
 * FileDeleteQueueProducerTaskState hold values recorded at run time rather than configured ones.
 */
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class ConfigurationServiceOptions : ComponentOptionsBase
{
    public bool ValidateApiRequests { get; set; }
    public bool RestrictAdminPageAccess { get; set; }
    public bool RestrictApiAccess { get; set; }
    /// <summary>
    /// TimeSpan with no bound; it stays TimeSpan.Zero when never set.
    /// </summary>
    public TimeSpan RequestToPrimaryTimeout { get; set; }
    public int MaxQueueDisplaySize { get; set; }
}

public class WopiServerOptions : ComponentOptionsBase
{
    public bool IsEditingEnabled { get; set; }
    public bool IsPreviewEnabled { get; set; }
    /// <summary>
    /// Uri? so an unset server stays null rather than becoming an empty address.
    /// </summary>
    public Uri? ServerUri { get; set; }
    public Uri? OfficeOnlineServerUri { get; set; }
    public string? PreviewProvider { get; set; }
    /// <summary>
    /// Kept as one raw string; nothing in this class splits or checks it.
    /// </summary>
    public string? WhitelistedSubdomains { get; set; }
    public int LockExpiryTimeInMinutes { get; set; }
    public int OfficeOnlineRequestExpiryTimeInMinutes { get; set; }
    /// <summary>
    /// Nullable, so there are three states: null when unset, true, and false.
    /// </summary>
    public bool? CoAuthEnabled { get; set; }
    public bool? DownloadFileFromSC { get; set; }
    public int UnlockDelayInSeconds { get; set; }
    public bool EnforceDateTimeForOOS { get; set; }
    public int AccessTokenTTLInMinutes { get; set; }
    public bool SignDownloadUrls { get; set; }
    public int SignatureTTLInMinutes { get; set; }
    public int DownloadUrlTTLInMinutes { get; set; }

    /// <summary>The discovery URL approved for every controller of the zone, with its addresses (comma-separated).</summary>
    public string? ApprovedDiscoveryUrl { get; set; }
    /// <summary>
    /// The comma-joined list written by SetApprovedDiscovery.
    /// </summary>
    public string? ApprovedDiscoveryAddresses { get; set; }
    /// <summary>
    /// Written only by SetApprovedDiscoveryRevision; setting the URL and addresses leaves it
    /// unchanged.
    /// </summary>
    public string? ApprovedDiscoveryRevision { get; set; }

    /// <summary>The discovery URL approved on this controller, with its addresses (comma-separated).</summary>
    public string? LocalApprovedDiscoveryUrl { get; set; }
    public string? LocalApprovedDiscoveryAddresses { get; set; }

    /// <summary>The shared approval revision this controller took over.</summary>
    public string? SynchronizedDiscoveryApproval { get; set; }

    public CallResult SetApprovedDiscovery(string url, string[] addresses)
    {
        ApprovedDiscoveryUrl = url;
        ApprovedDiscoveryAddresses = string.Join(",", addresses);
        return CallResult.Success();
    }

    public CallResult SetApprovedDiscoveryRevision(string revision) { ApprovedDiscoveryRevision = revision; return CallResult.Success(); }

    /// <summary>
    /// Joins the addresses in the same way as SetApprovedDiscovery, but writes only the local pair
    /// and leaves the zone-wide values unchanged.
    /// </summary>
    public CallResult SetLocalApprovedDiscovery(string url, string[] addresses)
    {
        LocalApprovedDiscoveryUrl = url;
        LocalApprovedDiscoveryAddresses = string.Join(",", addresses);
        return CallResult.Success();
    }
}

public class CicoServiceOptions : ComponentOptionsBase
{
    public bool IsEnabled { get; set; }
    /// <summary>
    /// Nullable: null until a change time has been stored.
    /// </summary>
    public DateTime? ConfigurationChangeTimestamp { get; set; }

    /// <summary>Protected service account password.</summary>
    public string? TempData4 { get; set; }

    public string? ServiceAccountUserName { get; set; }
    public string? ServiceAccountDomain { get; set; }

    /// <summary>
    /// Stores exactly the value it is given, null included; this setter applies no protection or
    /// other transform.
    /// </summary>
    public CallResult SetTempData4(string? value) { TempData4 = value; return CallResult.Success(); }
}

/// <summary>
/// What the lock (check-in/check-out) service reports at run time.
/// </summary>
public class CicoServiceState : ComponentOptionsBase
{
    /// <summary>
    /// The only state kept here, null until an endpoint is set.
    /// </summary>
    public Uri? Endpoint { get; set; }
}

public class NetworkShareConnectorOptions : ComponentOptionsBase
{
    public bool IsEnabled { get; set; }
    public string? DefaultUrl { get; set; }
    public bool IsReadEnabled { get; set; }
    public bool IsWriteEnable { get; set; }

    /// <summary>Protected item id encryption key.</summary>
    public string? TempData3 { get; set; }

    /// <summary>
    /// BlackList and WhiteList are single raw strings whose format is not checked here.
    /// </summary>
    public string? BlackList { get; set; }
    public string? WhiteList { get; set; }
    public TimeSpan AuthCookieTTL { get; set; }
    public DirectLinkType DirectLinkType { get; set; }
    public bool DisableFolderWritePermissionVerification { get; set; }
    public bool EnableExplicitReadPermissionVerification { get; set; }
    public bool RenameFileOnUploadConflict { get; set; }
    public bool ShowHiddenItems { get; set; }
    public bool SupportRangeRequest { get; set; }

    /// <summary>
    /// Only TempData3 and DefaultUrl have Set methods; the other values change only through their
    /// property setters.
    /// </summary>
    public CallResult SetTempData3(string? value) { TempData3 = value; return CallResult.Success(); }
    public CallResult SetDefaultUrl(string? value) { DefaultUrl = value; return CallResult.Success(); }
}

public class SharePointConnectorOptions : ComponentOptionsBase
{
    public bool IsEnabled { get; set; }
    public string? DefaultUrl { get; set; }
    public bool IsReadEnabled { get; set; }
    public bool IsWriteEnable { get; set; }

    /// <summary>Protected connector secret.</summary>
    public string? TempData4 { get; set; }

    public string? BlackList { get; set; }
    public string? WhiteList { get; set; }

    /// <summary>
    /// As in the network share options, only TempData4 and DefaultUrl have Set methods.
    /// </summary>
    public CallResult SetTempData4(string? value) { TempData4 = value; return CallResult.Success(); }
    public CallResult SetDefaultUrl(string? value) { DefaultUrl = value; return CallResult.Success(); }
}

public class CloudStorageUploaderServiceOptions : ComponentOptionsBase
{
    /// <summary>Protected, as are the container, bucket and keys.</summary>
    public string? AzureAccountName { get; set; }
    public string? AzureContainerName { get; set; }
    public string? AzureEndpointSuffix { get; set; }
    public string? AzureSecretKey { get; set; }
    /// <summary>
    /// Plain int with no bound; zero or negative counts are stored as given.
    /// </summary>
    public int AzureNumberOfRetries { get; set; }
    public TimeSpan AzureRetryBackoffTime { get; set; }
    public string? S3AccessKey { get; set; }
    public string? S3BucketName { get; set; }
    public string? S3EndpointAddress { get; set; }
    /// <summary>
    /// Held as text rather than bool, so any string is accepted here.
    /// </summary>
    public string? S3ForcePathStyle { get; set; }
    public string? S3SecretKey { get; set; }

    /// <summary>
    /// Each setter writes one field and always succeeds; AzureEndpointSuffix and the two retry
    /// values have no Set method.
    /// </summary>
    public CallResult SetAzureAccountName(string? value) { AzureAccountName = value; return CallResult.Success(); }
    public CallResult SetAzureContainerName(string? value) { AzureContainerName = value; return CallResult.Success(); }
    public CallResult SetAzureSecretKey(string? value) { AzureSecretKey = value; return CallResult.Success(); }
    public CallResult SetS3AccessKey(string? value) { S3AccessKey = value; return CallResult.Success(); }
    public CallResult SetS3BucketName(string? value) { S3BucketName = value; return CallResult.Success(); }
    public CallResult SetS3SecretKey(string? value) { S3SecretKey = value; return CallResult.Success(); }
    public CallResult SetS3EndpointAddress(string? value) { S3EndpointAddress = value; return CallResult.Success(); }
    public CallResult SetS3ForcePathStyle(string? value) { S3ForcePathStyle = value; return CallResult.Success(); }
}

public class CloudStorageUploaderTaskOptions : ComponentOptionsBase
{
    public TimeSpan Period { get; set; }
    /// <summary>
    /// BatchSize and MaxNumberOfThreads are unchecked ints, so zero or negative values are stored
    /// as given.
    /// </summary>
    public int BatchSize { get; set; }
    public bool DeleteAfterUpload { get; set; }
    public bool LogEmptyQueueStatus { get; set; }
    public int MaxNumberOfThreads { get; set; }
}

/// <summary>
/// Not a ComponentOptionsBase; here it is used only as a nested group of the scan task options.
/// </summary>
public class QueueSettings
{
    public int MaxQueueItemsToProcess { get; set; }
    public int MaxQueueProcessingThreads { get; set; }
    public bool LockQueueItems { get; set; }
    public int MaxQueueItemRetries { get; set; }
}

public class IcapClientSettings
{
    public TimeSpan IcapResponseTimeout { get; set; }
    public bool SendIetfCompatibleUserIdentity { get; set; }
    public string? ClientIp { get; set; }
    public TimeSpan OptionsTTL { get; set; }
    /// <summary>
    /// The verb is free text with no check against HTTP methods.
    /// </summary>
    public string? ReqModHttpVerb { get; set; }
}

public class CommandLineScannerSettings
{
    public string? FileToRun { get; set; }
    public string? CommandLineParameters { get; set; }
    /// <summary>
    /// Return codes are kept as raw text; nothing here parses them into numbers.
    /// </summary>
    public string? ReturnCodesForCleanFile { get; set; }
    public string? ReturnCodesForInfectedFile { get; set; }
    public string? ReturnCodesForNotScannedFile { get; set; }
    public TimeSpan Timeout { get; set; }
}

public class AntivirusFileScanTaskOptions : ComponentOptionsBase
{
    public bool IsEnabled { get; set; }
    public TimeSpan Period { get; set; }
    public bool UseCommandLineScanner { get; set; }
    /// <summary>
    /// A long, so limits above int.MaxValue bytes, about 2 GB, fit.
    /// </summary>
    public long MaxFileSize { get; set; }
    public string? IcapRespModUrl { get; set; }
    public string? ExcludedExtensions { get; set; }
    /// <summary>
    /// Created with new() so each nested group holds default values rather than null when no values
    /// are set.
    /// </summary>
    public QueueSettings QueueSettings { get; set; } = new();
    public IcapClientSettings IcapClientSettings { get; set; } = new();
    public CommandLineScannerSettings CommandLineScannerSettings { get; set; } = new();
}

public class DlpFileScanTaskOptions : ComponentOptionsBase
{
    public bool IsEnabled { get; set; }
    public TimeSpan Period { get; set; }
    public long MaxFileSize { get; set; }
    public string? IcapReqModUrl { get; set; }
    public string? ExcludedExtensions { get; set; }
    public QueueSettings QueueSettings { get; set; } = new();
    public IcapClientSettings IcapClientSettings { get; set; } = new();
}

public class FileCopyTaskOptions : ComponentOptionsBase
{
    public TimeSpan Period { get; set; }
    public int MaxQueueProcessingThreads { get; set; }
    public int BatchSize { get; set; }
}

public class FileDeleteServiceOptions : ComponentOptionsBase
{
    /// <summary>
    /// Both values are plain TimeSpans, with no check that the start comes before the end.
    /// </summary>
    public TimeSpan OffPeakTimeOfDayStart { get; set; }
    public TimeSpan OffPeakTimeOfDayEnd { get; set; }
}

public class FileDeleteQueueProducerTaskOptions : ComponentOptionsBase
{
    public TimeSpan Period { get; set; }
    public TimeSpan RetrieveInterval { get; set; }
    public int HttpRequestTimeout { get; set; }
    public int TopLimitItemsPerRequest { get; set; }
    public int RecycleBinRetentionDays { get; set; }
    public bool PopulateQueueOnAllNodes { get; set; }

    /// <summary>
    /// HttpRequestTimeout is an int, unlike the TimeSpan values around it, and its setter performs
    /// no check.
    /// </summary>
    public CallResult SetHttpRequestTimeout(int value) { HttpRequestTimeout = value; return CallResult.Success(); }
    public CallResult SetTopLimitItemsPerRequest(int value) { TopLimitItemsPerRequest = value; return CallResult.Success(); }
    public CallResult SetRetrieveInterval(TimeSpan value) { RetrieveInterval = value; return CallResult.Success(); }
}

/// <summary>
/// Where the delete queue producer has got to.
/// </summary>
public class FileDeleteQueueProducerTaskState : ComponentOptionsBase
{
    /// <summary>
    /// Holds default(DateTime) until a date is stored.
    /// </summary>
    public DateTime StartDate { get; set; }
}

public class FileDeleteQueueProcessorTaskOptions : ComponentOptionsBase
{
    public TimeSpan Period { get; set; }
    public int BatchSize { get; set; }
    public bool DeleteEmptyFolders { get; set; }
    public TimeSpan MinTempFilesDeletionAge { get; set; }
    public TimeSpan MinZipDeletionAge { get; set; }
    public TimeSpan CacheCleanupFileThresholdPeriodNormal { get; set; }
}

public class DiskSpaceThresholdCleanupTaskOptions : ComponentOptionsBase
{
    public TimeSpan Period { get; set; }
    public TimeSpan CacheCleanupFileThresholdPeriodUnexpected { get; set; }
    /// <summary>
    /// A double with no range check.
    /// </summary>
    public double DiskSpaceDropoutThreshold { get; set; }
}

public class FileRecoveryTaskOptions : ComponentOptionsBase
{
    public TimeSpan Period { get; set; }
}
