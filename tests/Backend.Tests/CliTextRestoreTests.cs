/*
 * Runs config restore on a text backup and checks both what it writes locally and what it sends to
 * the zone service. The backup is six lines: the zone configuration JSON, four quoted strings and
 * the settings JSON. Secrets in it are encrypted with EncryptionService under the passphrase, so
 * restore must decrypt them and store them again protected with this root's machine.key. The
 * ZoneServicesServer data file carries the same passphrase under zoneConfig and afterwards holds
 * the posted configuration under zoneConfig.config.
 */
using System.Text;
using System.Text.Json.Nodes;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.Stubs.Dpapi;
using Xunit;

namespace Backend.Tests;

public class CliTextRestoreTests
{
    [Fact]
    public void Restore_from_a_text_backup_writes_the_options_and_posts_the_zone_configuration()
    {
        const string passphrase = "v5-passphrase";
        var root = CliRunner.NewRoot();
        var configs = Directory.CreateDirectory(Path.Combine(root, "Configs")).FullName;
        var dataFile = Path.Combine(root, "zone-services.json");
        // The data file is seeded with the passphrase before the server starts; after the run the
        // posted configuration is read back from the same file.
        File.WriteAllText(dataFile, new JsonObject { ["zoneConfig"] = new JsonObject { ["passphrase"] = passphrase } }.ToJsonString());
        using var server = new ZoneServicesServer(dataFile);
        var zoneConfig = new JsonObject
        {
            ["ZoneConfig"] = new JsonObject
            {
                ["ZoneID"] = "zone1", ["StorageLocation"] = "/data/zone/", ["StorageCenterEnabled"] = "True", ["MeldaRixUrl"] = "https://acme.cloud.test/rest/",
                ["TempData2"] = EncryptionService.Instance.EncryptToBase64("zone-secret", passphrase), ["StorageUserName"] = "svc",
            },
            ["cloudStorageUploaderConfig"] = new JsonObject
            {
                ["StorageProvider"] = "S3", ["S3AccessKey"] = EncryptionService.Instance.EncryptToBase64("s3-access", passphrase), ["S3EndpointAddress"] = "http://s3.test",
            },
        };
        var settings = new JsonObject
        {
            ["StorageCenterID"] = "sc1", ["ConfigServiceUrl"] = server.Url + "/", ["PrimaryConfigServiceUrl"] = server.Url + "/", ["isPrimaryConfigServer"] = "True",
            ["IsMultiTenant"] = "False", ["StorageLocation"] = "/data/zone/", ["StorageUserName"] = "svc", ["ZoneID"] = "zone1", ["queueSdkUri"] = server.Url + "/queue",
            ["StorageCenterUrl"] = "http://sc1.test/", ["StorageCenterEnabled"] = "True", ["StorageProvider"] = "S3", ["cifsConnectorUri"] = "http://cifs.test/",
            ["spConnectorUri"] = "http://sp.test/", ["DeleteSvcStartEndInterval"] = "6",
        };
        var backup = Path.Combine(root, "backup.txt");
        // Line order matters: zone configuration first, the settings object last, with the four
        // quoted values between them.
        File.WriteAllLines(backup, [zoneConfig.ToJsonString(), "\"sc1\"", "\"HOST1\"", "\"admin\"", "\"zone backup\"", settings.ToJsonString()]);

        var (exitCode, output) = CliRunner.Run(root, "config", "restore", backup, passphrase);

        Assert.True(exitCode == 0, output);
        var storageCenter = JsonNode.Parse(File.ReadAllText(Path.Combine(configs, "storagecenter-settings.json")))!["StorageCenter"]!;
        var uploader = JsonNode.Parse(File.ReadAllText(Path.Combine(configs, "storagecenterservice-settings.json")))!;
        Assert.Equal("zone1", (string?)storageCenter["ZoneId"]);
        Assert.Equal("S3", (string?)storageCenter["StorageProvider"]);
        // TempData2 holds the decrypted zone secret and TempData1 the passphrase itself, both now
        // protected with this root's machine.key.
        Assert.Equal("zone-secret", Unprotect(root, (string)storageCenter["TempData2"]!));
        Assert.Equal(passphrase, Unprotect(root, (string)storageCenter["TempData1"]!));
        Assert.Equal("s3-access", Unprotect(root, (string)uploader["CloudStorageUploaderService"]!["S3AccessKey"]!));
        Assert.Equal("06:00:00", (string?)uploader["FileDeleteQueueProducerTask"]!["RetrieveInterval"]);
        // The zone service recorded the zone configuration it was sent.
        var received = JsonNode.Parse(File.ReadAllText(dataFile))!["zoneConfig"]!["config"]!;
        Assert.Equal("zone1", (string?)received["ZoneConfig"]!["ZoneID"]);
    }

    private static string Unprotect(string root, string value)
        => Encoding.UTF8.GetString(DpapiStandIn.Unprotect(Convert.FromBase64String(value), PlatformEncryption.AdditionalEntropy, Path.Combine(root, "machine.key")));
}
