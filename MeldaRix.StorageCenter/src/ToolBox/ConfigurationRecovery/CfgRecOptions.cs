/*
 * Holds the settings for configuration recovery as plain settable properties: the PsExec location,
 * the account URL and zone, account and storage credentials, a passphrase, and the Azure and S3
 * container settings.
 */
namespace MeldaRix.StorageCenter.ToolBox.ConfigurationRecovery;

public class CfgRecOptions
{
    public string PsExecPath { get; set; }
    public string AccountUrl { get; set; }
    public  string ZoneId { get; set; }
    public string MeldaRixUserName { get; set; }
    public string MeldaRixPassword { get; set; }
    public string StorageZoneLocation { get; set; }
    public string Passphrase { get; set; }
    public string StorageUserName { get; set; }
    public string StoragePassword { get; set; }
    public string AzureAccountName { get; set; }
    public string AzureSecretKey { get; set; }
    public string AzureContainerName { get; set; }
    public string S3AccessKey { get; set; }
    public string S3SecretKey { get; set; }
    public string S3ContainerName { get; set; }
    public string S3EndpointAddress { get; set; }
    /// <summary>
    /// Nullable, so null means the option was not given, which is different from an explicit false.
    /// </summary>
    public bool? S3ForcePathStyle { get; set; }
    public string StorageCenterId { get; set; }
}
