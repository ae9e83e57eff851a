/*
 * Rebuilds this machine's Storage Center configuration from command-line input. InvokeAsync first
 * gets validated options from GetUserInput and initialises the DPAPI object with the passphrase.
 * It then looks up the zone, builds a StorageCenterConfig and, through GetStorageProviderConfig, a
 * cloud uploader config. After that it writes settings in a fixed sequence: primary-server flags,
 * passphrase and storage center id, the Storage Center config, the cloud storage config, and
 * finally the protected zone secret. Every check or write that fails is routed to
 * CommandHelpers.LogErrorAndExit with its own message.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.SzcCli.Commands;
using MeldaRix.StorageCenter.SzcCli.ConfigurationRecovery;
using CloudStorageUploaderConfig = MeldaRix.StorageCenter.Common.Configuration.CloudStorageUploaderConfig;
using StorageCenterConfig = MeldaRix.StorageCenter.Common.Configuration.StorageCenterConfig;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration;

/// <summary>
/// Command action for the recovery command; the descriptor passes itself in, so the handler reads
/// options from the same Option objects it registered.
/// </summary>
public class ConfigurationRecoveryCommandHandler : AsynchronousCommandLineAction
{
    /// <summary>
    /// Supplies the Option objects used both as keys into the ParseResult and as the names shown in
    /// validation errors.
    /// </summary>
    private readonly ConfigurationRecoveryCommandDescriptor _descriptor;

    public ConfigurationRecoveryCommandHandler(ConfigurationRecoveryCommandDescriptor descriptor)
    {
        _descriptor = descriptor;
    }

    /// <summary>
    /// The work runs synchronously and is wrapped in a completed task; ct is not consulted.
    /// </summary>
    public override Task<int> InvokeAsync(ParseResult parseResult, CancellationToken ct = default)
    {
        // Log input parameters
        CommandHelpers.LogInputParameters(parseResult);

        // Get user input options
        var options = GetUserInput(parseResult);
        Program.Logger.LogInformation("Starting...");

        // Ensure DPAPI is accessible
        var dpapi = CommandHelpers.EnsureDPAPIAccessible(options.PsExecPath, _descriptor.PsExecPath.Name);
        // Initialisation must come before SavePassAndScid, UpdateSCConfig,
        // UpdateCloudStorageConfig and Protect, all of which receive this same dpapi instance.
        dpapi.Initialize(options.Passphrase);

        // The zone is fetched before any write because its Secret is the last value persisted.
        var zone = Utils.GetZone(options.AccountUrl, options.ZoneId,
            options.MeldaRixUserName, options.MeldaRixPassword);
        if (zone is null)
            CommandHelpers.LogErrorAndExit("Error retrieving zone details");

        var cloudStoreConfig = GetStorageProviderConfig(options);

        var scConfig = new StorageCenterConfig
        {
            ZoneID = options.ZoneId,
        };

        // Storage credentials are copied only alongside a location; without
        // --storage-zone-location they stay unset even if given.
        if (!string.IsNullOrEmpty(options.StorageZoneLocation))
        {
            scConfig.StorageLocation = options.StorageZoneLocation;
            scConfig.StorageTempData = options.StoragePassword;
            scConfig.StorageUserName = options.StorageUserName;
        }

        scConfig.MeldaRixUrl = options.AccountUrl.TrimEnd('/') + "/rest/";
        scConfig.StorageCenterEnabled = "true";
        scConfig.CIFSEnabled = "false"; // disable CIFS setting
        scConfig.SPEnabled = "false"; // disable SharePoint setting
        // Copied from the uploader config so both saved configs name the same provider.
        scConfig.StorageProvider = cloudStoreConfig.StorageProvider;

        // The installed ConfigServiceUrl is checked before any setting is written, and that URL is
        // then used both as the primary server URL and as the target for UpdateSCConfig.
        var writableConfig = V6Config.GetWritable<StorageCenterOptions>();
        var configServiceUrl = writableConfig.Value.ConfigServiceUrl;
        if (configServiceUrl.HasNoValue())
            CommandHelpers.LogErrorAndExit("Storage Center not installed.");

        // Because || short-circuits, the primary URL is written only after the
        // IsPrimaryConfigServer flag update succeeds.
        if (!writableConfig.TryUpdate(x => x.SetIsPrimaryConfigServer(true)) ||
            !writableConfig.TryUpdate(x => x.SetPrimaryConfigServiceUrl(configServiceUrl!)))
            CommandHelpers.LogErrorAndExit("Error saving Primary Zone Controller");

        if (!Utils.SavePassAndScid(options.Passphrase, options.StorageCenterId, dpapi))
            CommandHelpers.LogErrorAndExit("Error saving passphrase");

        // Update config settings
        if (!Utils.UpdateSCConfig(scConfig, options.Passphrase, configServiceUrl, dpapi))
            CommandHelpers.LogErrorAndExit("Error saving Config setting");

        if (!Utils.UpdateCloudStorageConfig(cloudStoreConfig, options.Passphrase, dpapi))
            CommandHelpers.LogErrorAndExit("Error saving Cloud Storage Uploader Config setting");

        // The zone secret is stored in protected form, using the passphrase-initialised dpapi.
        if (!writableConfig.TryUpdate(x => x.SetTempData2(dpapi.Protect(zone.Secret))))
            CommandHelpers.LogErrorAndExit("Error saving Zone Secret");

        Program.Logger.LogInformation("Recovered Successfully");
        // Exit code 0 is returned only when every step above passes.
        return Task.FromResult(0);
    }


    /// <summary>
    /// Reads every option, enforces the always-required ones, then enforces provider options in
    /// groups: naming an Azure account or S3 access key makes that provider's secret and container
    /// mandatory.
    /// </summary>
    private CfgRecOptions GetUserInput(ParseResult parseResult)
    {
        // Gather values from command-line arguments using System.CommandLine v2
        var psExecPath = parseResult.GetValue(_descriptor.PsExecPath)!;
        var accountUrl = parseResult.GetValue(_descriptor.AccountUrl);
        var zoneId = parseResult.GetValue(_descriptor.ZoneId);
        var meldaRixUserName = parseResult.GetValue(_descriptor.MeldaRixUserName);
        var meldaRixPassword = parseResult.GetValue(_descriptor.MeldaRixPassword);
        var storageZoneLocation = parseResult.GetValue(_descriptor.StorageZoneLocation);
        var passphrase = parseResult.GetValue(_descriptor.Passphrase);
        var storageUserName = parseResult.GetValue(_descriptor.StorageUserName);
        var storagePassword = parseResult.GetValue(_descriptor.StoragePassword);
        var azureAccountName = parseResult.GetValue(_descriptor.AzureAccountName);
        var azureSecretKey = parseResult.GetValue(_descriptor.AzureSecretKey);
        var azureContainerName = parseResult.GetValue(_descriptor.AzureContainerName);
        var s3AccessKey = parseResult.GetValue(_descriptor.S3AccessKey);
        var s3SecretKey = parseResult.GetValue(_descriptor.S3SecretKey);
        var s3ContainerName = parseResult.GetValue(_descriptor.S3ContainerName);
        var s3EndpointAddress = parseResult.GetValue(_descriptor.S3EndpointAddress);
        var s3ForcePathStyle = parseResult.GetValue(_descriptor.S3ForcePathStyle);
        var storageCenterId = parseResult.GetValue(_descriptor.StorageCenterId);

        // Validate mandatory values
        ValidateRequiredOption(_descriptor.PsExecPath.Name, psExecPath);
        ValidateRequiredOption(_descriptor.AccountUrl.Name, accountUrl);
        ValidateRequiredOption(_descriptor.ZoneId.Name, zoneId);
        ValidateRequiredOption(_descriptor.MeldaRixUserName.Name, meldaRixUserName);
        ValidateRequiredOption(_descriptor.MeldaRixPassword.Name, meldaRixPassword);
        ValidateRequiredOption(_descriptor.Passphrase.Name, passphrase);

        // For example, --azure-account-name without a container name reports the container option
        // as empty.
        if (azureAccountName.HasValue())
        {
            ValidateRequiredOption(_descriptor.AzureSecretKey.Name, azureSecretKey);
            ValidateRequiredOption(_descriptor.AzureContainerName.Name, azureContainerName);
        }

        // S3 endpoint address and path-style flag stay optional even when an access key is given.
        if (s3AccessKey.HasValue())
        {
            ValidateRequiredOption(_descriptor.S3SecretKey.Name, s3SecretKey);
            ValidateRequiredOption(_descriptor.S3ContainerName.Name, s3ContainerName);
        }

        ValidateRequiredOption(_descriptor.StorageCenterId.Name, storageCenterId);

        // Return a structured object for further processing
        return new CfgRecOptions
        {
            PsExecPath = psExecPath,
            AccountUrl = accountUrl!,
            ZoneId = zoneId!,
            MeldaRixUserName = meldaRixUserName!,
            MeldaRixPassword = meldaRixPassword!,
            StorageZoneLocation = storageZoneLocation,
            Passphrase = passphrase!,
            StorageUserName = storageUserName,
            StoragePassword = storagePassword,
            AzureAccountName = azureAccountName,
            AzureSecretKey = azureSecretKey,
            AzureContainerName = azureContainerName,
            S3AccessKey = s3AccessKey,
            S3SecretKey = s3SecretKey,
            S3ContainerName = s3ContainerName,
            S3EndpointAddress = s3EndpointAddress,
            S3ForcePathStyle = s3ForcePathStyle,
            StorageCenterId = storageCenterId!
        };
    }

    /// <summary>
    /// Validates that a required option is not null or empty.
    /// </summary>
    /// <param name="optionName">The name of the option being validated.</param>
    /// <param name="optionValue">The value of the option being validated.</param>
    private void ValidateRequiredOption(string? optionName, string? optionValue)
    {
        // The message names the option as registered, so the user sees the exact flag to supply.
        if (optionValue.HasNoValue())
        {
            CommandHelpers.LogErrorAndExit($"Argument '{optionName}' is empty");
        }
    }


    /// <summary>
    /// Picks one provider in priority order: Azure when an account name is present, otherwise S3
    /// when an access key is present, otherwise local storage. When both Azure and S3 values are
    /// given, the S3 values are dropped.
    /// </summary>
    private CloudStorageUploaderConfig GetStorageProviderConfig(CfgRecOptions options)
    {
        var config = new CloudStorageUploaderConfig
        {
            StorageProvider = StorageProviderType.LocalStorage.ToString(),
        };

        if (options.AzureAccountName.HasValue())
        {
            config.StorageProvider = StorageProviderType.Azure.ToString();
            config.AzureAccountName = options.AzureAccountName;
            config.AzureSecretKey = options.AzureSecretKey;
            config.AzureContainerName = options.AzureContainerName;
        }
        else if (options.S3AccessKey.HasValue())
        {
            config.StorageProvider = StorageProviderType.S3.ToString();
            config.S3AccessKey = options.S3AccessKey;
            config.S3SecretKey = options.S3SecretKey;
            config.S3ContainerName = options.S3ContainerName;
            config.S3EndpointAddress = options.S3EndpointAddress;
            // An unset nullable bool stays null; a set one is stored as the string "True" or
            // "False".
            config.S3ForcePathStyle = options.S3ForcePathStyle.HasValue ? options.S3ForcePathStyle.ToString() : null;
        }

        return config;
    }
}
