/*
 * Migrates configuration from the previous version's folder into the current layout and removes
 * the old folder afterwards. It layers configuration sources: defaults, then the version-5 files,
 * then a V5-to-V6 migration source, then component configuration read from the previous-version
 * folder. Later sources override earlier keys in Microsoft.Extensions.Configuration. The manager
 * is exposed as options and state manager to a service provider. Each V6 storage entry's writable
 * options is then initialized so its section is written out.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.ToolBox.ConfigurationMigration;

namespace MeldaRix.StorageCenter.ToolBox.Commands.Configuration;

/// <summary>
/// Registers the "migrate" subcommand with no arguments or options.
/// </summary>
public class ConfigurationMigrationCommandDescriptor : Command
{
    public ConfigurationMigrationCommandDescriptor() : base("migrate", "Migrate configuration from previous version.")
    {
        Handler = new ConfigurationMigrationCommandHandler();
    }
}

public class ConfigurationMigrationCommandHandler : ICommandHandler
{
    public int Invoke(InvocationContext context)
    {
        return InvokeAsync(context).GetAwaiter().GetResult();
    }

    public Task<int> InvokeAsync(InvocationContext context)
    {
        var configurationManager = new SzcConfigurationManager(new Microsoft.Extensions.Configuration.ConfigurationManager(), true, null);

        configurationManager.AddDefaultConfiguration();
        configurationManager.Sources.Add(new V5ConfigurationSource(CommonAppFolders.ConfigsPreviousVersionFolder, Program.Logger));
        configurationManager.Sources.Add(new V5ToV6ConfigurationMigrationSource(Program.Logger));

        configurationManager.AddComponentConfiguration(new Product(CommonAppFolders.ConfigsPreviousVersionFolder));

        // Disposed at the end of the method; ILogger<> resolves to NullLogger so component option
        // code stays quiet and only Program.Logger reports progress.
        using var serviceProvider = new ServiceCollection()
            .AddSingleton<IOptionsManager>(_ => configurationManager)
            .AddSingleton<IStateManager>(_ => configurationManager)
            .AddTransient(typeof(ILogger<>), typeof(Microsoft.Extensions.Logging.Abstractions.NullLogger<>))
            .AddComponentOptions(Product.V6)
            .BuildServiceProvider();

        foreach(var t in Product.V6.ConfigurationStorage)
        {
            // The options type is known only at runtime from the storage list, so the closed
            // IWritableOptions<T> type is built by reflection.
            var writableServiceType = typeof(IWritableOptions<>).MakeGenericType(t.Type);
            // A type with no registration is logged and skipped, not treated as an error.
            if (serviceProvider.GetService(writableServiceType) is IWritableOptions wo)
            {
                wo.Init(true);
                Program.Logger.LogInformation($"Saving '{t.SectionName}' to {t.FilePath}");
            }
            else Program.Logger.LogInformation($"Settings for type '{t.Type.Name}' not resolved ");
        }

        Program.Logger.LogInformation("Migration completed.");
        // The previous-version folder is deleted even when some types were skipped above.
        if (Directory.Exists(CommonAppFolders.ConfigsPreviousVersionFolder))
        {
            Directory.Delete(CommonAppFolders.ConfigsPreviousVersionFolder, true);
        }
        return Task.FromResult(1);
    }
}
