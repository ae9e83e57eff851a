/*
 * Lock service operations that CicoService forwards to. CicoService adds enabled checks to the
 * lookups and folder calls, and turns LockedByDifferentUser failures during check-out and lock
 * deletion into 409 errors.
 */
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

public interface ICicoApiClient
{
    Task<bool> IsAliveAsync();
    Task<bool> UnlockFileWithServiceAccountAsync(RequestedFile requestedFile);
    Task<LockedFileInfo> GetLockedFileInfo(string filePath);
    Task<LockedFileInfo> LockFile(string filePath, string sfUserId, bool temporaryOperation, string oldFilePath);
    Task<bool> UnlockFile(string filePath, bool temporaryOperation);
    Task<Dictionary<string, LockedFileInfo>> ReleaseLocksForFolderOps(string folderPath);
    Task<Dictionary<string, LockedFileInfo>> GetCheckedOutFiles(string parentFolderPath);
}
