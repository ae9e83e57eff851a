/*
 * Drives the connector's two chunked upload protocols end to end. A specification request hands
 * out the chunk and finish URLs, each chunk is posted with the MD5 of its bytes, and a final call
 * carrying the whole file's hash commits the file into the share. The threaded protocol places
 * each chunk at its byteOffset and commits through a separate finish URL. The streamed protocol
 * appends chunks in arrival order and commits when a chunk carries finish=1. Results are checked
 * on disk under host.LocalShare and, in some tests, in the cloud event the fixture records.
 */
using Xunit;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Backend.Tests;

/// <summary>
/// Uploads through the running pipeline: the upload specification, then the chunk and finish URLs
/// that it hands out. Each test uploads into a folder of its own in the share.
/// </summary>
[Collection(ConnectorCollection.Name)]
public class ConnectorUploadTests(ConnectorHost host)
{
    /// <summary>
    /// Lowercase hex of the MD5 digest, the form in which the hash, filehash and md5 values are
    /// compared.
    /// </summary>
    private static string Md5(byte[] data) => Convert.ToHexStringLower(MD5.HashData(data));

    /// <summary>The specification's chunk and finish URLs, as paths on the test host.</summary>
    private async Task<(string Chunk, string? Finish)> Specification(string parentId, string query)
    {
        var spec = await host.GetJson($"/v3/Items({parentId})/Upload?{query}");
        // FinishUri is optional. Only when it is a JSON string is it cut down to path and query so
        // it can be posted through the test client's base address; the streamed tests ignore it.
        string? finish = spec.TryGetProperty("FinishUri", out var f) && f.ValueKind == JsonValueKind.String ? new Uri(f.GetString()!).PathAndQuery : null;
        // ChunkUri is absolute. Keeping only PathAndQuery drops the host the server wrote into it,
        // so requests go to the test host.
        return (new Uri(spec.GetProperty("ChunkUri").GetString()!).PathAndQuery, finish);
    }

