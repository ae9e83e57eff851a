/*
 * Restores this service's configuration from a backup file given on the command line, writing it
 * into the common configs folder and the writable option stores. The handler checks the file and
 * the target folder, then tries to extract the file as a zip archive. If extraction works, the V6
 * path decrypts the stored passphrase, converts sensitive values and copies the extracted JSON
 * files into place. If it fails, the file is read as a line-based V5 backup and each setting is
 * applied through the option stores and a POST to the primary config service. Both paths share one
 * DPAPIWrapper, which must be initialized with the passphrase before it converts or protects
 * values.
 */
using System.CommandLine.Invocation;
using System.IO.Compression;
using System.Runtime.Versioning;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using MeldaRix.Libraries;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.ConfigService;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Exceptions;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration;

[SupportedOSPlatform("windows")]
public class ConfigurationRestoreCommandHandler : AsynchronousCommandLineAction
{
    /// <summary>
    /// Holds the option definitions whose values are read from the parse result: backup path, force
    /// flag, passphrase and PsExec path.
    /// </summary>
    private readonly ConfigurationRestoreCommandDescriptor _descriptor;

    public ConfigurationRestoreCommandHandler(ConfigurationRestoreCommandDescriptor descriptor) => _descriptor = descriptor;

    /// <summary>
    /// All the work runs synchronously, and the method returns an already completed task with exit
    /// code 0. Failures are reported through CommandHelpers.LogErrorAndExit.
    /// </summary>
    public override Task<int> InvokeAsync(System.CommandLine.ParseResult parseResult, CancellationToken ct = default)
    {
        // The null-forgiving operator assumes the parser always supplies the backup path option.
        var backupFile = parseResult.GetValue(_descriptor.BackupPath)!;

        if (!backupFile.Exists)
        {
            CommandHelpers.LogErrorAndExit($"Could not find file {backupFile.FullName}");
        }

        var forceUpdate = parseResult.GetValue(_descriptor.ForceUpdate);

        // The pattern matches names ending in settings.json, such as appsettings.json, and only in
        // the top level of the configs folder. Without --force, any such file blocks the restore
        // so existing configuration is not silently replaced.
        if (Directory.EnumerateFiles(Common.Infrastructure.CommonAppFolders.ConfigsFolder, "*settings.json").Any() && !forceUpdate)
        {
            CommandHelpers.LogErrorAndExit("There are existing settings files in the target location. Use --force to overwrite existing configuration");
        }

        // The wrapper is obtained before either restore path because both need it, and it is built
        // from the PsExec path value together with that option's name.
        var dpapi = CommandHelpers.EnsureDPAPIAccessible(parseResult.GetValue(_descriptor.PsExecPath), _descriptor.PsExecPath.Name);

        // The name has one-second resolution, following the pattern restore-yyyy-MM-dd-HH-mm-ss.
        var tmpName = $"restore-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}";
        var tmpDir = FileSystemExtensions.EnsureEndsWithDirectorySeparator(Path.Combine(Common.Infrastructure.CommonAppFolders.TempFolder, tmpName));

        // The backup format is chosen by trial: a successful zip extraction means V6, and any
        // exception means V5. This includes a failure to create the temp directory.
        var tryV6Backup = true;
        try
        {
            FileSystemExtensions.EnsureDirectoryExists(tmpDir);
            // ExtractToDirectory throws if the file is not a valid zip archive, and the catch
            // below turns that into the V5 path.
            ZipFile.ExtractToDirectory(backupFile.FullName, tmpDir);
        }
        catch
        {
            tryV6Backup = false;
        }

        try
        {
            if (tryV6Backup)
            {
                RestoreFromV6Backup(parseResult, dpapi, tmpDir);
            }
            else
            {
                // This is a V5 backup
                var passphrase = parseResult.GetValue(_descriptor.BackupPassphrase);
                RestoreFromV5Backup(backupFile, passphrase, dpapi);
            }
        }
        finally
        {
            // The finally block removes the temp directory, including any partial extraction,
            // whichever path ran and whether or not it threw.
            if (Directory.Exists(tmpDir))
            {
                Directory.Delete(tmpDir, true);
            }
        }

        return Task.FromResult(0);
    }

