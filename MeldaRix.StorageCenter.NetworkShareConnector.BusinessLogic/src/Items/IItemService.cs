/*
 * Item operations on the network share, addressed by id or path and answered relative to the
 * request URI. Known remote roots are passed through to most calls. Update, Delete and Copy return
 * tasks, while the rest are synchronous.
 */
using MeldaRix.Api.Models;

using System;
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Items;

public interface IItemService
{
    Item Get(string id, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    /// <summary>
    /// This two-argument form takes neither a parent id nor known roots.
    /// </summary>
    Item GetByPath(string path, Uri requestUri);
    Item GetByPath(string parentId, string path, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    Item CreateFolder(string parentId, Item item, bool overwrite, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    Item GetParent(string parentId, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    ODataFeed<Item> GetChildren(string parentId, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    /// <summary>
    /// Search, like Delete and the short GetByPath, takes no known roots.
    /// </summary>
    ODataFeed<Item> Search(string parentId, string query, bool recursive, Uri requestUri);
    System.Threading.Tasks.Task<Item> Update(string id, Item item, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    System.Threading.Tasks.Task Delete(string id, Uri requestUri);
    System.Threading.Tasks.Task<Item> Copy(string parentId, string targetId, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    ItemInfo GetInfo(string parentId, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
    ODataFeed<Item> GetBreadcrumbs(string parentId, string path, Uri requestUri, Dictionary<string, RemoteReference> knownRoots);
}
