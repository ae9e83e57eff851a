/*
 * Receives a file upload in chunks and assembles it in a folder on the target share. Each call to
 * UploadFiles loads the upload job by its ID and creates a temp folder for that upload inside the
 * target folder. It then checks the chunk's hash and writes the chunk, updating the running hash,
 * the job counters and the upload list. On the finishing call it checks the whole-file hash,
 * unpacks a zip if asked, and moves each resulting file into the target folder. Share access runs
 * inside the auth service's impersonation, and every StreamingUploadException becomes an error
 * result.
 */
using System.Collections;
using System.Security.Principal;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using StorageCenter.EncryptionLibrary;
using StorageCenter.Libraries;
using OnPremise = MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util.OnPremise;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

/// <summary>
/// The four-argument constructor rejects null dependencies; the one-argument constructor builds the
/// default implementations around the given ICicoService.
/// </summary>
public class StreamingUploadService : IStreamingUploadService
{
    private readonly IAuthService _authService;
    private readonly IUploadService _uploadService;
    private readonly IFileManager _fileManager;
    private readonly ILogger<StreamingUploadService> _logger;

    public StreamingUploadService(ICicoService cicoService) :
        this(new AuthService(), new UploadService(cicoService), new FileManager(), new SzcLogger<StreamingUploadService>()) { }

    public StreamingUploadService(IAuthService authService,
        IUploadService uploadService,
        IFileManager fileManager,
        ILogger<StreamingUploadService> logger)
    {
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _uploadService = uploadService ?? throw new ArgumentNullException(nameof(uploadService));
        _fileManager = fileManager ?? throw new ArgumentNullException(nameof(fileManager));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }


    /// <summary>
    /// A call with Finish set may also carry a last chunk, which is saved before the file is
    /// assembled; a non-final call either stores its chunk and returns ChunkReceived or fails.
    /// </summary>
    public StreamingUploadResult UploadFiles(StreamingUploadRequest uploadRequest)
    {
        // Stays null if loading the job fails, so results from such early errors carry no job.
        StreamingUpload job = null;
        
        try
        {
            var uploadParams = uploadRequest.UploadParams;
            job = GetStreamingUploadJob(uploadParams, out var targetPath, out var finalFilePath);

            CreateTempDirectory(job, uploadParams, targetPath);

            var chunkSaved = SaveFileChunkToDisk(job, uploadRequest);

            if (!uploadParams.Finish && chunkSaved)
            {
                return new StreamingUploadResult(StreamingUploadStatus.ChunkReceived, job);
            }

            if (uploadParams.Finish)
            {
                var (fileCount, itemsUploaded) = FinishUpload(job, uploadParams, finalFilePath, targetPath);

                return new StreamingUploadResult(StreamingUploadStatus.Finish, job)
                {
                    FileCount = fileCount,
                    ItemsUploaded = itemsUploaded
                };
            }

            return new StreamingUploadResult(StreamingUploadStatus.Ok, job);
        }
        catch (StreamingUploadException ex)
        {
            // Only StreamingUploadException becomes a result here; any other exception propagates
            // to the caller.
            return new StreamingUploadResult(ex, job);
        }
    }


    /// <summary>
    /// The temp folder sits inside the target folder and is named after the upload ID. For example,
    /// target D:\share\docs\ with ID abc and Filename report.pdf gives TempDir D:\share\docs\abc\
    /// and final path D:\share\docs\report.pdf.
    /// </summary>
    private StreamingUpload GetStreamingUploadJob(StreamingUploadParams uploadParams, out string targetPath, out string finalFilePath)
    {
        var job = GetAndValidateUploadJob(uploadParams.UploadId, uploadParams.ParentId);
        ValidateAndFixUploadJobForFinishUpload(uploadParams, job);

        targetPath = GetTargetPath(uploadParams.ParentId);
        finalFilePath = targetPath + job.Filename;
        job.TempDir = $"{targetPath}{uploadParams.UploadId}{Path.DirectorySeparatorChar}";


        return job;
    }