    /// <summary>
    /// The restore works on the extracted files in place: it builds an options provider over
    /// tempDir, reads the encrypted passphrase stored in TempData1 and decrypts it with the
    /// passphrase the user supplied. It then initializes the wrapper with the result, rewrites
    /// sensitive values through FromAesToDPAPI and only after that copies the JSON files into the
    /// configs folder.
    /// </summary>
    private void RestoreFromV6Backup(System.CommandLine.ParseResult parseResult, CommandHelpers.DPAPIWrapper dpapi, string tempDir)
    {
        var configServiceProvider = ConfigurationHelpers.CreateOptionsServiceProvider(tempDir);

        var config = configServiceProvider.GetRequiredService<IWritableOptions<StorageCenterOptions>>().Value;

        // TempData1 in the backup holds the passphrase as Base64 ciphertext. Without it nothing
        // can be decrypted, so an empty value stops the restore.
        var encryptedPassphrase = config.TempData1;

        if (encryptedPassphrase.HasNoValue())
        {
            CommandHelpers.LogErrorAndExit("Passphrase not found in backup.");
        }

        string? passphrase = null;

        try
        {
            // A wrong supplied passphrase surfaces here as an exception, which is reported with a
            // hint to check the passphrase.
            passphrase = dpapi.EncryptionService.DecryptFromBase64(encryptedPassphrase, parseResult.GetValue(_descriptor.BackupPassphrase));
        }
        catch (Exception ex)
        {
            CommandHelpers.LogErrorAndExit("Could not decrypt the configuration. Make sure supplied passphrase is correct.", ex);
        }

        // Initialize must run before ModifySensitiveData, because the conversion callback relies
        // on the wrapper holding the passphrase.
        dpapi.Initialize(passphrase!);

        ConfigurationBackupRestoreHelpers.ModifySensitiveData(configServiceProvider, dpapi.FromAesToDPAPI);

        // Only top-level *.json files are copied, and each one overwrites a file of the same name
        // in the configs folder. Files with other extensions in the archive are not copied.
        foreach (var file in Directory.EnumerateFiles(tempDir, "*.json"))
        {
            Program.Logger.LogDebug($"Copy {file} to {Common.Infrastructure.CommonAppFolders.ConfigsFolder}");

            File.Copy(file, Path.Combine(Common.Infrastructure.CommonAppFolders.ConfigsFolder, Path.GetFileName(file)), overwrite: true);
        }
    }

