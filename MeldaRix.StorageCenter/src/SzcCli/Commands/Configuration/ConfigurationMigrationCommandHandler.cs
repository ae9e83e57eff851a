/*
 * Rebuilds the target product's configuration from the previous-version folder, saves each storage
 * section through its writable options, records approval of the discovery URL, and then deletes
 * the previous folder. Values are layered from the default configuration, then the files in the
 * previous folder, then a migration source, and the result is served through a service provider.
 * InitializeDiscoveryApproval takes a snapshot of the approval fields and checks the URL against
 * resolved addresses, the proxy and the trusted hosts. It then fetches the discovery document,
 * checks it for a proof key and the provider app, and writes the approval only if the snapshot
 * still matches. Proxy lookup, DNS and document loading come in as delegates, so the internal
 * constructor can replace them.
 */
using System;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Utilities;
using MeldaRix.StorageCenter.SzcCli.ConfigurationMigration;

namespace MeldaRix.StorageCenter.SzcCli.Commands.Configuration;

public class ConfigurationMigrationCommandHandler : AsynchronousCommandLineAction
{
    /// <summary>
    /// Product whose configuration storage items and component options are saved; the public
    /// constructor sets it to V6.
    /// </summary>
    private readonly Product _target;
    private readonly string _previousFolder;
    private readonly Func<IWebProxy?> _getProxy;
    private readonly Func<IWebProxy?, IWebProxy?> _getEffectiveProxy;
    /// <summary>
    /// Host-to-address lookup passed to the URL validator; the loader then receives the same
    /// validated addresses.
    /// </summary>
    private readonly Func<string, IPAddress[]?> _resolve;
    private readonly Func<string, IPAddress[]?, System.Xml.XmlDocument> _load;

    /// <summary>
    /// Supplies the live dependencies: the configured proxy object, HttpClient.DefaultProxy when
    /// that proxy is null, Dns.GetHostAddresses, and the on-premise loader that fetches a URL
    /// through pre-resolved addresses.
    /// </summary>
    public ConfigurationMigrationCommandHandler()
        : this(Product.V6, CommonAppFolders.ConfigsPreviousVersionFolder,
            () => new MeldaRix.Libraries.StorageCenter.ProxyServiceHelpers().GetProxyObject(),
            proxy => proxy ?? HttpClient.DefaultProxy,
            System.Net.Dns.GetHostAddresses,
            (url, addresses) => MeldaRix.Libraries.StorageCenter.OnPremise.LoadXmlDocForApproval(url, addresses))
    {
    }

    /// <summary>
    /// Stores each delegate as given, with no null checks.
    /// </summary>
    internal ConfigurationMigrationCommandHandler(Product target, string previousFolder, Func<IWebProxy?> getProxy, Func<IWebProxy?, IWebProxy?> getEffectiveProxy, Func<string, IPAddress[]?> resolve, Func<string, IPAddress[]?, System.Xml.XmlDocument> load)
    {
        _target = target;
        _previousFolder = previousFolder;
        _getProxy = getProxy;
        _getEffectiveProxy = getEffectiveProxy;
        _resolve = resolve;
        _load = load;
    }