    private async Task<(HttpStatusCode Status, string Body)> Post(string url, byte[] data)
    {
        // Returns status and body without asserting, for tests that expect a refusal.
        var response = await host.Client.PostAsync(url, new ByteArrayContent(data));
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private async Task<JsonElement> PostOk(string url, byte[] data)
    {
        var (status, body) = await Post(url, data);
        // The message carries the url, the numeric status and the body, so a failed step names
        // itself.
        Assert.True(status == HttpStatusCode.OK, $"{url}: {(int)status} {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    [Fact]
    public async Task A_threaded_upload_in_chunks_sent_out_of_order_leaves_the_exact_file_and_an_upload_event()
    {
        string folder = await host.NewFolder("threaded");
        // 250,000 random bytes in chunks of 100,000 give offsets 0, 100,000 and 200,000; the last
        // chunk is 50,000 bytes long.
        byte[] data = RandomNumberGenerator.GetBytes(250_000);
        var (chunk, finish) = await Specification(folder, $"method=threaded&fileName=data.bin&fileSize={data.Length}");
        Assert.StartsWith("/v3/ThreadedFile?", chunk);

        // Sends the last chunk first and the middle one last, so the file only comes out right if
        // each chunk is written at its own offset.
        foreach (int offset in new[] { 200_000, 0, 100_000 })
        {
            // For offset 200,000, Take yields only the remaining 50,000 bytes.
            byte[] part = data.Skip(offset).Take(100_000).ToArray();
            await PostOk($"{chunk}&byteOffset={offset}&hash={Md5(part)}", part);
        }
        // The finish call has an empty body. Its filehash is the MD5 of the whole file, which the
        // answer's md5 must echo.
        var done = await PostOk($"{finish}&filehash={Md5(data)}", []);

        // The answer nests the stored items under value.item; the first one is the uploaded file.
        var item = done.GetProperty("value").GetProperty("item")[0];
        Assert.Equal(Md5(data), item.GetProperty("md5").GetString());
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(host.LocalShare, "threaded", "data.bin")));
        // The Upload event for data.bin must carry the whole file's MD5 as its Hash.
        var uploaded = await host.CloudEvent("Upload", "data.bin");
        Assert.Equal(Md5(data), (string?)uploaded["Hash"]);
    }

    [Fact]
    public async Task A_streamed_upload_of_a_form_chunk_and_a_raw_chunk_leaves_the_exact_file_and_an_upload_event()
    {
        string folder = await host.NewFolder("streamed");
        byte[] data = RandomNumberGenerator.GetBytes(150_000);
        var (chunk, _) = await Specification(folder, $"method=streamed&fileName=stream.bin&fileSize={data.Length}");
        // The streamed chunk URL is the upload-streaming-2.aspx page, not the threaded protocol's
        // v3/ThreadedFile.
        Assert.StartsWith("/upload-streaming-2.aspx?", chunk);

        // Splits 150,000 bytes into a first chunk of 100,000 and a last chunk of 50,000.
        byte[] first = data[..100_000], last = data[100_000..];
        // The first chunk goes as multipart form data in a Filedata part and the last as a raw
        // body, so one upload accepts both ways of sending a chunk.
        var form = new MultipartFormDataContent { { new ByteArrayContent(first), "Filedata", "stream.bin" } };
        var response = await host.Client.PostAsync($"{chunk}&hash={Md5(first)}", form);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The last chunk carries finish=1 with the whole file's hash and size, so it both appends
        // and commits.
        var done = await PostOk($"{chunk}&hash={Md5(last)}&finish=1&filehash={Md5(data)}&filesize={data.Length}", last);

        Assert.Equal("stream.bin", done.GetProperty("value").GetProperty("item")[0].GetProperty("filename").GetString());
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(host.LocalShare, "streamed", "stream.bin")));
        await host.CloudEvent("Upload", "stream.bin");
    }

    [Fact]
    public async Task A_streamed_zip_with_unzip_is_unpacked_into_the_folder()
    {
        string folder = await host.NewFolder("unzip");
        using var zipped = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable after the archive is disposed. Disposing
        // the archive writes its central directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(zip.CreateEntry("a.txt").Open())) writer.Write("first");
            using (var writer = new StreamWriter(zip.CreateEntry("sub/b.txt").Open())) writer.Write("second");
        }
        byte[] data = zipped.ToArray();
        // unzip=true in the specification asks for the archive to be unpacked into the folder
        // instead of stored.
        var (chunk, _) = await Specification(folder, $"method=streamed&fileName=pack.zip&fileSize={data.Length}&unzip=true");

        // The whole archive goes as one chunk, so its chunk hash equals its file hash.
        var done = await PostOk($"{chunk}&hash={Md5(data)}&finish=1&filehash={Md5(data)}&filesize={data.Length}", data);

        // Maps each unpacked file name to its reported size; a.txt holds "first", which is five
        // bytes.
        var sizes = done.GetProperty("value").GetProperty("item").EnumerateArray().ToDictionary(x => x.GetProperty("filename").GetString()!, x => x.GetProperty("size").GetInt64());
        Assert.Equal(5, sizes["a.txt"]);

        Assert.Equal("first", File.ReadAllText(Path.Combine(host.LocalShare, "unzip", "a.txt")));
        Assert.Equal("second", File.ReadAllText(Path.Combine(host.LocalShare, "unzip", "sub", "b.txt")));
        // Besides unpacking sub/b.txt together with its subfolder, the upload must not leave the
        // archive itself in the folder.
        Assert.False(File.Exists(Path.Combine(host.LocalShare, "unzip", "pack.zip")));
        // The extraction folder goes with the upload's temp folders.
        Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "ulz-" + System.Web.HttpUtility.ParseQueryString(new Uri(host.Client.BaseAddress!, chunk).Query)["uploadid"])));
    }

    [Fact]
    public async Task The_holder_of_a_lock_uploads_over_the_checked_out_file_and_another_users_lock_refuses_it()
    {
        string folder = await host.NewFolder("overwrite-locked");
        // Seeds two files holding v1. mine.txt is then locked by the test client through the
        // connector, and bobs.txt by another user directly in the lock service.
        File.WriteAllText(Path.Combine(host.LocalShare, "overwrite-locked", "mine.txt"), "v1");
        File.WriteAllText(Path.Combine(host.LocalShare, "overwrite-locked", "bobs.txt"), "v1");
        // POST FileLock checks mine.txt out for the signed-in test client.
        Assert.True((await host.Client.PostAsync($"/v3/Items({await host.IdOf("overwrite-locked/mine.txt")})/FileLock", null)).IsSuccessStatusCode);
        using (var lockService = new HttpClient())
        {
            // The lock service is called with its own HttpClient at host.LockService, bypassing
            // the connector. The X-Cico-User header names the user, and FilePath is the share path
            // with forward slashes.
            var request = new HttpRequestMessage(HttpMethod.Post, host.LockService + "locks") { Content = JsonContent.Create(new { FilePath = host.Share + "/overwrite-locked/bobs.txt" }) };
            request.Headers.Add("X-Cico-User", "bob@example.com");
            Assert.True((await lockService.SendAsync(request)).IsSuccessStatusCode);
        }

        byte[] v2 = "v2"u8.ToArray(), v3 = "v3"u8.ToArray();
        // overwrite=true is needed because mine.txt already exists; the lock holder may then
        // replace it through the threaded protocol.
        var (chunk, finish) = await Specification(folder, "method=threaded&fileName=mine.txt&fileSize=2&overwrite=true");
        await PostOk($"{chunk}&byteOffset=0&hash={Md5(v2)}", v2);
        await PostOk($"{finish}&filehash={Md5(v2)}", []);
        Assert.Equal("v2", File.ReadAllText(Path.Combine(host.LocalShare, "overwrite-locked", "mine.txt")));
        (chunk, _) = await Specification(folder, "method=streamed&fileName=mine.txt&fileSize=2&overwrite=true");
        // The streamed protocol gets the same treatment, and v3 replaces v2.
        await PostOk($"{chunk}&hash={Md5(v3)}&finish=1&filehash={Md5(v3)}&filesize=2", v3);
        Assert.Equal("v3", File.ReadAllText(Path.Combine(host.LocalShare, "overwrite-locked", "mine.txt")));

        (chunk, _) = await Specification(folder, "method=streamed&fileName=bobs.txt&fileSize=2&overwrite=true");
        // Any non-200 status counts as a refusal here; the file must still read v1.
        Assert.NotEqual(HttpStatusCode.OK, (await Post($"{chunk}&hash={Md5(v3)}&finish=1&filehash={Md5(v3)}&filesize=2", v3)).Status);
        Assert.Equal("v1", File.ReadAllText(Path.Combine(host.LocalShare, "overwrite-locked", "bobs.txt")));
    }

    [Fact]
    public async Task A_chunk_whose_hash_does_not_match_an_unknown_upload_id_and_a_taken_name_are_refused()
    {
        string folder = await host.NewFolder("refused");
        // fileSize=3 matches the three bytes posted next.
        var (chunk, _) = await Specification(folder, "method=threaded&fileName=bad.bin&fileSize=3");

        // The hash is of 9,9,9 but the body is 1,2,3, so the chunk must be rejected with 400.
        var (status, _) = await Post($"{chunk}&hash={Md5([9, 9, 9])}", [1, 2, 3]);
        Assert.Equal(HttpStatusCode.BadRequest, status);

        (status, _) = await Post($"/v3/ThreadedFile?uploadid=rsu-{Guid.NewGuid():n}&parentid={folder}", [1, 2, 3]);
        // A random rsu- upload id was never handed out by a specification, so the chunk finds no
        // upload and gets 404. The rejected chunk before it left no file either.
        Assert.Equal(HttpStatusCode.NotFound, status);
        Assert.False(File.Exists(Path.Combine(host.LocalShare, "refused", "bad.bin")));

        // Without overwrite, a streamed upload onto an existing name fails with 400 and the shown
        // message, and the old content stays.
        File.WriteAllText(Path.Combine(host.LocalShare, "refused", "taken.txt"), "v1");
        (chunk, _) = await Specification(folder, "method=streamed&fileName=taken.txt&fileSize=2");
        (status, string body) = await Post($"{chunk}&hash={Md5("v2"u8.ToArray())}&finish=1&filehash={Md5("v2"u8.ToArray())}&filesize=2", "v2"u8.ToArray());
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("File already exists in target path", body);
        Assert.Equal("v1", File.ReadAllText(Path.Combine(host.LocalShare, "refused", "taken.txt")));
    }
}
