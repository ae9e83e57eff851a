/*
 * Checks files on the network share in and out through a lock service client, keeping a copy of
 * each file's original under the temp directory while it is checked out. CheckOut locks the file
 * and saves the copy, CancelCheckOut writes the copy back over the file, and DeleteFileLock
 * unlocks and removes the copy; each then publishes a lock event. Failures carrying the
 * LockedByDifferentUser message become HTTP 409 errors. Folder operations release locks first and
 * reacquire them afterwards.
 */
using Microsoft.Extensions.Logging;

using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

public class CicoService : ICicoService
{
    private readonly ICicoApiClient _cicoClient;
    private readonly ILogger<CicoService> _logger;
    private readonly ICicoUtility _cicoUtility;
    private readonly IUserUtil _userUtil;
    private readonly IMeldaRixClientFactory _meldaRixClientFactory;
    private readonly IHttpContextWrapper _httpContext;
    /// <summary>
    /// Lazy, because the event handler fills lock info through a lock enumeration that uses this
    /// service.
    /// </summary>
    private readonly Lazy<ICicoEventHandler> _cicoEventHandler;

    public CicoService(ICicoApiClient cicoClient, ICicoUtility cicoUtility, ILogger<CicoService> logger,
        IUserUtil userUtil, IMeldaRixClientFactory meldaRixClientFactory, IHttpContextWrapper httpContext, Lazy<ICicoEventHandler> cicoEventHandler)
    {
        _cicoClient = cicoClient ?? throw new ArgumentNullException(nameof(cicoClient));
        _cicoUtility = cicoUtility ?? throw new ArgumentNullException(nameof(cicoUtility));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _userUtil = userUtil ?? throw new ArgumentNullException(nameof(userUtil));
        _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
        _httpContext = httpContext ?? throw new ArgumentNullException(nameof(httpContext));
        _cicoEventHandler = cicoEventHandler ?? throw new ArgumentNullException(nameof(cicoEventHandler));
    }

    /// <summary>
    /// IsAliveAsync's result is not checked: true comes back whenever the call completes, and only
    /// a thrown exception signals failure.
    /// </summary>
    public async Task<bool> RecordHeartbeatAsync()
    {
        _logger.LogDebug("Cico.RecordHeartbeatAsync called");
        await _cicoClient.IsAliveAsync();

        return true;
    }