    /// <summary>
    /// A V5 backup is a text file with one serialized value per line, in this order:
    /// StorageZoneConfig, storage center id, computer name, user account, backup name and an
    /// optional dictionary of settings. The method restores them in numbered stages, and settings
    /// read from the dictionary are applied last, so they override values set earlier.
    /// </summary>
    private static void RestoreFromV5Backup(FileInfo backupFile, string? passphrase, CommandHelpers.DPAPIWrapper dpapi)
    {
        if (passphrase.HasNoValue())
        {
            CommandHelpers.LogErrorAndExit("Passphrase is required.");
        }
        dpapi.Initialize(passphrase!);

        var iConfig = V6Config.GetWritable<StorageCenterOptions>();
        var szcp = default(StorageZoneConfig);
        var scid = default(string);
        var backupName = string.Empty;
        var scValues = new Dictionary<string, string>();

        try
        {
            using (var sr = new StreamReader(backupFile.FullName, true))
            {
                szcp = sr.ReadLine().Deserialize<StorageZoneConfig>();
                scid = sr.ReadLine().Deserialize<string>();
                // The computer name and user account are read only to move the reader on to the
                // backup name line.
                var compName = sr.ReadLine().Deserialize<string>();
                var userAccount = sr.ReadLine().Deserialize<string>();
                backupName = sr.ReadLine().Deserialize<string>();

                var scItems = sr.ReadLine();
                // If the sixth line is missing or empty, scValues stays as the empty dictionary.
                // The settings block at the end is then skipped.
                scValues = !string.IsNullOrEmpty(scItems) ? scItems.Deserialize<Dictionary<string, string>>() : scValues;
            }
        }
        catch (Exception e)
        {
            CommandHelpers.LogErrorAndExit($"Failed to restore configuration from '{backupName!}' backup.", e);
        }

        // Reading from the backup file
        if (szcp == null || scid.HasNoValue())
        {
            CommandHelpers.LogErrorAndExit($"Error reading Config setting from the file: {nameof(szcp)}");
        }
        // The dictionary must contain this key. With an empty or partial dictionary the indexer
        // throws KeyNotFoundException, and nothing here catches it.
        var primaryConfigServiceUrl = scValues[nameof(StorageCenterOptions.PrimaryConfigServiceUrl)];

        if (!iConfig.TryUpdate(x => x.SetIsPrimaryConfigServer(true)) ||
            !iConfig.TryUpdate(x => x.SetPrimaryConfigServiceUrl(primaryConfigServiceUrl))
        )
        {
            CommandHelpers.LogErrorAndExit($"Error saving Primary Zone Controller: {nameof(primaryConfigServiceUrl)} - '{primaryConfigServiceUrl}'");
        }

        // 1. set API level config
        if (!SavePassAndScid(passphrase!, scid!, dpapi))
        {
            CommandHelpers.LogErrorAndExit($"Error saving passphrase: {nameof(scid)} - '{scid}'");
        }

        // ZoneConfig settings
        // 2. set config using the local UpdateScConfig
        if (!UpdateSCConfig(szcp!.ZoneConfig, primaryConfigServiceUrl, dpapi))
        {
            CommandHelpers.LogErrorAndExit($"Error saving Config setting: {nameof(szcp.ZoneConfig)}");
        }
        // 3. POST to config service

        if (!UpdateSZConfigUsingCS(primaryConfigServiceUrl, passphrase, szcp))
        {
            CommandHelpers.LogErrorAndExit($"Error saving Config setting using the service: {nameof(primaryConfigServiceUrl)} - '{primaryConfigServiceUrl}'");
        }

        var scEnabled = szcp.ZoneConfig.StorageCenterEnabled;
        // bool.Parse accepts only "true" or "false", ignoring case and surrounding whitespace. Any
        // other text, including null, throws and is not caught here.
        if (!iConfig.TryUpdate(x => x.SetIsEnabled(bool.Parse(scEnabled!))))
        {
            CommandHelpers.LogErrorAndExit($"Error saving value: {nameof(szcp.ZoneConfig.StorageCenterEnabled)} - '{scEnabled}'");
        }

        // CloudStorageUploaderConfig settings
        if (szcp!.cloudStorageUploaderConfig != null)
        {
            // A null or empty account name is normalized to an empty string before the cloud
            // storage settings are applied.
            if (string.IsNullOrEmpty(szcp!.cloudStorageUploaderConfig.AzureAccountName))
            {
                szcp!.cloudStorageUploaderConfig.AzureAccountName = string.Empty;
            }
            UpdateCloudStorageConfig(szcp!.cloudStorageUploaderConfig, dpapi);
        }

        // Update StorageCenter, DeleteService, CifsConnector, SharePointConnector Settings
        if (scValues != null && scValues.Count > 0)
        {
            try
            {
                // These four calls run in this order and stop at the first exception. Every throw,
                // whether from a missing key, a parse error or a failed TryUpdate, is reported
                // once by the catch below.
                UpdateSCSettings(scValues);
                UpdateDeleteServiceSettings(scValues);
                UpdateNetworkShareConnectorSettings(scValues);
                UpdateSharePointConnectorSettings(scValues);
            }
            catch (Exception e)
            {
                CommandHelpers.LogErrorAndExit("Error saving StorageCenter configuration", e);
            }
        }

        Program.Logger.LogInformation($"Configuration from '{backupName}' backup was restored successfully!");
    }

