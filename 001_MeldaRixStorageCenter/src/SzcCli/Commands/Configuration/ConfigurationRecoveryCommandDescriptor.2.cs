using System.CommandLine;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration;

/// <summary>
/// Declares the "recovery" command and its options; the handler reads every value back through the
/// Option properties, so each option must be both assigned here and added below.
/// </summary>
public class ConfigurationRecoveryCommandDescriptor : Command
{
    public ConfigurationRecoveryCommandDescriptor()
        : base("recovery", "Recovers a primary storage zones controller without a backup file")
    {
        // The default is the current directory, so this option never comes back empty and its
        // required check only fails if the user passes an explicit empty string.
        PsExecPath = new Option<string>("--ps-exec-location")
        {
            Description = "PsExec location if differs from current directory.",
            DefaultValueFactory = _ => Environment.CurrentDirectory
        };

        // Required by the handler, which also trims trailing slashes and appends "/rest/" to build
        // the service URL.
        AccountUrl = new Option<string>("--account-url")
        {
            Description = "Account's URL."
        };

        ZoneId = new Option<string>("--zone-id")
        {
            Description =
                "Zone ID (right-click your zone from MeldaRix account Admin -> Storage Zones and copy the zone id from the link address. eg zae4fb8c-8520-478f-8f87-aa589a8fd181)"
        };
        MeldaRixUserName = new Option<string>("--sf-user")
        {
            Description = "MeldaRix User Name"
        };

        MeldaRixPassword = new Option<string>("--sf-password")
        {
            Description = "MeldaRix Password"
        };

        // Only when this option is non-empty does the handler copy the storage user name and
        // password into the configuration; otherwise those two options are ignored.
        StorageZoneLocation = new Option<string>("--storage-zone-location")
        {
            Description = "Storage location (only needed if your zone has StorageZone for MeldaRix Data enabled)"
        };

        Passphrase = new Option<string>("--passphrase")
        {
            Description = "Config Passphrase"
        };

        StorageUserName = new Option<string>("--storage-user")
        {
            Description =
                "Username to access storage location (only needed if your zone has StorageZone for MeldaRix Data enabled and your storage location requires authentication)"
        };

        StoragePassword = new Option<string>("--storage-password")
        {
            Description =
                "Password to access storage location (only needed if your zone has StorageZone for MeldaRix Data enabled and your storage location requires authentication)"
        };

        // Supplying an Azure account name makes the Azure secret key and container mandatory, and
        // it takes precedence over any S3 options.
        AzureAccountName = new Option<string>("--azure-account")
        {
            Description =
                "Azure account name (only needed if your zone data is stored in a Windows Azure storage container)"
        };

        AzureSecretKey = new Option<string>("--azure-secret-key")
        {
            Description =
                "Azure secret key (only needed if your zone data is stored in a Windows Azure storage container)"
        };

        AzureContainerName = new Option<string>("--azure-container")
        {
            Description =
                "Azure container name (only needed if your zone data is stored in a Windows Azure storage container)"
        };

        // Supplying an S3 access key makes the S3 secret key and container mandatory; S3 is used
        // only when no Azure account name is given.
        S3AccessKey = new Option<string>("--s3-access-key")
        {
            Description =
                "S3 access key ID (only needed if your zone data is stored in a Amazon S3 storage container)"
        };

        S3SecretKey = new Option<string>("--s3-secret-key")
        {
            Description =
                "S3 secret key (only needed if your zone data is stored in a Amazon S3 storage container)"
        };

        S3ContainerName = new Option<string>("--s3-container")
        {
            Description =
                "S3 container/bucket name (only needed if your zone data is stored in a Amazon S3 storage container)"
        };

        S3EndpointAddress = new Option<string>("--s3-endpoint")
        {
            Description =
                "S3-compatible storage endpoint address (only needed if your zone data is stored in a S3-compatible storage container)"
        };

        // A bool option defaults to false when omitted, so the handler always stores "False" for
        // S3 rather than leaving this unset.
        S3ForcePathStyle = new Option<bool>("--s3-force-path-style")
        {
            Description =
                "Indicates whether S3-compatible storage should use path style for container addresses (only needed if your zone data is stored in a S3-compatible storage container)"
        };

        StorageCenterId = new Option<string>("--storage-center-id")
        {
            Description =
                "StorageCenter ID (right-click your StorageCenter from Admin -> Storage Zones -> Your Zone -> Your StorageCenter and copy the id from the link address. e.g. scd344cf-8043-4ce2-974b-8f9cd83e2978)"
        };

        Add(PsExecPath);
        Add(AccountUrl);
        Add(ZoneId);
        Add(MeldaRixUserName);
        Add(MeldaRixPassword);
        Add(StorageZoneLocation);
        Add(Passphrase);
        Add(StorageUserName);
        Add(StoragePassword);
        Add(AzureAccountName);
        Add(AzureSecretKey);
        Add(AzureContainerName);
        Add(S3AccessKey);
        Add(S3SecretKey);
        Add(S3ContainerName);
        Add(S3EndpointAddress);
        Add(S3ForcePathStyle);
        Add(StorageCenterId);
        // The handler keeps a reference to this descriptor, so all options must be added before it
        // reads them at invocation.
        Action = new ConfigurationRecoveryCommandHandler(this);
    }

    public Option<string> PsExecPath { get; }
    public Option<string> AccountUrl { get; }
    public Option<string> ZoneId { get; }
    public Option<string> MeldaRixUserName { get; }
    public Option<string> MeldaRixPassword { get; }
    public Option<string> StorageZoneLocation { get; }
    public Option<string> Passphrase { get; }

    public Option<string> StorageUserName { get; }

    public Option<string> StoragePassword { get; }

    public Option<string> AzureAccountName { get; }

    public Option<string> AzureSecretKey { get; }

    public Option<string> AzureContainerName { get; }

    public Option<string> S3AccessKey { get; }

    public Option<string> S3SecretKey { get; }

    public Option<string> S3ContainerName { get; }
    public Option<string> S3EndpointAddress { get; }
    public Option<bool> S3ForcePathStyle { get; }

    public Option<string> StorageCenterId { get; }
}