	public override Task<int> InvokeAsync(System.CommandLine.ParseResult parseResult, CancellationToken ct = new CancellationToken())
	{
		var configurationBuilder = new ConfigurationManager();
		// Sources are added in a fixed order: the default configuration, then the previous-version
		// files read from the previous folder, then the migration source, then component
		// configuration built from the previous folder.
		SzcConfigurationManager configurationManager = new SzcConfigurationManager(configurationBuilder, true, null);
		configurationManager.AddDefaultConfiguration();
		configurationManager.Sources.Add(new V5ConfigurationSource(_previousFolder, Program.Logger));
		configurationManager.Sources.Add(new V5ToV6ConfigurationMigrationSource(Program.Logger));
		configurationManager.AddComponentConfiguration(new Product(_previousFolder), null!);

		// The same manager instance serves as both IOptionsManager and IStateManager, so saved
		// options and state share one store; every ILogger<T> resolves to NullLogger, which keeps
		// resolved components silent.
		var services = new ServiceCollection()
			.AddSingleton<IOptionsManager>(_ => configurationManager)
			.AddSingleton<IStateManager>(_ => configurationManager)
			.AddTransient(typeof(Microsoft.Extensions.Logging.ILogger<>), typeof(Microsoft.Extensions.Logging.Abstractions.NullLogger<>))
			.AddComponentOptions(_target)
			;

		using var sp = services.BuildServiceProvider();
		foreach (var configurationStorageItem in _target.ConfigurationStorage)
		{
			// Closing the open generic over the item's type and casting to the non-generic
			// IWritableOptions lets Init be called without knowing the type at compile time.
			Type type = typeof(IWritableOptions<>).MakeGenericType(configurationStorageItem.Type);
			if (sp.GetService(type) is IWritableOptions writableConfiguration)
			{
				writableConfiguration.Init(true);
				Program.Logger.LogInformation("Saving '{Section}' to {ConfigFile}", configurationStorageItem.SectionName, configurationStorageItem.FilePath);
			}
			else
			{
				// An unresolved type is only logged; the loop continues and the migration does not
				// fail.
				Program.Logger.LogInformation("Settings for type '{Type}' not resolved ", configurationStorageItem.Type.Name);
			}
		}

		// Must run before InitializeDiscoveryApproval, because its storage-options delegate reads
		// StorageCenterOptions through V6Config.
		V6Config.SetServiceProvider(sp);
		var wopiOptions = sp.GetRequiredService<IWritableOptions<WopiServerOptions>>();
		// The bool result is not checked, so a failed approval still reaches "Migration
		// completed." and the folder deletion.
		InitializeDiscoveryApproval(wopiOptions, _getProxy, _getEffectiveProxy, () => V6Config.Get<StorageCenterOptions>(), _resolve, _load, Program.Logger);
		Program.Logger.LogInformation("Migration completed.");

		//cleanup
		if (Directory.Exists(_previousFolder))
		{
			// Recursive delete, done only after every section has been saved and approval
			// attempted.
			Directory.Delete(_previousFolder, true);
		}

		// Runs synchronously and returns exit code 0 in every path that does not throw.
		return Task.FromResult(0);
	}

