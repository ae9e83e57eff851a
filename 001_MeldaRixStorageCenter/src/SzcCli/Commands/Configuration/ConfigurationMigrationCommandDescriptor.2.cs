using System.CommandLine;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration
{
	/// <summary>
	/// Defines the "migrate" command, which takes no options.
	/// </summary>
	public class ConfigurationMigrationCommandDescriptor : Command
	{
		public ConfigurationMigrationCommandDescriptor() : base("migrate", "Migrate configuration from previous version.")
		{
			this.Action = new ConfigurationMigrationCommandHandler();
		}
	}
}
