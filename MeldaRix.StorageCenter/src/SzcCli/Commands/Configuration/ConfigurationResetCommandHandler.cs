/*
 * Zips the whole configs folder into a backup archive, then deletes the top-level JSON files from
 * that folder. The archive is written before any deletion, so an exception while zipping leaves
 * the configuration untouched.
 */
using System.CommandLine.Invocation;
using System.IO.Compression;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.SzcCli.Commands;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration;

public class ConfigurationResetCommandHandler : AsynchronousCommandLineAction
{
    private readonly ConfigurationResetCommandDescriptor _descriptor;

    public ConfigurationResetCommandHandler(ConfigurationResetCommandDescriptor descriptor)
    {
        _descriptor = descriptor;
    }

    public override Task<int> InvokeAsync(System.CommandLine.ParseResult parseResult, CancellationToken ct = default)
    {
        var fileInfo = parseResult.GetValue(_descriptor.OutputPath);
        // When --output is absent, the configs backup folder and this name template are passed on
        // for GetPathFromFileInfo to resolve.
        var (dirName, filename) =
            CommandHelpers.GetPathFromFileInfo(CommonAppFolders.ConfigsBackupFolder, "config-reset-{version}-{datetime}.zip", fileInfo);
        dirName.EnsureDirectoryExists();
        var path = Path.Combine(dirName, filename);
        // ZipFile.CreateFromDirectory throws if the target file already exists, and that exception
        // ends the run before the delete loop.
        ZipFile.CreateFromDirectory(CommonAppFolders.ConfigsFolder, path);
        Program.Logger.LogInformation("Settings dump saved: " + path);

        // EnumerateFiles searches only the top directory, so subfolders and non-JSON files remain
        // in place.
        foreach (var configFile in Directory.EnumerateFiles(CommonAppFolders.ConfigsFolder, "*.json"))
        {
            Program.Logger.LogInformation("Removing: " + configFile);
            if (File.Exists(configFile))
                File.Delete(configFile);
        }

        return Task.FromResult(0);
    }
}
