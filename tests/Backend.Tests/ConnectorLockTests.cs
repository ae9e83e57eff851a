/*
 * Drives the running pipeline over HTTP through the shared ConnectorHost fixture to check
 * favorites and file check-outs. Every test in the collection shares one host and share, so each
 * lock test creates its own folder through NewFile, which writes a file into host.LocalShare and
 * returns the item id the pipeline assigns. Send issues one request, asserts its status and parses
 * the body as JSON only when it starts with a brace. Results are checked through item reads, the
 * cloud data file and the events the host records; the lock service is also called directly to
 * create or drop locks outside the pipeline.
 */
using Xunit;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend.Tests;

/// <summary>
/// Favorites kept in the cloud stand-in, and file check-outs held by the lock service stand-in,
/// through the running pipeline. Each test works in a folder of its own in the share.
/// </summary>
[Collection(ConnectorCollection.Name)]
public class ConnectorLockTests(ConnectorHost host)
{
    private async Task<string> NewFile(string folder, string name, string text)
    {
        Directory.CreateDirectory(Path.Combine(host.LocalShare, folder));
        File.WriteAllText(Path.Combine(host.LocalShare, folder, name), text);
        // The id comes from the pipeline, looked up by the share-relative path.
        return await host.IdOf(folder + "/" + name);
    }