	/// <summary>
	/// Returns true when approval is already present or is written. With reapproveLocal false it
	/// sets both global and local approval, once. With reapproveLocal true it always revalidates
	/// and rewrites only the local approval.
	/// </summary>
	internal static bool InitializeDiscoveryApproval(IWritableOptions<WopiServerOptions> writable, Func<IWebProxy?> getProxy, Func<IWebProxy?, IWebProxy?> getEffectiveProxy, Func<StorageCenterOptions> getStorageOptions, Func<string, IPAddress[]?> resolve, Func<string, IPAddress[]?, System.Xml.XmlDocument> load, Microsoft.Extensions.Logging.ILogger logger, bool reapproveLocal = false)
	{
		WopiServerOptions options = writable.Value;
		var url = options.OfficeOnlineServerUri?.ToString();
		if (string.IsNullOrEmpty(url))
		{
			if (reapproveLocal)
			{
				logger.LogError("Cannot approve discovery addresses: no discovery URL is configured.");
			}
			// Without a URL, migration mode returns true because there is nothing to approve,
			// while re-approve mode returns false.
			return !reapproveLocal;
		}

		// In migration mode, any approved URL or address list that is already present is kept
		// untouched.
		if (!reapproveLocal && (options.ApprovedDiscoveryUrl != null || options.ApprovedDiscoveryAddresses != null))
		{
			return true;
		}

		// Snapshot compared inside TryUpdate, so a concurrent edit during the network checks
		// aborts the write.
		var originalApprovedUrl = options.ApprovedDiscoveryUrl;
		var originalApprovedAddresses = options.ApprovedDiscoveryAddresses;
		var originalRevision = options.ApprovedDiscoveryRevision;
		var originalLocalUrl = options.LocalApprovedDiscoveryUrl;
		var originalLocalAddresses = options.LocalApprovedDiscoveryAddresses;
		var originalSynchronization = options.SynchronizedDiscoveryApproval;
		var originalProvider = options.PreviewProvider;

		try
		{
			var proxy = getProxy();
			var storageOptions = getStorageOptions();
			// An enabled proxy that cannot be obtained fails the approval instead of falling back
			// to a direct connection.
			if (storageOptions.Proxy.IsEnabled && proxy == null)
			{
				logger.LogError("Cannot initialize discovery address approval: the configured proxy is unavailable.");
				return false;
			}

			var nodeProxy = getEffectiveProxy(proxy);
			var validation = DiscoveryUrlValidator.ValidateForApproval(url, resolve, nodeProxy, storageOptions.TrustedDiscoveryHosts);
			if (!validation.IsValid)
			{
				logger.LogError("Cannot initialize discovery address approval: {Reason}", validation.Reason);
				return false;
			}


			// A null address list becomes an empty array, so the saved approval never holds null.
			var addresses = validation.ValidatedAddresses?.Select(address => address.ToString()).ToArray() ?? [];
			var xml = load(url.TrimEnd('/') + "/hosting/discovery", validation.ValidatedAddresses!);
			// The app name looked up depends on the preview provider, matched case-insensitively;
			// any other value selects "Word".
			var provider = string.Equals(originalProvider, "Collabora", StringComparison.OrdinalIgnoreCase) ? "writer" : "Word";
			var hasProofKey = !string.IsNullOrEmpty(xml.SelectSingleNode("//wopi-discovery/proof-key")?.Attributes?["value"]?.Value);
			var hasProvider = xml.SelectSingleNode("//wopi-discovery/net-zone[@name='external-https']/app[@name='" + provider + "']") != null;
			// Both checks must pass: a non-empty proof-key value, and the provider app under the
			// external-https net-zone.
			if (!hasProofKey || !hasProvider)
			{
				logger.LogError("Cannot initialize discovery address approval: the discovery document is missing the expected provider or proof key.");
				return false;
			}

			var update = writable.TryUpdate(value =>
			{
				// The URL comparison ignores case, while every other field is compared ordinally
				// against the snapshot.
				if (!string.Equals(value.OfficeOnlineServerUri?.ToString(), url, StringComparison.OrdinalIgnoreCase) ||
					!string.Equals(value.PreviewProvider, originalProvider, StringComparison.Ordinal) ||
					!string.Equals(value.ApprovedDiscoveryUrl, originalApprovedUrl, StringComparison.Ordinal) ||
					!string.Equals(value.ApprovedDiscoveryAddresses, originalApprovedAddresses, StringComparison.Ordinal) ||
					!string.Equals(value.ApprovedDiscoveryRevision, originalRevision, StringComparison.Ordinal) ||
					!string.Equals(value.LocalApprovedDiscoveryUrl, originalLocalUrl, StringComparison.Ordinal) ||
					!string.Equals(value.LocalApprovedDiscoveryAddresses, originalLocalAddresses, StringComparison.Ordinal) ||
					!string.Equals(value.SynchronizedDiscoveryApproval, originalSynchronization, StringComparison.Ordinal))
				{
					return CallResult.Fail("Discovery configuration changed during validation.");
				}

				if (!reapproveLocal)
				{
					// A changed content URL is deliberately trusted only after the same
					// address snapshot validates the current online discovery document.
					value.SetApprovedDiscovery(url, addresses);
					// The "N" format gives 32 hex digits with no hyphens; a new revision marks
					// every fresh global approval.
					value.SetApprovedDiscoveryRevision(Guid.NewGuid().ToString("N"));
				}

				// Runs in both modes, so local approval always follows a successful validation.
				value.SetLocalApprovedDiscovery(url, addresses);
				return CallResult.Success();
			});
			if (!update)
			{
				logger.LogError("Cannot save discovery address approval: {Reason}", update.FailureMessage);
			}
			// The update result converts to the bool return value.
			return update;
		}
		catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or System.Xml.XmlException or System.Net.Sockets.SocketException or OperationCanceledException)
		{
			logger.LogError("Cannot initialize discovery address approval. Verify DNS, proxy settings and discovery connectivity. Error type: {ErrorType}", ex.GetType().Name);
			return false;
		}
	}
}
