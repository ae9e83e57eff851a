using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;

using System.CommandLine;
using System.CommandLine.Invocation;

using SzcDirectories = MeldaRix.StorageCenter.Common.Infrastructure.CommonAppFolders;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration
{
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	public class ConfigurationBackupCommandHandler : AsynchronousCommandLineAction
	{
		readonly ConfigurationBackupCommandDescriptor _descriptor;
		public ConfigurationBackupCommandHandler(ConfigurationBackupCommandDescriptor descriptor)
		{
			_descriptor = descriptor;
		}

		/// <summary>
		/// Works on copies in a timestamped temp folder so re-encrypting secrets never touches the
		/// live config files.
		/// </summary>
		public override Task<int> InvokeAsync(ParseResult parseResult, CancellationToken ct = default)
		{
			var dpapi = CommandHelpers.EnsureDPAPIAccessible(parseResult.GetValue(_descriptor.PsExecPath), _descriptor.PsExecPath.Name);

			// The timestamp names both the temp folder and the default zip, e.g.
			// backup-<version>-2024-01-31-14-05-09.zip.
			var timestamp = $"backup-{MeldaRix.Libraries.StorageCenter.OnPremise.Version}-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}";
			var tempDirectory = Path.Combine(SzcDirectories.TempFolder, timestamp).EnsureEndsWithDirectorySeparator();
			tempDirectory.EnsureDirectoryExists();

			try
			{
				// Copy configs to Temp
				foreach (var file in Directory.EnumerateFiles(SzcDirectories.ConfigsFolder, "*.json"))
				{
					Program.Logger.LogDebug("Copy " + file + " to " + tempDirectory);

					var destFile = Path.Combine(tempDirectory, Path.GetFileName(file));
					File.Copy(file, destFile, true);
				}

				var sp = ConfigurationHelpers.CreateOptionsServiceProvider(tempDirectory);

				// Stops here if the passphrase is missing, because nothing can be re-encrypted
				// without it.
				var passphrase = sp.GetRequiredService<IWritableOptions<StorageCenterOptions>>().Value.TempData1;
				if (passphrase.HasNoValue())
				{
					CommandHelpers.LogErrorAndExit("Passphrase is not set. Storage center might not be configured.");
				}

				// The passphrase is stored DPAPI-protected and is unprotected before AES is
				// initialized with it.
				var dpapi_key = dpapi.UnProtect(passphrase);

				// Initialize AES component with the passphrase
				dpapi.Initialize(dpapi_key);  // Required for translating OBS backup key to RFS-compatible format

				// Runs after Initialize, since FromDPAPIToAes needs the AES key; it rewrites the
				// secrets in the temp copies only.
				ConfigurationBackupRestoreHelpers.ModifySensitiveData(sp, dpapi.FromDPAPIToAes);  // Modify backup data to be used by RFS (first access by DPAPI('SZC configs' rfs) then AES)

				// Normalize backup path and filename
				var (backupFolder, backupFilename) = CommandHelpers.GetPathFromFileInfo(SzcDirectories.ConfigsBackupFolder, timestamp + ".zip", parseResult.GetValue(_descriptor.OutputPath));

				var backupFullPath = Path.Combine(backupFolder, backupFilename);
				backupFullPath.EnsureDirectoryExists();

				// false leaves out the temp folder name, so the JSON files sit at the root of the
				// zip.
				System.IO.Compression.ZipFile.CreateFromDirectory(tempDirectory, backupFullPath, System.IO.Compression.CompressionLevel.Optimal, false);

				Program.Logger.LogInformation("Backup saved: " + backupFullPath);
			}
			finally
			{
				// Always removes the temp folder, even on failure, so the secrets re-encrypted
				// with AES are not left on disk.
				if (Directory.Exists(tempDirectory))
				{
					Directory.Delete(tempDirectory, true);
				}
			}

			return Task.FromResult(0);
		}
	}
}
