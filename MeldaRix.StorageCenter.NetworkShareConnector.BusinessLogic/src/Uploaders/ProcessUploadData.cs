using System.Net;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using Microsoft.AspNetCore.Http;
using OnPremise = MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util.OnPremise;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

/// <summary>
/// Per-request state for one chunk or finish call of a threaded upload. Methods share fields, so
/// callers must run them in order: ParseParameters, ValidateParameters, GetAndValidateUploadJob,
/// GetTargetPath, then either GetFileData and SaveJob or the finish steps.
/// </summary>
public class ProcessUploadData
{
    private readonly ILogger<ProcessUploadData> _logger = new SzcLogger<ProcessUploadData>();
    private readonly IInputParameterValidator _inputParameterValidator = new InputParameterValidator();
    private readonly IAuthService _authService = new AuthService();
    private readonly IUploadService _uploadService;
    private string _computedFinalHash = "";
    private long _fileSize = -1;
    private byte[] _fileData;
    private string _finalFilePath;
    private string _hash = "";
    private string _fileHash = "";
    private string _localPath = "";
    private string _parentId = "";
    private string _targetPath = "";
    private ThreadedUpload _job;
    private bool _overwrite;
    private string _uploadId = "";

    public ProcessUploadData(ICicoService cicoService)
    {
        _uploadService = new UploadService(cicoService);
    }

    /// <summary>
    /// Missing values default to "" or -1, except uploadid, which stays null and fails
    /// ValidateParameters. Only "true" (any case) or "1" turns overwrite on.
    /// </summary>
    public void ParseParameters(IHttpContextWrapper httpContext)
    {
        var query = httpContext.Request.QueryString;
        _parentId = query["parentid"] ?? "";
        _uploadId = query["uploadid"];
        _hash = query["hash"] ?? "";
        _fileHash = query["filehash"] ?? "";
        _fileSize = query["filesize"] == null ? -1 : long.Parse(query["filesize"]);
        var overwrite = query["overwrite"]?.Trim();
        _overwrite = string.Equals(overwrite, "true", StringComparison.OrdinalIgnoreCase) || overwrite == "1";
    }

    public void ValidateParameters()
    {
        if (_uploadId == "" || _parentId.IsNullOrEmpty() || !_inputParameterValidator.IsUploadIdValid(_uploadId))
        {
            throw new ODataException(HttpStatusCode.BadRequest, "ProcessUploadData: ID='" + _uploadId + "' Missing or invalid parameters.");
        }
    }

    /// <summary>
    /// An unknown id loads no status file, which leaves Filename as "". On a finish call the
    /// client's file hash and size are taken where the upload did not state them.
    /// </summary>
    public void GetAndValidateUploadJob()
    {
        _job = new ThreadedUpload(_uploadId);
        if (_job.Filename == "")
        {
            throw new ODataException(HttpStatusCode.NotFound, $"ProcessUploadData: ID='{_uploadId}' Unrecognized Upload ID.");
        }
        if (_job.FileHash.IsNullOrEmpty())
        {
            _job.FileHash = _fileHash;
        }
        if (_job.FileSize == -1)
        {
            _job.FileSize = _fileSize;
        }
    }

    public void GetTargetPath()
    {
        _targetPath = FileUtility.GetDecryptedFolderPathById(_parentId);
        if (_targetPath.IsNullOrEmpty())
        {
            throw new ODataException(HttpStatusCode.BadRequest, "File uploaded with no target id");
        }
        _targetPath = _targetPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        _finalFilePath = _targetPath + _job.Filename;
        _localPath = _job.TempDir + _job.NewFileName;
    }

