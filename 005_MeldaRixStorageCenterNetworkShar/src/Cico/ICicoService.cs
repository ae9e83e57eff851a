using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

/// <summary>
/// Lock operations for files on the share. Methods that query or release locks return null when the
/// lock service is disabled.
/// </summary>
public interface ICicoService
{
    Task<bool> RecordHeartbeatAsync();
    Task<bool> ReleaseLockAsync(RequestedFile requestedFile);
    Task<LockedFileInfo> GetLockedFileInfo(string filePath);
    /// <summary>
    /// oldFilePath goes to the lock service alongside the new path.
    /// </summary>
    Task<LockedFileInfo> LockFile(string filePath, string sfUserId, bool temporaryOperation = false, string oldFilePath = null);
    Task<bool> UnlockFile(string filePath, bool temporaryOperation = false);
    Task<Dictionary<string, LockedFileInfo>> ReleaseLocksForFolderOps(string folderPath);
    Task<Dictionary<string, LockedFileInfo>> GetCheckedOutFiles(string parentFolderPath);
    Task<int> ReacquireLocksAfterFolderOps(Dictionary<string, LockedFileInfo> unlockedFiles, string folderPath, string destPath = null, bool filePathsChanged = false);
}
