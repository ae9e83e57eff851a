/*
 * Carries the configuration recovery settings as a plain property bag. Every value is nullable and
 * none is checked or defaulted here, so a null means the setting was not supplied and each
 * consumer has to handle it.
 */
namespace MeldaRix.StorageCenter.SzcCli.ConfigurationRecovery
{
    public class CfgRecOptions
    {
        public string? PsExecPath { get; set; }
        public string? AccountUrl { get; set; }
        public string? ZoneId { get; set; }
        public string? MeldaRixUserName { get; set; }
        public string? MeldaRixPassword { get; set; }
        public string? StorageZoneLocation { get; set; }
        public string? Passphrase { get; set; }
        public string? StorageUserName { get; set; }
        public string? StoragePassword { get; set; }
        public string? AzureAccountName { get; set; }
        public string? AzureSecretKey { get; set; }
        public string? AzureContainerName { get; set; }
        public string? S3AccessKey { get; set; }
        public string? S3SecretKey { get; set; }
        public string? S3ContainerName { get; set; }
        public string? S3EndpointAddress { get; set; }
        /// <summary>
        /// Nullable so that an unset path-style choice can be told apart from an explicit false.
        /// </summary>
        public bool? S3ForcePathStyle { get; set; }
        public string? StorageCenterId { get; set; }
    }
}
