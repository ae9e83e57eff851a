/*
 * Turns files and folders on a network share into OData Item models (Folder or File) and feeds of
 * them. Item ids are the full path encrypted with the on-premise key and then encoded, and most
 * file system reads are wrapped in _authService.RunImpersonated. ToOData builds one item and, as
 * the ODataContext asks, expands Info, Children, Favorite, Zone and Parent, recursing into
 * ToODataFeed for children and into itself for the parent. GetPathToRoot and GetPath walk up to an
 * entry of knownRoots to build the slash separated Path of ids, which GetBreadcrumbs and Parent
 * expansion read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Text;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter.Connectors;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using IHttpContextWrapper = MeldaRix.StorageCenter.Web.Shared.HttpContextUtils.IHttpContextWrapper;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic
{
    public class NetworkShareSerializer : INetworkShareSerializer
    {
        private readonly IFileUtility _fileUtility;
        private readonly IPermissionHelper _permissionHelper;
        private readonly IHttpContextWrapper _httpContext;
        private readonly IAuthService _authService;
        private readonly AutoMapper.IMapper _mapper;
        private readonly Microsoft.Extensions.Logging.ILogger<NetworkShareSerializer> _logger;

        /// <summary>
        /// Chains to the injecting constructor with concrete default helpers.
        /// </summary>
        public NetworkShareSerializer() : this(new PermissionHelper(), new HttpContextWrapper(), new AuthService(), new FileUtilityWrapper())
        {
        }

        public NetworkShareSerializer(IPermissionHelper permissionHelper, IHttpContextWrapper httpContext, IAuthService authService, IFileUtility fileUtility)
        {
            _permissionHelper = permissionHelper ?? new PermissionHelper();
            _httpContext = httpContext ?? new HttpContextWrapper();
            _authService = authService ?? new AuthService();
            // Null permission, context and auth helpers fall back to new defaults, but a null file
            // utility throws; the mapper and logger are always built here and cannot be injected.
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _mapper = SFClientModelMapper.GetMapper();
            _logger = new SzcLogger<NetworkShareSerializer>();
        }

        /// <summary>
        /// Converts an FileSystemInfo (File or Directory) to the appropiate OData Entity (Folder or File)
        /// </summary>
        /// <param name="fileItem"></param>
        public Item ToOData(FileSystemInfo fileItem, Uri requestUri, Dictionary<string, RemoteReference> knownRoots = null, string parentPath = null, ODataContext context = null, string navigationProperty = null, string requestedId = null, ItemInfo parentInfo = null)
        {
            // Gives this item its own context: a new one from requestUri when none is passed,
            // otherwise the caller's path extended by navigationProperty, which ShouldExpand then
            // compares with the requested expansions.
            context = Navigate(context, navigationProperty, requestUri);

            Item item = null;
            var encryptionKey = OnPremise.GetEncryptionKey();

            string path = null;
            DirectoryInfo parent = null;
            string id = null;
            var isDirectory = false;
            _authService.RunImpersonated(() =>
            {
                // The id is computed before the existence check; for folders it becomes the item
                // id, and for both kinds it is later used as StreamID and as the key into
                // knownRoots.
                id = OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64(_fileUtility.GetFullNameWithImpersonation(fileItem), encryptionKey));
                // Existence and the directory flag are read under the impersonated identity, and a
                // missing item ends the call with a 404.
                if (fileItem.Exists == false)
                {
                    throw new ODataException(HttpStatusCode.NotFound, "Item not found");
                }
                isDirectory = (fileItem.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
            });

            if (isDirectory)
            {
                DirectoryInfo dir = null;
                _authService.RunImpersonated(() =>
                {
                    dir = (DirectoryInfo)fileItem;

                    // During Parent expansion the caller passes the id found as the last segment
                    // of the child's path, so the parent keeps the same id that appears in the
                    // child's Path.
                    if (requestedId != null)
                    {
                        id = requestedId;
                    }

                    item = new Folder(id, context)
                    {
                        IsHidden = (fileItem.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden
                    };
                    parent = dir.Parent;
                });

                // An explicit parentPath skips the upward walk; otherwise GetPath builds it from
                // the parent directory, and it is empty when no known root lies above.
                path = parentPath ?? GetPath(parent, knownRoots, encryptionKey);

                // A known root that has no path of its own takes the ItemIdPath recorded in its
                // RemoteReference.
                if (string.IsNullOrEmpty(path) && knownRoots != null && knownRoots.ContainsKey(id))
                {
                    path = knownRoots[id].ItemIdPath;
                }

                if (context.ShouldExpand("Info"))
                {
                    var info = new ItemInfo(id, Navigate(context, "Info", requestUri));
                    // Writing needs both the IsWriteEnable option and a successful probe file in
                    // the folder; download and view are granted regardless.
                    var isWriteAllowed = V6Config.Get<NetworkShareConnectorOptions>().IsWriteEnable && IsWriteAllowedWithImpersonation(dir);

                    info.CanAddFolder = isWriteAllowed;
                    info.CanAddNode = isWriteAllowed;
                    info.CanDeleteCurrentItem = isWriteAllowed;
                    info.CanDeleteChildItems = isWriteAllowed;
                    info.CanDownload = true;
                    info.CanUpload = isWriteAllowed;
                    info.CanView = true;

                    ((Folder)item).Info = info;
                }

                if (context.ShouldExpand("Children"))
                {
                    // Listing is refused with 400 before any read when the explicit read check
                    // fails; with that check turned off IsReadAllowedWithImpersonation answers
                    // true.
                    if (!IsReadAllowedWithImpersonation(dir))
                    {
                        throw new ODataException(HttpStatusCode.BadRequest, AppResources.ErrUserDoesNotHaveReadAccess);
                    }

                    //Getting files within folder being impersonated
                    var childItems = _authService.RunImpersonated(() =>
                    {
                        try
                        {
                            return dir.GetFileSystemInfos();
                        }
                        catch (IOException ioEx)
                        {
                            throw new ODataException(HttpStatusCode.Forbidden, ioEx.Message);
                        }
                        catch (UnauthorizedAccessException unauthEx)
                        {
                            throw new ODataException(HttpStatusCode.Forbidden, unauthEx.Message);
                        }
                    });

                    ((Folder)item).Children = ToODataFeed(childItems, knownRoots, requestUri, parentPath: path + "/" + id, context: context, navigationProperty: "Children", parentInfo: ((Folder)item).Info).Feed;
                }

                if (context.ShouldExpand("Favorite"))
                {
                    // The current user's identity name is used as the email for the favorites
                    // lookup, which is sent the item mapped to the API client model.
                    var email = _httpContext.User.Identity.Name;
                    var favorite = FavoritesUtil.GetFavoriteForItem(ConnectorUtils.GetSfApiUrl(), email, _mapper.Map<MeldaRix.Api.Client.Models.Item>(item));
                    item.Favorite = _mapper.Map<Favorite>(favorite);
                }

                item.ProgenyEditDate = fileItem.LastWriteTimeUtc;
                item.CreationDate = fileItem.CreationTimeUtc;
            }
            else
            {
                string fileId = null;
                _authService.RunImpersonated(() =>
                {
                    var fileInfo = (FileInfo)fileItem;
                    var fileLastEditDateTime = fileInfo.LastWriteTimeUtc.ToString();
                    // File ids append '?' and the last write time to the full name before
                    // encrypting, so a file's id changes whenever it is modified, while the path
                    // only id keeps serving as StreamID.
                    fileId = OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64($"{_fileUtility.GetFullNameWithImpersonation(fileItem)}?{fileLastEditDateTime}", encryptionKey));

                    item = new MeldaRix.Api.Models.File(fileId, context)
                    {
                        IsHidden = (fileItem.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden,
                        FileSizeBytes = fileInfo.Length,
                        FileSizeInKB = (int)(fileInfo.Length / 1024)
                    };
                    parent = fileInfo.Directory;
                });
                path = parentPath ?? GetPath(parent, knownRoots, encryptionKey);

                if (context.ShouldExpand("Info"))
                {
                    var info = new ItemInfo(fileId, Navigate(context, "Info", requestUri))
                    {
                        CanDeleteCurrentItem = parentInfo != null ? parentInfo.CanDeleteChildItems : V6Config.Get<NetworkShareConnectorOptions>().IsWriteEnable && IsWriteAllowedWithImpersonation(parent),
                        CanDownload = true,
                        CanSend = true,
                        CanView = true
                    };
                    ((MeldaRix.Api.Models.File)item).Info = info;
                }

                // For files CreationDate is filled from the last write time.
                item.CreationDate = fileItem.LastWriteTimeUtc;
            }

            if (context.ShouldExpand("Zone"))
            {
                // Zone ids starting with zk in any letter case count as Personal; any other id,
                // including a null one, gives Enterprise.
                var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
                item.Zone = new Zone(zoneId, null)
                {
                    ZoneType = zoneId != null && zoneId.StartsWith("zk", StringComparison.OrdinalIgnoreCase) ? ZoneType.Personal : ZoneType.Enterprise
                };
            }

            // Parent expansion applies only when the item has a parent directory, so a directory
            // at the top of the file system gets none.
            if (context.ShouldExpand("Parent") == true && parent != null)
            {
                if (knownRoots != null && knownRoots.ContainsKey(id))
                {
                    // This item is a known root, but the user opened it's parent, which means the user does
                    // not have the right permissions to the base folder. We use a deferred object linked
                    // to the original parent so the user can navigate to it by calling the Parent link.
                    item.Parent = new Folder();
                    item.Parent.url = knownRoots[id].SymbolicLinkParent;
                }
                else
                {
                    string itemId = null;
                    string itemPath = null;

                    if (!string.IsNullOrEmpty(path))
                    {
                        // The path's last segment is the parent's id and the rest is the parent's
                        // own path: for /R/A/B the parent gets id B and path /R/A. A path with no
                        // slash leaves itemId null and no parent is attached.
                        var last = path.LastIndexOf('/');
                        if (last >= 0)
                        {
                            itemPath = path.Substring(0, last);
                            itemId = path.Substring(last + 1, path.Length - last - 1);
                        }
                    }
                    else
                    {
                        // With no path the parent id is computed directly and itemPath stays null,
                        // so the recursive call works out the parent's path through GetPath.
                        itemId = OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64(_fileUtility.GetFullNameWithImpersonation(parent), encryptionKey));
                    }

                    if (itemId != null)
                    {
                        // The recursion extends this item's context with Parent, so further Parent
                        // levels are expanded only as far as the requested expansions reach.
                        item.Parent = ToOData(parent, requestUri, knownRoots, itemPath, context, "Parent", itemId);
                    }
                }
            }

            _authService.RunImpersonated(() =>
            {
                // Every item gets the latest possible UTC expiry, -1 expiration days, and the path
                // only id as StreamID.
                item.ExpirationDate = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
                item.ExpirationDays = -1;
                item.Name = fileItem.Name;
                item.FileName = fileItem.Name;
                item.StreamID = id;
                item.Path = path;
            });

            return item;
        }

        /// <summary>
        /// Converts each entry on its own: an entry whose conversion throws, such as one deleted
        /// after the listing and now 404, is logged at debug level and left out, and hidden entries
        /// are dropped unless ShowHiddenItems is set, with an unknown IsHidden counting as visible.
        /// </summary>
        public ODataFeed<Item> ToODataFeed(IEnumerable<FileSystemInfo> items, Dictionary<string, RemoteReference> knownRoots, Uri requestUri, string parentPath = null, ODataContext context = null, string navigationProperty = null, ItemInfo parentInfo = null)
        {
            var odataItems = new List<Item>();
            var showHidden = V6Config.Get<NetworkShareConnectorOptions>().ShowHiddenItems;

            foreach (var item in items)
            {
                try
                {
                    var odataItem = ToOData(item, requestUri: requestUri, knownRoots: knownRoots, parentPath: parentPath, context: context, navigationProperty: navigationProperty, parentInfo: parentInfo);
                    if (odataItem != null)
                    {
                        if (!odataItem.IsHidden.GetValueOrDefault() || showHidden)
                        {
                            odataItems.Add(odataItem);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Exception thrown.");
                }
            }

            // Filters and paging from the request run on the kept items, so paging counts only
            // entries that survived.
            return CreateFeed(odataItems, entitySet: "Items", requestUri: requestUri, context: context, navigationProperty: navigationProperty);
        }

        /// <summary>
        /// Create an ODataFeed from the List of entities.
        /// </summary>
        /// <typeparam name="T">Type of Item to convert to feed</typeparam>
        /// <param name="data">The data items to convert</param>
        /// <param name="entitySet">The Odata Context entity set for the list</param>
        /// <param name="requestUri">the request url</param>
        /// <param name="context">the Odata context</param>
        /// <param name="navigationProperty">the Odata navigationProperty object, used for navigating to a different entity</param>
        /// <param name="applyPagingFilters">boolean value that determines weather paging filters should be applied to the response based on the Uri.This should be false for date queries</param>
        /// <returns></returns>
        public ODataFeed<T> CreateFeed<T>(List<T> data, string entitySet, Uri requestUri, ODataContext context = null, string navigationProperty = null, bool applyPagingFilters = true)
            where T : ODataObject
        {
            // The feed's context is derived the same way as an item's, then its filters run, and
            // paging runs too unless applyPagingFilters is false.
            context = Navigate(context, navigationProperty, requestUri);

            var feed = new ODataFeed<T>(null, entitySet, context);
            feed.Feed = data;
            feed.ApplyFilters();
            if (applyPagingFilters)
            {
                feed.ApplyPagingFilters();
            }

            return feed;
        }

        /// <summary>
        /// Walks upward recursively until it meets an entry of knownRoots and returns the chain
        /// from that root down to fileItem, with reference set to the root's RemoteReference; for
        /// root R holding a/b.txt it returns [R, a, b.txt]. With no known roots it returns an empty
        /// list; reaching the top without a known root, or failing to read a parent, returns null.
        /// </summary>
        public List<FileSystemInfo> GetPathToRoot(FileSystemInfo fileItem, Dictionary<string, RemoteReference> knownRoots, string encryptionKey,
            out RemoteReference reference)
        {
            reference = null;
            List<FileSystemInfo> path = null;

            if (knownRoots == null || knownRoots.Count == 0)
            {
                // We don't have any reference known, so the parent of how we are going to return is the root.
                return new List<FileSystemInfo>();
            }

            // Keys use the same id encoding as ToOData, so an entry matches only when full path
            // and key are equal.
            var id = OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64(_fileUtility.GetFullNameWithImpersonation(fileItem), encryptionKey));

            if (knownRoots.ContainsKey(id))
            {
                // This item is a known root, so the "path to root" ends here
                reference = knownRoots[id];
                path = new List<FileSystemInfo>();
                path.Add(fileItem);
            }
            else
            {
                DirectoryInfo parent = null;
                try
                {
                    // A file's parent is its Directory and a folder's is Parent, both read as the
                    // impersonated user.
                    _authService.RunImpersonated(() =>
                    {
                        if ((fileItem.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            parent = ((DirectoryInfo)fileItem).Parent;
                        }
                        else
                        {
                            parent = ((FileInfo)fileItem).Directory;
                        }
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,"FolderPermissions error");
                    return path;
                }            

                if (parent == null)
                {
                    // We are in the root of the connection.
                    if (reference != null)
                    {
                        path.Add(fileItem);
                    }
                }
                else
                {
                    // The recursive call fills reference; this level appends itself only when a
                    // known root was found above, keeping the list ordered from root to item.
                    path = GetPathToRoot(parent, knownRoots, encryptionKey, out reference);
                    if (reference != null)
                    {
                        path.Add(fileItem);
                    }
                }
            }

            return path;
        }

        /// <summary>
        /// Joins the chain from GetPathToRoot into a slash separated string of ids after the root
        /// reference's ItemIdPath; with ItemIdPath /X and chain [R, a] it gives /X/(ChildItemId of
        /// R)/(id of a), since a known root's segment is replaced by its ChildItemId. A null item,
        /// empty knownRoots or no known root above all give an empty string.
        /// </summary>
        public string GetPath(FileSystemInfo fileItem, Dictionary<string, RemoteReference> knownRoots, string encryptionKey)
        {
            RemoteReference reference = null;

            if (fileItem == null)
            {
                return "";
            }

            var items = GetPathToRoot(fileItem, knownRoots, encryptionKey, out reference);

            if (items == null)
            {
                return "";
            }

            var itemRef = new StringBuilder();

            if (reference != null)
            {
                itemRef.Append(reference.ItemIdPath);
            }

            foreach (var item in items)
            {
                itemRef.Append('/');

                var encodedId = OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64(_fileUtility.GetFullNameWithImpersonation(item), encryptionKey));

                if (knownRoots.ContainsKey(encodedId))
                {
                    encodedId = knownRoots[encodedId].ChildItemId;
                }

                itemRef.Append(encodedId);
            }

            return itemRef.ToString();
        }

        /// <summary>
        /// Builds breadcrumb items for the ancestors of fileItem, from its known root down to its
        /// direct parent, without the item itself. When the root reference carries a
        /// SymbolicLinkId, a deferred item pointing at SymbolicLinkParent comes first and
        /// ItemIdPath seeds the path; each ancestor is converted with the path so far, which then
        /// grows by that ancestor's encoded id.
        /// </summary>
        public List<Item> GetBreadcrumbs(FileSystemInfo fileItem, Dictionary<string, RemoteReference> knownRoots, string encryptionKey, Uri requestUri, string parentPath = null, ODataContext context = null)
        {
            var breadcrumb = new List<Item>();

            RemoteReference reference = null;
            DirectoryInfo parent = null;
            try
            {
                _authService.RunImpersonated(() =>
                {
                    if ((fileItem.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        var directory = (DirectoryInfo)fileItem;
                        parent = directory.Parent;
                    }
                    else
                    {
                        var fileInfo = (FileInfo)fileItem;
                        parent = fileInfo.Directory;
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure reading the parent becomes a 500 carrying the original message.
                throw new ODataException(HttpStatusCode.InternalServerError, ex.Message);
            }

            if (parent != null)
            {
                var items = GetPathToRoot(parent, knownRoots, encryptionKey, out reference);

                string path = null;

                if (reference != null && !string.IsNullOrEmpty(reference.SymbolicLinkId))
                {
                    var item = new MeldaRix.Api.Models.Item(reference.SymbolicLinkId);
                    item.SetDeferred();
                    item.url = reference.SymbolicLinkParent;
                    breadcrumb.Add(item);

                    path = reference.ItemIdPath;
                }

                foreach (var item in items ?? new List<FileSystemInfo>())
                {
                    // No context is passed, so ToOData derives a fresh one from requestUri for
                    // each crumb.
                    var odataitem = ToOData(item, requestUri: requestUri, knownRoots: knownRoots, parentPath: path);

                    path = path + "/" + OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64(_fileUtility.GetFullNameWithImpersonation(item), encryptionKey));
                    breadcrumb.Add(odataitem);
                }
            }
            return breadcrumb;
        }

        /// <summary>
        /// With no context it starts one at requestUri. Otherwise a navigation property yields a
        /// copy whose Path gains that property, Children on an empty path giving Children and
        /// Parent on Children giving Children/Parent, with NavigationProperty cleared; with no
        /// property the same context is returned.
        /// </summary>
        public ODataContext Navigate(ODataContext context, string navigationProperty, Uri requestUri)
        {
            if (context == null)
            {
                context = new ODataContext(requestUri, navigationProperty);
            }
            else if (navigationProperty != null)
            {
                context = new ODataContext(context, null);
                context.Path = context.Path + (context.Path != "" ? "/" : "") + navigationProperty;
                context.NavigationProperty = null;
            }
            return context;
        }

        private bool IsReadAllowedWithImpersonation(DirectoryInfo dirInfo)
        {
            // With explicit read verification off, reading is allowed without touching the share.
            if (!V6Config.Get<NetworkShareConnectorOptions>().EnableExplicitReadPermissionVerification)
            {
                return true;
            }

            return _authService.RunImpersonated(() =>
            {
                return _permissionHelper.CheckPermissionsOnDirectory(dirInfo, FileSystemRights.Read);
            });
        }

        protected bool IsWriteAllowedWithImpersonation(DirectoryInfo dirInfo)
        {
            // With folder write verification disabled every folder counts as writable.
            if (V6Config.Get<NetworkShareConnectorOptions>().DisableFolderWritePermissionVerification)
            {
                return true;
            }

            var bWriteAccess = true;
            var rnd = new Random();
            _logger.LogDebug("Before Impersonate: IsWriteAllowedWithImpersonation");

            try
            {
                _authService.RunImpersonated(() =>
                {
                    // Next's upper bound is exclusive, so the probe name has eight digits,
                    // 10000000 to 99999998, plus the .sf extension.
                    var testFileName = rnd.Next(10000000, 99999999).ToString();

                    var testFilePath = Path.Combine(dirInfo.FullName, testFileName + ".sf");

                    if (!(System.IO.File.Exists(testFilePath)))
                    {
                        try
                        {
                            // CreateNew refuses to overwrite, so the probe only ever creates a new
                            // file.
                            using (FileStream fs = new FileStream(testFilePath, FileMode.CreateNew, FileAccess.Write))
                            {
                                bWriteAccess = true;
                            }
                        }
                        catch
                        {
                            bWriteAccess = false;

                            // Rethrowing hands the failure to the outer catch, which logs it and
                            // reports no write access.
                            throw;
                        }

                        if (bWriteAccess)
                        {
                            try
                            {
                                // The probe is marked hidden and read back, so write access here
                                // means creating, changing attributes and reading a file.
                                System.IO.File.SetAttributes(testFilePath, FileAttributes.Hidden);

                                using (FileStream fsTest = new FileStream(testFilePath, FileMode.Open, FileAccess.Read))
                                using (StreamReader srTest = new StreamReader(fsTest))
                                {
                                    srTest.ReadLine();
                                }
                            }
                            finally
                            {
                                // Deleting in finally removes the probe even if marking or reading
                                // fails; a failed delete also reaches the outer catch and yields
                                // false.
                                System.IO.File.Delete(testFilePath);
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                bWriteAccess = false;
                _logger.LogError(ex, "IsWriteAllowedWithImpersonation error");
            }

            return bWriteAccess;
        }

        /// <summary>
        /// Handles $search queries and converts the results into an OdataFeed
        /// </summary>
        /// <param name="folderPath">Starting folder path for recursive search</param>
        /// <param name="query">search query</param>
        /// <param name="requestUri"></param>
        /// <param name="context"></param>
        /// <param name="navigationProperty"></param>
        public ODataFeed<Item> ToODataSearchFeed(string folderPath, string query, Uri requestUri, bool recursive = true, ODataContext context = null, string navigationProperty = null)
        {
            var odataItems = new List<Item>();
            var matches = _fileUtility.GetSearchResults(folderPath, query, recursive);

            foreach (var m in matches)
            {
                var odataItem = ToOData(m, requestUri: requestUri, context: context, navigationProperty: navigationProperty);

                odataItems.Add(odataItem);
            }

            return CreateFeed(odataItems, entitySet: "Items", requestUri: requestUri, context: context, navigationProperty: navigationProperty);
        }
    }
}
