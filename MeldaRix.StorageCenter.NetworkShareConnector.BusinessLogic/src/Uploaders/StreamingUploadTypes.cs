/*
 * Types passed through one streamed upload request. StreamingUploadParams holds the query values,
 * InputFile or the raw body holds the data, and StreamingUploadRequest bundles them together. A
 * result carries a status and the StreamingUpload job, and a failed result also carries a
 * StreamingUploadException with its error code.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

/// <summary>The query parameters of one streamed chunk or finish request.</summary>
public class StreamingUploadParams
{
    public string UploadId { get; set; }
    public string ParentId { get; set; }
    public bool Finish { get; set; }
    /// <summary>
    /// -1 differs from every real size, so it shows that no size was given; the hashes default to
    /// empty text rather than null.
    /// </summary>
    public long FileSize { get; set; } = -1;
    public string FileHash { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public bool Overwrite { get; set; }
    public string Tool { get; set; }
}

/// <summary>A file part of the request body.</summary>
public class InputFile
{
    public InputFile(Stream fileContent, long contentLength)
    {
        FileContent = fileContent;
        ContentLength = contentLength;
    }

    public Stream FileContent { get; }
    public long ContentLength { get; }
}

/// <summary>One streamed request: its parameters and its data, a file part or else the raw body of TotalBytes.</summary>
public class StreamingUploadRequest
{
    public StreamingUploadRequest(StreamingUploadParams uploadParams, InputFile fileData, int totalBytes, Stream inputStream)
    {
        UploadParams = uploadParams;
        FileData = fileData;
        TotalBytes = totalBytes;
        InputStream = inputStream;
    }

    public StreamingUploadParams UploadParams { get; }
    public InputFile FileData { get; }
    public int TotalBytes { get; }
    public Stream InputStream { get; }
}

public class StreamingUploadResult
{
    public StreamingUploadResult(StreamingUploadStatus status, StreamingUpload job)
    {
        Status = status;
        Job = job;
    }

    public StreamingUploadResult(StreamingUploadException exception, StreamingUpload job)
        : this(StreamingUploadStatus.Failed, job)
    {
        Exception = exception;
    }

    public StreamingUploadStatus Status { get; }
    public StreamingUpload Job { get; }
    public StreamingUploadException Exception { get; }
    /// <summary>
    /// FileCount and ItemsUploaded are settable and start at 0 and null under both constructors.
    /// </summary>
    public int FileCount { get; set; }
    public List<MeldaRix.Libraries.RemoteStorage.ItemUpload> ItemsUploaded { get; set; }
}

public class StreamingUploadException : Exception
{
    public StreamingUploadException(StreamingUploadErrorCode errorCode, string errorDetails = null)
        : base(errorDetails ?? errorCode.ToString())
    {
        ErrorCode = errorCode;
        ErrorDetails = errorDetails;
    }

    public StreamingUploadErrorCode ErrorCode { get; }
    public string ErrorDetails { get; }
}