    /// <summary>
    /// A job whose Filename comes back empty is treated as an unknown upload ID. Both the upload's
    /// folder under the target folder and the configured temp folder for that ID are deleted before
    /// FileNameMissing is thrown.
    /// </summary>
    private StreamingUpload GetAndValidateUploadJob(string uploadId, string parentId)
    {
        _logger.LogInformation($"upload-streaming-2: ID='{uploadId}' calling GetAndValidateUploadJob()");
        var targetPath = FileUtility.GetDecryptedFolderPathById(parentId);
        // Trimming first leaves exactly one separator before the ID whether or not the decrypted
        // path ends with one, so the result matches the TempDir built in GetStreamingUploadJob.
        targetPath = $"{targetPath.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}{uploadId}{Path.DirectorySeparatorChar}";
        var job = new StreamingUpload(uploadId);

        if (job.Filename == "")
        {
            _logger.LogInformation($"upload-streaming-2: ID='{uploadId}' Unrecognized Upload ID");
            _authService.RunImpersonated(() =>
            {
                if (Directory.Exists(targetPath))
                {
                    _logger.LogInformation($"upload-streaming-2: ID='{uploadId}' Deleting directory " + targetPath);
                    OnPremise.DeleteDirectory(targetPath);
                }
                else
                {
                    _logger.LogInformation($"upload-streaming-2: ID='{uploadId}' Directory does not exist " + targetPath);
                }
            });
            

            var tempDir = ConfigurationWrapper.GetTempDir(uploadId);
            if (Directory.Exists(tempDir))
            {
                _logger.LogInformation($"upload-streaming-2: ID='{uploadId}' Deleting directory " + tempDir);
                OnPremise.DeleteDirectory(tempDir);
            }
            else
            {
                _logger.LogInformation($"upload-streaming-2: ID='{uploadId}' Directory does not exist " + tempDir);
            }

            throw new StreamingUploadException(StreamingUploadErrorCode.FileNameMissing);
        }
        _logger.LogInformation($"upload-streaming-2: Job validated successfully by the GetAndValidateUploadJob() method.\n  Filename - {job.Filename} and uploadId  - {job.UploadId}");
        return job;
    }

    /// <summary>
    /// Acts only on the finishing call. An empty stored hash or a size of -1 is filled from the
    /// request, and if either is still missing the upload fails, with size checked before hash.
    /// </summary>
    private void ValidateAndFixUploadJobForFinishUpload(StreamingUploadParams uploadParams, StreamingUpload job)
    {
        if (uploadParams.Finish)
        {
            _logger.LogInformation($"upload-streaming-2: ID='{uploadParams.UploadId}' Inside if(finish)");
            if (job.FileHash == "" && uploadParams.FileHash != "")
            {
                job.FileHash = uploadParams.FileHash;
            }

            if (job.FileSize == -1 && uploadParams.FileSize != -1)
            {
                job.FileSize = uploadParams.FileSize;
            }

            if (job.FileSize == -1)
            {
                throw new StreamingUploadException(StreamingUploadErrorCode.FileSizeMissing);
            }

            if (string.IsNullOrEmpty(job.FileHash))
            {
                throw new StreamingUploadException(StreamingUploadErrorCode.FileHashMissing );
            }
        }
    }

    /// <summary>
    /// Guarantees a trailing separator so a file name or upload ID can be appended directly; an
    /// empty or null decrypted path fails with TargetPathMissing.
    /// </summary>
    private string GetTargetPath(string parentId)
    {
        var targetPath = FileUtility.GetDecryptedFolderPathById(parentId);
        if (targetPath.IsNullOrEmpty())
        {
            throw new StreamingUploadException(StreamingUploadErrorCode.TargetPathMissing);
        }

        if (!targetPath.EndsWith(Path.DirectorySeparatorChar))
        {
            targetPath += Path.DirectorySeparatorChar;
        }

        return targetPath;
    }

    /// <summary>
    /// Missing write permission shows up as UnauthorizedAccessException, which removes the
    /// configured temp folder and fails with UnauthorizedAccess; other exceptions from
    /// CreateDirectory propagate unchanged.
    /// </summary>
    private void CreateTempDirectory(StreamingUpload job, StreamingUploadParams uploadParams, string targetPath)
    {
        _authService.RunImpersonated((() =>
        {
            if (!Directory.Exists(job.TempDir))
            {
                try
                {
                    Directory.CreateDirectory(job.TempDir);
                    _logger.LogInformation("upload-streaming-2: Directory created successfully - " + job.TempDir);
                }
                catch (UnauthorizedAccessException)
                {
                    var message = "The user doesn't have write permission on the folder " + targetPath;
                    _logger.LogError($"upload-streaming-2: ID='{uploadParams.UploadId}' " + message);
                    _fileManager.DeleteDirectory(ConfigurationWrapper.GetTempDir(job.UploadId));
                    throw new StreamingUploadException(StreamingUploadErrorCode.UnauthorizedAccess, message);
                }
            }
        }));
    }


