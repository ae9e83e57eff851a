/*
 * Dumps the configuration folder as-is into a zip and then deletes its top-level JSON files,
 * leaving the tool ready for fresh configuration. Deletion happens only after the zip call
 * returns, so a failed dump leaves the settings untouched.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace MeldaRix.StorageCenter.ToolBox.Commands.Configuration;

public class ConfigurationResetCommandDescriptor : Command
{
    /// <summary>
    /// Optional --output; when absent, the dump goes to ConfigsBackupFolder under the default file
    /// name.
    /// </summary>
    public Option<FileInfo> OutputPath { get; }

    public ConfigurationResetCommandDescriptor() : base("reset", "Dump existing configuration \"as-is\" and clean up configuration folder.")
    {
        OutputPath = new Option<FileInfo>("--output", "Settings dump file name and/or location.");
        Add(OutputPath);
        
        Handler = new ConfigurationResetCommandHandler(this);
    }
}

public class ConfigurationResetCommandHandler  : ICommandHandler
{
    private readonly ConfigurationResetCommandDescriptor _descriptor;
    public ConfigurationResetCommandHandler(ConfigurationResetCommandDescriptor descriptor)
    {
        _descriptor = descriptor;
    }


    public int Invoke(InvocationContext context)
    {
        return InvokeAsync(context).GetAwaiter().GetResult();
    }

    public Task<int> InvokeAsync(InvocationContext context)
    {
        //backup
        var (outputDirectory, outputFile) = CommandHelpers.GetPathFromFileInfo(CommonAppFolders.ConfigsBackupFolder, "config-reset-{version}-{datetime}.zip", context.ParseResult.GetValueForOption(_descriptor.OutputPath));
        // ZipFile.CreateFromDirectory throws if the destination directory is missing, so it is
        // created first.
        outputDirectory.EnsureDirectoryExists();
        var backupFile = Path.Combine(outputDirectory, outputFile);
        // Zips the whole configuration folder, including non-JSON files and subfolders, unlike the
        // deletion below, which touches only top-level *.json files.
        ZipFile.CreateFromDirectory(CommonAppFolders.ConfigsFolder, backupFile);
        Program.Logger.LogInformation("Settings dump saved: " + backupFile);
        
        foreach (var f in Directory.EnumerateFiles(CommonAppFolders.ConfigsFolder, "*.json"))
        {
            Program.Logger.LogInformation("Removing: " + f);
            // The existence check skips a file that disappeared between enumeration and deletion.
            if (File.Exists(f)) File.Delete(f);
        }
        
        return Task.FromResult(0);
    }
}
