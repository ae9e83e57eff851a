using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

/// <summary>
/// Wraps the lock service client. Queries and folder operations return null when the lock service
/// is disabled, but lock, unlock and release calls go to the client whatever the setting.
/// </summary>
public class CicoService : ICicoService
{
    private readonly ICicoApiClient _cicoClient;
    private readonly ILogger<CicoService> _logger;
    private readonly ICicoUtility _cicoUtility;

    public CicoService(ICicoApiClient cicoClient, ICicoUtility cicoUtility, ILogger<CicoService> logger)
    {
        _cicoClient = cicoClient ?? throw new ArgumentNullException(nameof(cicoClient));
        _cicoUtility = cicoUtility ?? throw new ArgumentNullException(nameof(cicoUtility));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<bool> RecordHeartbeatAsync()
    {
        _logger.LogDebug("Cico.RecordHeartbeatAsync called");
        // The result of the alive check is ignored, so this returns true unless the call throws.
        await _cicoClient.IsAliveAsync();

        return true;
    }

    /// <summary>
    /// Releases the lock with the service account. Failures are logged with the path and owner and
    /// then rethrown to the caller.
    /// </summary>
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
        // A null result means the lock service is disabled, not that the file is unlocked.
        if (!_cicoUtility.IsCICOEnabled())
        {
            return null;
        }
        LockedFileInfo lockedFileInfo = await _cicoClient.GetLockedFileInfo(filePath);
        return lockedFileInfo;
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
    /// Drops the locks under a folder before a folder operation. Hold on to the returned map and
    /// pass it to ReacquireLocksAfterFolderOps afterwards. It is null when the lock service is
    /// disabled.
    /// </summary>
    public async Task<Dictionary<string, LockedFileInfo>> ReleaseLocksForFolderOps(string folderPath)
    {
        if (!_cicoUtility.IsCICOEnabled())
        {
            return null;
        }

        Dictionary<string, LockedFileInfo> unlockedFiles = await _cicoClient.ReleaseLocksForFolderOps(folderPath);
        return unlockedFiles;
    }

    public async Task<Dictionary<string, LockedFileInfo>> GetCheckedOutFiles(string parentFolderPath)
    {
        if (!_cicoUtility.IsCICOEnabled())
        {
            return null;
        }

        return await _cicoClient.GetCheckedOutFiles(parentFolderPath);
    }

    /// <summary>
    /// Re-locks each file from a map returned by ReleaseLocksForFolderOps and returns how many
    /// succeeded. A null map gives 0. Entries with no path, and files that fail to lock, are logged
    /// and skipped, so one failure does not stop the rest.
    /// </summary>
    public async Task<int> ReacquireLocksAfterFolderOps(Dictionary<string, LockedFileInfo> unlockedFiles, string folderPath, string destPath = null, bool filePathsChanged = false)
    {
        if (unlockedFiles == null)
        {
            return 0;
        }

        int relockedFilesCount = 0;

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
                // After a move or rename the stored paths point to the old location. Every
                // occurrence of folderPath is replaced, for example "\\s\a\f.txt" with folderPath
                // "\\s\a" and destPath "\\s\b" becomes "\\s\b\f.txt". The match is case-sensitive.
                if (filePathsChanged)
                {
                    filePath = filePath.Replace(folderPath, destPath);
                }

                // Relocks as a temporary operation under the original lock owner's user id.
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
