/*
 * Rewrites a fixed set of thirteen secret fields in five options types through one string
 * transformer. The fields come from the storage center, CICO, cloud uploader, network share and
 * SharePoint options, all resolved from the given service provider. Each field gets its own
 * TryUpdate call, and every result is folded into a single CallResult. If the folded result shows
 * a failure, its message and exception go to LogErrorAndExit. The backup command passes
 * FromDPAPIToAes as the transformer, so the provider decides which files are rewritten.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Utilities;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration
{
    public class ConfigurationBackupRestoreHelpers
    {
        /// <summary>
        /// dataTransformer is called once per field with that field's current value, and its return
        /// value replaces the field.
        /// </summary>
        public static void ModifySensitiveData(IServiceProvider sp, Func<string, string> dataTransformer)
        {
            // Starts from success so that Eval only has earlier results to combine with.
            CallResult result = CallResult.AssumeSuccess();
            
            //  Storage Center options
            var storageCenter = sp.GetRequiredService<IWritableOptions<StorageCenterOptions>>();
        
            // TryUpdate is evaluated as an argument before Eval runs, so every field update is
            // attempted even after an earlier one failed.
            result = CallResult.Eval(result, storageCenter.TryUpdate(x=>x.SetTempData1(dataTransformer(storageCenter.Value.TempData1))));
            result = CallResult.Eval(result, storageCenter.TryUpdate(x=>x.SetTempData2(dataTransformer(storageCenter.Value.TempData2))));
            result = CallResult.Eval(result, storageCenter.TryUpdate(x=>x.SetStorageTempData(dataTransformer(storageCenter.Value.StorageTempData))));
            // The nested proxy password goes through the same Value-read and TryUpdate pattern as
            // the top-level fields.
            result = CallResult.Eval(result, storageCenter.TryUpdate(x=>x.Proxy.SetPassword(dataTransformer(storageCenter.Value.Proxy.Password))));
            
            //  CICO service options
            var cico = sp.GetRequiredService<IWritableOptions<CicoServiceOptions>>();
            // CICO options carry a single secret field here, TempData4.
            result = CallResult.Eval(result, cico.TryUpdate(x=>x.SetTempData4(dataTransformer(cico.Value.TempData4))));
            
            //  Cloud uploaded options
            var cloudUploaded = sp.GetRequiredService<IWritableOptions<CloudStorageUploaderServiceOptions>>();
            // The six cloud uploader fields cover both Azure and S3 settings and are converted
            // whichever provider is in use.
            result = CallResult.Eval(result, cloudUploaded.TryUpdate(x=>x.SetAzureAccountName(dataTransformer(cloudUploaded.Value.AzureAccountName))));
            result = CallResult.Eval(result, cloudUploaded.TryUpdate(x=>x.SetAzureContainerName(dataTransformer(cloudUploaded.Value.AzureContainerName))));
            result = CallResult.Eval(result, cloudUploaded.TryUpdate(x=>x.SetAzureSecretKey(dataTransformer(cloudUploaded.Value.AzureSecretKey))));
            result = CallResult.Eval(result, cloudUploaded.TryUpdate(x=>x.SetS3AccessKey(dataTransformer(cloudUploaded.Value.S3AccessKey))));
            result = CallResult.Eval(result, cloudUploaded.TryUpdate(x=>x.SetS3BucketName(dataTransformer(cloudUploaded.Value.S3BucketName))));
            result = CallResult.Eval(result, cloudUploaded.TryUpdate(x=>x.SetS3SecretKey(dataTransformer(cloudUploaded.Value.S3SecretKey))));

            //  CIFS options
            var cifs = sp.GetRequiredService<IWritableOptions<NetworkShareConnectorOptions>>();
            result = CallResult.Eval(result, cifs.TryUpdate(x=>x.SetTempData3(dataTransformer(cifs.Value.TempData3))));

            //  Sharepoint options
            var sharepoint = sp.GetRequiredService<IWritableOptions<SharePointConnectorOptions>>();
            // SharePoint's TempData4 is a separate field from the CICO one, read from its own
            // options type.
            result = CallResult.Eval(result, sharepoint.TryUpdate(x=>x.SetTempData4(dataTransformer(sharepoint.Value.TempData4))));

            // A single failure among the thirteen updates is enough to report the whole
            // re-encryption as failed.
            if (!result)
            {
                // The message is built from the combined result, and its exception is passed on
                // for logging.
                CommandHelpers.LogErrorAndExit("Backup re-encryption failed: " + result.FailureMessage, result.Exception);
            }
        }
    }
}
