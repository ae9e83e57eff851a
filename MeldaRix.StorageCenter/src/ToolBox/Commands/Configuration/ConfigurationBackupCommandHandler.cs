/*
 * Builds a zip backup of the JSON configuration files in which DPAPI-protected secrets are
 * re-encrypted with AES, so they can be read without this machine's DPAPI keys. Work proceeds in a
 * fixed order. It checks that DPAPI is reachable, copies every top-level *.json file into a
 * timestamped temp folder, builds an options service provider over that copy, and unprotects the
 * stored passphrase. It then initializes the DPAPI helper with that passphrase and rewrites the
 * sensitive fields through ModifySensitiveData before zipping the folder. The live configuration
 * files are only read; the temp folder is removed in a finally block whether or not the backup
 * succeeds.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO.Compression;
using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Libraries;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;

namespace MeldaRix.StorageCenter.ToolBox.Commands.Configuration;

[SupportedOSPlatform("windows")]
public class ConfigurationBackupCommandHandler : ICommandHandler
{
    /// <summary>
    /// Supplies the option symbols (PsExecPath, OutputPath) used to read parsed values from the
    /// invocation context.
    /// </summary>
    private readonly ConfigurationBackupCommandDescriptor _descriptor;


    public int Invoke(InvocationContext context)
    {
        // The synchronous entry point blocks on the async path, so both entry points share one
        // implementation.
        return InvokeAsync(context).GetAwaiter().GetResult();
    }

    public ConfigurationBackupCommandHandler(ConfigurationBackupCommandDescriptor descriptor)
    {
        _descriptor = descriptor;
    }

    public Task<int> InvokeAsync(InvocationContext context)
    {
        // Runs before any file is touched, so a missing DPAPI setup stops the command before a
        // temp folder exists; the option's name is passed along with its value.
        var dpapi = CommandHelpers.EnsureDPAPIAccessible(context.ParseResult.GetValueForOption(_descriptor.PsExecPath), _descriptor.PsExecPath!.Name);
        // The name combines the on-premise version with a local timestamp in yyyy-MM-dd-HH-mm-ss
        // form, and it is reused both as the temp folder name and as the default zip name.
        var backupName = $"backup-{MeldaRix.Libraries.StorageCenter.OnPremise.Version}-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}";
        var tempDir = Path.Combine(CommonAppFolders.TempFolder, backupName).EnsureEndsWithDirectorySeparator();
        tempDir.EnsureDirectoryExists();
        try
        {
            foreach (var f in Directory.EnumerateFiles(CommonAppFolders.ConfigsFolder, "*.json"))
            {
                Program.Logger.LogDebug("Copy " + f + " to " + tempDir);
                // Overwrite is allowed because a folder with the same timestamp name can already
                // hold files from a run in the same second.
                File.Copy(f, Path.Combine(tempDir, Path.GetFileName(f)), overwrite: true);
            }
            var sp = ConfigurationHelpers.CreateOptionsServiceProvider(tempDir);
            var passphraseEncrypted = sp.GetRequiredService<IWritableOptions<StorageCenterOptions>>().Value.TempData1;
            // Without the encrypted passphrase in TempData1 nothing can be re-encrypted, so the
            // command ends here with an error.
            if(passphraseEncrypted.HasNoValue())
                CommandHelpers.LogErrorAndExit("Passphrase is not set. Storage center might not be configured.");
            
            var passphrase = dpapi.UnProtect(passphraseEncrypted);
            // Initialize must follow UnProtect and precede ModifySensitiveData, since
            // FromDPAPIToAes needs the passphrase to produce AES values.
            dpapi.Initialize(passphrase);
            ConfigurationBackupRestoreHelpers.ModifySensitiveData(sp, dpapi.FromDPAPIToAes);
            // Without --output, the file goes to ConfigsBackupFolder as backupName plus ".zip".
            var (outputDirectory, outputFile) = CommandHelpers.GetPathFromFileInfo(CommonAppFolders.ConfigsBackupFolder, backupName + ".zip", context.ParseResult.GetValueForOption(_descriptor.OutputPath));
            var backupFile = Path.Combine(outputDirectory, outputFile);
            backupFile.EnsureDirectoryExists();
            // Passing false for includeBaseDirectory puts the JSON files at the zip root instead
            // of under a folder named after the backup.
            ZipFile.CreateFromDirectory(tempDir, backupFile, CompressionLevel.Optimal, false);
            Program.Logger.LogInformation("Backup saved: " + backupFile);
        }
        finally
        {
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, true);
            }
        }

        return Task.FromResult(0);
    }
}