    private async Task<JsonElement> Send(HttpMethod method, string url, HttpStatusCode expected, object? body = null, string? cookie = null)
    {
        // Without a body the request has no content at all, so no content headers are sent.
        var request = new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) };
        if (cookie != null)
            request.Headers.Add("Cookie", cookie);
        var response = await host.Client.SendAsync(request);
        string text = await response.Content.ReadAsStringAsync();
        // The failure message carries method, URL, numeric status and body, so a wrong status
        // explains itself.
        Assert.True(expected == response.StatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
        // Empty or non-object bodies return a default JsonElement whose ValueKind is Undefined;
        // callers that only need the status ignore it.
        return text.TrimStart().StartsWith('{') ? JsonDocument.Parse(text).RootElement : default;
    }

    [Fact]
    public async Task Folders_become_favorites_in_the_cloud_below_their_root_link_and_a_file_is_refused()
    {
        string rootId = await host.IdOf();
        // Encodes a root reference for a folder id and a symbolic link id; it is passed either as
        // an sfroot cookie named after the root id or as the root query parameter.
        string Root(string id, string link) => new MeldaRix.Api.Models.RemoteReference { ItemIdPath = "/" + link, ChildItemId = id, SymbolicLinkId = link, SymbolicLinkParent = new Uri("https://acme.cloud.test/sf/v3/Items(fo1)") }.Encode(true);
        string cookie = $"sfroot{rootId}={Root(rootId, "sl1")}";
        string folderId = await host.IdOf("docs"), secondId = await host.NewFolder("second-favorite");

        await Send(HttpMethod.Post, "/v3/Users(u1)/Favorites", HttpStatusCode.OK, new { Item = new { StreamID = folderId } }, cookie);
        // A root given in the query string is used as the parent, so the second favorite's parent
        // id is sl2.
        await Send(HttpMethod.Post, $"/v3/Users(u1)/Favorites?root={Root(rootId, "sl2")}", HttpStatusCode.OK, new { Item = new { StreamID = secondId } }, cookie);
        Assert.Equal("sl2", (string?)JsonNode.Parse(File.ReadAllText(host.CloudFile))!["Favorites"]![1]!["Favorite"]!["Item"]!["Parent"]!["Id"]);
        // Of two known roots, the one that holds the folder is its parent.
        await Send(HttpMethod.Post, "/v3/Users(u1)/Favorites", HttpStatusCode.OK, new { Item = new { StreamID = await host.IdOf("docs") } }, $"sfroot{secondId}={Root(secondId, "sl3")}; {cookie}");
        // Posting docs again leaves it once in the list, now after second-favorite.
        var favorites = JsonNode.Parse(File.ReadAllText(host.CloudFile))!["Favorites"]!.AsArray();
        Assert.Equal(["second-favorite", "docs"], favorites.Select(f => (string?)f!["Favorite"]!["Item"]!["FileName"]));
        var stored = favorites[1]!;
        Assert.Equal("u1", (string?)stored["UserId"]);
        Assert.Equal("docs", (string?)stored["Favorite"]!["Item"]!["FileName"]);
        Assert.Equal("sl1", (string?)stored["Favorite"]!["Item"]!["Parent"]!["Id"]);
        // Reading the item with $expand=Favorite returns the same favorite id the cloud stored.
        var item = await host.GetJson($"/v3/Items({await host.IdOf("docs")})?$expand=Favorite");
        Assert.Equal((string?)stored["Favorite"]!["Id"], item.GetProperty("Favorite").GetProperty("Id").GetString());

        // A file cannot become a favorite, so the request gets 400.
        await Send(HttpMethod.Post, "/v3/Users(u1)/Favorites", HttpStatusCode.BadRequest, new { Item = new { StreamID = await host.IdOf("notes.txt") } }, cookie);
    }

    [Fact]
    public async Task Check_out_returns_the_checksum_and_the_item_shows_the_lock()
    {
        string id = await NewFile("lock-out", "plan.txt", "v1");
        var fileLock = await Send(HttpMethod.Post, $"/v3/Items({id})/FileLock", HttpStatusCode.OK);
        Assert.Equal(id, fileLock.GetProperty("FileId").GetString());
        // The checksum is the lower-case hex MD5 of the content; "v1" is two UTF-8 bytes, hence
        // Size 2.
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("v1"))), fileLock.GetProperty("CloudFileInfo").GetProperty("Checksum").GetString());
        Assert.Equal(2, fileLock.GetProperty("CloudFileInfo").GetProperty("Size").GetInt64());

        var item = await host.GetJson($"/v3/Items({id})");
        // The lock shows the pipeline's user as owner, its LockId equals the item id, and the
        // cloud receives a LockCreate event with that owner.
        Assert.Equal("alice@example.com", item.GetProperty("LockedBy").GetProperty("Username").GetString());
        Assert.Equal(item.GetProperty("Id").GetString(), item.GetProperty("FileLockInfo").GetProperty("LockId").GetString());
        Assert.Equal("alice@example.com", (string?)(await host.CloudEvent("LockCreate", "plan.txt"))["LockOwnerId"]);
    }

    [Fact]
    public async Task Discard_puts_the_original_back()
    {
        string id = await NewFile("lock-discard", "plan.txt", "original");
        string parent = await host.IdOf("lock-discard");
        // Discarding a file that is not checked out gets 404.
        await Send(HttpMethod.Post, $"/v3/Items({parent})/FileLock({id})/Discard", HttpStatusCode.NotFound);
        await Send(HttpMethod.Post, $"/v3/Items({id})/FileLock", HttpStatusCode.OK);
        File.WriteAllText(Path.Combine(host.LocalShare, "lock-discard", "plan.txt"), "edited");

        // Discard restores the content saved at check-out, undoing the edit.
        await Send(HttpMethod.Post, $"/v3/Items({parent})/FileLock({id})/Discard", HttpStatusCode.OK);
        Assert.Equal("original", File.ReadAllText(Path.Combine(host.LocalShare, "lock-discard", "plan.txt")));
        await host.CloudEvent("LockDiscard", "plan.txt");
    }

    [Fact]
    public async Task A_check_out_after_the_lock_was_released_elsewhere_keeps_the_file_as_it_is_now()
    {
        string id = await NewFile("lock-again", "plan.txt", "v1");
        string path = Path.Combine(host.LocalShare, "lock-again", "plan.txt");
        await Send(HttpMethod.Post, $"/v3/Items({id})/FileLock", HttpStatusCode.OK);
        // Force-deletes the lock in the lock service directly, as if it were released elsewhere;
        // the path is the share plus the relative path, URL-escaped.
        using (var lockService = new HttpClient())
            Assert.True((await lockService.DeleteAsync(host.LockService + "locks?force=true&path=" + Uri.EscapeDataString(host.Share + "/lock-again/plan.txt"))).IsSuccessStatusCode);
        File.WriteAllText(path, "v2");

        // This check-out snapshots v2; the repeated check-out after the edit does not replace that
        // snapshot, so discard brings back v2 rather than the edit.
        await Send(HttpMethod.Post, $"/v3/Items({id})/FileLock", HttpStatusCode.OK);
        File.WriteAllText(path, "edited");
        await Send(HttpMethod.Post, $"/v3/Items({id})/FileLock", HttpStatusCode.OK);
        await Send(HttpMethod.Post, $"/v3/Items({await host.IdOf("lock-again")})/FileLock({id})/Discard", HttpStatusCode.OK);
        Assert.Equal("v2", File.ReadAllText(path));
    }

    [Fact]
    public async Task Delete_releases_the_lock_once()
    {
        string id = await NewFile("lock-delete", "plan.txt", "v1");
        await Send(HttpMethod.Post, $"/v3/Items({id})/FileLock", HttpStatusCode.OK);

        await Send(HttpMethod.Delete, $"/v3/Items({id})/FileLock({id})", HttpStatusCode.OK);
        // After the delete the item has no FileLockInfo, either absent or null.
        Assert.False((await host.GetJson($"/v3/Items({id})")).TryGetProperty("FileLockInfo", out var info) && info.ValueKind != JsonValueKind.Null);
        await host.CloudEvent("LockDelete", "plan.txt");
        // The lock is already gone, so a second delete gets 404.
        await Send(HttpMethod.Delete, $"/v3/Items({id})/FileLock({id})", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task A_file_locked_by_another_user_and_a_folder_are_refused()
    {
        string id = await NewFile("lock-other", "plan.txt", "v1");
        using var lockService = new HttpClient();
        var bobsLock = new HttpRequestMessage(HttpMethod.Post, host.LockService + "locks")
        {
            Content = JsonContent.Create(new { FilePath = host.Share + "/lock-other/plan.txt" }),
        };
        // The header takes the lock for another user, so the pipeline's own check-out meets 409
        // Conflict.
        bobsLock.Headers.Add("X-Cico-User", "bob@example.com");
        Assert.True((await lockService.SendAsync(bobsLock)).IsSuccessStatusCode);

        await Send(HttpMethod.Post, $"/v3/Items({id})/FileLock", HttpStatusCode.Conflict);
        // A folder cannot be checked out, so the request gets 400.
        await Send(HttpMethod.Post, $"/v3/Items({await host.IdOf("lock-other")})/FileLock", HttpStatusCode.BadRequest);
    }
}
