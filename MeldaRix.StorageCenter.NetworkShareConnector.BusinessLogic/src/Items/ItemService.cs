/*
 * Turns encrypted item ids from network-share requests into file system paths, acts on those
 * paths, and maps the results to OData items and feeds. Most operations follow one path: decrypt
 * the id with the file utility, load the file system entry, refresh the known-roots cookies, then
 * serialize with the network share serializer. Disk access runs inside the auth service's
 * impersonation. Updates and deletes check the check-in/check-out lock service first, releasing
 * locks before the change and reacquiring them afterwards. After a change, a connector event is
 * published; any failure to publish is only logged, so the operation's result stands.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using User = MeldaRix.Api.Client.Models.User;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Items
{
    public class ItemService : IItemService
    {
        #region Dependencies

        /// <summary>
        /// Built directly rather than injected, so every instance logs through the same logger type
        /// whatever the container registers.
        /// </summary>
        private readonly ILogger<ItemService> _logger = new SzcLogger<ItemService>();
        private readonly IConnectorEventHandler _eventHandler;
        private readonly INetworkShareSerializer _networkShareSerializer;
        private readonly ICicoService _cicoService;
        private readonly ICicoUtility _cicoUtility;
        private readonly IFileUtility _fileUtility;
        private readonly IFileLockEnumeration _fileLockEnumeration;
        private readonly IAuthService _authService;
        private readonly IOnPremise _onPremise;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly IUserUtil _userUtil;
        /// <summary>
        /// Taken from the static model mapper in the constructor rather than injected; it turns
        /// OData items into API client items for event publishing.
        /// </summary>
        private readonly AutoMapper.IMapper _mapper;
        private readonly IInputParameterValidator _inputParameterValidator;

        #endregion

        #region Constructor

        /// <summary>
        /// Every injected dependency is null-checked, so a missing registration fails at
        /// construction instead of on first use.
        /// </summary>
        public ItemService(IConnectorEventHandler eventHandler,
                            INetworkShareSerializer networkShareSerializer,
                            ICicoService cicoService,
                            ICicoUtility cicoUtility,
                            IFileUtility fileUtility,
                            IFileLockEnumeration fileLockEnumeration,
                            IAuthService authService,
                            IOnPremise onPremise,
                            IMeldaRixClientFactory meldaRixClientFactory,
                            IUserUtil userUtil,
                            IInputParameterValidator inputParameterValidator)
        {
            _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
            _networkShareSerializer = networkShareSerializer ?? throw new ArgumentNullException(nameof(networkShareSerializer));
            _cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
            _cicoUtility = cicoUtility ?? throw new ArgumentNullException(nameof(cicoUtility));
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _fileLockEnumeration = fileLockEnumeration ?? throw new ArgumentNullException(nameof(fileLockEnumeration));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _onPremise = onPremise ?? throw new ArgumentNullException(nameof(onPremise));
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            _userUtil = userUtil ?? throw new ArgumentNullException(nameof(userUtil));
            _mapper = SFClientModelMapper.GetMapper();
            _inputParameterValidator = inputParameterValidator ?? throw new ArgumentNullException(nameof(inputParameterValidator));
        }

        #endregion

        #region IItemService Implementation

        public Item Get(string id, Uri requestUri, Dictionary<string, RemoteReference> knownRoots)
        {
            // The id is an encrypted, encoded path; the file utility reverses that to reach the
            // real folder or file.
            string folderPath = _fileUtility.GetDecryptedFolderPathById(id);
            FileSystemInfo folder = _fileUtility.Get(folderPath);

            Dictionary<string, RemoteReference> updatedKnownRoots = _fileUtility.SetCookiesForV1Call(id, folder, knownRoots);
            Item item = _networkShareSerializer.ToOData(folder, requestUri, updatedKnownRoots, null, null, null, id);

            // Waited on through ExecuteSync, so the returned item already carries its lock
            // information.
            _fileLockEnumeration.FillFileLockInfoForItem(item).ExecuteSync();

            return item;
        }

        public Item GetByPath(string path, Uri requestUri)
        {
            // A variable path is not looked up on disk. Its text is encrypted with the on-premise
            // key and encoded into an id, and a bare Folder with that id is returned.
            if (_fileUtility.IsVariablePath(path))
            {
                string key = _onPremise.GetEncryptionKey();
                string encryptedAndBase64Encoded = _onPremise.EncodeId(MeldaRix.Libraries.Security.Cryptography.EncryptionService.Instance.EncryptToBase64(path, key));
                ODataContext oc = _networkShareSerializer.Navigate(null, null, requestUri);
                return new Folder(encryptedAndBase64Encoded, oc);
            }
            else
            {
                FileSystemInfo fsInfo = null;
                // Runs under impersonation so the attribute lookup uses the caller's share rights.
                // File.GetAttributes throws when the path does not exist, so a missing path
                // surfaces as an exception and never as a null item.
                _authService.RunImpersonated(() =>
                {
                    if ((System.IO.File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        fsInfo = new DirectoryInfo(path);
                    }
                    else
                    {
                        fsInfo = new FileInfo(path);
                    }
                });
                return _networkShareSerializer.ToOData(fsInfo, requestUri, null, null, null, null);
            }
        }

        public Item GetByPath(string parentId, string path, Uri requestUri, Dictionary<string, RemoteReference> knownRoots)
        {
            if (path != null)
            {
                // Normalizes the relative path before it is joined to the parent. For example,
                // "\\Docs\\a.txt" becomes "/Docs/a.txt" and then "Docs/a.txt". The leading slash
                // must go because Path.Combine discards the parent when the second part is rooted.
                // Only one leading slash is removed.
                path = path.Replace('\\', '/');

                if (path.StartsWith("/"))
                {
                    path = path.Substring(1, path.Length - 1);
                }
            }

            if (_fileUtility.IsVariablePath(path))
            {
                string key = _onPremise.GetEncryptionKey();
                string encryptedAndBase64Encoded = _onPremise.EncodeId(_onPremise.EncryptKeyAES(path, key));
                ODataContext oc = _networkShareSerializer.Navigate(null, null, requestUri);
                return new Folder(encryptedAndBase64Encoded, oc);
            }
            else
            {
                FileSystemInfo fsInfo = null;
                _authService.RunImpersonated(() =>
                {
                    string parentPath = _fileUtility.GetDecryptedFolderPathById(parentId);
                    // An empty or null relative path resolves to the parent folder itself.
                    // Otherwise the forward slashes are turned back into the platform separator
                    // before combining.
                    string fullPath = !string.IsNullOrEmpty(path) ? Path.Combine(parentPath, path.Replace('/', Path.DirectorySeparatorChar)) : parentPath;
                    // The combined path is checked after joining, so a relative part that climbs
                    // out of the parent is rejected with 403 before any attribute lookup.
                    if (!FileUtility.CheckIfPathAllowed(fullPath))
                    {
                        throw new ODataException(HttpStatusCode.Forbidden, "Path not allowed.");
                    }

                    if ((System.IO.File.GetAttributes(fullPath) & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        fsInfo = new DirectoryInfo(fullPath);
                    }
                    else
                    {
                        fsInfo = new FileInfo(fullPath);
                    }
                });
                var updatedKnownRoots = FileUtility.SetCookiesForV1Call(parentId, fsInfo, knownRoots);
                return _networkShareSerializer.ToOData(fsInfo, requestUri, updatedKnownRoots, null, null, null);
            }
        }

        public Item CreateFolder(string parentId, Item item, bool overwrite, Uri requestUri, Dictionary<string, RemoteReference> knownRoots)
        {
            string folderPath = _fileUtility.GetDecryptedFolderPathById(parentId);
            FileSystemInfo sfItem = _fileUtility.Get(folderPath);

            // Passing true lets a null name through unchanged; a non-null name that formats to
            // nothing is rejected with 400.
            item.Name = FormatItemName(item.Name, true);

            DirectoryInfo newFolder = null;
            _authService.RunImpersonated(() =>
            {
                newFolder = new DirectoryInfo(Path.Combine(sfItem.FullName, item.Name));
                // An existing folder is an error only without overwrite. With overwrite,
                // DirectoryInfo.Create on an existing folder does nothing, so its current contents
                // are kept.
                if (newFolder.Exists && !overwrite)
                {
                    throw new ODataException(HttpStatusCode.Conflict, "Folder already exists");
                }
                newFolder.Create();
                // Refresh reloads the cached state so the serializer sees the folder as existing,
                // with its real timestamps and attributes.
                newFolder.Refresh();
            });

            Dictionary<string, RemoteReference> updatedKnownRoots = _fileUtility.SetCookiesForV1Call(parentId, sfItem, knownRoots);
            return _networkShareSerializer.ToOData(newFolder, requestUri, updatedKnownRoots, null, null, null);
        }

        public Item GetParent(string parentId, Uri requestUri, Dictionary<string, RemoteReference> knownRoots)
        {
            string folderPath = _fileUtility.GetDecryptedFolderPathById(parentId);
            FileSystemInfo sfItem = _fileUtility.Get(folderPath);

            // The "Parent" context makes the serializer build the parent navigation, which is the
            // only part returned from the serialized item.
            ODataContext oc = new ODataContext(requestUri, "Parent");

            Dictionary<string, RemoteReference> updatedKnownRoots = _fileUtility.SetCookiesForV1Call(parentId, sfItem, knownRoots);
            return _networkShareSerializer.ToOData(sfItem, requestUri, updatedKnownRoots, null, oc, null, parentId, null).Parent;
        }

        public ODataFeed<Item> GetChildren(string parentId, Uri requestUri, Dictionary<string, RemoteReference> knownRoots)
        {
            string folderPath = _fileUtility.GetDecryptedFolderPathById(parentId);
            // Checked before loading, so a file id gets a 404 explaining that only folders have
            // children, not a failed cast later.
            if (!_fileUtility.IsFolder(folderPath))
            {
                throw new ODataException(HttpStatusCode.NotFound, "Children is a property of Folders.");
            }

            FileSystemInfo fsInfo = _fileUtility.Get(folderPath);

            ODataContext oc = new ODataContext(requestUri, "Children");

            Dictionary<string, RemoteReference> updatedKnownRoots = _fileUtility.SetCookiesForV1Call(parentId, fsInfo, knownRoots);
            Item folder = _networkShareSerializer.ToOData(fsInfo, requestUri, updatedKnownRoots, null, oc, null, parentId);

            _fileLockEnumeration.FillFileLockInfoForItem(folder).ExecuteSync();

            // The item is a folder here because of the check above; its serialized Children become
            // the feed under the "Children" context.
            return new ODataFeed<Item>((folder as Folder).Children, "Items", oc);
        }

        public ODataFeed<Item> Search(string parentId, string query, bool recursive, Uri requestUri)
        {
            string folderPath = _fileUtility.GetDecryptedFolderPathById(parentId);
            if (!_fileUtility.IsFolder(folderPath))
            {
                throw new ODataException(HttpStatusCode.NotFound, "Search is a property of Folders");
            }

            ODataContext oc = new ODataContext(requestUri, "Search");

            // Searching is left to the serializer, which receives the decrypted folder path
            // directly rather than a loaded entry.
            return _networkShareSerializer.ToODataSearchFeed(folderPath, query, requestUri, recursive, oc, null);
        }

        public async Task<Item> Update(string id, Item item, Uri requestUri, Dictionary<string, RemoteReference> knownRoots)
        {
            var originalFolderPath = _fileUtility.GetDecryptedFolderPathById(id);
            var fsItem = _fileUtility.Get(originalFolderPath);
            string newParentFolderPath = null;

            // A parent id in the patch means a move. Without one, the item stays in its current
            // parent.
            if (item.Parent?.Id != null)
            {
                newParentFolderPath = _fileUtility.GetDecryptedFolderPathById(item.Parent.Id);
            }

            // Name precedence is Name, then FileName, then the current name. A patch with only a
            // new parent is therefore a pure move that keeps the name.
            var itemNewName = item.Name ?? item.FileName ?? fsItem.Name;
            var newItemName = _inputParameterValidator.SanitizeFileName(itemNewName);
            if (fsItem is DirectoryInfo folder)
            {
                // The current parent is resolved under impersonation, since reading the full name
                // of a share directory can need the caller's rights.
                newParentFolderPath = newParentFolderPath ?? _fileUtility.GetFullNameWithImpersonation(folder.Parent);
                var newFolderPath = Path.Combine(newParentFolderPath, newItemName);
                _authService.RunImpersonated(() =>
                {
                    // Refuses to overwrite an existing destination folder before any move is
                    // attempted.
                    _fileUtility.ThrowExceptionOnDirectoryExists(newFolderPath);
                });

                try
                {
                    _authService.RunImpersonated(() => folder.MoveTo(newFolderPath));
                }
                catch (IOException ex)
                {
                    // Without check-in/check-out there are no locks to release, so the original
                    // IOException is rethrown unchanged.
                    if (!_cicoUtility.IsCICOEnabled())
                    {
                        throw;
                    }

                    _logger.LogDebug(ex, $"Patch - Move failed from {folder.FullName} to {newFolderPath}. Trying to release locks, if any.");
                    // A false result means the folder held no checked-out files or the second move
                    // failed. Either way, the bare throw rethrows the first IOException.
                    if (!await ReleaseLocksAndMoveFolder(folder.FullName, newFolderPath))
                    {
                        throw;
                    }
                }
                _authService.RunImpersonated(() =>
                {
                    // Refresh makes the DirectoryInfo reflect its new location after MoveTo.
                    folder.Refresh();
                });
            }
            else
            {
                var file = (FileInfo)fsItem;

                newParentFolderPath = newParentFolderPath ?? _fileUtility.GetFullNameWithImpersonation(file.Directory);

                // Only the lock owner may rename or move a checked-out file; the user names are
                // compared case-insensitively. The lock is released first so the move is not
                // blocked, and 500 is returned if the release fails.
                LockedFileInfo lockedFileInfo = await _cicoService.GetLockedFileInfo(originalFolderPath);
                if (lockedFileInfo != null)
                {
                    string currentUserName = _userUtil.GetCurrentUserName();
                    if (!string.Equals(lockedFileInfo.UserName, currentUserName, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ODataException(HttpStatusCode.BadRequest, AppResources.ErrFileEditNotAllowedDuringLock);
                    }

                    if (!await _cicoService.UnlockFile(originalFolderPath, true))
                    {
                        throw new ODataException(HttpStatusCode.InternalServerError, "Lock on the file could not released");
                    }
                }

                var newFilePath = Path.Combine(newParentFolderPath, newItemName);
                _authService.RunImpersonated(() =>
                {
                    // The existence check runs only when the name changes. A file kept under the
                    // same name skips it.
                    if (!newItemName.Equals(fsItem.Name))
                    {
                        _fileUtility.ThrowExceptionOnFileExists(newFilePath);
                    }

                    file.MoveTo(newFilePath);
                    file.Refresh();
                });

                //Reacquire lock on file after updating
                if (lockedFileInfo != null)
                {
                    try
                    {
                        await _cicoService.LockFile(newFilePath, lockedFileInfo.UserId, true, originalFolderPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Patch - Could not reacquire lock for file " + newFilePath);
                    }
                }
            }

            // Reloaded from the combined destination path, so the response describes the item
            // where it now lives, for both folders and files.
            var updatedFsItem = _fileUtility.Get(Path.Combine(newParentFolderPath, newItemName));

            Item itemResponse = _networkShareSerializer.ToOData(updatedFsItem, requestUri, knownRoots, null, null, null);
            try
            {
                (IInternalMeldaRixClient sf, User user) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync(false);
                // The event carries the id encrypted from the original path, so listeners can
                // match it to the id they knew before the rename or move.
                string itemId = _onPremise.EncodeId(_onPremise.EncryptKeyAES(originalFolderPath, _onPremise.GetEncryptionKey()));
                await _eventHandler.PublishConnectorUpdateEvent(sf, _mapper.Map<MeldaRix.Api.Client.Models.Item>(itemResponse), "CIFS", itemId, user);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish rename event.");
            }
            return itemResponse;
        }

        public async Task Delete(string id, Uri requestUri)
        {
            string folderPath = _fileUtility.GetDecryptedFolderPathById(id);
            FileSystemInfo sfItem = _fileUtility.Get(folderPath);

            // Serialized before anything is removed, so the delete event can still describe the
            // item that was deleted.
            Item item = _networkShareSerializer.ToOData(sfItem, requestUri, null, null, null, null);

            if (sfItem is DirectoryInfo directoryInfo)
            {
                // With check-in/check-out enabled, folder deletion goes through the lock-aware
                // helper. Otherwise the whole tree is deleted recursively.
                if (_cicoUtility.IsCICOEnabled())
                {
                    await ReleaseLocksAndDeleteFolder(folderPath);
                }
                else
                {
                    _authService.RunImpersonated(() =>
                    {
                        directoryInfo.Delete(true);
                    });
                }
            }
            else
            {
                bool unlocked = true;

                // Only the lock owner may delete a checked-out file; others get 400. An unlocked
                // file leaves unlocked at true and is deleted directly.
                LockedFileInfo lockedFileInfo = await _cicoService.GetLockedFileInfo(folderPath);
                if (lockedFileInfo != null)
                {
                    string currentUserName = _userUtil.GetCurrentUserName();
                    if (!string.Equals(lockedFileInfo.UserName, currentUserName, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ODataException(HttpStatusCode.BadRequest, AppResources.ErrFileDeleteNotAllowedDuringLock);
                    }

                    unlocked = await _cicoService.UnlockFile(folderPath, false);
                }

                if (unlocked)
                {
                    _authService.RunImpersonated(() =>
                    {
                        sfItem.Delete();
                    });
                }
                else
                {
                    // The file was locked and the unlock call reported failure, so the file is
                    // kept and 500 is returned.
                    throw new ODataException(HttpStatusCode.InternalServerError, "Lock on the file could not released");
                }
            }

            // Publishing happens after a successful delete. Client, user or event failures are
            // logged and do not undo or fail the delete.
            try
            {
                (IInternalMeldaRixClient sf, User user) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync(false);
                await _eventHandler.PublishConnectorDeleteEvent(sf, _mapper.Map<MeldaRix.Api.Client.Models.Item>(item), "CIFS", user);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish delete event.");
            }
        }

        public async Task<Item> Copy(string parentId, string targetId, Uri requestUri, Dictionary<string, RemoteReference> knownRoots)
        {
            string folderPath = _fileUtility.GetDecryptedFolderPathById(parentId);
            string targetFolderPath = _fileUtility.GetDecryptedFolderPathById(targetId);
            FileSystemInfo sfItem = _fileUtility.Get(folderPath);
            FileSystemInfo sfTargetItem = _fileUtility.Get(targetFolderPath);

            // setting cookies for access of requested source; used for retrieving file paths
            Dictionary<string, RemoteReference> updatedKnownRoots = _fileUtility.SetCookiesForV1Call(parentId, sfItem, knownRoots);

            // The copy runs under impersonation, and its returned entry is what the response and
            // the copy event describe.
            FileSystemInfo result = _authService.RunImpersonated(() => _fileUtility.Copy(sfItem, sfTargetItem, false));

            Item itemResponse = _networkShareSerializer.ToOData(result, requestUri, updatedKnownRoots, null, null, null);
            try
            {
                IInternalMeldaRixClient sf = await _meldaRixClientFactory.GetMeldaRixClientAsync(false);
                await _eventHandler.PublishConnectorCopyEvent(sf, _mapper.Map<MeldaRix.Api.Client.Models.Item>(itemResponse), "CIFS");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish event.");
            }

            return itemResponse;
        }

        public ItemInfo GetInfo(string parentId, Uri requestUri, Dictionary<string, RemoteReference> knownRoots)
        {
            string folderPath = _fileUtility.GetDecryptedFolderPathById(parentId);
            FileSystemInfo sfItem = _fileUtility.Get(folderPath);

            ODataContext oc = new ODataContext(requestUri, "Info");

            Dictionary<string, RemoteReference> updatedKnownRoots = _fileUtility.SetCookiesForV1Call(parentId, sfItem, knownRoots);

            Item item = _networkShareSerializer.ToOData(sfItem, requestUri, updatedKnownRoots, null, oc, null, parentId);
            ItemInfo itemInfo = null;

            // Only folders and files carry Info. Any other item type, or a missing Info, ends in
            // the 404 below.
            switch (item)
            {
                case Folder folder:
                    itemInfo = folder.Info;
                    break;
                case MeldaRix.Api.Models.File file:
                    itemInfo = file.Info;
                    break;
            }

            return itemInfo ?? throw new ODataException(HttpStatusCode.NotFound, "No permissions found.");
        }

        public ODataFeed<Item> GetBreadcrumbs(string parentId, string path, Uri requestUri, Dictionary<string, RemoteReference> knownRoots)
        {
            string sysPath = _fileUtility.GetDecryptedFolderPathById(parentId);
            FileSystemInfo sfItem = _fileUtility.Get(sysPath);

            var updatedKnownRoots = _fileUtility.SetCookiesForV1Call(parentId, sfItem, knownRoots);

            // The key is read before impersonation starts. Both building the breadcrumbs and
            // wrapping them in a feed run impersonated, because walking up the parent chain
            // touches the share.
            string key = _onPremise.GetEncryptionKey();
            return _authService.RunImpersonated(() =>
            {
                var items = _networkShareSerializer.GetBreadcrumbs(sfItem, updatedKnownRoots, key, requestUri, null, null);

                return _networkShareSerializer.CreateFeed(items, "Items", requestUri, null, null, true);
            });
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Used only after a plain folder move has failed. It releases the locks on checked-out
        /// files inside the folder, retries the move, and then always reacquires the locks.
        /// </summary>
        private async Task<bool> ReleaseLocksAndMoveFolder(string sourcePath, string destinationPath)
        {
            Dictionary<string, LockedFileInfo> lockFilesForFolder;
            try
            {
                lockFilesForFolder = await _cicoService.ReleaseLocksForFolderOps(sourcePath);
            }
            catch (Exception ex) when (ex.Message.Equals(AppResources.LockedByDifferentUser))
            {
                var source = new DirectoryInfo(sourcePath);
                var destination = new DirectoryInfo(destinationPath);

                if (source.Parent.FullName.Equals(destination.Parent.FullName, StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ODataException(HttpStatusCode.BadRequest, AppResources.ErrCannotRenameFolderWhileFileCheckedOut);
                }
                else
                {
                    throw new ODataException(HttpStatusCode.BadRequest, AppResources.ErrCannotMoveFolderWhileFileCheckedOut);
                }
            }

            // No checked-out files means the locks cannot explain the earlier failure. Returning
            // false makes the caller rethrow its original IOException.
            if (lockFilesForFolder == null || lockFilesForFolder.Count == 0)
            {
                _logger.LogError("ReleaseLocksAndMoveFolder - " + sourcePath + " does not contain any checked out files");
                return false;
            }

            bool moveResult = false;
            try
            {
                _authService.RunImpersonated(() => System.IO.Directory.Move(sourcePath, destinationPath));
                moveResult = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReleaseLocksAndMoveFolder error");
            }
            finally
            {
                // Runs whether or not the move succeeded. The move result lets the lock service
                // restore each lock at the destination path or back at the source path.
                await _cicoService.ReacquireLocksAfterFolderOps(lockFilesForFolder, sourcePath, destinationPath, moveResult);
            }

            return moveResult;
        }

        /// <summary>
        /// Applies the file utility's file system formatting to a name. Only with nullAllowed false
        /// is a null name rejected; a name that formats to an empty string is always rejected with
        /// 400.
        /// </summary>
        private string FormatItemName(string name, bool nullAllowed = true)
        {
            if (name == null && !nullAllowed)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Name is mandatory");
            }

            if (name != null)
            {
                name = _fileUtility.FormatForFileSystem(name);

                if (name.Length == 0)
                {
                    throw new ODataException(HttpStatusCode.BadRequest, "Name must not be empty");
                }
            }

            return name;
        }

        /// <summary>
        /// Deletes a folder after releasing the locks on files checked out inside it. If the delete
        /// fails, the locks are reacquired at the original path, with no destination and a failed
        /// result, before the error is rethrown.
        /// </summary>
        private async Task ReleaseLocksAndDeleteFolder(string folderPath)
        {
            Dictionary<string, LockedFileInfo> lockFilesForFolder;
            try
            {
                lockFilesForFolder = await _cicoService.ReleaseLocksForFolderOps(folderPath);
            }
            catch (Exception ex) when (ex.Message.Equals(AppResources.LockedByDifferentUser))
            {
                throw new Exception(AppResources.ErrCannotDeleteFolderWhileFileCheckedOut);
            }

            // An empty lock set is normal here and only logged, unlike the move helper; the delete
            // still goes ahead.
            if (lockFilesForFolder == null || lockFilesForFolder.Count == 0)
            {
                _logger.LogDebug("ReleaseLocksAndDeleteFolder - " + folderPath + " does not contain any checked out files");
            }

            try
            {
                _authService.RunImpersonated(() => Directory.Delete(folderPath, recursive: true));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReleaseLocksAndDeleteFolder error");
                await _cicoService.ReacquireLocksAfterFolderOps(lockFilesForFolder, folderPath, null, false);
                throw;
            }
        }

        #endregion
    }
}
