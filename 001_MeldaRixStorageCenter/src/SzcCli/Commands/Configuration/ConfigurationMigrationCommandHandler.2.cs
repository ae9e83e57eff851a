using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.SzcCli.ConfigurationMigration;

using System.CommandLine;
using System.CommandLine.Invocation;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration
{
	public class ConfigurationMigrationCommandHandler : AsynchronousCommandLineAction
	{
		/// <summary>
		/// Builds the current configuration by layering defaults, the previous-version files and a
		/// migration source, then writes each component out.
		/// </summary>
		public override Task<int> InvokeAsync(ParseResult parseResult, CancellationToken ct = default)
		{
			// Prepare configuration for current version
			var manager = new SzcConfigurationManager(new ConfigurationManager());

			manager.AddDefaultConfiguration();
			// Read configuration from previous version
			manager.Sources.Add(new V5ConfigurationSource(CommonAppFolders.ConfigsPreviousVersionFolder, Program.Logger));
			// Added after the V5 source so it comes later in the source order.
			manager.Sources.Add(new V5ToV6ConfigurationMigrationSource(Program.Logger));

			manager.AddComponentConfiguration(new Common.Infrastructure.Product(CommonAppFolders.ConfigsPreviousVersionFolder));

			using var serviceProvider = new ServiceCollection()
				.AddSingleton<IOptionsManager>(_ => manager)
				.AddSingleton<IStateManager>(_ => manager)
				.AddTransient(typeof(Microsoft.Extensions.Logging.ILogger<>), typeof(Microsoft.Extensions.Logging.Abstractions.NullLogger<>))
				.AddComponentOptions(Product.V6)
				.BuildServiceProvider();


			// Save in current format
			foreach (var component in Product.V6.ConfigurationStorage)
			{
				Type optionType = typeof(IWritableOptions<>).MakeGenericType(component.Type);

				if (serviceProvider.GetService(optionType) is IWritableOptions writableOptions)
				{
					// We need force first updated, so it will be saved to file
					writableOptions.Init(true);
					Program.Logger.LogInformation($"Saving '{component.SectionName}' to {component.FilePath}");
				}
				else
				{
					// Components that are not registered are logged and skipped, so migration
					// continues for the rest.
					Program.Logger.LogInformation($"Settings for type '{component.Type.Name}' not resolved ");
				}
			}

			Program.Logger.LogInformation("Migration completed.");

			// The previous-version folder is deleted only after every component has been
			// processed, so a second run has nothing to migrate.
			if (Directory.Exists(CommonAppFolders.ConfigsPreviousVersionFolder))
			{
				Directory.Delete(CommonAppFolders.ConfigsPreviousVersionFolder, true);
			}
			// Returns 1 on completion, unlike the other commands, which return 0.
			return Task.FromResult(1);
		}
	}
}
