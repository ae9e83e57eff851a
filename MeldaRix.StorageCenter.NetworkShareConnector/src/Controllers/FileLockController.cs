using System;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using MeldaRix.Api.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.NetworkShareConnector.Attributes;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Util;
using MeldaRix.StorageCenter.Web.Shared;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers;

/// <summary>
/// Allows the caller to create/delete/discard FileLocks on files
/// </summary>
[ApiController]
public class FileLockController : ControllerBase
{
    private readonly ICicoService _cicoService;
    private readonly ICicoEventHandler _cicoEventHandler;
    private readonly IFileUtility _fileUtility;
    private readonly IAuth _auth;
    /// <summary>
    /// The initializer is replaced in the constructor, and a null injected logger throws instead of
    /// falling back to it.
    /// </summary>
    private readonly ILogger<FileLockController> _logger = new SzcLogger<FileLockController>();

    public FileLockController(
        ICicoService cicoService,
        ICicoEventHandler cicoEventHandler,
        IFileUtility fileUtility,
        IAuth auth,
        ILogger<FileLockController> logger)
    {
        this._cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
        this._cicoEventHandler = cicoEventHandler ?? throw new ArgumentNullException(nameof(cicoEventHandler));
        this._fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
        this._auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Creates a new FileLock for the given file. It will also save the original file to the (potentially redirected) TemporaryFilePath.
    /// </summary>
    /// <param name="parentid">MeldaRix StreamId of the file to lock</param>
    /// <returns>A new FileLock</returns>
    /// <exception cref="ODataException">If the parameters are wrong, and if the requested file is a folder</exception>
    [Route("~/v3/Items({parentid})/FileLock")]
    [CifsAuthorize(Policies.Cookie)]
    [FeatureFilter(false, false, true)]
    [HttpPost]
    public async Task<FileLock> CreateByItem(string parentid)
    {
        // Whitespace ids are also rejected here, which is stricter than the IsNullOrEmpty check in
        // the favorites endpoint.
        if (string.IsNullOrWhiteSpace(parentid))
        {
            throw new ODataException(System.Net.HttpStatusCode.BadRequest, "No parent id was found");
        }

        var requestedFileToLock = await _fileUtility.GetDecryptedFolderPathByIdAsync(parentid);

        // An id that does not decrypt to a path yields 404, not 400, so callers can tell a
        // malformed id from an unknown one.
        if (string.IsNullOrWhiteSpace(requestedFileToLock))
        {
            throw new ODataException(System.Net.HttpStatusCode.NotFound, $"Unable to find requested file: {parentid}");
        }

        // Folders are refused before any check-out, so no temporary copy is ever made for a
        // directory.
        if (_fileUtility.IsFolder(requestedFileToLock))
        {
            throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Locking folders is not allowed");
        }

        // The temporary location must be resolved before CheckOut, since CheckOut copies the
        // original to it.
        var lockedFileInfo = await _cicoService.GetTempFileInfo(requestedFileToLock);
        // Copies the original file to the temporary file
        var fileLockInfo = await _cicoService.CheckOut(requestedFileToLock, lockedFileInfo);
        // Calculates current file hash for the downloaded file
        var fileHash = await _cicoEventHandler.RetrieveHashForCheckedOutFile($"{ControllerContext.HttpContext.TraceIdentifier}-CifsConnectorCheckOut", requestedFileToLock);

        // Both ids carry the StreamID, so a later delete or discard reuses the same value that
        // created the lock.
        return new FileLock
        {
            FileId = parentid, // v3 always requires FileId
            LockId = parentid, // legacy web app requires LockId
            CloudFileInfo = new CloudFileMetaInfo
            {
                Checksum = fileHash.Md5Checksum,
                Size = fileHash.FileSize,
            },
        };
    }

    /// <summary>
    /// Discards the current modifications to the locked file, and moves the original file back from the TemporaryFilePath to the original path.
    /// </summary>
    /// <param name="parentid">MeldaRix StreamId of the file to discard</param>
    /// <param name="grandparentid">Unnecessary StreamId that identifies the parent folder of the locked file, hence the name, passed by the legacy implementation</param>
    /// <returns>Http status code 200 if successful, otherwise an error</returns>
    /// <exception cref="ODataException">If the parameters are wrong, the requested file does not exist or if it is a folder</exception>
    [Route("~/v3/Items({grandparentid})/FileLock({parentid})/Discard")] // parentid = fileId, grandparentid is unused by this implementation
    [CifsAuthorize(Policies.Cookie)]
    [FeatureFilter(false, false, true)]
    [HttpPost]
    public async Task<IResult> Discard(string parentid, string grandparentid)
    {
        _logger.LogInformation("Received Discard request");
        // This is the same validation order as lock creation: empty id gives 400, unknown file
        // gives 404, folder gives 400; only then is the check-out cancelled.
        if (string.IsNullOrWhiteSpace(parentid))
        {
            _logger.LogError("Discarding modifications failed: no lockId was provided.");
            throw new ODataException(System.Net.HttpStatusCode.BadRequest, _I18N.Get("InvalidItemId"));
        }

        var requestedFileToDiscard = await _fileUtility.GetDecryptedFolderPathByIdAsync(parentid);

        if (string.IsNullOrWhiteSpace(requestedFileToDiscard))
        {
            _logger.LogError("Discarding modifications failed: unable to find requested file.");
            throw new ODataException(System.Net.HttpStatusCode.NotFound, _I18N.Get("FileNotFound"));
        }

        if (_fileUtility.IsFolder(requestedFileToDiscard))
        {
            _logger.LogError("Discarding modifications failed: discarding modifications for folders is not allowed.");
            throw new ODataException(System.Net.HttpStatusCode.BadRequest, _I18N.Get("CannotLockFolder"));
        }

        // Cancelling the check-out restores the original from the temporary path; grandparentid
        // plays no part in it.
        await _cicoService.CancelCheckOut(requestedFileToDiscard);
        _logger.LogInformation("Successfully discarded modifications");

        return ApiResult.CompletedTask();
    }

    /// <summary>
    /// Deletes the FileLock and de-locks the requested file.
    /// </summary>
    /// <param name="parentid">MeldaRix StreamId of the file to delock, passed by the legacy as of April 2023</param>
    /// <param name="id">lockId returned by the Create method, passed by the legacy as of April 2023</param>
    /// <returns>Http status code 200 if successful, otherwise an error</returns>
    /// <exception cref="ODataException">If the lock is not found</exception>
    [Route("~/v3/Items({parentid})/FileLock({id})")]
    [CifsAuthorize(Policies.Cookie)]
    [FeatureFilter(false, false, true)]
    [HttpDelete]
    public async Task<IResult> DeleteByItem(string parentid, string id)
    {
        _logger.LogInformation("Deleting FileLock");
        // Unlike the other endpoints, nothing validates parentid here; whatever the decryption
        // returns goes straight to DeleteFileLock, and id is not used.
        var decryptedId = await _fileUtility.GetDecryptedFolderPathByIdAsync(parentid);

        bool filelockFound = await _cicoService.DeleteFileLock(decryptedId);

        // A missing lock is reported as a 404 status result, not as an exception.
        return filelockFound ? ApiResult.CompletedTask() : ApiResult.CompletedTask(StatusCodes.Status404NotFound);
    }
}
