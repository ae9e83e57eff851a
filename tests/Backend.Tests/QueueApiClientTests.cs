/*
 * Checks QueueApiClient against a local ZoneServicesServer that serves a JSON data file holding
 * queue q1 with two upload items. RunAsServer replaces V6Config's service provider so the client
 * acts as the given storage center id. This is how the test makes a second server try to take a
 * lock the first server already holds. Putting the class in the V6Config collection keeps it from
 * running in parallel with other tests in that collection that replace the same shared provider.
 */
using MeldaRix.Libraries.ScanService;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Backend.Tests;

[Collection("V6Config")]
public class QueueApiClientTests
{
    private static void RunAsServer(string storageCenterId) =>
        V6Config.SetServiceProvider(new ServiceCollection()
            .AddSingleton(Options.Create(new StorageCenterOptions { StorageCenterId = storageCenterId }))
            .BuildServiceProvider());

    [Fact]
    public void A_server_locks_a_queued_item_that_another_then_cannot_lock_and_deletes_it()
    {
        var dataFile = Path.Combine(CliRunner.NewRoot(), "zone-services.json");
        File.WriteAllText(dataFile, """
            {"queues":{"q1":{"name":"DLP scan","operation":"upload","items":[
              {"id":"i1","operation":"upload","DataBlob":"{\"fileid\":\"fi01\"}"},
              {"id":"i2","operation":"upload","DataBlob":"{\"fileid\":\"fi02\"}"}]}}}
            """);
        using var server = new ZoneServicesServer(dataFile);
        var client = new QueueApiClient(server.Url + "/queue", "upload", "q1", 10, true);
        RunAsServer("sc1");

        var queue = client.GetQueue();
        var item = client.GetQueueItems().First();
        var locked = client.LockQueueItem(item);
        // From here on the client acts as sc2, so its lock attempt on i1 comes from another server
        // and must fail.
        RunAsServer("sc2");
        var lockedByOther = client.LockQueueItem(client.GetQueueItem("i1"));
        client.DeleteQueueItem("i1");

        Assert.Equal("q1", queue.id);
        Assert.Equal("i1", item.id);
        Assert.True(locked);
        Assert.False(lockedByOther);
        // After the delete, fetching i1 throws and only i2 is listed. A client for the scan
        // operation asking for q1, whose operation is upload, also throws.
        Assert.Throws<Exception>(() => client.GetQueueItem("i1"));
        Assert.Equal(["i2"], client.GetQueueItems().Select(i => i.id));
        Assert.Throws<Exception>(() => new QueueApiClient(server.Url + "/queue", "scan", "q1", 10, true).GetQueue());
    }
}
