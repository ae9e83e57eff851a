/*
 * Defines the recovery command, alias rv, which rebuilds a primary storage zones controller
 * without a backup file. ConfigurationRecoveryCommand creates the option objects for account,
 * zone, passphrase, storage location, Azure and S3 inputs. ConfigurationRecoveryCommandDescriptor
 * registers all eighteen options on the command. It hands that same instance to
 * ConfigurationRecoveryCommandHandler, so registration and handling share identical Option
 * references.
 */
using System.CommandLine;

namespace MeldaRix.StorageCenter.ToolBox.Commands;

/// <summary>
/// Holds one Option per recovery input. Exposing them as properties lets the descriptor register,
/// and the handler query, the very same instances, since System.CommandLine looks values up by
/// Option object rather than by name.
/// </summary>
public class ConfigurationRecoveryCommand
{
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

    public ConfigurationRecoveryCommand()
    {
        // The default factory supplies the current directory when --ps-exec-location is omitted,
        // so parsing yields a path instead of null.
        PsExecPath = new Option<string>("--ps-exec-location", () => Environment.CurrentDirectory, "PsExec location if differs from current directory.");
        AccountUrl = new Option<string>("--account-url", "Account's URL.");
        ZoneId = new Option<string>("--zone-id", "Zone ID (right-click your zone from MeldaRix account Admin -> Storage Zones and copy the zone id from the link address. eg zae4fb8c-8520-478f-8f87-aa589a8fd181)");
        MeldaRixUserName = new Option<string>("--sf-user", "MeldaRix User Name");
        MeldaRixPassword = new Option<string>("--sf-password", "MeldaRix Password");
        StorageZoneLocation = new Option<string>("--storage-zone-location", "Storage location (only needed if your zone has StorageZone for MeldaRix Data enabled)");
        Passphrase = new Option<string>("--passphrase", "Config Passphrase");
        StorageUserName = new Option<string>("--storage-user", "Username to access storage location (only needed if your zone has StorageZone for MeldaRix Data enabled and your storage location requires authentication)");
        StoragePassword = new Option<string>("--storage-password", "Password to access storage location (only needed if your zone has StorageZone for MeldaRix Data enabled and your storage location requires authentication)");
        AzureAccountName = new Option<string>("--azure-account", "Azure account name (only needed if your zone data is stored in a Windows Azure storage container)");
        AzureSecretKey = new Option<string>("--azure-secret-key", "Azure secret key (only needed if your zone data is stored in a Windows Azure storage container)");
        AzureContainerName = new Option<string>("--azure-container", "Azure container name (only needed if your zone data is stored in a Windows Azure storage container)");
        S3AccessKey = new Option<string>("--s3-access-key", "S3 access key ID (only needed if your zone data is stored in a Amazon S3 storage container)");
        S3SecretKey = new Option<string>("--s3-secret-key", "S3 secret key (only needed if your zone data is stored in a Amazon S3 storage container)");
        S3ContainerName = new Option<string>("--s3-container", "S3 container/bucket name (only needed if your zone data is stored in a Amazon S3 storage container)");
        S3EndpointAddress = new Option<string>("--s3-endpoint", "S3-compatible storage endpoint address (only needed if your zone data is stored in a S3-compatible storage container)");
        // A bool option: absent means false, and given without a value it means true.
        S3ForcePathStyle = new Option<bool>("--s3-force-path-style", "Indicates whether S3-compatible storage should use path style for container addresses (only needed if your zone data is stored in a S3-compatible storage container)");
        StorageCenterId = new Option<string>("--storage-center-id", "StorageCenter ID (right-click your StorageCenter from Admin -> Storage Zones -> Your Zone -> Your StorageCenter and copy the id from the link address. e.g. scd344cf-8043-4ce2-974b-8f9cd83e2978)");
        
        // Seven options holding credentials, keys or the passphrase are hidden from help output.
        // CommandHelpers.GetOptionValue also masks any set hidden value as ***** when
        // LogInputParameters prints input parameters.
        MeldaRixPassword.IsHidden = true;
        Passphrase.IsHidden = true;
        StoragePassword.IsHidden = true;
        AzureAccountName.IsHidden = true;
        AzureSecretKey.IsHidden = true;
        S3AccessKey.IsHidden = true;
        S3SecretKey.IsHidden = true;

        // Short aliases exist for ten options; the Azure and S3 options accept only their long
        // names. Aliases must stay unique across the command, or System.CommandLine reports a
        // conflict.
        PsExecPath.AddAlias("--ps");
        AccountUrl.AddAlias("--aurl");
        ZoneId.AddAlias("--zid");
        MeldaRixUserName.AddAlias("--sfu");
        MeldaRixPassword.AddAlias("--sfpwd");
        StorageZoneLocation.AddAlias("--szloc");
        Passphrase.AddAlias("--pass");
        StorageUserName.AddAlias("--szu");
        StoragePassword.AddAlias("--szpwd");
        StorageCenterId.AddAlias("--scid");
    }
}

/// <summary>
/// The recovery command itself: it owns the option set and wires up the handler.
/// </summary>
public class ConfigurationRecoveryCommandDescriptor : Command
{
    public ConfigurationRecoveryCommandDescriptor() : base("recovery", "Recovers a primary storage zones controller without a backup file")
    {
        // ReSharper disable once StringLiteralTypo
        AddAlias("rv");
        // One instance serves both registration and the handler, so both see the same Option
        // objects.
        ConfigurationRecoveryCommand commandDescriptor = new ConfigurationRecoveryCommand();

        // Any option not added here is not recognized on this command, and tokens for it are
        // reported as unmatched input during parsing.
        AddOption(commandDescriptor.PsExecPath);
        AddOption(commandDescriptor.AccountUrl);
        AddOption(commandDescriptor.ZoneId);
        AddOption(commandDescriptor.MeldaRixUserName);
        AddOption(commandDescriptor.MeldaRixPassword);
        AddOption(commandDescriptor.StorageZoneLocation);
        AddOption(commandDescriptor.Passphrase);
        AddOption(commandDescriptor.StorageUserName);
        AddOption(commandDescriptor.StoragePassword);
        AddOption(commandDescriptor.AzureAccountName);
        AddOption(commandDescriptor.AzureSecretKey);
        AddOption(commandDescriptor.AzureContainerName);
        AddOption(commandDescriptor.S3AccessKey);
        AddOption(commandDescriptor.S3SecretKey);
        AddOption(commandDescriptor.S3ContainerName);
        AddOption(commandDescriptor.S3EndpointAddress);
        AddOption(commandDescriptor.S3ForcePathStyle);
        AddOption(commandDescriptor.StorageCenterId);

        // The handler is constructed with the same option holder whose options were registered
        // above.
        Handler = new ConfigurationRecoveryCommandHandler(commandDescriptor);
    }
}