    /// <summary>
    /// Each chunk is written at offset BytesReceivedSoFar with the current Index; both advance only
    /// after the write, and the job is then saved. For example, a 4096-byte chunk written at offset
    /// 1000 moves the offset to 5096 and raises Index by one.
    /// </summary>
    private bool SaveFileChunkToDisk(StreamingUpload job, StreamingUploadRequest uploadRequest)
    {
        var uploadParams = uploadRequest.UploadParams;
        var chunkSaved = false;
        var fileData = GetFileData(job, uploadRequest);

        // A missing chunk is allowed only on the finishing call.
        if (fileData == null && !uploadParams.Finish)
        {
            _logger.LogError($"upload-streaming-2: ID='{uploadParams.UploadId}' StorageCenter Error - Null chunk received in upload-streaming-2.");
            throw new StreamingUploadException(StreamingUploadErrorCode.NullChunkReceived);
        }

        if (fileData != null)
        {

            var bytesInChunk = fileData.Length;

            // When the request's hash is empty the helper also returns empty, so the comparison
            // below passes and the chunk goes unchecked.
            var hash = CheckHashForInvalidUpload(fileData, uploadParams.Hash);

            if (hash != uploadParams.Hash)
            {
                _logger.LogError(
                    $"upload-streaming-2: ID='{uploadParams.UploadId}' Chunk hash mismatch. Received {bytesInChunk} bytes. Query string hash is '{uploadParams.Hash}', calculated hash is '{hash}'.");
            
                // On a mismatch the upload is closed in the list and both temp folders are removed
                // before failing, so a retry cannot append to the partial file.
                UploadList.FinishedOneStepUpload(uploadParams.UploadId, uploadParams.FileSize, uploadParams.FileSize, string.Empty);
            
                _authService.RunImpersonated(() =>
                {
                    OnPremise.DeleteDirectory(job.TempDir);
                });
            
                OnPremise.DeleteDirectory(ConfigurationWrapper.GetTempDir(job.UploadId));

                throw new StreamingUploadException(StreamingUploadErrorCode.ChunkHashMismatch);
            }

            // Both calls get the offset and index from before this chunk, which is why the
            // counters are advanced only afterwards.
            _authService.RunImpersonated(() =>
            {
                var fileWrapper = new UploadFileWrapper(job);
                fileWrapper.UpdateRunningHash(fileData, job.BytesReceivedSoFar, (int)job.Index);
                fileWrapper.WriteBytes(fileData, job.BytesReceivedSoFar, (int)job.Index);
            });
            chunkSaved = true;
            job.BytesReceivedSoFar += bytesInChunk;
            job.Index++;
            job.Save();

            Array.Resize(ref fileData, 0);
        }

        if (chunkSaved)
        {
            // The upload list tracks progress by the total bytes received, not by the chunk size.
            UploadList.UpdateUpload(job.UploadId, job.BytesReceivedSoFar);
        }

        return chunkSaved;
    }


