using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

using System.Collections.Generic;
using System.IO;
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
    /// <summary>
    /// The temporary file that keeps the original of the file while it is checked out.
    /// </summary>
    Task<FileInfo> GetTempFileInfo(string filePath);
    /// <summary>
    /// Locks the file for the caller and keeps its original at tempFileInfo.
    /// </summary>
    Task<LockedFileInfo> CheckOut(string filePath, FileInfo tempFileInfo);
    /// <summary>
    /// Puts the original of the caller's checked-out file back; the file stays locked.
    /// </summary>
    Task CancelCheckOut(string filePath);
    /// <summary>
    /// Releases the lock and drops the original's copy; false when the file was not locked.
    /// </summary>
    Task<bool> DeleteFileLock(string filePath);
    Task<int> ReacquireLocksAfterFolderOps(Dictionary<string, LockedFileInfo> unlockedFiles, string folderPath, string destPath = null, bool filePathsChanged = false);
}
