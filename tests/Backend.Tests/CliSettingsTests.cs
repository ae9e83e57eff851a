/*
 * Exercises the settings layer the commands build on, in process rather than through the command
 * line. Load builds an SzcConfigurationManager with the default configuration plus component
 * storage for the test folder, then registers it as IOptionsManager alongside null loggers and the
 * component options. Tests resolve IWritableOptions and IOptions of StorageCenterOptions from that
 * provider. They check that an update is all or nothing, that a bad or missing file is recorded
 * while the others load, that a command refuses to run on load errors, and the rules
 * DiscoveryUrlValidator applies before approving a host.
 */
using System.Net;
using System.Text.Json.Nodes;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// The settings machinery the commands rest on: layered sources, load errors and saving sections.
/// </summary>
public class CliSettingsTests
{
    private readonly string _folder = CliRunner.NewRoot();

    private string StorageCenterFile => Path.Combine(_folder, "storagecenter-settings.json");

    private (SzcConfigurationManager Manager, ServiceProvider Services) Load()
    {
        var product = new Product(_folder);
        // SuppressSourceErrorLogging keeps load errors out of the log; the second test shows they
        // are still collected in manager.Errors.
        var manager = new SzcConfigurationManager(new ConfigurationManager(), true, new SzcConfigurationManagerOptions { SuppressSourceErrorLogging = true });
        manager.AddDefaultConfiguration().AddComponentStorage<ComponentOptionsBase>(product, false);
        var services = new ServiceCollection()
            .AddSingleton<IOptionsManager>(manager)
            .AddSingleton(typeof(ILogger<>), typeof(NullLogger<>))
            .AddComponentOptions(product)
            .BuildServiceProvider();
        return (manager, services);
    }

    [Fact]
    public void An_update_is_saved_only_when_every_change_succeeds_and_keeps_the_other_sections_of_its_file()
    {
        File.WriteAllText(StorageCenterFile, """{"StorageCenter":{"ZoneId":"zone1"},"WopiServer":{"PreviewProvider":"Collabora"}}""");
        var (_, services) = Load();
        var writable = services.GetRequiredService<IWritableOptions<StorageCenterOptions>>();

        // Both changes run as one update; SetStorageProvider rejects "Tape", so the whole update
        // fails, its FailureMessage names the bad value, and neither the in-memory value nor the
        // file gets zone2.
        var failed = writable.TryUpdate(x => x.SetZoneId("zone2"), x => x.SetStorageProvider("Tape"));
        Assert.False(failed);
        Assert.Contains("Tape", failed.FailureMessage);
        Assert.Equal("zone1", writable.Value.ZoneId);
        Assert.DoesNotContain("zone2", File.ReadAllText(StorageCenterFile));

        // Lower-case "s3" is accepted and saved as "S3"; the WopiServer section in the same file
        // survives, and plain IOptions sees the new ZoneId as well.
        Assert.True(writable.TryUpdate(x => x.SetZoneId("zone2"), x => x.SetStorageProvider("s3")));
        var saved = JsonNode.Parse(File.ReadAllText(StorageCenterFile))!;
        Assert.Equal("zone2", (string?)saved["StorageCenter"]!["ZoneId"]);
        Assert.Equal("S3", (string?)saved["StorageCenter"]!["StorageProvider"]);
        Assert.Equal("Collabora", (string?)saved["WopiServer"]!["PreviewProvider"]);
        Assert.Equal("zone2", services.GetRequiredService<Microsoft.Extensions.Options.IOptions<StorageCenterOptions>>().Value.ZoneId);
    }

    [Fact]
    public void A_broken_or_missing_settings_file_is_recorded_while_the_others_still_load()
    {
        File.WriteAllText(StorageCenterFile, """{"StorageCenter":{"ZoneId":"zone1"}}""");
        // This file is unparseable and networkshareconnector-settings.json is never created; both
        // are reported as errors by source path while storagecenter-settings.json still loads.
        File.WriteAllText(Path.Combine(_folder, "sharepointconnector-settings.json"), "{ not json");
        var (manager, services) = Load();

        Assert.True(manager.HasLoadErrors);
        Assert.Contains(manager.Errors, e => e.Source.EndsWith("sharepointconnector-settings.json"));
        Assert.Contains(manager.Errors, e => e.Source.EndsWith("networkshareconnector-settings.json"));
        Assert.DoesNotContain(manager.Errors, e => e.Source.EndsWith("storagecenter-settings.json"));
        Assert.Equal("zone1", services.GetRequiredService<IWritableOptions<StorageCenterOptions>>().Value.ZoneId);
    }

    [Fact]
    public void A_broken_settings_file_stops_the_commands_that_read_the_settings()
    {
        var root = CliRunner.NewRoot();
        var configs = Directory.CreateDirectory(Path.Combine(root, "Configs")).FullName;
        File.WriteAllText(Path.Combine(configs, "storagecenter-settings.json"), "{ not json");

        // dlp enqueue reads the settings, so the broken file makes it exit with 1 and report the
        // load errors.
        var (exitCode, output) = CliRunner.Run(root, "dlp", "enqueue", "Pending");

        Assert.Equal(1, exitCode);
        Assert.Contains("Configuration loaded with errors", output);
    }

    [Fact]
    public void Discovery_hosts_are_approved_only_on_addresses_they_may_use()
    {
        // Resolvers passed in place of name lookup: one returns the loopback address, the other a
        // public address.
        IPAddress[] Loopback(string _) => [IPAddress.Loopback];
        IPAddress[] Public(string _) => [IPAddress.Parse("203.0.113.7")];

        Assert.True(DiscoveryUrlValidator.ValidateForApproval("https://oos.example.test/", Public, null, null).IsValid);
        // A host resolving to loopback is refused unless it is named in the trusted hosts.
        Assert.False(DiscoveryUrlValidator.ValidateForApproval("https://oos.example.test/", Loopback, null, null).IsValid);
        // Trusted hosts are comma separated here, with spaces allowed around names, and one match
        // is enough.
        Assert.True(DiscoveryUrlValidator.ValidateForApproval("https://oos.example.test/", Loopback, null, "other.test, oos.example.test").IsValid);
        // Only web schemes pass; ftp is refused even for a public host.
        Assert.False(DiscoveryUrlValidator.ValidateForApproval("ftp://oos.example.test/", Public, null, null).IsValid);
        // A configured proxy makes approval fail, since the address the host resolves to is not
        // what the request would reach.
        Assert.False(DiscoveryUrlValidator.ValidateForApproval("https://oos.example.test/", Public, new WebProxy("http://proxy.test:8080"), null).IsValid);
        // A host that resolves to no address is refused.
        Assert.False(DiscoveryUrlValidator.ValidateForApproval("https://oos.example.test/", _ => [], null, null).IsValid);
    }
}
