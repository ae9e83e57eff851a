/*
 * Runs the built command-line tool against a scratch root to check the config migrate and
 * approve-discovery commands end to end. Each test gets a fresh folder from CliRunner.NewRoot and
 * writes the inputs the command reads: a registry export, per-service XML and JSON settings, or
 * zone settings. It then runs the command through CliRunner.Run and reads back the JSON files
 * written under Configs. DiscoveryServer starts a local ZoneServicesServer whose discovery
 * document lists one app with a docx view action, so approval can meet a document that has or
 * lacks the app the command expects.
 */
using System.Text;
using System.Text.Json.Nodes;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.Stubs.Dpapi;
using Xunit;

namespace Backend.Tests;

public class CliMigrationTests
{
    private const string Registry = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Obrotro";

    /// <summary>
    /// File.ReadAllText throws on a missing file, so any assertion that goes through this helper
    /// also proves the command created that file.
    /// </summary>
    private static JsonNode Settings(string root, string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(root, "Configs", file)))!;

    /// <summary>The zone services stand-in serving a discovery document with the given apps.</summary>
    private static ZoneServicesServer DiscoveryServer(string root, string app = "Word")
    {
        var data = Path.Combine(root, "zone-services.json");
        // Builds {"discovery":{"apps":{app:[{"name":"view","ext":"docx"}]}}}; passing Excel
        // instead of the default Word gives a document that approve-discovery refuses as missing
        // the expected provider, as the last test shows.
        File.WriteAllText(data, new JsonObject { ["discovery"] = new JsonObject { ["apps"] = new JsonObject { [app] = JsonNode.Parse("""[{"name":"view","ext":"docx"}]""") } } }.ToJsonString());
        return new ZoneServicesServer(data);
    }

    [Fact]
    public void Migrate_maps_the_previous_reg_config_and_json_settings_approves_discovery_and_removes_the_folder()
    {
        var root = CliRunner.NewRoot();
        // The server is started before the registry export is written because its Url becomes the
        // owaUrl value, which the migration then has to approve against this running server.
        using var server = DiscoveryServer(root);
        var previous = Path.Combine(root, "ConfigsPreviousVersion");
        // Each previous-version service folder holds one config file the migration maps: the
        // SCFileCleanSvc timer, the WopiServer co-authoring flag and the SCAVScanSvc scanner
        // settings.
        Directory.CreateDirectory(Path.Combine(previous, "SCFileCleanSvc"));
        Directory.CreateDirectory(Path.Combine(previous, "WopiServer"));
        Directory.CreateDirectory(Path.Combine(previous, "SCAVScanSvc"));
        // Registry value names map with changed casing (ZoneID to ZoneId, isPrimaryConfigServer to
        // IsPrimaryConfigServer); dword:000003e8 is hexadecimal for 1000, the
        // TopLimitItemsPerRequest asserted later, and the doubled backslashes in the string value
        // read back as the single-backslash UNC path.
        File.WriteAllText(Path.Combine(previous, "zone.reg"), $"""
            Windows Registry Editor Version 5.00

            [{Registry}\StorageCenter]
            "ZoneID"="zone1"
            "StorageLocation"="\\\\fileserver\\zone"
            "isPrimaryConfigServer"=dword:00000001
            "DeleteSvcTopLimit"=dword:000003e8

            [{Registry}\StorageZone]
            @="the key's default value"
            "DLPEnabled"=dword:00000001

            [{Registry}\StorageZone\FilePreviewsConfig]
            "owaUrl"="{server.Url}/"

            [{Registry}\StorageZone\StorageCenters]
            "sc1"="https://sc1.acme.test/"

            [{Registry}\StorageZone\CloudStorageUploaderConfig]
            "AzureAccountName"="initechstore"
            """);
        // DeleteTimerInterval is in milliseconds: 60000 becomes the Period 00:01:00 of
        // FileDeleteQueueProcessorTask.
        File.WriteAllText(Path.Combine(previous, "SCFileCleanSvc", "SCFileCleanSvc.exe.config"),
            """<configuration><appSettings><add key="DeleteTimerInterval" value="60000"/></appSettings></configuration>""");
        File.WriteAllText(Path.Combine(previous, "WopiServer", "web.config"),
            """<configuration><appSettings><add key="coauthEnabled" value="1"/></appSettings></configuration>""");
        // av-scan-timeout is also milliseconds, so 5000 becomes the scanner Timeout 00:00:05,
        // while command-file becomes FileToRun.
        File.WriteAllText(Path.Combine(previous, "SCAVScanSvc", "settings.json"), """{ "command-file": "scan.exe", "av-scan-timeout": "5000" }""");
        // TrustedDiscoveryHosts names the loopback address the local server listens on; it comes
        // back as LocalApprovedDiscoveryAddresses, and the refusal test below shows a loopback
        // discovery URL is rejected when no trusted host is set.
        File.WriteAllText(Path.Combine(previous, "storagecenter-settings.json"), """{"StorageCenter":{"TrustedDiscoveryHosts":"127.0.0.1"}}""");

        var (exitCode, output) = CliRunner.Run(root, "config", "migrate");

        Assert.Equal(0, exitCode);
        // The migration removes the whole previous-version folder; the command output is the
        // assertion message, so a failed run shows why.
        Assert.False(Directory.Exists(previous), output);
        var storageCenter = Settings(root, "storagecenter-settings.json");
        Assert.Equal("zone1", (string?)storageCenter["StorageCenter"]!["ZoneId"]);
        // StartsWith lets the stored location carry a trailing separator after the share path.
        Assert.StartsWith(@"\\fileserver\zone", (string?)storageCenter["StorageCenter"]!["StorageLocation"]);
        Assert.True((bool)storageCenter["StorageCenter"]!["IsPrimaryConfigServer"]!);
        Assert.Equal("https://sc1.acme.test/", (string?)storageCenter["StorageCenter"]!["StorageCenterInfo"]!["sc1"]);
        Assert.True((bool)storageCenter["WopiServer"]!["CoAuthEnabled"]!);
        Assert.Equal(server.Url + "/", (string?)storageCenter["WopiServer"]!["ApprovedDiscoveryUrl"]);
        Assert.Equal("127.0.0.1", (string?)storageCenter["WopiServer"]!["LocalApprovedDiscoveryAddresses"]);
        var service = Settings(root, "storagecenterservice-settings.json");
        Assert.True((bool)service["DlpFileScanTask"]!["IsEnabled"]!);
        Assert.Equal(1000, (int)service["FileDeleteQueueProducerTask"]!["TopLimitItemsPerRequest"]!);
        Assert.Equal("00:01:00", (string?)service["FileDeleteQueueProcessorTask"]!["Period"]);
        Assert.Equal("scan.exe", (string?)service["AntivirusFileScanTask"]!["CommandLineScannerSettings"]!["FileToRun"]);
        Assert.Equal("00:00:05", (string?)service["AntivirusFileScanTask"]!["CommandLineScannerSettings"]!["Timeout"]);
        // Secrets are stored as base64 of protected bytes; DpapiStandIn.Unprotect with the shared
        // entropy and this root's machine.key must give back the original account name.
        var accountName = Convert.FromBase64String((string)service["CloudStorageUploaderService"]!["AzureAccountName"]!);
        Assert.Equal("initechstore", Encoding.UTF8.GetString(DpapiStandIn.Unprotect(accountName, PlatformEncryption.AdditionalEntropy, Path.Combine(root, "machine.key"))));
        // Connector settings and the state file are created even though the previous version
        // supplied nothing for them.
        foreach (var file in new[] { "networkshareconnector-settings.json", "sharepointconnector-settings.json", "storagecenter-state.json" })
            Assert.True(File.Exists(Path.Combine(root, "Configs", file)), file);
    }

    [Fact]
    public void Migrate_without_a_previous_version_folder_writes_the_default_sections()
    {
        var root = CliRunner.NewRoot();

        // With no ConfigsPreviousVersion folder the command still succeeds and writes defaults,
        // such as StorageCenter.IsEnabled set to false and an initial
        // FileDeleteQueueProducerTaskState.
        var (exitCode, output) = CliRunner.Run(root, "config", "migrate");

        Assert.Equal(0, exitCode);
        Assert.Contains("Migration completed.", output);
        Assert.False((bool)Settings(root, "storagecenter-settings.json")["StorageCenter"]!["IsEnabled"]!);
        Assert.NotNull(Settings(root, "storagecenter-state.json")["FileDeleteQueueProducerTaskState"]);
    }

    /// <summary>
    /// Overwrites storagecenter-settings.json on each call so one test can rerun approve-discovery
    /// with different inputs; a null discoveryUrl or trustedHosts is written as an explicit JSON
    /// null, and ApprovedDiscoveryRevision is a marker later checked to be kept.
    /// </summary>
    private static void WriteZoneSettings(string root, string discoveryUrl, string? trustedHosts)
    {
        var configs = Directory.CreateDirectory(Path.Combine(root, "Configs")).FullName;
        File.WriteAllText(Path.Combine(configs, "storagecenter-settings.json"), new JsonObject
        {
            ["StorageCenter"] = new JsonObject { ["ZoneId"] = "zone1", ["TrustedDiscoveryHosts"] = trustedHosts },
            ["WopiServer"] = new JsonObject { ["OfficeOnlineServerUri"] = discoveryUrl, ["ApprovedDiscoveryRevision"] = "shared-revision" },
        }.ToJsonString());
    }

    [Fact]
    public void Approve_discovery_reapproves_the_local_address_and_keeps_the_shared_approval()
    {
        var root = CliRunner.NewRoot();
        using var server = DiscoveryServer(root);
        WriteZoneSettings(root, server.Url, "localhost;127.0.0.1");

        var (exitCode, output) = CliRunner.Run(root, "config", "approve-discovery");

        Assert.Equal(0, exitCode);
        Assert.Contains("Discovery addresses approved", output);
        var wopi = Settings(root, "storagecenter-settings.json")["WopiServer"]!;
        // Approval fills the local pair, URL with a trailing slash plus addresses, leaves the
        // shared ApprovedDiscoveryUrl unset and the shared revision unchanged, and keeps the rest
        // of the file such as ZoneId.
        Assert.Equal(server.Url + "/", (string?)wopi["LocalApprovedDiscoveryUrl"]);
        Assert.Equal("127.0.0.1", (string?)wopi["LocalApprovedDiscoveryAddresses"]);
        Assert.Null(wopi["ApprovedDiscoveryUrl"]);
        Assert.Equal("shared-revision", (string?)wopi["ApprovedDiscoveryRevision"]);
        Assert.Equal("zone1", (string?)Settings(root, "storagecenter-settings.json")["StorageCenter"]!["ZoneId"]);
    }

    [Fact]
    public void Approve_discovery_refuses_an_untrusted_loopback_host_a_document_without_the_provider_and_no_url()
    {
        var root = CliRunner.NewRoot();
        using var server = DiscoveryServer(root, app: "Excel");

        // One root serves all three runs, with the settings rewritten before each: no trusted
        // hosts, then a trusted host but a document listing Excel, then no URL at all.
        WriteZoneSettings(root, server.Url, null);
        var untrusted = CliRunner.Run(root, "config", "approve-discovery");
        WriteZoneSettings(root, server.Url, "127.0.0.1");
        var noProvider = CliRunner.Run(root, "config", "approve-discovery");
        WriteZoneSettings(root, null, "127.0.0.1");
        var noUrl = CliRunner.Run(root, "config", "approve-discovery");

        Assert.Equal(1, untrusted.ExitCode);
        Assert.Contains("not allowed for a host that is not trusted", untrusted.Output);
        Assert.Equal(1, noProvider.ExitCode);
        Assert.Contains("missing the expected provider or proof key", noProvider.Output);
        Assert.Equal(1, noUrl.ExitCode);
        Assert.Contains("no discovery URL is configured", noUrl.Output);
        // None of the three failed runs may leave a local approval behind.
        Assert.Null(Settings(root, "storagecenter-settings.json")["WopiServer"]!["LocalApprovedDiscoveryUrl"]);
    }
}
