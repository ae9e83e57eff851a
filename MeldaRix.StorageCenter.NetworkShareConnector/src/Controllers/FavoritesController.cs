using MeldaRix.StorageCenter.NetworkShareConnector.Attributes;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Mappers;

using Microsoft.AspNetCore.Mvc;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.Api.Models;
using System.Collections.Generic;
using MeldaRix.Libraries.StorageCenter.Connectors;
using AutoMapper;
using System;
using System.Net;



using favClientModel = MeldaRix.Api.Client.Models.Favorite;
using FavModel = MeldaRix.Api.Models.Favorite;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    [ApiController]
    public class FavoritesController : ControllerBase
    {
        private readonly IFileUtility _fileUtility;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly IMapper _mapper;
        public FavoritesController(IFileUtility fileUtility, IMeldaRixClientFactory meldaRixClientFactory)
        {
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            // The mapper is not injected; it comes from the shared CifsModelMapper configuration,
            // so mapping changes belong there.
            _mapper = CifsModelMapper.GetMapper();
        }

        /// <summary>
        /// Create a favorite at the user level
        /// </summary>
        [CifsAuthorize(Policies.Cookie)]
        [FeatureFilter(false, true, false)]
        [Route("~/v3/Users({parentId})/Favorites")]
        [HttpPost]
        public async System.Threading.Tasks.Task<FavModel> CreateByUser(string parentid, [FromBody] FavModel itemToMarkFavorite)
        {
            // The route template says parentId while the parameter is parentid; binding relies on
            // route values matching names without regard to case.
            if (string.IsNullOrEmpty(parentid))
            {
                throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Empty parent id or user id");
            }

            // Checks the Item itself and its StreamID, so that the decryption call below never
            // receives a null id.
            if (itemToMarkFavorite?.Item == null || string.IsNullOrEmpty(itemToMarkFavorite.Item.StreamID))
            {
                throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Null value for the item to favorite or the item's StreamID is null");
            }
            // Item that needs to be marked as a favorite will always be a folder.
            string unencryptedPath = _fileUtility.GetDecryptedFolderPathById(itemToMarkFavorite.Item.StreamID);
            // The StreamID is resolved as a folder path, and anything that is not a folder is
            // rejected before any call leaves the connector.
            if (!_fileUtility.IsFolder(unencryptedPath))
            {
                throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Only folders can be marked as favorite for connectors.");
            }

            // Fill in the data that is needed to the path of the item to mark as favorite
            itemToMarkFavorite.Item.Path = unencryptedPath;
            
            // Connector will always need the name of the item to mark as a favorite.
            // Current client does not send this information. However, it will later on
            // consume this object.
            var folder = _fileUtility.Get(unencryptedPath);
            // The incoming client does not send a file name, so it is taken from the share itself
            // before the model is mapped and passed on.
            itemToMarkFavorite.Item.FileName = folder.Name;
            
            // Knownroots in HTTP context will always have the value
            var knownRoots = HttpContext.Items["knownRoots"] as Dictionary<string, RemoteReference>;
            
            // The parent item of this favorite can be only one of the roots.
            var parentReference = GetRemoteReference(knownRoots, unencryptedPath);
            // When no known root can be resolved, the request fails with 404 before a client is
            // created or anything is written upstream.
            if (parentReference == null)
            {
                throw new ODataException(System.Net.HttpStatusCode.NotFound, "Unable to find parent for the given folder.");
            }
            // The client is created only after every local check has passed, so a rejected request
            // never contacts the service.
            var meldaRixClient = await _meldaRixClientFactory.GetMeldaRixClientAsync(false, parentid);
            
            // Map the model from our side to the MeldaRix client's side since this is the 
            // model that ConnectorsUtil works on
            var clientModelFavorite = _mapper.Map<favClientModel>(itemToMarkFavorite);
            
            // Create favorite at Storage Center level, OBS and then downstream to Connectors
            var favClientResult = await FavoritesUtil.MarkItemAsFavorite(meldaRixClient, parentid, clientModelFavorite, parentReference, "cifs");
            
            // Map back the model to our object to return to who ever needs to
            return _mapper.Map<FavModel>(favClientResult);

        }

        /// <summary>
        /// Finds the nearest known root that is the folder or holds it and whose decrypted path
        /// maps back to a known root id.
        /// </summary>
        private RemoteReference GetRemoteReference(Dictionary <string, RemoteReference> knownRoots, string folderPath)
        {
            // Stays null when the dictionary is empty, no entry resolves or no root holds the
            // folder, and the caller turns that into a 404.
            RemoteReference parentReference = null;
            string parentPath = null;

            foreach (var knownRoot in knownRoots)
            {
                var encryptedPath = knownRoot.Key;
                // Each key is an encrypted root id; a key that does not decrypt is skipped and
                // does not stop the search.
                string rootPath = _fileUtility.GetDecryptedFolderPathById(encryptedPath);
                if (!string.IsNullOrEmpty(rootPath) && (folderPath + Path.DirectorySeparatorChar).StartsWith(rootPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && (parentPath == null || rootPath.Length > parentPath.Length))
                {
                    var rootId = BusinessLogic.Util.FileUtility.GetEncryptedPath(rootPath).Id;
                    // Re-encrypting the decrypted path must produce an id that is itself a key,
                    // which confirms that the entry round-trips; of the roots above the folder the
                    // nearest is kept.
                    if (!string.IsNullOrEmpty(rootId) && knownRoots.ContainsKey(rootId))
                    {
                        parentReference = knownRoots[rootId];
                        parentPath = rootPath;
                    }
                }
            }

            return parentReference;
        }
    }
}
