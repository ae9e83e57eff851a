/*
 * Rebuilds Storage Center configuration on this machine from command-line values: the account URL
 * and credentials, zone id, passphrase, Storage Center id, and optional share or cloud storage
 * settings. InvokeAsync validates the input, makes the DPAPI helper usable with the passphrase,
 * fetches the zone, and builds a StorageCenterConfig and a CloudStorageUploaderConfig. It then
 * writes the primary config server settings, the passphrase and id, both configs and the protected
 * zone secret, in that order. Each failed step is reported through LogErrorAndExit. All work runs
 * synchronously, and the returned task is already completed.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Configuration.Contracts;
using MeldaRix.StorageCenter.Common.Entities;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Persistency;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.ToolBox.ConfigurationRecovery;
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.ToolBox.Commands
{
    public class ConfigurationRecoveryCommandHandler : ICommandHandler
    {
        /// <summary>
        /// The command object supplies the option instances that GetUserInput reads values through.
        /// </summary>
        private readonly ConfigurationRecoveryCommand _command;

        public ConfigurationRecoveryCommandHandler(ConfigurationRecoveryCommand command)
        {
            _command = command;
        }

        public int Invoke(InvocationContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not async: every call inside is synchronous, so the result is wrapped with
        /// Task.FromResult.
        /// </summary>
        public Task<int> InvokeAsync(InvocationContext context)
        {
            CommandHelpers.LogInputParameters(context, _command.PsExecPath, _command.AccountUrl, _command.ZoneId, _command.MeldaRixUserName, _command.MeldaRixPassword, _command.StorageZoneLocation, _command.Passphrase, _command.StorageUserName, _command.StoragePassword, _command.AzureAccountName, _command.AzureSecretKey, _command.AzureContainerName, _command.S3AccessKey, _command.S3SecretKey, _command.S3ContainerName, _command.S3EndpointAddress, _command.S3ForcePathStyle, _command.StorageCenterId);

            var options = GetUserInput(context);

            Program.Logger.LogInformation("Starting...");
            // The DPAPI helper is located through the PsExec path and initialized with the
            // passphrase before any value is protected or saved through it.
            var dpapi = CommandHelpers.EnsureDPAPIAccessible(options.PsExecPath, _command.PsExecPath.Name);
            dpapi.Initialize(options.Passphrase);

            // The zone is fetched with the account credentials; its Secret is stored at the end of
            // this method.
            var zone = Utils.GetZone(options.AccountUrl, options.ZoneId, options.MeldaRixUserName, options.MeldaRixPassword);
            if (zone == null)
            {
                CommandHelpers.LogErrorAndExit("Error retrieving zone details");
            }

            // The provider config is built before scConfig, because scConfig copies its
            // StorageProvider name.
            var cloudStorageUploaderConfig = GetStorageProviderConfig(options);

            var scConfig = new StorageCenterConfig()
            {
                ZoneID = options.ZoneId
            };
            // Share credentials are set only together with a storage location. Without one, they
            // are dropped even if they were given.
            if (!string.IsNullOrEmpty(options.StorageZoneLocation))
            {
                scConfig.StorageLocation = options.StorageZoneLocation;
                // The storage password is stored in the StorageTempData field.
                scConfig.StorageTempData = options.StoragePassword;
                scConfig.StorageUserName = options.StorageUserName;
            }
            // Trailing slashes are trimmed first, so "base/" and "base" both become "base/rest/".
            scConfig.MeldaRixUrl = options.AccountUrl.TrimEnd('/') + "/rest/";
            // Recovery always enables Storage Center and turns off the CIFS and SP connectors.
            scConfig.StorageCenterEnabled = "true";
            scConfig.CIFSEnabled = "false";
            scConfig.SPEnabled = "false";
            scConfig.StorageProvider = cloudStorageUploaderConfig.StorageProvider;

            // An empty ConfigServiceUrl is treated as "not installed"; this check comes before any
            // setting is written.
            var writableConfig = V6Config.GetWritable<StorageCenterOptions>();
            var configServiceUrl = writableConfig.Value.ConfigServiceUrl;
            if (configServiceUrl.HasNoValue())
            {
                CommandHelpers.LogErrorAndExit("Storage Center not installed.");
            }

            // The || short-circuits: the primary URL is written only if setting the primary flag
            // succeeded.
            if (!writableConfig.TryUpdate(x => x.SetIsPrimaryConfigServer(true)) ||
                !writableConfig.TryUpdate(x => x.SetPrimaryConfigServiceUrl(configServiceUrl)))
            {
                CommandHelpers.LogErrorAndExit("Error saving Primary Zone Controller");
            }
            // The passphrase and Storage Center id are saved through the initialized DPAPI helper.
            if (!Utils.SavePassAndScid(options.Passphrase, options.StorageCenterId, dpapi))
            {
                CommandHelpers.LogErrorAndExit("Error saving passphrase");
            }
            // The Storage Center config is saved to the existing ConfigServiceUrl, together with
            // the passphrase and helper.
            if (!Utils.UpdateSCConfig(scConfig, options.Passphrase, configServiceUrl, dpapi))
            {
                CommandHelpers.LogErrorAndExit("Error saving Config setting");
            }
            if (!Utils.UpdateCloudStorageConfig(cloudStorageUploaderConfig, options.Passphrase, dpapi))
            {
                CommandHelpers.LogErrorAndExit("Error saving Cloud Storage Uploader Config setting");
            }
            // The zone secret is protected with DPAPI before it is written to the local settings.
            if (!writableConfig.TryUpdate(x => x.SetTempData2(dpapi.Protect(zone.Secret))))
            {
                CommandHelpers.LogErrorAndExit("Error saving Zone Secret");
            }
            Program.Logger.LogInformation("Recovered Successfully");
            return Task.FromResult(0);
        }

        /// <summary>
        /// Reads all options and requires the PsExec path, account URL, zone id, account user and
        /// password, passphrase and Storage Center id. Cloud fields are required only when their
        /// provider is chosen.
        /// </summary>
        private CfgRecOptions GetUserInput(InvocationContext context)
        {
            var psExecPath = context.ParseResult.GetValueForOption(_command.PsExecPath);
            var accountUrl = context.ParseResult.GetValueForOption(_command.AccountUrl);
            var zoneId = context.ParseResult.GetValueForOption(_command.ZoneId);
            var meldaRixUserName = context.ParseResult.GetValueForOption(_command.MeldaRixUserName);
            var meldaRixPassword = context.ParseResult.GetValueForOption(_command.MeldaRixPassword);
            var storageZoneLocation = context.ParseResult.GetValueForOption(_command.StorageZoneLocation);
            var passphrase = context.ParseResult.GetValueForOption(_command.Passphrase);
            var storageUserName = context.ParseResult.GetValueForOption(_command.StorageUserName);
            var storagePassword = context.ParseResult.GetValueForOption(_command.StoragePassword);
            var azureAccountName = context.ParseResult.GetValueForOption(_command.AzureAccountName);
            var azureSecretKey = context.ParseResult.GetValueForOption(_command.AzureSecretKey);
            var azureContainerName = context.ParseResult.GetValueForOption(_command.AzureContainerName);
            var s3AccessKey = context.ParseResult.GetValueForOption(_command.S3AccessKey);
            var s3SecretKey = context.ParseResult.GetValueForOption(_command.S3SecretKey);
            var s3ContainerName = context.ParseResult.GetValueForOption(_command.S3ContainerName);
            var s3EndpointAddress = context.ParseResult.GetValueForOption(_command.S3EndpointAddress);
            var s3ForcePathStyle = context.ParseResult.GetValueForOption(_command.S3ForcePathStyle);
            var storageCenterId = context.ParseResult.GetValueForOption(_command.StorageCenterId);

            ValidateRequiredOption(_command.PsExecPath.Name, psExecPath);
            ValidateRequiredOption(_command.AccountUrl.Name, accountUrl);
            ValidateRequiredOption(_command.ZoneId.Name, zoneId);
            ValidateRequiredOption(_command.MeldaRixUserName.Name, meldaRixUserName);
            ValidateRequiredOption(_command.MeldaRixPassword.Name, meldaRixPassword);
            ValidateRequiredOption(_command.Passphrase.Name, passphrase);

            // A non-empty Azure account name selects Azure, so its key and container become
            // required.
            if (azureAccountName.HasValue())
            {
                ValidateRequiredOption(_command.AzureSecretKey.Name, azureSecretKey);
                ValidateRequiredOption(_command.AzureContainerName.Name, azureContainerName);
            }

            // An S3 access key makes the S3 secret and container required; the endpoint and
            // path-style setting stay optional.
            if (s3AccessKey.HasValue())
            {
                ValidateRequiredOption(_command.S3SecretKey.Name, s3SecretKey);
                ValidateRequiredOption(_command.S3ContainerName.Name, s3ContainerName);
            }

            ValidateRequiredOption(_command.StorageCenterId.Name, storageCenterId);

            return new CfgRecOptions()
            {
                PsExecPath = psExecPath,
                AccountUrl = accountUrl,
                ZoneId = zoneId,
                MeldaRixUserName = meldaRixUserName,
                MeldaRixPassword = meldaRixPassword,
                StorageZoneLocation = storageZoneLocation,
                Passphrase = passphrase,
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
                StorageCenterId = storageCenterId
            };
        }

        /// <summary>
        /// Treats any value for which HasNoValue is true as missing and reports it by option name.
        /// </summary>
        private void ValidateRequiredOption(string name, string option)
        {
            if (option.HasNoValue())
            {
                CommandHelpers.LogErrorAndExit($"Argument '{name}' is empty");
            }
        }

        /// <summary>
        /// Chooses the provider from the options: local storage by default, Azure when an account
        /// name is set, otherwise S3 when an access key is set.
        /// </summary>
        private CloudStorageUploaderConfig GetStorageProviderConfig(CfgRecOptions options)
        {
            var cloudStorageUploaderConfig = new CloudStorageUploaderConfig()
            {
                StorageProvider = StorageProviderType.LocalStorage.ToString()
            };

            // Azure is checked first, so when both an Azure account name and an S3 access key are
            // given, the S3 values are ignored.
            if (options.AzureAccountName.HasValue())
            {
                cloudStorageUploaderConfig.StorageProvider = StorageProviderType.Azure.ToString();
                cloudStorageUploaderConfig.AzureAccountName = options.AzureAccountName;
                cloudStorageUploaderConfig.AzureSecretKey = options.AzureSecretKey;
                cloudStorageUploaderConfig.AzureContainerName = options.AzureContainerName;
            }
            else if (options.S3AccessKey.HasValue())
            {
                cloudStorageUploaderConfig.StorageProvider = StorageProviderType.S3.ToString();
                cloudStorageUploaderConfig.S3AccessKey = options.S3AccessKey;
                cloudStorageUploaderConfig.S3SecretKey = options.S3SecretKey;
                cloudStorageUploaderConfig.S3ContainerName = options.S3ContainerName;
                cloudStorageUploaderConfig.S3EndpointAddress = options.S3EndpointAddress;
                // The nullable bool is stored as the string "True" or "False", or as null when the
                // option was not given.
                cloudStorageUploaderConfig.S3ForcePathStyle = options.S3ForcePathStyle.HasValue
                    ? options.S3ForcePathStyle.ToString()
                    : null;
            }

            return cloudStorageUploaderConfig;
        }
    }
}
