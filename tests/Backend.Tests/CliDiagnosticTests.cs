/*
 * Runs the CLI's storage diagnostic command on a zone built by NewZone and checks how it classes
 * the storage files and what it reports. NewZone lays out seven files under bucketA/acc1/fo1 next
 * to matching cloud items and retention data, then points the zone's proxy at a ZoneServicesServer
 * that serves that data. Each test owns the server it gets back and disposes it after the run. The
 * tests cover the plain scan, moving orphans to another folder, the default retention period,
 * tenant base URLs and the batch size check.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Backend.Tests;

public class CliDiagnosticTests
{
    private static readonly string[] Current = ["fi01", "fi02.s3enc", "ch_3_fi09"];

    /// <summary>
    /// A zone whose storage holds current files (one encrypted, one a clone), files in the retention
    /// list (one from the recycle bin), a recent file and an orphan, with the cloud and zone services
    /// data to match; the zone reaches the cloud host's HTTPS through its proxy setting.
    /// </summary>
    private static (CliZone Zone, string Files, ZoneServicesServer Server) NewZone(string cloudHost = "acme.cloud.test")
    {
        var zone = new CliZone();
        zone.WriteCloud(("fi01", "Allowed", "2026-12-01T10:00:00Z"), ("fi02", "Allowed", "2026-12-01T10:00:00Z"), ("ch_3_fi09", "Allowed", "2026-12-01T10:00:00Z"));
        // Deletion times are written in round-trip ISO 8601 UTC, so fi05 and fi08 left the cloud 3
        // and 2 days before the test ran.
        var deleted = (int days) => DateTime.UtcNow.AddDays(-days).ToString("o");
        File.WriteAllText(zone.ZoneServicesFile, new JsonObject
        {
            ["accounts"] = new JsonObject { ["acc1"] = new JsonObject { ["Host"] = cloudHost } },
            ["retention"] = new JsonObject
            {
                ["zone1"] = new JsonObject
                {
                    ["secret"] = CliZone.Secret,
                    ["items"] = new JsonArray(new JsonObject { ["FilePath"] = @"acc1\fo1\fi05", ["deleted"] = deleted(3) },
                                              new JsonObject { ["FilePath"] = @"acc1\fo1\fi08", ["deleted"] = deleted(2), ["recycleBin"] = true }),
                },
            },
        }.ToJsonString());
        var files = Directory.CreateDirectory(Path.Combine(zone.Root, "storage", "persistentstorage", "bucketA", "acc1", "fo1")).FullName;
        // Every file below gets creation and write times 10 days old, so none of them counts as
        // recent; sizes are 1024 bytes for the three current files and fi08, 2048 for fi05 and
        // 5120 for fi07.
        foreach (var (name, size) in Current.Select(n => (n, 1024)).Append(("fi05", 2048)).Append(("fi08", 1024)).Append(("fi07", 5120)))
        {
            var path = Path.Combine(files, name);
            File.WriteAllBytes(path, new byte[size]);
            File.SetCreationTime(path, DateTime.Now.AddDays(-10));
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-10));
        }
        // fi06 keeps the current time and has no cloud or retention entry, which makes it the
        // recent file that is not counted as orphaned.
        File.WriteAllBytes(Path.Combine(files, "fi06"), new byte[1024]);
        var server = new ZoneServicesServer(zone.ZoneServicesFile);
        zone.WriteSettings(new JsonObject
        {
            ["StorageLocation"] = Path.Combine(zone.Root, "storage"),
            ["Proxy"] = new JsonObject { ["IsEnabled"] = true, ["Address"] = "127.0.0.1", ["Port"] = server.Port },
        });
        return (zone, files, server);
    }

    [Fact]
    public void Scan_classes_current_retained_recent_and_orphaned_files_and_moves_none()
    {
        var (zone, files, server) = NewZone();
        using (server)
        {
            var (exitCode, output) = zone.Run(new Dictionary<string, string>(), "storage", "diagnostic");

            Assert.True(exitCode == 0, output);
            // The sums behind these lines: retention is fi05 (2048) plus fi08 (1024), 3 KB;
            // orphaned is fi07 alone, 5120 bytes or 5 KB; the 4 KB current usage matches four
            // 1024-byte files, the three current ones and fi06.
            Assert.Contains("Total number of items in retention period: 2", output);
            Assert.Contains("Processed: 7 files. Error Count: 0 & Orphaned Count: 1", output);
            Assert.Contains("Current SF Usage: 4 KB & Retention Size: 3 KB & Orphaned Size: 5 KB", output);
            // All seven files are still there, so a scan without --move-orphaned-files moves
            // nothing.
            Assert.Equal(7, Directory.GetFiles(files).Length);
        }
    }

    [Fact]
    public void Moving_orphaned_files_moves_only_the_orphan_to_the_destination()
    {
        var (zone, files, server) = NewZone();
        var destination = Path.Combine(zone.Root, "orphans");
        using (server)
        {
            var (exitCode, output) = zone.Run(new Dictionary<string, string>(), "storage", "diagnostic", "--move-orphaned-files", "--orphaned-files-destination", destination);

            Assert.True(exitCode == 0, output);
            Assert.Contains("Orphaned Count: 1 & Moved Count: 1", output);
            // Only fi07 arrives, and it keeps its path below the storage folder
            // (bucketA/acc1/fo1), not just its name.
            Assert.Equal(["fi07"], Directory.GetFiles(destination, "*", SearchOption.AllDirectories).Select(Path.GetFileName));
            Assert.True(File.Exists(Path.Combine(destination, "bucketA", "acc1", "fo1", "fi07")));
            // The other six files, current, retained and recent, stay where they were; Order makes
            // the check independent of the directory listing order.
            Assert.Equal(["ch_3_fi09", "fi01", "fi02.s3enc", "fi05", "fi06", "fi08"], Directory.GetFiles(files).Select(Path.GetFileName).Order());
        }
    }

    [Fact]
    public void Scan_of_an_account_without_preferences_takes_the_default_retention_period()
    {
        var (zone, _, server) = NewZone();
        var cloud = JsonNode.Parse(File.ReadAllText(zone.CloudFile))!;
        // Removing Preferences from the first account leaves no RecycleBinDays, so the 45 days in
        // the output come from the command's default.
        cloud["Accounts"]![0]!.AsObject().Remove("Preferences");
        File.WriteAllText(zone.CloudFile, cloud.ToJsonString());
        using (server)
        {
            var (exitCode, output) = zone.Run(new Dictionary<string, string>(), "storage", "diagnostic");

            Assert.True(exitCode == 0, output);
            Assert.Contains("Retention Period for the account: 45 days", output);
        }
    }

    [Fact]
    public void Scan_of_a_multi_tenant_zone_reaches_each_tenant_at_its_subdomain_of_the_cloud_host()
    {
        // The current account's subdomain also occurs in the domain part of the cloud host.
        var (zone, files, server) = NewZone("acme.acmecloud.test");
        var settings = Path.Combine(zone.Root, "Configs", "storagecenter-settings.json");
        // Changes the cloud host named in the settings file too, so the settings agree with the
        // accounts data given to NewZone.
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("acme.cloud.test", "acme.acmecloud.test"));
        var cloud = JsonNode.Parse(File.ReadAllText(zone.CloudFile))!;
        cloud["Accounts"]!.AsArray().Add(JsonNode.Parse("""{"Id":"accT","Subdomain":"initech","CompanyName":"Initech"}"""));
        cloud["Zones"]![0]!["Tenants"] = new JsonArray("accT");
        File.WriteAllText(zone.CloudFile, cloud.ToJsonString());
        // Gives the tenant accT a folder beside acc1 under bucketA.
        Directory.CreateDirectory(Path.Combine(files, "..", "..", "accT"));
        using (server)
        {
            var (exitCode, output) = zone.Run(new Dictionary<string, string>(), "storage", "diagnostic");

            Assert.True(exitCode == 0, output);
            // Only the leading subdomain is swapped: acme.acmecloud.test becomes
            // initech.acmecloud.test, whereas replacing every acme would give
            // initech.initechcloud.test and fail this check.
            Assert.Contains("Creating MeldaRix client with base URL: https://initech.acmecloud.test/sf/v3", output);
        }
    }

    [Fact]
    public void Scan_refuses_a_batch_size_out_of_range()
    {
        // The settings are empty and no server runs, and the message ties the exit code of 1 to
        // the range check on --batch-size.
        var zone = new CliZone();
        zone.WriteSettings(new JsonObject());

        var (exitCode, output) = zone.Run(new Dictionary<string, string>(), "storage", "diagnostic", "--batch-size", "0");

        Assert.Equal(1, exitCode);
        Assert.Contains("should be between 1 and 50000", output);
    }
}
