/*
 * Declares the configuration "backup" command, with an optional output file and a PsExec location
 * that defaults to the working directory, and attaches a handler built from this descriptor.
 */
using System;
using System.CommandLine;
using System.IO;

namespace MeldaRix.StorageCenter.ToolBox.Commands.Configuration
{
    public class ConfigurationBackupCommandDescriptor : Command
    {
        /// <summary>
        /// This option has no default, so it is null when --output is omitted.
        /// </summary>
        public Option<FileInfo> OutputPath { get; }

        public Option<string> PsExecPath { get; }

        public ConfigurationBackupCommandDescriptor()
            : base(name: "backup", description: "Creates a backup of current configuration.")
        {
            OutputPath =
                new Option<FileInfo>(name: "--output",
                    description: "Backup file name and/or location.");

            PsExecPath =
                new Option<string>(name: "--ps-exec-location",
                    getDefaultValue: () => Environment.CurrentDirectory,
                    description: "PsExec location if differs from current directory.");

            Add(OutputPath);
            Add(PsExecPath);

            // The handler gets the descriptor itself so it can read both options.
            Handler = new ConfigurationBackupCommandHandler(this);
        }
    }
}
