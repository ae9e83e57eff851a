namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

/// <summary>
/// Upload that processes files chunk by chunk and reports a status after each step.
/// </summary>
public interface IStreamingUploadService
{
    StreamingUploadResult UploadFiles(StreamingUploadRequest uploadRequest);
}

public enum StreamingUploadStatus
{
    Ok,                   // Default status when connector is running as expected.
    ChunkReceived,        // Status emitted after each chunk has been processed and ready to receive the next chunk of file.
    Finish,               // Status emitted when connector has finished processing every file in files to upload.
    /// <summary>
    /// Carries a StreamingUploadErrorCode giving the reason.
    /// </summary>
    Failed
}

public enum StreamingUploadErrorCode
{
    FileNameMissing,
    FileHashMissing,
    FileSizeMissing,
    TargetPathMissing,
    UnauthorizedAccess,
    NullChunkReceived,
    ChunkHashMismatch,
    NoFilesProcessed,
    FileAlreadyExists,
    UnexpectedException,
}
