/*
 * A text-only mirror of selected zone and cloud storage settings. Unlike StorageCenterOptions,
 * flags such as StorageCenterEnabled and the provider are strings, so any text is accepted and
 * nothing is parsed in these classes.
 */
namespace MeldaRix.StorageCenter.Common.Configuration;

/// <summary>
/// The zone configuration as the configuration service and the previous version's text backup
/// carry it: every value as text.
/// </summary>
public class StorageZoneConfig
{
    public StorageCenterConfig? ZoneConfig { get; set; }
    /// <summary>
    /// The property name starts in lower case, unlike ZoneConfig.
    /// </summary>
    public CloudStorageUploaderConfig? cloudStorageUploaderConfig { get; set; }
}

public class StorageCenterConfig
{
    public string? ZoneID { get; set; }
    public string? StorageLocation { get; set; }
    public string? StorageTempData { get; set; }
    public string? StorageUserName { get; set; }
    public string? MeldaRixUrl { get; set; }
    public string? StorageCenterEnabled { get; set; }
    public string? CIFSEnabled { get; set; }
    public string? SPEnabled { get; set; }
    public string? StorageProvider { get; set; }
    public string? TempData2 { get; set; }
}

public class CloudStorageUploaderConfig
{
    public string? StorageProvider { get; set; }
    public string? AzureAccountName { get; set; }
    public string? AzureSecretKey { get; set; }
    public string? AzureContainerName { get; set; }
    public string? S3AccessKey { get; set; }
    public string? S3SecretKey { get; set; }
    /// <summary>
    /// Named S3ContainerName here, where CloudStorageUploaderServiceOptions has S3BucketName.
    /// </summary>
    public string? S3ContainerName { get; set; }
    public string? S3EndpointAddress { get; set; }
    public string? S3ForcePathStyle { get; set; }
}
