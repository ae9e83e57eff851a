/*
 * Holds each command-line option spelling as a string constant, so commands can refer to one
 * shared literal per option instead of repeating the text.
 */
namespace MeldaRix.StorageCenter.ToolBox.Commands;

/// <summary>
/// Because these are const, their values are copied into any referencing assembly at compile time,
/// so an edited spelling takes effect there only after that assembly is rebuilt.
/// </summary>
public static class OptionNames
{
    public const string PsExecLocation = "--ps-exec-location";

    public const string Period = "--period";
    public const string HttpTimeout = "--http-timeout";
    public const string BatchSize = "--batch-size";
    public const string MoveOrphanedFiles = "--move-orphaned-files";
    public const string OrphanedFilesDestination = "--orphaned-files-destination";

    public const string AccountUrl = "--account-url";
    public const string ZoneId = "--zone-id";
    /// <summary>
    /// The flag text here differs from the constant's name; users type the string, so changing it
    /// breaks existing command lines.
    /// </summary>
    public const string MeldaRixUserName = "--sf-user";
    public const string MeldaRixPassword = "--sf-password";

    public const string StorageZoneLocation = "--storage-zone-location";
    public const string Passphrase = "--passphrase";
    public const string StorageUserName = "--storage-user";
    public const string StoragePassword = "--storage-password";
    public const string AzureAccountName = "--azure-account";
    public const string AzureSecretKey = "--azure-secret-key";
    public const string AzureContainerName = "--azure-container";
    public const string S3AccessKey = "--s3-access-key";
    public const string S3SecretKey = "--s3-secret-key";
    public const string S3ContainerName = "--s3-container";
    public const string S3EndpointAddress = "--s3-endpoint";
    public const string S3ForcePathStyle = "--s3-force-path-style";
    public const string StorageCenterId = "--storage-center-id";
}
