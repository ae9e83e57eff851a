/*
 * Sets up configuration and dependency injection, then parses the command line and runs the chosen
 * subcommand. Initialize runs first and fills the static OptionsManager, SzcCliSettings and
 * ServiceProvider, which command code reads through Program. V6Config receives the same provider.
 * Main then builds a command tree of config, dlp and storage groups, parses the arguments and
 * returns the invoked command's exit code.
 */
using System;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MeldaRix.Libraries;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Common.Infrastructure.Logging;
using MeldaRix.StorageCenter.SzcCli.Commands;
using MeldaRix.StorageCenter.SzcCli.Commands.Configuration;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace MeldaRix.StorageCenter.SzcCli
{
    internal class Program
    {
        /// <summary>
        /// Created when the type loads, before Initialize, so Initialize can pass it to
        /// AddComponentStorage. The logger name falls back to "SzcCli" when the assembly name is
        /// null.
        /// </summary>
        public static ILogger Logger { get; } = Log4NetLoggerProvider.ConsoleLogger(Assembly.GetExecutingAssembly().GetName().Name ?? "SzcCli");

        /// <summary>
        /// Null until Initialize runs, as are SzcCliSettings and ServiceProvider.
        /// </summary>
        public static SzcConfigurationManager OptionsManager { get; private set; } = null;

        public static SzcCliSettings SzcCliSettings { get; private set; } = null;

        public static IServiceProvider ServiceProvider { get; private set; } = null;

        private static async Task<int> Main(string[] args)
        {
            // Must run before parsing so that command handlers find the static settings and
            // provider already set.
            Initialize();

            var rootCommand = new RootCommand($"MeldaRix Storage Zone Controller CLI {MeldaRix.Libraries.StorageCenter.OnPremise.Version}");

            #region Config commands

            var cmd = new Command("config", "Configuration management");
            cmd.Add(new ConfigurationBackupCommandDescriptor());
            cmd.Add(new ConfigurationRestoreCommandDescriptor());
            cmd.Add(new ConfigurationMigrationCommandDescriptor());
            cmd.Add(new ConfigurationResetCommandDescriptor());
            cmd.Add(new ConfigurationRecoveryCommandDescriptor());
            cmd.Add(new ConfigurationDiscoveryApprovalCommand());
            rootCommand.Add(cmd);
            #endregion

            #region Dlp commands

            var dlpCmd = new Command("dlp", "Data Loss Prevention");
            dlpCmd.Add(new DlpEnqueueExistingItemsCommandDescriptor());
            rootCommand.Add(dlpCmd);
            #endregion


            #region Storage commands

            var storageCmd = new Command("storage", "Storage Tools");
            storageCmd.Add(new MeldaRix.StorageCenter.SzcCli.Commands.StorageDiagnostic.StorageDiagnosticScanCommandDescriptor());
            rootCommand.Add(storageCmd);
            #endregion

            // With a termination timeout set, System.CommandLine handles a termination signal by
            // cancelling the handler's token, then waits up to 2 seconds for it to finish.
            var invokeConfig = new InvocationConfiguration()
            {
                ProcessTerminationTimeout = TimeSpan.FromSeconds(2)
            };

            var parseResult = rootCommand.Parse(args);
            // The handler's integer result becomes the process exit code.
            return await parseResult.InvokeAsync(invokeConfig);
        }

        private static void Initialize()
        {
            // Do not print configuration errors in console.
            var options = new SzcConfigurationManagerOptions() { SuppressSourceErrorLogging = true, };
            OptionsManager = new SzcConfigurationManager(new ConfigurationManager(), true, options: options);

            OptionsManager
                .AddDefaultConfiguration()
                .AddComponentStorage<ComponentOptionsBase>(Product.V6, false, Logger);

            var services = new ServiceCollection();
            // The factory returns the existing static instance, so the container and
            // Program.OptionsManager share one manager.
            services.AddSingleton<IOptionsManager>(static _ => OptionsManager);
            services.AddComponentOptions(Product.V6);
            services.AddSingleton(Logger);
            // An open generic mapping: every ILogger<T> request resolves to LogRedirector<T>.
            services.AddSingleton(typeof(Microsoft.Extensions.Logging.ILogger<>), typeof(LogRedirector<>));

            // Finally initialize options for SzcCli itself.
            var config = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build();
            // The whole file is bound to SzcCliSettings. The JSON file is not marked optional, so
            // building the configuration throws if it is absent.
            SzcCliSettings = config.Get<SzcCliSettings>();

            ServiceProvider = services.BuildServiceProvider();
            // Runs only after the provider is built, so V6Config gets the same registrations as
            // the CLI.
            V6Config.SetServiceProvider(ServiceProvider);
        }
    }
}
