/*
 * Sets up and runs the command-line tool. Initialize loads configuration from defaults plus
 * component storage, registers the options manager and logging in a service container, reads
 * client settings from toolbox-settings.json, and passes the built provider to V6Config. Main then
 * builds a root command with config, dlp and storage groups and dispatches the arguments to it.
 * The static properties share these objects with other code, and they stay null until Initialize
 * has run.
 */
using System.CommandLine;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Common.Infrastructure.Logging;
using MeldaRix.StorageCenter.ToolBox.Commands;
using MeldaRix.StorageCenter.ToolBox.Commands.Configuration;

namespace MeldaRix.StorageCenter.ToolBox
{
    internal class Program
    {
        /// <summary>
        /// Created during type initialization, before Initialize, so logging works while
        /// configuration loads. The same instance goes to AddComponentStorage and into the
        /// container.
        /// </summary>
        public static ILogger Logger { get; } = Log4NetLoggerProvider.ConsoleLogger(Assembly.GetExecutingAssembly().GetName().Name ?? "ToolBox");

        /// <summary>
        /// Set only by Initialize. Until then, reading it yields null despite the non-nullable
        /// type.
        /// </summary>
        public static SzcConfigurationManager OptionsManager { get; private set; } = null!;
        public static ToolBoxSettings ToolBoxSettings { get; private set; } = null!;
        public static IServiceProvider ServiceProvider { get; private set; } = null!;

        private static async Task Main(string[] args)
        {
            // Runs before any command is built or invoked, so handlers find OptionsManager,
            // ToolBoxSettings and ServiceProvider already set.
            Initialize();

            // toolbox storage ...
            var command = new Command("storage", "Storage Tools")
            {
                new StorageDiagnosticScanCommandDescriptor(),
            };
            // Lets "st" on the command line select the storage group as well.
            command.AddAlias("st");
            var rootCommand = new RootCommand("MeldaRix Storage Zone Controller CLI");

            // toolbox config ...
            var configCommand = new Command("config", "Configuration management")
            {
                // toolbox config backup ...
                new ConfigurationBackupCommandDescriptor(),

                // toolbox config restore ...
                new ConfigurationRestoreCommandDescriptor(),

                // toolbox config migrate ...
                new ConfigurationMigrationCommandDescriptor(),

                // toolbox config reset ...
                new ConfigurationResetCommandDescriptor(),

                // toolbox config recovery ...
                new ConfigurationRecoveryCommandDescriptor()
            };
            rootCommand.AddCommand(configCommand);

            // toolbox dlp ...
            var dlpCommand = new Command("dlp", "Data Loss Prevention")
            {
                // toolbox dlp enqueue-existing-items ...
                new DlpEnqueueExistingItemsCommandDescriptor()
            };
            rootCommand.AddCommand(dlpCommand);
            rootCommand.AddCommand(command);

            // Parses the arguments, picks the matching subcommand and awaits its handler.
            await rootCommand.InvokeAsync(args);
        }

        private static void Initialize()
        {
            var optionsManagerOptions = new SzcConfigurationManagerOptions { SuppressSourceErrorLogging = true};
            OptionsManager = new SzcConfigurationManager(new ConfigurationManager(), true, optionsManagerOptions);
            OptionsManager
                // Register default configurations
                .AddDefaultConfiguration()

                // Register component-specific configurations
                .AddComponentStorage<ComponentOptionsBase>(Product.V6, false, Logger);

            // Create ServiceCollection and fill it with options
            var serviceCollection = new ServiceCollection();
            // The factory returns the existing static instance, so the container and
            // OptionsManager share one manager.
            serviceCollection.AddSingleton<IOptionsManager>(_ => OptionsManager);

            // Register dynamic configuration-options interface
            serviceCollection.AddComponentOptions(Product.V6);

            serviceCollection.AddSingleton(Logger);
            // Open-generic mapping: a request for any ILogger<T> resolves to LogRedirector<T>.
            serviceCollection.AddSingleton(typeof(ILogger<>), typeof(LogRedirector<>));

            // AddJsonFile without the optional flag throws if the file is missing. Get returns
            // null if the file supplies no values, leaving ToolBoxSettings null.
            ToolBoxSettings = new ConfigurationBuilder()
                .AddJsonFile("toolbox-settings.json")
                .Build()
                .Get<ToolBoxSettings>();

            // Built after every registration above. Services added to the collection later would
            // not be visible through this provider.
            ServiceProvider = serviceCollection.BuildServiceProvider();
            V6Config.SetServiceProvider(ServiceProvider);
        }
    }

    /// <summary>
    /// Bound from JSON by property name, so the file needs an SfClient object with ClientId and
    /// ClientSecret keys.
    /// </summary>
    public class ToolBoxSettings
    {
        public SfClient SfClient { get; set; }
    }

    public class SfClient
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }
}
