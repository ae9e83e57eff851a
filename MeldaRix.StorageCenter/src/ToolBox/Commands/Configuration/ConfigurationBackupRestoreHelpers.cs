/*
 * Re-encodes every sensitive setting across the five writable option types (storage center, CICO
 * service, cloud uploader, network share connector, SharePoint connector) by passing each current
 * value through a caller-supplied transformer and writing the result back. The backup command
 * passes FromDPAPIToAes. Results of all updates are folded into one CallResult, and a failure ends
 * the process with its message and exception.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRix.StorageCenter.ToolBox.Commands.Configuration;

public class ConfigurationBackupRestoreHelpers
{
    public static void ModifySensitiveData(IServiceProvider sp, Func<string, string> dataTransformer)
    {
        // Starts from success so the first Eval has a neutral value to combine with.
        var result = CallResult.AssumeSuccess();

        var storageCenter = sp.GetRequiredService<IWritableOptions<StorageCenterOptions>>();
        // Each TryUpdate reads the current value inside its lambda, transforms it and stores it.
        // The Eval calls are not guarded, so every later update still runs after an earlier one
        // fails, and the combined result keeps the failure.
        result = CallResult.Eval([result, storageCenter.TryUpdate(x => x.SetTempData1(dataTransformer(storageCenter.Value.TempData1)))]);
        result = CallResult.Eval([result, storageCenter.TryUpdate(x => x.SetTempData2(dataTransformer(storageCenter.Value.TempData2)))]);
        result = CallResult.Eval([result, storageCenter.TryUpdate(x => x.SetStorageTempData(dataTransformer(storageCenter.Value.StorageTempData)))]);
        // The proxy password lives on a nested Proxy object, so the setter is reached through
        // x.Proxy.
        result = CallResult.Eval([result, storageCenter.TryUpdate(x => x.Proxy.SetPassword(dataTransformer(storageCenter.Value.Proxy.Password)))]);

        var cico = sp.GetRequiredService<IWritableOptions<CicoServiceOptions>>();
        result = CallResult.Eval([result, cico.TryUpdate(x => x.SetTempData4(dataTransformer(cico.Value.TempData4)))]);
        
        var cloudUploaded = sp.GetRequiredService<IWritableOptions<CloudStorageUploaderServiceOptions>>();
        result = CallResult.Eval([result, cloudUploaded.TryUpdate(x => x.SetAzureAccountName(dataTransformer(cloudUploaded.Value.AzureAccountName)))]);
        result = CallResult.Eval([result, cloudUploaded.TryUpdate(x => x.SetAzureContainerName(dataTransformer(cloudUploaded.Value.AzureContainerName)))]);
        result = CallResult.Eval([result, cloudUploaded.TryUpdate(x => x.SetAzureSecretKey(dataTransformer(cloudUploaded.Value.AzureSecretKey)))]);
        result = CallResult.Eval([result, cloudUploaded.TryUpdate(x => x.SetS3AccessKey(dataTransformer(cloudUploaded.Value.S3AccessKey)))]);
        result = CallResult.Eval([result, cloudUploaded.TryUpdate(x => x.SetS3BucketName(dataTransformer(cloudUploaded.Value.S3BucketName)))]);
        result = CallResult.Eval([result, cloudUploaded.TryUpdate(x => x.SetS3SecretKey(dataTransformer(cloudUploaded.Value.S3SecretKey)))]);
        
        var cifs = sp.GetRequiredService<IWritableOptions<NetworkShareConnectorOptions>>();
        result = CallResult.Eval([result, cifs.TryUpdate(x => x.SetTempData3(dataTransformer(cifs.Value.TempData3)))]);
        
        var sharepoint = sp.GetRequiredService<IWritableOptions<SharePointConnectorOptions>>();
        result = CallResult.Eval([result, sharepoint.TryUpdate(x => x.SetTempData4(dataTransformer(sharepoint.Value.TempData4)))]);

        // Checked only once, after all fields were attempted, so one error report covers the whole
        // batch.
        if (!result)
            CommandHelpers.LogErrorAndExit("Backup re-encryption failed: " + result.FailureMessage, result.Exception);
    }
}
