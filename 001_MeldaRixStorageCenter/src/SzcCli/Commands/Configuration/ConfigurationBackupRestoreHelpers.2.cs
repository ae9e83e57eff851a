using Microsoft.Extensions.DependencyInjection;

using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration
{
	public class ConfigurationBackupRestoreHelpers
	{
		/// <summary>
		/// Applies dataTransformer to every stored secret across the component options. A failure
		/// is kept in result and the remaining updates still run; one combined error then exits
		/// after all of them.
		/// </summary>
		public static void ModifySensitiveData(IServiceProvider sp, Func<string, string> dataTransformer)
		{
			var result = CallResult.AssumeSuccess(); // we want to try everything

			// StorageCenterOptions
			var storageCenter = sp.GetRequiredService<IWritableOptions<StorageCenterOptions>>();
			// Each lambda reads the current Value of the same options object, so each field is
			// transformed exactly once.
			result = CallResult.Eval(result, storageCenter.TryUpdate(x => x.SetTempData1(dataTransformer(storageCenter.Value.TempData1))));
			result = CallResult.Eval(result, storageCenter.TryUpdate(x => x.SetTempData2(dataTransformer(storageCenter.Value.TempData2))));
			result = CallResult.Eval(result, storageCenter.TryUpdate(x => x.SetStorageTempData(dataTransformer(storageCenter.Value.StorageTempData))));
			result = CallResult.Eval(result, storageCenter.TryUpdate(x => x.Proxy.SetPassword(dataTransformer(storageCenter.Value.Proxy.Password))));

			// CicoServiceOptions
			var cico = sp.GetRequiredService<IWritableOptions<CicoServiceOptions>>();
			result = CallResult.Eval(result, cico.TryUpdate(x => x.SetTempData4(dataTransformer(cico.Value.TempData4))));

			// CloudStorageUploaderServiceOptions
			var cloudUploaded = sp.GetRequiredService<IWritableOptions<CloudStorageUploaderServiceOptions>>();
			// Account and container names go through the transformer as well, so restore must
			// reverse these fields too.
			result = CallResult.Eval(result, cloudUploaded.TryUpdate(x => x.SetAzureAccountName(dataTransformer(cloudUploaded.Value.AzureAccountName))));
			result = CallResult.Eval(result, cloudUploaded.TryUpdate(x => x.SetAzureContainerName(dataTransformer(cloudUploaded.Value.AzureContainerName))));
			result = CallResult.Eval(result, cloudUploaded.TryUpdate(x => x.SetAzureSecretKey(dataTransformer(cloudUploaded.Value.AzureSecretKey))));
			result = CallResult.Eval(result, cloudUploaded.TryUpdate(x => x.SetS3AccessKey(dataTransformer(cloudUploaded.Value.S3AccessKey))));
			result = CallResult.Eval(result, cloudUploaded.TryUpdate(x => x.SetS3BucketName(dataTransformer(cloudUploaded.Value.S3BucketName))));
			result = CallResult.Eval(result, cloudUploaded.TryUpdate(x => x.SetS3SecretKey(dataTransformer(cloudUploaded.Value.S3SecretKey))));

			var cifs = sp.GetRequiredService<IWritableOptions<NetworkShareConnectorOptions>>();
			result = CallResult.Eval(result, cifs.TryUpdate(x => x.SetTempData3(dataTransformer(cifs.Value.TempData3))));

			var sharepoint = sp.GetRequiredService<IWritableOptions<SharePointConnectorOptions>>();
			result = CallResult.Eval(result, sharepoint.TryUpdate(x => x.SetTempData4(dataTransformer(sharepoint.Value.TempData4))));

			// Save results
			if (!result)
			{
				CommandHelpers.LogErrorAndExit($"Backup re-encryption failed: {result.FailureMessage}", result.Exception);
			}
		}
	}
}
