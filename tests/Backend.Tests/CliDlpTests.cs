/*
 * Runs the CLI's dlp enqueue command on a zone whose cloud data holds five files with DLP statuses
 * and creation dates, and checks which files land in the zone services upload queue. NewZone
 * writes that data and the empty queue; each test starts a ZoneServicesServer on the same file, or
 * starts none, and QueuedFileIds reads the queue back from the file in the order the items were
 * added. The tests cover the limit and resume between runs, multi-tenant zones, and refusing to
 * run when DLP is off or the queue service is unreachable.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Backend.Tests;

public class CliDlpTests
{
    /// <summary>
    /// Key of the upload queue in the zone services data; NewZone and QueuedFileIds both use it.
    /// </summary>
    private const string UploadQueue = "B86DF0CF-0D75-42DD-ACC2-F03E8FAAAD75";

    private static CliZone NewZone()
    {
        var zone = new CliZone();
        // Only fi01, fi02 and fi04 are Pending and created before 2026-12-10: fi03 is Allowed and
        // fi05 comes after the cutoff.
        zone.WriteCloud(("fi01", "Pending", "2026-12-01T10:00:00Z"), ("fi02", "Pending", "2026-12-02T10:00:00Z"), ("fi03", "Allowed", "2026-12-03T10:00:00Z"),
                        ("fi04", "Pending", "2026-12-04T10:00:00Z"), ("fi05", "Pending", "2026-12-12T10:00:00Z"));
        File.WriteAllText(zone.ZoneServicesFile, new JsonObject { ["queues"] = new JsonObject { [UploadQueue] = new JsonObject { ["name"] = "DLP uploads", ["operation"] = "upload" } } }.ToJsonString());
        return zone;
    }

    /// <summary>
    /// A queue that has had no item added has no items array, so this gives an empty list; each
    /// DataBlob is a JSON string parsed again to read its fileid.
    /// </summary>
    private static IEnumerable<string?> QueuedFileIds(CliZone zone) =>
        (JsonNode.Parse(File.ReadAllText(zone.ZoneServicesFile))!["queues"]![UploadQueue]!["items"] as JsonArray ?? [])
        .Select(item => JsonNode.Parse((string)item!["DataBlob"]!)!["fileid"]?.ToString());

    [Fact]
    public void Enqueue_queues_one_item_per_file_in_the_status_and_a_second_run_resumes_at_the_saved_date()
    {
        var zone = NewZone();
        using var server = new ZoneServicesServer(zone.ZoneServicesFile);
        zone.WriteSettings(new JsonObject { ["QueueServiceUrl"] = server.Url + "/queue" });
        // West of UTC, so a resume date read back in local time would queue a file twice.
        var environment = () => new Dictionary<string, string> { ["TZ"] = "America/New_York" };

        // With a limit of 2 the first run takes the newest matches, fi04 then fi02; the second
        // run, with room for 10, must add only fi01.
        var first = zone.Run(environment(), "dlp", "enqueue", "Pending", "--created-before", "2026-12-10", "--queue-limit", "2");
        var queuedFirst = QueuedFileIds(zone).ToList();
        var second = zone.Run(environment(), "dlp", "enqueue", "Pending", "--created-before", "2026-12-10", "--queue-limit", "10");

        Assert.True(first.ExitCode == 0, first.Output);
        Assert.Equal(["fi04", "fi02"], queuedFirst);
        Assert.True(second.ExitCode == 0, second.Output);
        // fi02 appears once: the second run starts below fi02's creation time, 2026-12-02T10:00Z,
        // which read as New York time would be 15:00Z and let fi02 through again.
        Assert.Equal(["fi04", "fi02", "fi01"], QueuedFileIds(zone));
        var blob = JsonNode.Parse((string)JsonNode.Parse(File.ReadAllText(zone.ZoneServicesFile))!["queues"]![UploadQueue]!["items"]![2]!["DataBlob"]!)!;
        Assert.Equal(@"acc1\fo1\fi01", (string?)blob["filepath"]);
        Assert.Equal("bucketA", (string?)blob["bucket"]);
    }

    [Fact]
    public void Enqueue_on_a_multi_tenant_zone_needs_the_host_and_queues_the_files_of_its_tenant()
    {
        var zone = NewZone();
        var cloud = JsonNode.Parse(File.ReadAllText(zone.CloudFile))!;
        // The tenant's PrimaryStorageBasePath names bucketT, which the queued item must carry as
        // its bucket.
        cloud["Accounts"]!.AsArray().Add(JsonNode.Parse("""{"Id":"accT","Subdomain":"initech","Preferences":{"PrimaryStorageBasePath":"\\s3\\bucketT\\"}}"""));
        cloud["Zones"]![0]!["Tenants"] = new JsonArray("accT");
        cloud["Items"]!.AsArray().Add(JsonNode.Parse("""{"Id":"fiT1","Type":"File","AccountId":"accT","ZoneId":"zone1","CreationDate":"2026-12-01T09:00:00Z","DlpStatus":"Pending"}"""));
        File.WriteAllText(zone.CloudFile, cloud.ToJsonString());
        using var server = new ZoneServicesServer(zone.ZoneServicesFile);
        zone.WriteSettings(new JsonObject { ["QueueServiceUrl"] = server.Url + "/queue", ["IsMultiTenant"] = true });

        var noHost = zone.Run(new Dictionary<string, string>(), "dlp", "enqueue", "Pending");
        var (exitCode, output) = zone.Run(new Dictionary<string, string>(), "dlp", "enqueue", "Pending", "--meldarix-host", "initech.cloud.test");

        // The run without a host fails and queues nothing, since the later check finds only fiT1.
        Assert.True(noHost.ExitCode == 1, noHost.Output);
        Assert.Contains("'--meldarix-host' is required for multi-tenant", noHost.Output);
        Assert.True(exitCode == 0, output);
        // Only the tenant's file is queued, not the Pending files of acc1.
        Assert.Equal(["fiT1"], QueuedFileIds(zone));
        var blob = JsonNode.Parse((string)JsonNode.Parse(File.ReadAllText(zone.ZoneServicesFile))!["queues"]![UploadQueue]!["items"]![0]!["DataBlob"]!)!;
        Assert.Equal("initech.cloud.test", (string?)blob["meldarixhost"]);
        Assert.Equal("bucketT", (string?)blob["bucket"]);
    }

    [Fact]
    public void Enqueue_refuses_when_DLP_is_off_or_the_queue_service_does_not_answer()
    {
        var zone = NewZone();
        // The server is disposed at once, so closedPort is a port nothing listens on for the rest
        // of the test.
        int closedPort;
        using (var server = new ZoneServicesServer(zone.ZoneServicesFile))
            closedPort = server.Port;
        // The queue URL is dead here too, so the DLP message shows the DLP check comes before any
        // attempt to reach the queue.
        zone.WriteSettings(new JsonObject { ["QueueServiceUrl"] = $"http://127.0.0.1:{closedPort}/queue" }, dlpEnabled: false);
        var dlpOff = zone.Run(new Dictionary<string, string>(), "dlp", "enqueue", "Pending");
        zone.WriteSettings(new JsonObject { ["QueueServiceUrl"] = $"http://127.0.0.1:{closedPort}/queue" });
        var noQueue = zone.Run(new Dictionary<string, string>(), "dlp", "enqueue", "Pending");

        Assert.True(dlpOff.ExitCode == 1, dlpOff.Output);
        Assert.Contains("DLP integration needs to be configured", dlpOff.Output);
        Assert.True(noQueue.ExitCode == 1, noQueue.Output);
        Assert.Contains("Connection to Queue server could not be established", noQueue.Output);
        // Neither refused run added an item, so the queue still has no items array.
        Assert.Empty(QueuedFileIds(zone));
    }
}
