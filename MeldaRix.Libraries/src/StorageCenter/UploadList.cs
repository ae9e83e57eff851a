using System.Collections.Concurrent;

namespace MeldaRix.Libraries.StorageCenter;

/// <summary>
/// The uploads that this process has under way or has finished, by upload id: the expected size,
/// the bytes received so far and, once finished, the name it was finished with.
/// </summary>
public static class UploadList
{
    public record UploadEntry(long FileSize, long BytesReceived, string? ClientName);

    private static readonly ConcurrentDictionary<string, UploadEntry> Uploads = new();

    /// <summary>
    /// Registers a streamed upload; -1 stands for a size that is not known yet.
    /// </summary>
    public static void AddStreamingUpload(string uploadId, long fileSize = -1) => Uploads[uploadId] = new UploadEntry(fileSize, 0, null);

    public static void UpdateUpload(string uploadId, long bytesReceived) =>
        Uploads.AddOrUpdate(uploadId, _ => new UploadEntry(-1, bytesReceived, null), (_, entry) => entry with { BytesReceived = bytesReceived });

    public static void FinishedOneStepUpload(string uploadId, long fileSize, long bytesReceived, string clientName) =>
        Uploads[uploadId] = new UploadEntry(fileSize, bytesReceived, clientName);
}
