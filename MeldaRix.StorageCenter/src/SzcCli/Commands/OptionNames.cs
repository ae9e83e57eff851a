/*
 * Holds the long command-line flag spellings as shared constants, so each option is spelled by one
 * string wherever the CLI's commands refer to it.
 */
namespace MeldaRix.StorageCenter.SzcCli.Commands
{
    /// <summary>
    /// Because these are const fields, their values are copied into any referencing assembly at
    /// compile time, so renaming a flag needs those assemblies rebuilt too.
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
        /// These two constant names use the MeldaRix prefix while their flag text uses "sf", so the
        /// string value, not the name, is what appears on the command line.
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
}