    /// <summary>
    /// Both setters are passed to a single TryUpdate call. A false result or any exception gives
    /// false, and the exception is logged.
    /// </summary>
    private static bool SavePassAndScid(string passphrase, string scid, CommandHelpers.DPAPIWrapper dpapi)
    {
        try
        {
            var protectedPassphrase = dpapi.Protect(passphrase);
            var iConfig = V6Config.GetWritable<StorageCenterOptions>();
            var updateOptions = new List<Func<StorageCenterOptions, CallResult>>()
                                {
                                    x => x.SetTempData1(protectedPassphrase),
                                    x => x.SetStorageCenterId(scid)
                                };

            if (updateOptions.Any())
            {
                if (!iConfig.TryUpdate(updateOptions.ToArray()))
                {
                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            Program.Logger.LogError(ex, $"{nameof(SavePassAndScid)} Exception");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Adds a setter only for each field that has a value, so fields missing from the backup keep
    /// their current settings. SetIsPrimaryConfigServer(true) is always appended, so the list is
    /// never empty. The lambdas run inside TryUpdate, so a FromAesToDPAPI failure on TempData2 or
    /// StorageTempData surfaces there and ends in the catch with false.
    /// </summary>
    static bool UpdateSCConfig(StorageCenterConfig scConfig, string? configServiceUrl, CommandHelpers.DPAPIWrapper dpapi)
    {
        var iConfig = V6Config.GetWritable<StorageCenterOptions>();
        var blnReturn = false;

        try
        {
            var updateOptions = new List<Func<StorageCenterOptions, CallResult>>();

            if (scConfig.StorageLocation.HasValue())
            {
                updateOptions.Add(x => x.SetStorageLocation(scConfig.StorageLocation!));
            }

            if (scConfig.ZoneID.HasValue())
            {
                updateOptions.Add(x => x.SetZoneId(scConfig.ZoneID!));
            }

            if (configServiceUrl.HasValue())
            {
                updateOptions.Add(x => x.SetPrimaryConfigServiceUrl(configServiceUrl));
            }

            if (scConfig.StorageCenterEnabled.HasValue())
            {
                updateOptions.Add(x => x.SetIsEnabled(bool.Parse(scConfig.StorageCenterEnabled!)));
            }

            if (scConfig.MeldaRixUrl.HasValue())
            {
                updateOptions.Add(x => x.SetMeldaRixUrl(scConfig.MeldaRixUrl));
            }

            if (scConfig.TempData2.HasValue())
            {
                updateOptions.Add(x => x.SetTempData2(dpapi.FromAesToDPAPI(scConfig.TempData2)));
            }

            if (scConfig.StorageTempData.HasValue())
            {
                updateOptions.Add(x => x.SetStorageTempData(dpapi.FromAesToDPAPI(scConfig.StorageTempData)));
            }

            if (scConfig.StorageUserName.HasValue())
            {
                updateOptions.Add(x => x.SetStorageUserName(scConfig.StorageUserName));
            }

            // This is added without a condition, so every successful call marks this server as the
            // primary config server.
            updateOptions.Add(x => x.SetIsPrimaryConfigServer(true));

            if (updateOptions.Any())
            {
                if (!iConfig.TryUpdate(updateOptions.ToArray()))
                {
                    return blnReturn;
                }
            }

            blnReturn = true;
        }
        catch (Exception ex)
        {
            Program.Logger.LogError(ex, $"{nameof(UpdateSCConfig)} Exception");
            return blnReturn;
        }
        return blnReturn;
    }

    /// <summary>
    /// Stores the provider name on StorageCenterOptions first, in its own update, and then collects
    /// provider-specific fields for CloudStorageUploaderServiceOptions. The comparisons with
    /// StorageProviderType names are exact, case-sensitive string matches. A provider that is
    /// neither Azure nor S3 saves only the provider name. Note that the Azure account name goes
    /// through Protect, while the keys and names go through FromAesToDPAPI. The S3 endpoint and
    /// path-style flag are stored unchanged.
    /// </summary>
    private static bool UpdateCloudStorageConfig(CloudStorageUploaderConfig cloudStorageUploaderConfig, CommandHelpers.DPAPIWrapper dpapi)
    {
        var blnReturn = false;
        try
        {
            var iConfig = V6Config.GetWritable<StorageCenterOptions>();
            var iConfigUploader = V6Config.GetWritable<CloudStorageUploaderServiceOptions>();

            var updateOptions = new List<Func<CloudStorageUploaderServiceOptions, CallResult>>();

            if (!iConfig.TryUpdate(x => x.SetStorageProvider(cloudStorageUploaderConfig.StorageProvider)))
            {
                return blnReturn;
            }

            if (cloudStorageUploaderConfig.StorageProvider == StorageProviderType.Azure.ToString())
            {
                if (cloudStorageUploaderConfig.AzureAccountName.HasValue())
                {
                    updateOptions.Add(x => x.SetAzureAccountName(dpapi.Protect(cloudStorageUploaderConfig.AzureAccountName!)));
                }

                if (cloudStorageUploaderConfig.AzureSecretKey.HasValue())
                {
                    updateOptions.Add(x => x.SetAzureSecretKey(dpapi.FromAesToDPAPI(cloudStorageUploaderConfig.AzureSecretKey)));
                }

                if (cloudStorageUploaderConfig.AzureContainerName.HasValue())
                {
                    updateOptions.Add(x => x.SetAzureContainerName(dpapi.FromAesToDPAPI(cloudStorageUploaderConfig.AzureContainerName)));
                }
            }

            if (cloudStorageUploaderConfig.StorageProvider == StorageProviderType.S3.ToString())
            {
                if (cloudStorageUploaderConfig.S3AccessKey.HasValue())
                {
                    updateOptions.Add(x => x.SetS3AccessKey(dpapi.FromAesToDPAPI(cloudStorageUploaderConfig.S3AccessKey)));
                }

                if (cloudStorageUploaderConfig.S3SecretKey.HasValue())
                {
                    updateOptions.Add(x => x.SetS3SecretKey(dpapi.FromAesToDPAPI(cloudStorageUploaderConfig.S3SecretKey)));
                }

                if (cloudStorageUploaderConfig.S3ContainerName.HasValue())
                {
                    updateOptions.Add(x => x.SetS3BucketName(dpapi.FromAesToDPAPI(cloudStorageUploaderConfig.S3ContainerName)));
                }

                if (cloudStorageUploaderConfig.S3EndpointAddress.HasValue())
                {
                    updateOptions.Add(x => x.SetS3EndpointAddress(cloudStorageUploaderConfig.S3EndpointAddress));
                }

                if (cloudStorageUploaderConfig.S3ForcePathStyle.HasValue())
                {
                    updateOptions.Add(x => x.SetS3ForcePathStyle(cloudStorageUploaderConfig.S3ForcePathStyle));
                }
            }

            if (updateOptions.Any())
            {
                if (!iConfigUploader.TryUpdate(updateOptions.ToArray()))
                {
                    return blnReturn;
                }
            }

            blnReturn = true;
        }
        catch (Exception ex)
        {
            Program.Logger.LogError(ex, $"{nameof(UpdateCloudStorageConfig)} Exception");
            return blnReturn;
        }

        return blnReturn;
    }

    /// <summary>
    /// Picks a URL signer for the service URL and hashes the full request URI with the passphrase.
    /// It then POSTs the indented JSON of szcp to that URI with the hash in the h query parameter.
    /// A non-success status or an exception makes the result false, and exceptions are logged with
    /// the request URI.
    /// </summary>
    static bool UpdateSZConfigUsingCS(string configServiceUrl, string? passphrase, StorageZoneConfig szcp)
    {
        var blnReturn = true;
        var uriSigner = new ConfigServiceUrlSignerFactory().GetConfigServiceUrlSigner(configServiceUrl);
        Program.Logger.LogInformation($"{nameof(UpdateSZConfigUsingCS)} - Resolved ConfigService url signer {uriSigner.GetType()} for ConfigService url: {configServiceUrl}");
        // The client is used once for this request.
        var csClient = new HttpClient { BaseAddress = new Uri(configServiceUrl) };

        csClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        var json = szcp.Serialize(Newtonsoft.Json.Formatting.Indented);
        var uri = csClient.BaseAddress?.ToString() + "api/StroageZoneConfig/";
        var hash = uriSigner.GetHash(uri, passphrase);

        if (!string.IsNullOrEmpty(hash))
        {
            var signedPath = $"{uri}?&h={hash}";

            try
            {
                // upload to configuration service
                var initResponse = csClient.PostAsync(signedPath, new StringContent(json, System.Text.Encoding.UTF8, "application/json")).Result;
                if (!initResponse.IsSuccessStatusCode)
                {
                    blnReturn = false;
                }
            }
            catch (Exception ex)
            {
                blnReturn = false;
                Program.Logger.LogError(ex, $"{nameof(UpdateSZConfigUsingCS)} - Failed to set config on Primary, Request {uri}");
            }
        }
        else
        {
            Program.Logger.LogError($"{nameof(UpdateSZConfigUsingCS)} - unable to sign {uri}");
        }

        return blnReturn;
    }

    /// <summary>
    /// Every key in this list must be present in scValues. The indexers run inside the lambdas, so
    /// a missing key or a failed bool.Parse or Uri constructor throws from within TryUpdate and
    /// propagates to the caller's catch. Because this runs last in the V5 restore, values such as
    /// isPrimaryConfigServer and PrimaryConfigServiceUrl from the backup replace the ones set
    /// earlier.
    /// </summary>
    static void UpdateSCSettings(Dictionary<string, string?> scValues)
    {
        var iConfig = V6Config.GetWritable<StorageCenterOptions>();
        var updateOptions = new List<Func<StorageCenterOptions, CallResult>>
        {
            x => x.SetStorageCenterId(scValues["StorageCenterID"]!),
            x => x.SetConfigServiceUrl(scValues["ConfigServiceUrl"]!),
            x => x.SetIsPrimaryConfigServer(bool.Parse(scValues["isPrimaryConfigServer"]!)),
            x => x.SetIsMultitenant(bool.Parse(scValues["IsMultiTenant"]!)),
            x => x.SetPrimaryConfigServiceUrl(scValues["PrimaryConfigServiceUrl"]!),
            x => x.SetStorageLocation(scValues["StorageLocation"]!),
            x => x.SetStorageUserName(scValues["StorageUserName"]!),
            x => x.SetZoneId(scValues["ZoneID"]!),
            x => x.SetQueueServiceUrl(new Uri(scValues["queueSdkUri"]!)),
            x => x.SetStorageCenterUrl(scValues["StorageCenterUrl"]),
            x => x.SetIsEnabled(bool.Parse(scValues["StorageCenterEnabled"]!)),
            x => x.SetStorageProvider(scValues[nameof(StorageCenterOptions.StorageProvider)]!),
        };

        if (updateOptions.Any())
        {
            // TryUpdate will update the configs selectively. Applications can use SaveOrThrow when they want to update all configs, using a confirmation
            var tryUpdateResult = iConfig.TryUpdate([.. updateOptions]);

            if (!tryUpdateResult)
            {
                // The result converts to bool for the check, and its FailureMessage becomes the
                // exception text so the caller can report it.
                throw new GenericException(tryUpdateResult.FailureMessage);
            }
        }
    }

    /// <summary>
    /// Unlike the other setting updaters, each key here is optional and only present keys are
    /// applied. Values go through int.Parse. For example, a DeleteSvcStartEndInterval of "6" sets a
    /// retrieve interval of six hours.
    /// </summary>
    static void UpdateDeleteServiceSettings(Dictionary<string, string?> scValues)
    {
        var iConfig = V6Config.GetWritable<FileDeleteQueueProducerTaskOptions>();
        var updateOptions = new List<Func<FileDeleteQueueProducerTaskOptions, CallResult>>();

        if (scValues.TryGetValue("DeleteSvcRequestTimeout", out var deleteSvcRequestTimeout))
        {
            updateOptions.Add(x => x.SetHttpRequestTimeout(int.Parse(deleteSvcRequestTimeout!)));
        }

        if (scValues.TryGetValue("DeleteSvcTopLimit", out var deleteSvcTopLimit))
        {
            updateOptions.Add(x => x.SetTopLimitItemsPerRequest(int.Parse(deleteSvcTopLimit!)));
        }

        if (scValues.TryGetValue("DeleteSvcStartEndInterval", out var deleteSvcStartEndInterval))
        {
            updateOptions.Add(x => x.SetRetrieveInterval(TimeSpan.FromHours(int.Parse(deleteSvcStartEndInterval!))));
        }

        if (updateOptions.Any())
        {
            // TryUpdate will update the configs selectively. Applications can use SaveOrThrow when they want to update all configs, using a confirmation
            var tryUpdateResult = iConfig.TryUpdate([.. updateOptions]);

            if (!tryUpdateResult)
            {
                throw new GenericException(tryUpdateResult.FailureMessage);
            }
        }
    }

    /// <summary>
    /// The cifsConnectorUri key must be present, or the indexer throws when TryUpdate runs the
    /// setter.
    /// </summary>
    static void UpdateNetworkShareConnectorSettings(Dictionary<string, string?> scValues)
    {
        var iConfig = V6Config.GetWritable<NetworkShareConnectorOptions>();
        var updateOptions = new List<Func<NetworkShareConnectorOptions, CallResult>>
        {
            x => x.SetDefaultUrl(scValues["cifsConnectorUri"])
        };

        if (updateOptions.Any())
        {
            // TryUpdate will update the configs selectively. Applications can use SaveOrThrow when they want to update all configs, using a confirmation
            var tryUpdateResult = iConfig.TryUpdate([.. updateOptions]);

            if (!tryUpdateResult)
            {
                throw new GenericException(tryUpdateResult.FailureMessage);
            }
        }
    }

    /// <summary>
    /// The spConnectorUri key must be present, or the indexer throws when TryUpdate runs the
    /// setter.
    /// </summary>
    static void UpdateSharePointConnectorSettings(Dictionary<string, string?> scValues)
    {
        var iConfig = V6Config.GetWritable<SharePointConnectorOptions>();
        var updateOptions = new List<Func<SharePointConnectorOptions, CallResult>>
        {
            x => x.SetDefaultUrl(scValues["spConnectorUri"])
        };

        if (updateOptions.Any())
        {
            // TryUpdate will update the configs selectively. Applications can use SaveOrThrow when they want to update all configs, using a confirmation
            var tryUpdateResult = iConfig.TryUpdate([.. updateOptions]);

            if (!tryUpdateResult)
            {
                throw new GenericException(tryUpdateResult.FailureMessage);
            }
        }
    }
}
