using System.CommandLine;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration
{
	/// <summary>
	/// Defines the "backup" command and wires its options to ConfigurationBackupCommandHandler.
	/// </summary>
	public class ConfigurationBackupCommandDescriptor : Command
	{
		public Option<FileInfo> OutputPath { get; }

		public Option<string> PsExecPath { get; }

		public ConfigurationBackupCommandDescriptor() : base("backup", "Creates a backup of current configuration.")
		{
			OutputPath = new Option<FileInfo>("--output") { Description = "Backup file name and/or location." };
			// With no value given, the current working directory is used as the PsExec location.
			PsExecPath = new Option<string>("--ps-exec-location") { Description = "PsExec location if differs from current directory.", DefaultValueFactory = _ => Environment.CurrentDirectory };

			this.Add(OutputPath);
			this.Add(PsExecPath);
			this.Action = new ConfigurationBackupCommandHandler(this);
		}
	}
}