    public async Task<bool> ReleaseLockAsync(RequestedFile requestedFile)
    {
        try
        {
            return await _cicoClient.UnlockFileWithServiceAccountAsync(requestedFile);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"ReleaseLock failed for requestedFile[filePath:{requestedFile.FilePath}, lockOwner:{requestedFile.Owner}]");
            throw;
        }
    }

    public async Task<LockedFileInfo> GetLockedFileInfo(string filePath)
    {
        // When CICO is disabled this returns null without calling the client, the same result as
        // an unlocked file. CheckOut and CancelCheckOut read null as not locked.
        if (!_cicoUtility.IsCICOEnabled())
        {
            return null;
        }
        return await _cicoClient.GetLockedFileInfo(filePath);
    }

    public async Task<LockedFileInfo> LockFile(string filePath, string sfUserId, bool temporaryOperation = false, string oldFilePath = null)
    {
        return await _cicoClient.LockFile(filePath, sfUserId, temporaryOperation, oldFilePath);
    }

    public async Task<bool> UnlockFile(string filePath, bool temporaryOperation = false)
    {
        return await _cicoClient.UnlockFile(filePath, temporaryOperation);
    }

    /// <summary>
    /// Named after the hash of the file's path, so that the later calls of the lock find it from
    /// the path alone.
    /// </summary>
    public Task<FileInfo> GetTempFileInfo(string filePath)
    {
        // SHA-256 yields 32 bytes, written as 64 upper-case hex characters, so the name has a
        // fixed length and no path separators. Only the exact same path string maps to the same
        // file.
        string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(filePath)));
        return Task.FromResult(new FileInfo(Path.Combine(Configuration.TempDir, "FileLocks", name)));
    }

    /// <summary>
    /// A second check-out by the lock's holder keeps the original of the first; any other keeps the file as it is now.
    /// </summary>
    public async Task<LockedFileInfo> CheckOut(string filePath, FileInfo tempFileInfo)
    {
        var (_, user) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync();
        // Read before locking, because after LockFile the lock always exists. A lock held by
        // another user makes LockFile throw the 409, so reaching the copy with heldAlready true
        // means the caller already held the lock.
        bool heldAlready = await GetLockedFileInfo(filePath) != null;
        LockedFileInfo lockedFileInfo = await RefusedIfLockedByOther(() => LockFile(filePath, user.Id));
        // Example: a first check-out has heldAlready false and copies the file, and the user then
        // edits it. A second check-out finds heldAlready true and the copy present, so the copy
        // still holds the unedited original. A missing copy is always remade, and its directory is
        // created first.
        if (!heldAlready || !tempFileInfo.Exists)
        {
            tempFileInfo.Directory.Create();
            System.IO.File.Copy(filePath, tempFileInfo.FullName, true);
        }

        await _cicoEventHandler.Value.FileLockCreateEvent(filePath, lockedFileInfo, _httpContext.Request.Url);
        return lockedFileInfo;
    }

    public async Task CancelCheckOut(string filePath)
    {
        LockedFileInfo lockedFileInfo = await GetLockedFileInfo(filePath);
        FileInfo tempFileInfo = await GetTempFileInfo(filePath);
        // A lock without its copy, or a copy without a lock, both count as not checked out (404).
        if (lockedFileInfo == null || !tempFileInfo.Exists)
        {
            throw new ODataException(HttpStatusCode.NotFound, "The file is not checked out.");
        }

        if (!string.Equals(lockedFileInfo.UserName, _userUtil.GetCurrentUserName(), StringComparison.OrdinalIgnoreCase))
        {
            throw new ODataException(HttpStatusCode.Conflict, AppResources.LockedByDifferentUser);
        }

        // Overwrites the file with the copy. The copy stays in place and the lock is kept, so the
        // check-out remains in effect.
        tempFileInfo.CopyTo(filePath, true);
        await _cicoEventHandler.Value.FileLockDiscardEvent(filePath, _httpContext.Request.Url);
    }

    public async Task<bool> DeleteFileLock(string filePath)
    {
        // A false from UnlockFile returns before the copy is deleted or any event is sent.
        // FileInfo.Delete does nothing when the copy is already absent.
        if (!await RefusedIfLockedByOther(() => UnlockFile(filePath)))
        {
            return false;
        }

        (await GetTempFileInfo(filePath)).Delete();
        await _cicoEventHandler.Value.FileLockDeleteEvent(filePath, _httpContext.Request.Url);
        return true;
    }

    /// <summary>
    /// Only an exception whose message equals the LockedByDifferentUser resource exactly becomes a
    /// 409 ODataException with that message; the filter lets every other exception propagate
    /// unchanged.
    /// </summary>
    private static async Task<T> RefusedIfLockedByOther<T>(Func<Task<T>> lockCall)
    {
        try
        {
            return await lockCall();
        }
        catch (Exception ex) when (ex.Message.Equals(AppResources.LockedByDifferentUser))
        {
            throw new ODataException(HttpStatusCode.Conflict, ex.Message);
        }
    }

    public async Task<Dictionary<string, LockedFileInfo>> ReleaseLocksForFolderOps(string folderPath)
    {
        // Null when CICO is disabled. ReacquireLocksAfterFolderOps takes that null as nothing to
        // relock and returns 0.
        if (!_cicoUtility.IsCICOEnabled())
        {
            return null;
        }

        return await _cicoClient.ReleaseLocksForFolderOps(folderPath);
    }

    public async Task<Dictionary<string, LockedFileInfo>> GetCheckedOutFiles(string parentFolderPath)
    {
        if (!_cicoUtility.IsCICOEnabled())
        {
            return null;
        }

        return await _cicoClient.GetCheckedOutFiles(parentFolderPath);
    }

    public async Task<int> ReacquireLocksAfterFolderOps(Dictionary<string, LockedFileInfo> unlockedFiles, string folderPath, string destPath = null, bool filePathsChanged = false)
    {
        if (unlockedFiles == null)
        {
            return 0;
        }

        int relockedFilesCount = 0;

        // Entries without a path are skipped with a warning, and each failed relock is logged and
        // skipped. The count therefore holds successes only: of three entries, one without a path
        // and one that fails, the result is 1.
        foreach (var unlockedFile in unlockedFiles.Values)
        {
            var filePath = unlockedFile?.FilePath;

            if (filePath == null)
            {
                _logger.LogWarning($"ReacquireLocksAfterMove - UnlockedFile does not contain filePath. Could not reacquire lock");
                continue;
            }

            try
            {
                if (filePathsChanged)
                {
                    // string.Replace swaps every occurrence, case-sensitively: with folderPath
                    // \\srv\a and destPath \\srv\b, \\srv\a\x.txt becomes \\srv\b\x.txt.
                    filePath = filePath.Replace(folderPath, destPath);
                }

                // Relocks as a temporary operation under the original holder's user id, not the
                // caller's.
                await LockFile(filePath, unlockedFile.UserId, true);
                relockedFilesCount += 1;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"ReacquireLocksAfterMove - Could not reacquire lock for file " + filePath);
            }
        }

        return relockedFilesCount;
    }
}
