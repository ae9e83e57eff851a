/*
 * Declares the "restore" subcommand: a backup file path and its passphrase as positional
 * arguments, plus --force and --ps-exec-location options. It attaches a handler that reads these
 * symbols from the parse result.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace MeldaRix.StorageCenter.ToolBox.Commands.Configuration;

public class ConfigurationRestoreCommandDescriptor : Command
{
    public Argument<FileInfo> BackupPath { get; }
    public Argument<string> BackupPassphrase { get; }
    public Option<string> PsExecPath { get; }
    public Option<bool> ForceUpdate { get; }

    public ConfigurationRestoreCommandDescriptor() : base("restore", "Restores configuration from backup.")
    {
        
        // Positional order on the command line follows the Add order below: backup-path first,
        // then passphrase.
        BackupPath = new Argument<FileInfo>("backup-path", "Backup file name and/or location.");
        BackupPassphrase = new Argument<string>("passphrase", "Backup file passphrase.");
        ForceUpdate = new Option<bool>("--force", () =>  false, "Overwrite existing configuration if any");
        // The default is computed from Environment.CurrentDirectory each time the option is parsed
        // without a value.
        PsExecPath = new Option<string>("--ps-exec-location", () => Environment.CurrentDirectory, "PsExec location if differs from current directory.");

        Add(BackupPath);
        Add(BackupPassphrase);
        Add(ForceUpdate);
        Add(PsExecPath);
        // The handler keeps this descriptor to look up the argument and option values at
        // invocation.
        Handler = new ConfigurationRestoreCommandHandler(this);
    }
}
