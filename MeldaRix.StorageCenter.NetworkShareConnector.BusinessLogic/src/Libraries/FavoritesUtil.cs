using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using RemoteReference = MeldaRix.Api.Models.RemoteReference;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using Favorite = MeldaRix.Api.Client.Models.Favorite;
using Folder = MeldaRix.Api.Client.Models.Folder;
using Item = MeldaRix.Api.Client.Models.Item;

namespace MeldaRix.Libraries.StorageCenter.Connectors
{
    /// <summary>
    /// A user's favorites among connector items, kept in the cloud.
    /// </summary>
    public static class FavoritesUtil
    {
        /// <summary>
        /// Stores the favorite for the user. A connector item hangs in the cloud below the
        /// symbolic link of its root, so that link becomes the item's parent.
        /// </summary>
        public static async Task<Favorite> MarkItemAsFavorite(IInternalMeldaRixClient client, string userId, Favorite favorite, RemoteReference parentReference, string connectorType)
        {
            favorite.Item.Parent = new Folder { Id = parentReference.SymbolicLinkId, url = parentReference.SymbolicLinkParent };
            return await client.Users.CreateFavorite(client.Users.GetEntityUriFromId(userId), favorite).ExecuteAsync();
        }

        /// <summary>
        /// The user's favorite of the item at the cloud address apiUrl, or null. Ids of one path
        /// differ from call to call, so a favorite's StreamID is matched by the path it stands for.
        /// </summary>
        public static Favorite GetFavoriteForItem(string apiUrl, string email, Item item)
        {
            IInternalMeldaRixClient client = new InternalMeldaRixClient(apiUrl, MeldaRix.Api.Client.Configuration.Default())
            {
                CustomAuthentication = new MeldaRix.Api.Client.Security.ZoneAuthentication(V6Config.Get<StorageCenterOptions>().ZoneId, OnPremise.GetZoneSecret())
            };
            User user = client.Users.Get(null, email).ExecuteAsync().GetAwaiter().GetResult();
            ((MeldaRix.Api.Client.Security.ZoneAuthentication)client.CustomAuthentication).UserId = user.Id;
            var favorites = client.Users.GetFavorites(user.url).ExecuteAsync().GetAwaiter().GetResult();
            return favorites.Feed.FirstOrDefault(f => f.Item != null && (f.Item.Id == item.Id || ItemIdComparer.Instance.Equals(f.Item.StreamID, item.StreamID ?? item.Id)));
        }
    }
}
