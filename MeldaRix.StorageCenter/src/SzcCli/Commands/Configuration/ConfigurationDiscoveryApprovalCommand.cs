/*
 * Implements the "approve-discovery" command. Its handler passes all of its work to
 * ConfigurationMigrationCommandHandler.InitializeDiscoveryApproval and maps the boolean result to
 * exit code 0 or 1. The handler holds its dependencies as delegates. The public constructor fills
 * them with the program's service provider, proxy helper, V6 configuration, DNS lookup and
 * OnPremise XML loader. The internal constructor accepts replacements from within the assembly.
 * Because most dependencies are delegates, services are resolved only when the command runs, not
 * when the command tree is built.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Net;
using System.Threading.Tasks;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration
{
    public class ConfigurationDiscoveryApprovalCommand : Command
    {
        public ConfigurationDiscoveryApprovalCommand()
            : base("approve-discovery", "Validate and approve discovery addresses on this controller.")
        {
            // The handler takes no options, so the command declares none.
            this.Action = new ConfigurationDiscoveryApprovalHandler();
        }
    }

    /// <summary>
    /// Validates and approves discovery addresses on this controller and logs success,
    /// using the same helper that configuration migration uses.
    /// </summary>
    internal class ConfigurationDiscoveryApprovalHandler : AsynchronousCommandLineAction
    {
        /// <summary>
        /// Resolved once per invocation and passed as a value, while the other delegates are passed
        /// on for the helper to call.
        /// </summary>
        private readonly Func<IWritableOptions<WopiServerOptions>> _getWritable;
        private readonly Func<IWebProxy> _getProxy;
        /// <summary>
        /// Falls back to HttpClient.DefaultProxy when the configured proxy object is null.
        /// </summary>
        private readonly Func<IWebProxy, IWebProxy> _getEffectiveProxy;
        private readonly Func<StorageCenterOptions> _getStorageOptions;
        /// <summary>
        /// Host name resolution; its addresses are handed to the loader together with the URL.
        /// </summary>
        private readonly Func<string, IPAddress[]> _resolve;
        private readonly Func<string, IPAddress[], System.Xml.XmlDocument> _load;
        private readonly ILogger _logger;

        /// <summary>
        /// Program.Logger is read here when the handler is built, whereas the service provider and
        /// configuration are read only inside the lambdas.
        /// </summary>
        public ConfigurationDiscoveryApprovalHandler()
            : this(
                () => Program.ServiceProvider.GetRequiredService<IWritableOptions<WopiServerOptions>>(),
                () => new ProxyServiceHelpers().GetProxyObject(),
                proxy => proxy ?? System.Net.Http.HttpClient.DefaultProxy,
                () => V6Config.Get<StorageCenterOptions>(),
                addr => Dns.GetHostAddresses(addr),
                (url, addresses) => OnPremise.LoadXmlDocForApproval(url, addresses),
                Program.Logger)
        {
        }

        internal ConfigurationDiscoveryApprovalHandler(
            Func<IWritableOptions<WopiServerOptions>> getWritable,
            Func<IWebProxy> getProxy,
            Func<IWebProxy, IWebProxy> getEffectiveProxy,
            Func<StorageCenterOptions> getStorageOptions,
            Func<string, IPAddress[]> resolve,
            Func<string, IPAddress[], System.Xml.XmlDocument> load,
            ILogger logger)
        {
            _getWritable = getWritable;
            _getProxy = getProxy;
            _getEffectiveProxy = getEffectiveProxy;
            _getStorageOptions = getStorageOptions;
            _resolve = resolve;
            _load = load;
            _logger = logger;
        }

        public override Task<int> InvokeAsync(ParseResult parseResult,
            System.Threading.CancellationToken ct = new())
        {
            // Uses the same approval helper as the migration command, so changes to it affect both
            // commands.
            var approved = ConfigurationMigrationCommandHandler.InitializeDiscoveryApproval(
                _getWritable(), _getProxy, _getEffectiveProxy, _getStorageOptions,
                _resolve, _load, _logger, true);

            if (approved)
            {
                _logger.LogInformation("Discovery addresses approved for this controller.");
            }

            // Exit code 1 signals that approval was not granted; no message is logged for that
            // case here.
            return Task.FromResult(approved ? 0 : 1);
        }
    }
}
