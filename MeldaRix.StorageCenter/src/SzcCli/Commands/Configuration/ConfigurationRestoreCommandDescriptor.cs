/*
 * Defines the "restore" subcommand. It takes two required positional arguments, the backup file
 * and its passphrase, plus two options: --force, which defaults to false, and --ps-exec-location,
 * which defaults to the current directory. The command is wired to
 * ConfigurationRestoreCommandHandler, which reads these values through the properties.
 */
using System.CommandLine;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration;

public class ConfigurationRestoreCommandDescriptor : Command
{
    public ConfigurationRestoreCommandDescriptor()
        : base("restore", "Restores configuration from backup.")
    {
        BackupPath = new Argument<FileInfo>("backup-path")
        {
            Description = "Backup file name and/or location."
        };
        BackupPassphrase = new Argument<string>("passphrase")
        {
            Description = "Backup file passphrase."
        };
        ForceUpdate = new Option<bool>("--force")
        {
            Description = "Overwrite existing configuration if any",
            DefaultValueFactory = _ => false
        };
        PsExecPath = new Option<string>("--ps-exec-location")
        {
            Description = "PsExec location if differs from current directory.",
            DefaultValueFactory = _ => Environment.CurrentDirectory
        };

        Add(BackupPath);
        Add(BackupPassphrase);
        Add(ForceUpdate);
        Add(PsExecPath);
        Action = new ConfigurationRestoreCommandHandler(this);
    }

    public Argument<FileInfo> BackupPath { get; }
    public Argument<string> BackupPassphrase { get; }

    public Option<string> PsExecPath { get; }
    public Option<bool> ForceUpdate { get; }
}