    /// <summary>
    /// Checks the whole-file hash first, then builds a map from local path to target-relative name:
    /// one entry for a plain file, or one per extracted file for a zip. Each entry is moved into
    /// the target folder, creating subfolders as needed. An existing file is replaced through the
    /// upload service when Overwrite is set; otherwise the upload fails with FileAlreadyExists.
    /// Returns the file count and one ItemUpload per moved file.
    /// </summary>
    private (int, List<ItemUpload>) FinishUpload(StreamingUpload job, StreamingUploadParams uploadParams, string finalFilePath, string targetPath)
    {
        var calculatedHash = _authService.RunImpersonated(() => GetUploadedFileHash(job));
        var files = new Hashtable();
        var numberOfFiles = 0;
        // The assembled upload lives in the temp folder under NewFileName, which the chunk writes
        // filled.
        var localFilename = job.TempDir + job.NewFileName;

        if (job.UnZip)
        {
            numberOfFiles += UnzipFileFromDisk(localFilename, job.Filename, uploadParams.UploadId, files);
            _logger.LogDebug($"****** upload-streaming-2: Extracted zip '{job.Filename}', ID={uploadParams.UploadId}, Size={job.FileSize}, " +
                             $"FileHash={job.FileHash}, calculatedHash={calculatedHash}, matches={calculatedHash == job.FileHash}");
        }
        else
        {
            numberOfFiles += ProcessFileFromDisk(localFilename, job, files);
        }

        // For example, an archive that yields no files ends here with NoFilesProcessed.
        if (numberOfFiles == 0)
        {
            var message = $"upload-streaming-2: ID='{uploadParams.UploadId}' No files processed successfully!";

            _logger.LogError(message);
            throw new StreamingUploadException(StreamingUploadErrorCode.NoFilesProcessed);
        }

        var resultUploads = new List<ItemUpload>();
        // Hashtable enumeration order is not defined, so files are moved in no fixed order.
        foreach (string? localFile in files.Keys)
        {
            var filename = (string)files[localFile];
            finalFilePath = targetPath + filename;
            try
            {
                var finalFileExists = _authService.RunImpersonated(() => File.Exists( finalFilePath));
                if (!finalFileExists)
                {
                    _authService.RunImpersonated(() => Directory.CreateDirectory(Path.GetDirectoryName(finalFilePath)));
                    _authService.RunImpersonated(() => File.Move(localFile, finalFilePath));
                }
                else if (uploadParams.Overwrite)
                {
                    // The upload service may return a different name, which is then used for the
                    // final path and the result item.
                    filename = _authService.RunImpersonated(() => _uploadService.OverwriteWithUploadedFile(
                        filename,
                        job,
                        localFile,
                        targetPath,
                        finalFilePath)
                    .ExecuteSync());
                }
                else
                {
                    _authService.RunImpersonated(() =>
                    {
                        // When overwrite is off, the upload is closed in the list and its temp
                        // folders are removed before FileAlreadyExists is thrown.
                        UploadList.FinishedOneStepUpload(uploadParams.UploadId, uploadParams.FileSize, uploadParams.FileSize, string.Empty);
                        _fileManager.DeleteDirectory(job.TempDir);
                    });
                    
                    
                    _logger.LogError("upload-streaming-2 :: FileData not saved, File already exists in target path");

                    _fileManager.DeleteDirectory(ConfigurationWrapper.GetTempDir(job.UploadId));
                    throw new StreamingUploadException(StreamingUploadErrorCode.FileAlreadyExists);
                }


                // Rebuilt because the overwrite branch may have changed the file name.
                finalFilePath = targetPath + filename;
                var fileId = FileUtility.GetFileId(finalFilePath);
                // A file taken from an unpacked zip has its own size and hash.
                var (fileSize, fileHash) = localFile == localFilename ? (job.FileSize, calculatedHash)
                    : _authService.RunImpersonated(() => (new FileInfo(finalFilePath).Length, Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(File.ReadAllBytes(finalFilePath)))));

                var itemUpload = new ItemUpload(filename: filename,
                    filesize: fileSize,
                    local: finalFilePath,
                    hash: fileHash,
                    id: fileId,
                    path: string.Empty);

                resultUploads.Add(itemUpload);
            }
            catch (ThreadAbortException)
            {
                // Rethrown as-is rather than wrapped as an upload error.
                throw;
            }
            catch (Exception exception) when (exception is not StreamingUploadException)
            {
                // StreamingUploadException is excluded by the filter and passes through untouched.
                // Anything else becomes UnexpectedException carrying the exception's message, or a
                // message naming the file when that message is empty.
                _logger.LogError(exception, "upload-streaming-2 :: Exception thrown");
                throw new StreamingUploadException(StreamingUploadErrorCode.UnexpectedException, string.IsNullOrEmpty(exception.Message)
                    ? "Upload failed for File:(" + filename + ")"
                    : exception.Message);
            }
        }

