using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    /// <summary>
    /// Fills the lock properties of items from the check-out service. It never sets or clears a
    /// lock, only reports one.
    /// </summary>
    public class FileLockEnumeration : IFileLockEnumeration
    {
        private readonly ICicoService _cicoService;
        private readonly IFileUtility _fileUtility;
        private readonly ILogger<FileLockEnumeration> _logger;


        public FileLockEnumeration(ICicoService cicoService, IFileUtility fileUtility, ILogger<FileLockEnumeration> logger)
        {
            _cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Fills file lock info for an Item. Is use internally to fill properties for a MeldaRix Item object that relate to SF (not native SAFE) file locks.
        /// lockedFileInfo can be passed in if the caller previously called _cicoService.GetLockedFileInfo to avoid duplicate calls.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="lockedFileInfo"></param>
        /// <returns></returns>
        public async Task FillFileLockInfoForItem(Item item, LockedFileInfo lockedFileInfo = null)
        {
            if (item == null)
            {
                _logger.LogWarning("FillFileLockInfoForItem - Item passed is null. Avoiding filling lock info.");
                return;
            }

            // The item id is decrypted back to its share path, because the check-out service is
            // keyed by path.
            string itemPath = _fileUtility.GetDecryptedFolderPathById(item.Id);

            if (item is Api.Models.File file)
            {
                await FillLockInfoForFile(itemPath, file, lockedFileInfo);
            }
            else if (item is Api.Models.Folder folder)
            {
                await FillLockInfoForFolder(itemPath, folder);
            }
        }

        /// <summary>
        /// Fills file lock info for a File object and file at a given file system path.
        /// lockedFileInfo can be passed in if the caller previously called _cicoService.GetLockedFileInfo to avoid duplicate calls.
        /// </summary>
        ///  <param name="filePath"></param>
        ///  <param name="lockedFileInfo"></param>
        ///  <param name="file"></param>
        /// <returns></returns>
        private async Task FillLockInfoForFile(string filePath, Api.Models.File file, LockedFileInfo lockedFileInfo = null)
        {
            _logger.LogDebug($"FillLockInfoForFile - Entry: {filePath}");
            // Callers that already fetched the lock info pass it in to avoid a second call to the
            // service. Otherwise it is fetched here.
            lockedFileInfo ??= await _cicoService.GetLockedFileInfo(filePath);

            // A file that is not checked out keeps its existing LockedBy and FileLockInfo values.
            if (lockedFileInfo == null)
            {
                _logger.LogDebug($"FillLockInfoForFile - No LockInfo for file {filePath}");
                return;
            }

            file.LockedBy = new Api.Models.User { Id = lockedFileInfo.UserId, Username = lockedFileInfo.UserName };

            // The lock id reuses the file id, so the id the client sees stays tied to this lock.
            file.FileLockInfo = new FileLock
            {
                LockType = LockType.SharedLock,
                LockId = file.Id,
                Owner = file.LockedBy,
                ExpirationDate = lockedFileInfo.ExpirationDate,
                ExpirationTimeInMinutes = Convert.ToInt32(lockedFileInfo.ExpirationDate.Subtract(DateTime.UtcNow).TotalMinutes)
            };
        }

        /// <summary>
        /// Fills file lock info for the File children of a Folder object at a given file system path.
        /// </summary>
        ///  <param name="folderPath"></param>
        ///  <param name="folder"></param>
        /// <returns></returns>
        public async Task FillLockInfoForFolder(string folderPath, Api.Models.Folder folder)
        {
            // With no children there is nothing to fill, so the check-out service is not called.
            if (folder.Children == null || folder.Children.Count == 0)
            {
                _logger.LogDebug($"FillLockInfoForFolder - Children null or empty, avoiding filling lock info for folder {folderPath}");
                return;
            }

            // One call fetches every check-out in the folder, so each child needs only a
            // dictionary lookup and no service call of its own.
            Dictionary<string, LockedFileInfo> fileLockInfos = await _cicoService.GetCheckedOutFiles(folderPath);

            if (fileLockInfos == null || fileLockInfos.Count == 0)
            {
                _logger.LogDebug($"FillLockInfoForFolder - No Checked Out files in folder {folderPath}");
                return;
            }

            _logger.LogDebug($"FillLockInfoForFolder - folder {folderPath} has {folder.Children.Count} child items");

            foreach (Item item in folder.Children)
            {
                if (item is Api.Models.File itemFile)
                {
                    _logger.LogDebug($"FillLockInfoForFolder - folder {folderPath} has {folder.Children.Count} child items");

                    // The lookup key is the decrypted child path, so it must match the path form
                    // the check-out service uses as its keys.
                    string filePath = _fileUtility.GetDecryptedFolderPathById(item.Id);

                    _logger.LogDebug($"FillLockInfoForFolder - folder {folderPath} has item [{item.Id}]: {filePath}");

                    // A matching key whose value is null is handled as not checked out.
                    if (fileLockInfos.TryGetValue(filePath, out LockedFileInfo lockedFileInfo) && lockedFileInfo !=null)
                    {
                        // The info found is passed on, so FillLockInfoForFile does not query the
                        // service again.
                        await FillLockInfoForFile(filePath, itemFile, lockedFileInfo);
                    }
                }
            }
        }
    }
}
