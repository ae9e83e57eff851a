using MeldaRix.Api.Models;

using System;
using System.Collections.Generic;

using IItem = MeldaRix.Api.Models.Item;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Items;

/// <summary>
/// Item operations addressed by id. knownRoots maps ids to remote references and is passed through
/// to item serialization.
/// </summary>
public interface IItemService
{
    IItem Get(string id, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    IItem GetByPath(string path, Uri requestUri);
    /// <summary>
    /// Resolves path relative to the parent item identified by parentId.
    /// </summary>
    IItem GetByPath(string parentId, string path, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    IItem CreateFolder(string parentId, IItem item, bool overwrite, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    IItem GetParent(string parentId, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    ODataFeed<IItem> GetChildren(string parentId, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    ODataFeed<IItem> Search(string parentId, string query, bool recursive, Uri requestUri);
    /// <summary>
    /// Update, Delete and Copy are asynchronous.
    /// </summary>
    System.Threading.Tasks.Task<IItem> Update(string id, IItem item, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    System.Threading.Tasks.Task Delete(string id, Uri requestUri);
    System.Threading.Tasks.Task<IItem> Copy(string parentId, string targetId, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    ItemInfo GetInfo(string parentId, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    ODataFeed<IItem> GetBreadcrumbs(string parentId, string path, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
}
