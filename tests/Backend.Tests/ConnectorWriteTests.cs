/*
 * Drives the connector's write operations and downloads through the running pipeline. It covers
 * folder creation, rename and move by PATCH, delete, copy, refusals on a file another user has
 * checked out, and whole and ranged downloads. Each test seeds files straight into host.LocalShare
 * and asks the fixture for their ids by relative path. It then checks the effect on disk and,
 * through host.CloudEvent, in the event the connector reports. Send is the shared request helper:
 * it fails the test on an unexpected status and returns the body as JSON only when it looks like
 * an object.
 */
using Xunit;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

namespace Backend.Tests;

/// <summary>
/// The connector's item writes and downloads, the locks they respect and the events they send to
/// the cloud, through the running pipeline. Each test works in a folder of its own in the share.
/// </summary>
[Collection(ConnectorCollection.Name)]
public class ConnectorWriteTests(ConnectorHost host)
{
    /// <summary>
    /// Sends an optional JSON body and asserts that the status equals expected. The failure message
    /// carries the method, url, status and body.
    /// </summary>
    private async Task<JsonElement> Send(HttpMethod method, string url, object? body = null, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await host.Client.SendAsync(new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) });
        string text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
        // An empty body or one that is not a JSON object, such as a 204 reply, gives a default
        // JsonElement. GetProperty on that throws, so callers read the result only after a reply
        // with content.
        return text.Length > 0 && text.TrimStart().StartsWith('{') ? JsonDocument.Parse(text).RootElement : default;
    }

    [Fact]
    public async Task A_folder_is_created_once_unless_overwritten()
    {
        string parent = await host.NewFolder("create");
        // The first creation returns the new folder under the requested name and creates the
        // directory on disk.
        var created = await Send(HttpMethod.Post, $"/v3/Items({parent})/Folder", new { Name = "plans" });
        Assert.Equal("plans", created.GetProperty("Name").GetString());
        Assert.True(Directory.Exists(Path.Combine(host.LocalShare, "create", "plans")));
        // Creating the same name again answers 409 without overwrite and succeeds with
        // overwrite=true.
        await Send(HttpMethod.Post, $"/v3/Items({parent})/Folder", new { Name = "plans" }, HttpStatusCode.Conflict);
        await Send(HttpMethod.Post, $"/v3/Items({parent})/Folder?overwrite=true", new { Name = "plans" });
    }

    [Fact]
    public async Task Patch_renames_and_moves_and_reports_the_file_update_to_the_cloud()
    {
        string folder = await host.NewFolder("patch");
        Directory.CreateDirectory(Path.Combine(host.LocalShare, "patch", "sub"));
        File.WriteAllText(Path.Combine(host.LocalShare, "patch", "draft.txt"), "draft");

        // A PATCH carrying only Name renames the file in place, so it stays in the patch folder.
        var renamed = await Send(HttpMethod.Patch, $"/v3/Items({await host.IdOf("patch/draft.txt")})", new { Name = "final.txt" });
        Assert.Equal("final.txt", renamed.GetProperty("Name").GetString());
        Assert.True(File.Exists(Path.Combine(host.LocalShare, "patch", "final.txt")));
        // The rename is reported as an Update event for the new name, stamped with the signed-in
        // user's id and email.
        var update = await host.CloudEvent("Update", "final.txt");
        Assert.Equal("u1", (string?)update["UserId"]);
        Assert.Equal("alice@example.com", (string?)update["EventUserEmail"]);
        // Recovers the share path from a stream id: decode it with OnPremise.DecodeId, then
        // decrypt it from base64 with the item-id-key key name.
        string PathOf(string? id) => EncryptionService.Instance.DecryptFromBase64(OnPremise.DecodeId(id), "item-id-key");
        // The old stream id must be the new path with final.txt turned back into draft.txt, so the
        // event carries both sides of the rename.
        Assert.Equal(PathOf((string?)update["StreamId"]).Replace("final.txt", "draft.txt"), PathOf((string?)update["OldStreamId"]));

        // The folder's move goes through the X-HTTP-Method-Override of a POST.
        string target = await host.NewFolder("patch-target");
        // A move sends only a Parent holding the target folder's id.
        var request = new HttpRequestMessage(HttpMethod.Post, $"/v3/Items({await host.IdOf("patch/sub")})")
        {
            Content = JsonContent.Create(new { Parent = new { Id = target } }),
        };
        // The override header makes the server handle this POST as a PATCH.
        request.Headers.Add("X-HTTP-Method-Override", "PATCH");
        var moved = await host.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, moved.StatusCode);
        Assert.True(Directory.Exists(Path.Combine(host.LocalShare, "patch-target", "sub")));
        Assert.False(Directory.Exists(Path.Combine(host.LocalShare, "patch", "sub")));

        // After the move the folder is found under its new path, patch-target/sub, where a plain
        // PATCH renames it.
        await Send(HttpMethod.Patch, $"/v3/Items({await host.IdOf("patch-target/sub")})", new { Name = "renamed" });
        Assert.True(Directory.Exists(Path.Combine(host.LocalShare, "patch-target", "renamed")));
    }

    [Fact]
    public async Task Delete_removes_the_item_and_reports_a_file_delete_to_the_cloud()
    {
        await host.NewFolder("delete");
        File.WriteAllText(Path.Combine(host.LocalShare, "delete", "old.txt"), "old");
        Directory.CreateDirectory(Path.Combine(host.LocalShare, "delete", "empty"));

        // Deletes a file and an empty folder, each answering 204. Send returns default for the
        // empty body.
        await Send(HttpMethod.Delete, $"/v3/Items({await host.IdOf("delete/old.txt")})", expected: HttpStatusCode.NoContent);
        await Send(HttpMethod.Delete, $"/v3/Items({await host.IdOf("delete/empty")})", expected: HttpStatusCode.NoContent);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(host.LocalShare, "delete")));
        // Only the file's deletion is checked among the cloud events.
        await host.CloudEvent("Delete", "old.txt");
    }

    [Fact]
    public async Task Copy_puts_a_copy_in_the_target_folder_and_reports_it_to_the_cloud()
    {
        await host.NewFolder("copy");
        File.WriteAllText(Path.Combine(host.LocalShare, "copy", "memo.txt"), "memo");
        string target = await host.NewFolder("copy-target");

        // targetid names the destination folder, and the copy keeps its name.
        var copy = await Send(HttpMethod.Post, $"/v3/Items({await host.IdOf("copy/memo.txt")})/Copy?targetid={target}");
        Assert.Equal("memo.txt", copy.GetProperty("Name").GetString());
        Assert.Equal("memo", File.ReadAllText(Path.Combine(host.LocalShare, "copy-target", "memo.txt")));
        // The source file is still there, so this was a copy and not a move.
        Assert.True(File.Exists(Path.Combine(host.LocalShare, "copy", "memo.txt")));
        await host.CloudEvent("Copy", "memo.txt");

        Directory.CreateDirectory(Path.Combine(host.LocalShare, "copy", "box"));
        File.WriteAllText(Path.Combine(host.LocalShare, "copy", "box", "inside.txt"), "inside");
        // Copying a folder carries its contents, so box arrives in the target with inside.txt.
        await Send(HttpMethod.Post, $"/v3/Items({await host.IdOf("copy/box")})/Copy?targetid={target}");
        Assert.Equal("inside", File.ReadAllText(Path.Combine(host.LocalShare, "copy-target", "box", "inside.txt")));
    }

    [Fact]
    public async Task A_file_checked_out_by_another_user_is_neither_moved_nor_deleted()
    {
        await host.NewFolder("locked");
        File.WriteAllText(Path.Combine(host.LocalShare, "locked", "contract.txt"), "contract");
        // The lock service names the file by its share path with forward slashes, not by a
        // connector id.
        string file = host.Share + "/locked/contract.txt";
        using (var lockService = new HttpClient())
        {
            // The lock is taken directly in the lock service for a different user id, so the
            // connector sees a checkout it does not hold.
            var request = new HttpRequestMessage(HttpMethod.Post, host.LockService + "locks") { Content = JsonContent.Create(new { FilePath = file, UserId = "u2" }) };
            request.Headers.Add("X-Cico-User", "bob@example.com");
            Assert.True((await lockService.SendAsync(request)).IsSuccessStatusCode);
        }
        string id = await host.IdOf("locked/contract.txt");

        var item = await host.GetJson($"/v3/Items({id})");
        // Reading the item shows the lock holder's name under LockedBy.Username.
        Assert.Equal("bob@example.com", item.GetProperty("LockedBy").GetProperty("Username").GetString());
        // Both the rename and the delete answer 400, and the file stays on disk.
        await Send(HttpMethod.Patch, $"/v3/Items({id})", new { Name = "mine.txt" }, HttpStatusCode.BadRequest);
        await Send(HttpMethod.Delete, $"/v3/Items({id})", expected: HttpStatusCode.BadRequest);
        Assert.True(File.Exists(Path.Combine(host.LocalShare, "locked", "contract.txt")));
    }

    [Fact]
    public async Task Download_gives_the_whole_file_or_the_asked_range()
    {
        string id = await host.IdOf("notes.txt");
        // notes.txt holds the ten digits 0 to 9. The whole download answers 200 and names the file
        // in Content-Disposition.
        var whole = await host.Client.GetAsync($"/v3/Items({id})/Download");
        Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
        Assert.Equal("0123456789", await whole.Content.ReadAsStringAsync());
        Assert.Equal("notes.txt", whole.Content.Headers.ContentDisposition?.FileName);
        await host.CloudEvent("Download", "notes.txt");

        var request = new HttpRequestMessage(HttpMethod.Get, $"/v3/Items({id})/Download");
        // The range 2-5 is inclusive at both ends, so four bytes, 2345, come back with 206.
        request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(2, 5);
        var part = await host.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal("2345", await part.Content.ReadAsStringAsync());

        var outside = new HttpRequestMessage(HttpMethod.Get, $"/v3/Items({id})/Download");
        // A range starting past the end of the ten-byte file answers 400.
        outside.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(50, 60);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.SendAsync(outside)).StatusCode);

        // redirect=false returns a JSON specification instead of the file. Once unescaped, its
        // DownloadUrl path points back at this same Download endpoint.
        var spec = await host.GetJson($"/v3/Items({id})/Download?redirect=false");
        var link = new Uri(spec.GetProperty("DownloadUrl").GetString()!);
        Assert.Equal($"/v3/Items({id})/Download", Uri.UnescapeDataString(link.AbsolutePath));
    }
}