        return (numberOfFiles, resultUploads);
    }


    /// <summary>
    /// Returns the hex MD5 of the chunk, or an empty string when no expected hash is given; the
    /// caller compares the result to the request value with exact string equality.
    /// </summary>
    private static string CheckHashForInvalidUpload(byte[] fileData, string hash)
    {
        return hash.IsNullOrEmpty()? string.Empty 
            : global::StorageCenter.EncryptionLibrary.Utils.BytesToHex(global::StorageCenter.Libraries.Encryption.Wrapper.CreateMD5Object().GetBytes(fileData));
    }

    /// <summary>
    /// Returns the hash that UploadFileWrapper computes from the stored upload info. It is compared
    /// with the sent FileHash only when FileSize is positive and FileHash is not "none" in any
    /// case. A mismatch throws UnexpectedException with the message "File hash does not match.",
    /// and a zero-size file skips the check.
    /// </summary>
    private string GetUploadedFileHash(ResumableUploadBase job)
    {
        var fileWrapper = new UploadFileWrapper(job);
        var computedHash = fileWrapper.ComputeFinalHash();
        var calculatedHash = string.Empty;
        var debugString = !calculatedHash.IsNullOrEmpty() ? $"computed hash from upload info: '{computedHash}'; calculated hash from file: '{calculatedHash}'"
                                           : "computed hash from upload info: '" + computedHash + "'";
        _logger.LogDebug(debugString);

        if (job.FileSize > 0 && job.FileHash.ToLower() != "none" &&
            (computedHash != job.FileHash || (!calculatedHash.IsNullOrEmpty() && calculatedHash != job.FileHash)))
        {
            var message = "File hash does not match.";
            if (computedHash != job.FileHash)
            {
                _logger.LogError($"{message} Sent hash was '{job.FileHash}' but the received file's computed hash is '{computedHash}'.");
                throw new StreamingUploadException(StreamingUploadErrorCode.UnexpectedException, message);
            }

            if (!calculatedHash.IsNullOrEmpty() && calculatedHash != job.FileHash)
            {
                _logger.LogError($"{message} Sent hash was '{job.FileHash}' but the received file's calculated hash is '{calculatedHash}'.");
                throw new StreamingUploadException(StreamingUploadErrorCode.UnexpectedException, message);
            }
        }

        return computedHash;
    }

    /// <summary>
    /// Handle getting file content either as a file or raw stream
    /// We are separating this out here so that we can still use the same upload
    /// code for different content types
    /// </summary>
    private byte[] GetFileData(ResumableUploadBase job, StreamingUploadRequest uploadRequest)
    {
        // A form file supplies its stream and ContentLength, cast to int; a raw request supplies
        // its input stream and TotalBytes.
        var isFileUpload = uploadRequest.FileData != null;

        return isFileUpload
            ? GetFileContent(uploadRequest.FileData.FileContent, (int)uploadRequest.FileData.ContentLength)
            : GetFileContent(uploadRequest.InputStream, uploadRequest.TotalBytes);
    }

    /// <summary>
    /// Prepare file in case of file from a form or buffered data from raw inputstream
    /// </summary>
    private byte[] GetFileContent(Stream fileContentStream, int contentLength)
    {
        // The stream must be seekable, because it is rewound to the start. ReadExactly throws
        // EndOfStreamException if fewer than contentLength bytes are available.
        var fileData = new byte[contentLength];
        fileContentStream.Seek(0, SeekOrigin.Begin);
        fileContentStream.ReadExactly(fileData, 0, contentLength);
        return fileData;
    }

    /// <summary>
    /// Maps the assembled file to the job's original Filename; Hashtable.Add throws
    /// ArgumentException if the key is already present.
    /// </summary>
    private static int ProcessFileFromDisk(string localFilename, ResumableUploadBase job, Hashtable files)
    {
        files.Add(localFilename, job.Filename);
        return 1;
    }

    /// <summary>
    /// Only names ending in .zip, in any case, are extracted; any other name is handled as a single
    /// file even when UnZip is set. Extraction goes to ulz-&lt;uploadId&gt; under the configured
    /// temp folder. Clearing attributes is best effort, and RecursiveIteratePath fills the map and
    /// returns the count.
    /// </summary>
    private int UnzipFileFromDisk(string localFilename, string realFilename, string uploadId, Hashtable files)
    {
        var decompressionFolder = $"{Configuration.TempDir}ulz-{uploadId}{Path.DirectorySeparatorChar}";
        var numberOfFiles = 0;
        if ((Path.GetExtension(realFilename) ?? "").ToLower() == ".zip")
        {
            // uploaded a zip file and unzipping it
            if (!Directory.Exists(decompressionFolder))
                Directory.CreateDirectory(decompressionFolder);
            ConnectorZipUtils.UnzipToDirectory(localFilename, decompressionFolder);
            try
            {
                UploadLogic.RecursiveClearAttributes(decompressionFolder);
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "Exception thrown.");
            }
            numberOfFiles += UploadLogic.RecursiveIteratePath(decompressionFolder, files);
        }
        else
        {
            numberOfFiles += ProcessFileFromDisk(localFilename, realFilename, files);
        }
        return numberOfFiles;
    }

    /// <summary>
    /// Same as the job-based overload, but takes the target name directly.
    /// </summary>
    private static int ProcessFileFromDisk(string localFilename, string realFilename, Hashtable files)
    {
        files.Add(localFilename, realFilename);
        return 1;
    }
}
