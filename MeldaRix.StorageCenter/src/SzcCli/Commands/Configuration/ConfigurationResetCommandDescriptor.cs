/*
 * Defines the "reset" subcommand with one optional --output option for the dump location, and
 * attaches a ConfigurationResetCommandHandler that reads that option back through OutputPath.
 */
using System.CommandLine;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration;

public class ConfigurationResetCommandDescriptor : Command
{
    public ConfigurationResetCommandDescriptor()
        : base("reset", "Dump existing configuration \"as-is\" and clean up configuration folder.")
    {
        OutputPath = new Option<FileInfo>("--output")
        {
            Description = "Settings dump file name and/or location."
        };

        Add(OutputPath);
        Action = new ConfigurationResetCommandHandler(this);
    }

    public Option<FileInfo> OutputPath { get; }
}
