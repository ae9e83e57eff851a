/*
 * Turns file system entries into API items, feeds, search feeds and breadcrumbs for responses
 * addressed by the request URI. Optional known roots, parent path, OData context and navigation
 * property shape the output. CicoEventHandler passes only the entry and the URI to ToOData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Item = MeldaRix.Api.Models.Item;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;

public interface INetworkShareSerializer
{
    Item ToOData(FileSystemInfo fileItem, Uri requestUri, Dictionary<string, MeldaRix.Api.Models.RemoteReference> knownRoots = null, string parentPath = null, MeldaRix.Api.Models.ODataContext context = null, string navigationProperty = null, string requestedId = null, MeldaRix.Api.Models.ItemInfo parentInfo = null);
    MeldaRix.Api.Models.ODataFeed<Item> ToODataFeed(IEnumerable<FileSystemInfo> items, Dictionary<string, MeldaRix.Api.Models.RemoteReference> knownRoots, Uri requestUri, string parentPath = null, MeldaRix.Api.Models.ODataContext context = null, string navigationProperty = null, MeldaRix.Api.Models.ItemInfo parentInfo = null);
    MeldaRix.Api.Models.ODataContext Navigate(MeldaRix.Api.Models.ODataContext context, string navigationProperty, Uri requestUri);
    /// <summary>
    /// The search is recursive unless recursive is false.
    /// </summary>
    MeldaRix.Api.Models.ODataFeed<Item> ToODataSearchFeed(string folderPath, string query, Uri requestUri, bool recursive = true, MeldaRix.Api.Models.ODataContext context = null, string navigationProperty = null);
    List<Item> GetBreadcrumbs(FileSystemInfo fileItem, Dictionary<string, MeldaRix.Api.Models.RemoteReference> knownRoots, string encryptionKey, Uri requestUri, string parentPath = null, MeldaRix.Api.Models.ODataContext context = null);
    /// <summary>
    /// Works for any ODataObject type; paging filters are applied unless applyPagingFilters is
    /// false.
    /// </summary>
    MeldaRix.Api.Models.ODataFeed<T> CreateFeed<T>(List<T> data, string entitySet, Uri requestUri, MeldaRix.Api.Models.ODataContext context = null, string navigationProperty = null, bool applyPagingFilters = true) where T : MeldaRix.Api.Models.ODataObject;
}
