/*
 * Implements the "backup" command. The descriptor declares the --output and --ps-exec-location
 * options and makes a ConfigurationBackupCommandHandler its action. The handler copies the
 * top-level *.json configuration files into a timestamped temp folder. It builds an options
 * service provider over that copy, unprotects and loads the TempData1 value into the DPAPI helper,
 * and converts the copy's sensitive fields with FromDPAPIToAes. It then zips the folder to the
 * chosen path. The temp folder is deleted in a finally block whether the run succeeds or fails.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1416 // Validate platform compatibility

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration
{
    public class ConfigurationBackupCommandDescriptor : Command
    {
        /// <summary>
        /// Has no default, so when it is omitted GetValue yields null and GetPathFromFileInfo gets
        /// only the default backup folder and the generated zip name.
        /// </summary>
        public Option<FileInfo> OutputPath { get; }

        public Option<string> PsExecPath { get; }

        public ConfigurationBackupCommandDescriptor() : base("backup", "Creates a backup of current configuration.")
        {
            OutputPath = new Option<FileInfo>("--output")
            {
                Description = "Backup file name and/or location."
            };

            // The default is the working directory when the command line is parsed, not the folder
            // of the executable.
            PsExecPath = new Option<string>("--ps-exec-location")
            {
                Description = "PsExec location if differs from current directory.",
                DefaultValueFactory = _ => Environment.CurrentDirectory
            };

            Add(OutputPath);
            Add(PsExecPath);

            // The handler keeps the descriptor so it can read both option values from the
            // ParseResult later.
            this.Action  = new ConfigurationBackupCommandHandler(this);
        }
    }

    [SupportedOSPlatform("windows")]
    public class ConfigurationBackupCommandHandler(ConfigurationBackupCommandDescriptor descriptor) : AsynchronousCommandLineAction
    {
        public override Task<int> InvokeAsync(ParseResult parseResult,
            System.Threading.CancellationToken ct = new()) // Cancel token parameters are optional, default for MS declaration
        {
            // Runs before any file is touched, so a missing PsExec setup leaves no temp folder
            // behind.
            var dpapi = CommandHelpers.EnsureDPAPIAccessible(parseResult.GetValue(descriptor.PsExecPath), descriptor.PsExecPath.Name);
            
            // The timestamp is local time to the second, so two runs in the same second share one
            // folder name and one default zip name.
            var tempConfigBackupFolderName = $"backup-{OnPremise.Version}-{DateTime.Now:yyyy-MM-dd-HH-mm-ss}";
            // The trailing separator lets the path be combined with file names and passed to the
            // helpers as a folder.
            var tempConfigBackupPath = Path.Combine(CommonAppFolders.TempFolder, tempConfigBackupFolderName).EnsureEndsWithDirectorySeparator();
            tempConfigBackupPath.EnsureDirectoryExists();

            try
            {
                // EnumerateFiles searches only the top directory here, so JSON files in subfolders
                // are not backed up.
                foreach (var inputFile in Directory.EnumerateFiles(CommonAppFolders.ConfigsFolder, "*.json"))
                {
                    Program.Logger.LogDebug($"Copy {inputFile} to {tempConfigBackupPath}");
                    // Overwrite is true, so a leftover folder from a run in the same second does
                    // not make the copy fail.
                    File.Copy(inputFile, Path.Combine(tempConfigBackupPath, Path.GetFileName(inputFile)), true);
                }

                //  The rest can be done against temp folder
                var sp = ConfigurationHelpers.CreateOptionsServiceProvider(tempConfigBackupPath);

                //  Storage Center passphrase
                var passwordMaybeProtectedStorageCenter = sp.GetRequiredService<Common.Infrastructure.Configuration.WritableOptions.IWritableOptions<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>>().Value.TempData1;
                // An empty TempData1 stops the backup, because there would be no value to
                // unprotect and give to Initialize.
                if (passwordMaybeProtectedStorageCenter.HasNoValue())
                {
                    CommandHelpers.LogErrorAndExit("Passphrase is not set. Storage center might not be configured.", null);
                }
                
                // Backup and restore operations should always be performed on a machine with service installed!!!
                var passwordSZ = dpapi.UnProtect(passwordMaybeProtectedStorageCenter);
                // Initialize has to run before ModifySensitiveData, because FromDPAPIToAes uses
                // the state it sets.
                dpapi.Initialize(passwordSZ);
                
                // The converted values are written through the provider built over the temp path,
                // so only the copies are changed.
                ConfigurationBackupRestoreHelpers.ModifySensitiveData(sp, dpapi.FromDPAPIToAes);

                var (backupFolder, backupFile) = 
                    CommandHelpers.GetPathFromFileInfo(CommonAppFolders.ConfigsBackupFolder, tempConfigBackupFolderName+".zip", parseResult.GetValue(descriptor.OutputPath));
                var backupFullPath = Path.Combine(backupFolder, backupFile);
                backupFullPath.EnsureDirectoryExists();
                
                // The last argument is false, so the JSON files sit at the root of the zip.
                // CreateFromDirectory throws if the target zip already exists.
                System.IO.Compression.ZipFile.CreateFromDirectory(tempConfigBackupPath, backupFullPath, System.IO.Compression.CompressionLevel.Optimal, false);

                Program.Logger.LogInformation($"Backup saved: {backupFullPath}");
            }
            finally
            {
                // Removes the copied configuration whether or not zipping succeeded.
                if (Directory.Exists(tempConfigBackupPath))
                {
                    Directory.Delete(tempConfigBackupPath, true);
                }
            }

            // Always returns 0. Failures arrive as exceptions or through LogErrorAndExit.
            return Task.FromResult(0);
        }
    }
}
