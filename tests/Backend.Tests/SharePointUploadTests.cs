/*
 * Serves the SharePoint connector's upload endpoints on loopback through the SharePointSite
 * fixture and checks the files landing in the library folder and their upload events. One-step
 * uploads post every file in a single multipart form to upload.aspx. Streamed and threaded uploads
 * first need a job: NewJob fills a StreamingUpload or ThreadedUpload, UploadLogic sets its stream
 * properties, and Save writes the status file that the endpoints find by upload id. Save must
 * therefore run before the first post. Streamed chunks are appended in order, while threaded
 * chunks go to their byteOffset and are committed by ThreadedFileFinish.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using SharePointConnector.Uploaders;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// The SharePoint connector's upload pages and handlers, served by Mono on loopback. Streamed and
/// threaded uploads start from the status file that the connector's uploaders write (here through
/// the same upload model and UploadLogic), in the temp folder that the site shares with the tests.
/// </summary>
public class SharePointUploadTests : IClassFixture<SharePointSite>
{
    /// <summary>
    /// IClassFixture gives all tests in the class one site and one library folder, so each test
    /// uses file names of its own.
    /// </summary>
    private readonly SharePointSite _site;

    public SharePointUploadTests(SharePointSite site) => _site = site;

    /// <summary>
    /// Wraps bytes as an application/octet-stream body, the raw way of sending a chunk as opposed
    /// to multipart.
    /// </summary>
    private static ByteArrayContent Raw(byte[] data)
    {
        var content = new ByteArrayContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return content;
    }

    /// <summary>
    /// Fills in the name, size and unzip flag on a fresh job, then lets UploadLogic derive the file
    /// name and stream properties from them. The job is not saved here.
    /// </summary>
    private static T NewJob<T>(T job, string fileName, long size, bool unzip = false) where T : ResumableUploadBase
    {
        job.Filename = fileName;
        job.FileSize = size;
        job.UnZip = unzip;
        UploadLogic.SetFileNameAndStreamProperties(job);
        return job;
    }

    [Fact]
    public void OneStepUploadOfSeveralFilesLandsInTheLibraryWithTheirEvents()
    {
        // The form carries three parts: a short text file, 300,000 random bytes and an empty file.
        byte[] first = "first file"u8.ToArray(), second = RandomNumberGenerator.GetBytes(300_000);
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent(first), "File1", "one.txt" },
            { new ByteArrayContent(second), "File2", "two.bin" },
            { new ByteArrayContent([]), "File3", "empty.txt" },
        };

        // Each request gets a fresh rsu- upload id; fmt=json asks for a JSON answer.
        var answer = _site.Post($"upload.aspx?uploadid=rsu-{Guid.NewGuid():N}&parentid={SharePointSite.LibraryId}&fmt=json", form);

        Assert.Contains("\"error\":false", answer);
        Assert.Equal(first, File.ReadAllBytes(Path.Combine(_site.Library, "one.txt")));
        Assert.Equal(second, File.ReadAllBytes(Path.Combine(_site.Library, "two.bin")));
        // The empty part still creates an empty file, but only the two non-empty files are checked
        // for events.
        Assert.Empty(File.ReadAllBytes(Path.Combine(_site.Library, "empty.txt")));
        Assert.True(_site.HasUploadEvent("one.txt"));
        Assert.True(_site.HasUploadEvent("two.bin"));
    }

    [Fact]
    public void OneStepUploadWithoutAFileAnswersOnlyItsError()
    {
        var uploadId = $"rsu-{Guid.NewGuid():N}";

        // An empty, non-multipart body holds no files. The answer must be exactly this JSON error,
        // with the upload id echoed in the message.
        var answer = _site.Post($"upload.aspx?uploadid={uploadId}&parentid={SharePointSite.LibraryId}&fmt=json", new StringContent(""));

        Assert.Equal($$"""{"error":true,"errorMessage":"upload.aspx: ID='{{uploadId}}' No files were received!","errorCode":"GeneralError"}""", answer);
    }

    [Fact]
    public void CallerWhoIsNotSignedInIsRefused()
    {
        // Same base address as the fixture's client, but without its sign-in.
        using var anonymous = new HttpClient { BaseAddress = _site.Client.BaseAddress };
        var form = new MultipartFormDataContent { { new ByteArrayContent("x"u8.ToArray()), "File1", "anonymous.txt" } };

        // upload.aspx reports the refusal in its body, while ThreadedFile answers 401. Nothing is
        // written either way.
        var answer = anonymous.PostAsync($"upload.aspx?uploadid=rsu-{Guid.NewGuid():N}&parentid={SharePointSite.LibraryId}", form).Result;

        Assert.Contains("Invalid Auth", answer.Content.ReadAsStringAsync().Result);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, anonymous.PostAsync($"v3/ThreadedFile?uploadid=rsu-0&parentid={SharePointSite.LibraryId}", Raw([1])).Result.StatusCode);
        Assert.False(File.Exists(Path.Combine(_site.Library, "anonymous.txt")));
    }

    [Fact]
    public void StreamedUploadWritesTheChunksInOrderAndChecksTheFileHash()
    {
        // 700,000 bytes go in two chunks: 400,000 bytes, then 300,000.
        var data = RandomNumberGenerator.GetBytes(700_000);
        var job = NewJob(new StreamingUpload(), "streamed.bin", data.Length);
        // Save writes the job's status file before any chunk is sent, since the page finds the
        // upload by its id.
        job.Save();
        var url = $"upload-streaming-2.aspx?uploadid={job.UploadId}&parentid={SharePointSite.LibraryId}";

        // A good first chunk answers with the plain text true.
        Assert.Equal("true", _site.Post(url + "&hash=" + SharePointSite.Md5(data[..400_000]), Raw(data[..400_000])));
        // The second chunk is sent with the hash of the first byte only, so it is refused with a
        // hash mismatch. The final file matching shows it was not appended before being resent
        // correctly.
        Assert.Contains("Chunk hash mismatch", _site.Post(url + "&hash=" + SharePointSite.Md5(data[..1]), Raw(data[400_000..])));
        var form = new MultipartFormDataContent { { new ByteArrayContent(data[400_000..]), "Filedata", "chunk" } };
        // The resent chunk goes as multipart form data and finishes with the whole file's size and
        // hash.
        var answer = _site.Post(url + $"&hash={SharePointSite.Md5(data[400_000..])}&finish=1&filesize={data.Length}&filehash={SharePointSite.Md5(data)}&fmt=json", form);

        Assert.Contains("\"filename\":\"streamed.bin\"", answer);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_site.Library, "streamed.bin")));
        Assert.True(_site.HasUploadEvent("streamed.bin"));
        // Finishing the upload also removes the job's temp folder.
        Assert.False(Directory.Exists(job.TempDir));
    }

    [Fact]
    public void StreamedUploadWithAWrongFileHashStoresNothing()
    {
        var data = "not what was hashed"u8.ToArray();
        var job = NewJob(new StreamingUpload(), "wrong-hash.txt", data.Length);
        job.Save();

        // The filehash is of a single byte, so the whole-file check fails and nothing is stored.
        var answer = _site.Post($"upload-streaming-2.aspx?uploadid={job.UploadId}&parentid={SharePointSite.LibraryId}&hash={SharePointSite.Md5(data)}&finish=1&filehash={SharePointSite.Md5([1])}", Raw(data));

        Assert.Contains("File hash does not match", answer);
        Assert.False(File.Exists(Path.Combine(_site.Library, "wrong-hash.txt")));
    }

    [Fact]
    public void StreamedUploadOfATakenNameIsStoredAsACopy()
    {
        File.WriteAllText(Path.Combine(_site.Library, "taken.txt"), "first");
        var data = "second"u8.ToArray();
        var job = NewJob(new StreamingUpload(), "taken.txt", data.Length);
        job.Save();

        var answer = _site.Post($"upload-streaming-2.aspx?uploadid={job.UploadId}&parentid={SharePointSite.LibraryId}&hash={SharePointSite.Md5(data)}&finish=1&filehash={SharePointSite.Md5(data)}&fmt=json", Raw(data));

        // The taken name gets " - Copy (1)" before its extension, and the first file is left
        // untouched.
        Assert.Contains("\"filename\":\"taken - Copy (1).txt\"", answer);
        Assert.Equal("first", File.ReadAllText(Path.Combine(_site.Library, "taken.txt")));
        Assert.Equal("second", File.ReadAllText(Path.Combine(_site.Library, "taken - Copy (1).txt")));
    }

    [Fact]
    public void StreamedZipIsUnpackedIntoTheLibraryWhenAsked()
    {
        var zip = new MemoryStream();
        // leaveOpen keeps the stream available for ToArray after the archive is disposed and
        // written out.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var writer = new StreamWriter(archive.CreateEntry("inner-a.txt").Open()))
                writer.Write("inner a");
            using (var writer = new StreamWriter(archive.CreateEntry("inner-b.txt").Open()))
                writer.Write("inner b");
        }
        var data = zip.ToArray();
        var job = NewJob(new StreamingUpload(), "pack.zip", data.Length, unzip: true);
        job.Save();

        // The answer is not checked here; only the files on disk are.
        _site.Post($"upload-streaming-2.aspx?uploadid={job.UploadId}&parentid={SharePointSite.LibraryId}&hash={SharePointSite.Md5(data)}&finish=1&filehash={SharePointSite.Md5(data)}", Raw(data));

        Assert.Equal("inner a", File.ReadAllText(Path.Combine(_site.Library, "inner-a.txt")));
        Assert.Equal("inner b", File.ReadAllText(Path.Combine(_site.Library, "inner-b.txt")));
        Assert.False(File.Exists(Path.Combine(_site.Library, "pack.zip")));
    }

    [Fact]
    public void StreamedUploadThatCannotBeStoredAnswersTheJsonFailure()
    {
        var zip = new MemoryStream();
        // The nested usings dispose the writer and then the archive, so the zip is complete before
        // zip.ToArray runs in the loop.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("sub/inner.txt").Open()))
            writer.Write("inner");
        // A library that does not exist ("Nope:"), and a zip whose file sits in a subfolder.
        foreach (var (data, parentId, name) in new[] { ("lost"u8.ToArray(), "Tm9wZTo", "lost.txt"), (zip.ToArray(), SharePointSite.LibraryId, "sub.zip") })
        {
            // unzip is asked for only in the .zip case.
            var job = NewJob(new StreamingUpload(), name, data.Length, unzip: name.EndsWith(".zip"));
            job.Save();

            var answer = _site.Post($"upload-streaming-2.aspx?uploadid={job.UploadId}&parentid={parentId}&hash={SharePointSite.Md5(data)}&finish=1&filehash={SharePointSite.Md5(data)}&fmt=json", Raw(data));

            // Both failures answer with the UploadFileFail code and leave no temp folder behind.
            Assert.Contains("\"errorCode\":\"UploadFileFail\"", answer);
            Assert.False(Directory.Exists(job.TempDir));
        }
        // A later upload to the library must still succeed after the failures.
        var good = "still lands"u8.ToArray();
        var next = NewJob(new StreamingUpload(), "after-failure.txt", good.Length);
        next.Save();
        _site.Post($"upload-streaming-2.aspx?uploadid={next.UploadId}&parentid={SharePointSite.LibraryId}&hash={SharePointSite.Md5(good)}&finish=1&filehash={SharePointSite.Md5(good)}", Raw(good));
        Assert.Equal(good, File.ReadAllBytes(Path.Combine(_site.Library, "after-failure.txt")));
    }

    [Fact]
    public void ThreadedUploadTakesChunksAtTheirOffsetsAndFinishes()
    {
        var data = RandomNumberGenerator.GetBytes(500_000);
        var job = NewJob(new ThreadedUpload(), "threaded.bin", data.Length);
        job.Save();
        var query = $"?uploadid={job.UploadId}&parentid={SharePointSite.LibraryId}";

        // Threaded chunks may come as multipart or raw. Here the tail at offset 200,000 is sent
        // first as a form, and the head at 0 follows as a raw body.
        var form = new MultipartFormDataContent { { new ByteArrayContent(data[200_000..]), "File1", "chunk" } };
        Assert.Contains("\"OK\"", _site.Post($"v3/ThreadedFile{query}&byteOffset=200000&hash={SharePointSite.Md5(data[200_000..])}", form));
        Assert.Contains("\"OK\"", _site.Post($"v3/ThreadedFile{query}&byteOffset=0&hash={SharePointSite.Md5(data[..200_000])}", Raw(data[..200_000])));
        // ThreadedFileFinish, with an empty raw body and the whole file's size and hash, commits
        // the file.
        var answer = _site.Post($"v3/ThreadedFileFinish{query}&filesize={data.Length}&filehash={SharePointSite.Md5(data)}", Raw([]));

        Assert.Contains("\"filename\":\"threaded.bin\"", answer);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_site.Library, "threaded.bin")));
        Assert.True(_site.HasUploadEvent("threaded.bin"));
    }

    [Fact]
    public void ThreadedUploadTakesChunksSentInParallelUnderOneClientFileName()
    {
        // 2,400,000 bytes in eight chunks of 300,000; chunk i covers bytes i×300,000 up to
        // (i+1)×300,000.
        var data = RandomNumberGenerator.GetBytes(8 * 300_000);
        var job = NewJob(new ThreadedUpload(), "parallel.bin", data.Length);
        job.Save();
        var query = $"?uploadid={job.UploadId}&parentid={SharePointSite.LibraryId}";

        var answers = Task.WhenAll(Enumerable.Range(0, 8).Select(i =>
        {
            var chunk = data[(i * 300_000)..((i + 1) * 300_000)];
            // All eight parts carry the same client file name, so only byteOffset places each
            // chunk.
            var form = new MultipartFormDataContent { { new ByteArrayContent(chunk), "File1", "blob" } };
            // Task.Run puts each Post on the thread pool so the eight chunks are in flight
            // together. The Result on WhenAll blocks until all of them have answered.
            return Task.Run(() => _site.Post($"v3/ThreadedFile{query}&byteOffset={i * 300_000}&hash={SharePointSite.Md5(chunk)}", form));
        })).Result;
        // The finish call is sent only after every chunk has answered.
        var answer = _site.Post($"v3/ThreadedFileFinish{query}&filesize={data.Length}&filehash={SharePointSite.Md5(data)}", Raw([]));

        Assert.All(answers, chunkAnswer => Assert.Contains("\"OK\"", chunkAnswer));
        Assert.Contains("\"filename\":\"parallel.bin\"", answer);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_site.Library, "parallel.bin")));
    }
}