    /// <summary>The chunk: the first file part of a multipart body, else the whole body.</summary>
    public async Task GetFileData(IHttpContextWrapper httpContext)
    {
        var request = HttpContextWrapper.Accessor.HttpContext.Request;
        Stream data = request.Body;
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            data = form.Files.Count > 0 ? form.Files[0].OpenReadStream() : Stream.Null;
        }
        using var buffer = new MemoryStream();
        await data.CopyToAsync(buffer);
        _fileData = buffer.ToArray();
    }

    /// <summary>
    /// Writes the chunk at its byteOffset (query or form; at the end of the file when absent)
    /// once its hash, when sent, matches.
    /// </summary>
    public void SaveJob(IHttpContextWrapper httpContext)
    {
        if (_fileData == null)
        {
            throw new ODataException(HttpStatusCode.BadRequest, "Null chunk received for UploadId =" + _uploadId);
        }
        var hashOfChunk = _hash.IsNullOrEmpty() ? "" : global::StorageCenter.EncryptionLibrary.Utils.BytesToHex(global::StorageCenter.Libraries.Encryption.Wrapper.CreateMD5Object().GetBytes(_fileData));
        if (hashOfChunk != _hash)
        {
            _logger.LogError($"UploadId='{_uploadId}' Chunk hash mismatch. Received {_fileData.Length} bytes. Query string hash is '{_hash}', calculated hash is '{hashOfChunk}'.");
            throw new ODataException(HttpStatusCode.BadRequest, "Chunk hash mismatch.");
        }

        var offset = httpContext.Request.QueryString["byteOffset"] ?? httpContext.Request.Form["byteOffset"];
        var index = httpContext.Request.QueryString["index"];
        long byteOffset = offset == null ? -1 : long.Parse(offset);
        int chunkIndex = index == null ? -1 : int.Parse(index);

        var finalFile = new UploadFileWrapper(_job);
        finalFile.UpdateRunningHash(_fileData, byteOffset, chunkIndex, _job.NumberOfUploadThreads);
        finalFile.WriteBytes(_fileData, byteOffset, chunkIndex);
        _job.BytesReceivedSoFar += _fileData.Length;
        _job.Save();
        UploadList.UpdateUpload(_job.UploadId, _job.BytesReceivedSoFar);
    }

    /// <summary>
    /// Compares the MD5 of the assembled file with the upload's file hash; the check is skipped
    /// when the size is 0 or less or the hash is "none" in any case.
    /// </summary>
    public void GetUploadedFileHash()
    {
        var computedHash = new UploadFileWrapper(_job).ComputeFinalHash();
        if (_job.FileSize > 0 && _job.FileHash.ToLower() != "none" && computedHash != _job.FileHash)
        {
            _logger.LogError($"File hash does not match. Sent hash was '{_job.FileHash}' but the received file's computed hash is '{computedHash}'.");
            Cleanup("(failed)");
            throw new ODataException(HttpStatusCode.BadRequest, "File hash does not match.");
        }
        _computedFinalHash = computedHash;
    }

    /// <summary>Moves the file into the share folder as the caller.</summary>
    public Task SaveUploadedFile()
    {
        var result = _authService.RunImpersonated(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_localPath));
            if (!System.IO.File.Exists(_localPath))
            {
                System.IO.File.WriteAllBytes(_localPath, []);
            }
            return _uploadService.UploadFiles(new UploadRequest(_job, _localPath, _targetPath, _overwrite));
        });
        if (result.Status == UploadStatus.FileAlreadyExists)
        {
            Cleanup("(failed)");
            throw new ODataException(HttpStatusCode.Conflict, "FileData not saved, File already exists in target path");
        }
        return Task.CompletedTask;
    }

    public ItemUpload GetUploadedItem()
    {
        return new ItemUpload(_job.Filename, _job.FileSize, _finalFilePath, _computedFinalHash, FileUtility.GetFileId(_finalFilePath), string.Empty);
    }

    /// <summary>The answer's item; the upload is then marked done and its temp folder removed.</summary>
    public CompoundResponse GetCompoundResponseItem(ItemUpload itemUploaded)
    {
        var item = new CompoundResponse
        {
            { "id", itemUploaded.FileID },
            { "filename", itemUploaded.Filename },
            { "displayname", itemUploaded.Filename },
            { "size", itemUploaded.Size },
            { "md5", itemUploaded.Hash },
        };
        Cleanup("(success)");
        return item;
    }

    /// <summary>Marks the upload done, so a polling client stops waiting, and removes its temp folder.</summary>
    private void Cleanup(string finalStatus)
    {
        UploadList.FinishedOneStepUpload(_uploadId, _job.FileSize, _job.FileSize, finalStatus);
        OnPremise.DeleteDirectory(_job.TempDir);
    }
}
