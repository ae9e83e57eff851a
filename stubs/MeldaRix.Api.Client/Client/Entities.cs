// Stand-in for the entity calls of the maker's cloud API client (MeldaRix.Api.Client.Entities):
// each answer is computed from the stand-in service's data (CloudData.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using Newtonsoft.Json.Linq;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Api.Client.Entities
{
    public class AccountsEntity
    {
        private readonly IMeldaRixClient _client;

        internal AccountsEntity(IMeldaRixClient client)
        {
            _client = client;
        }

        /// <summary>The account of the client's host.</summary>
        public Query<Account> Get()
        {
            return new Query<Account>(_client, false, (query, data, caller) => Answer(caller.Account, caller, query));
        }

        /// <summary>An account the caller may see: its own, or one its zone serves (the flag changes nothing here).</summary>
        public Query<Account> Get(string id, bool singleRequest)
        {
            return new Query<Account>(_client, false, (query, data, caller) =>
            {
                var visible = caller.Account.Id == id
                    || (caller.Zone != null && (caller.Zone.AccountId == id || caller.Zone.Tenants.Contains(id)));
                var account = visible ? data.Accounts.FirstOrDefault(a => a.Id == id) : null;
                if (account == null)
                {
                    throw new ODataException(HttpStatusCode.NotFound, "Account " + id + " not found");
                }
                return Answer(account, caller, query);
            });
        }

        public Query<AccountPreferences> GetPreferences()
        {
            return new Query<AccountPreferences>(_client, false,
                (query, data, caller) => CloudData.Copy(caller.Account.Preferences ?? new AccountPreferences()));
        }

        internal static Account Answer(Account stored, Caller caller, Query<Account> query)
        {
            var account = CloudData.Copy(stored);
            account.url = new Uri("https://" + account.Subdomain + "." + caller.ControlPlane + "/sf/v3/Accounts(" + account.Id + ")");
            account.Preferences = account.Preferences ?? new AccountPreferences();
            if (query == null || !query.Expands.Contains("Preferences"))
            {
                account.Preferences = null;
            }
            return account;
        }
    }

    public class ZonesEntity
    {
        private readonly IMeldaRixClient _client;

        internal ZonesEntity(IMeldaRixClient client)
        {
            _client = client;
        }

        public Uri GetEntityUriFromId(string id)
        {
            return CloudData.EntityUri(_client, "Zones", id);
        }

        /// <summary>A zone of the caller's account; the secret only when asked for.</summary>
        public Query<Zone> Get(Uri url, bool includeSecret)
        {
            return new Query<Zone>(_client, false, (query, data, caller) =>
            {
                var id = CloudData.IdFromUri(url);
                var zone = data.Zones.FirstOrDefault(z => z.Id == id && z.AccountId == caller.Account.Id);
                if (zone == null)
                {
                    throw new ODataException(HttpStatusCode.NotFound, "Zone " + id + " not found");
                }
                return new Zone { Id = zone.Id, url = GetEntityUriFromId(zone.Id), Secret = includeSecret ? zone.Secret : null };
            });
        }

        public Query<ODataFeed<Account>> GetTenants(Uri url)
        {
            return new Query<ODataFeed<Account>>(_client, false, (query, data, caller) =>
            {
                var zone = OwnZone(url, caller);
                var tenants = data.Accounts.Where(a => zone.Tenants.Contains(a.Id))
                    .Select(a => AccountsEntity.Answer(a, caller, null)).ToList();
                return new ODataFeed<Account> { Feed = tenants };
            });
        }

        /// <summary>
        /// The zone's files of the caller's account created in [start, end], ordered by item id and
        /// starting after startAfterItemId; paths and ids are encrypted with the zone secret (AES
        /// when the request accepts it and the zone is secure, else RC4).
        /// </summary>
        public Query<ZoneFileMetadataBatch> GetFileMetadataByZoneId(Uri url, DateTime start, DateTime end, int batchSize, string startAfterItemId)
        {
            return new Query<ZoneFileMetadataBatch>(_client, false, (query, data, caller) =>
            {
                var zone = OwnZone(url, caller);
                string accepted;
                var aes = zone.IsSecure && query.Headers.TryGetValue("X-SFAPI-Accept-Enc", out accepted)
                    && accepted.Split(',').Any(e => e.Trim().Equals("aes", StringComparison.OrdinalIgnoreCase));
                var files = data.Items
                    .Where(i => i.Type == "File" && i.ZoneId == zone.Id && (i.AccountId ?? zone.AccountId) == caller.Account.Id)
                    .Where(i => i.CreationDate == null || (i.CreationDate >= start.ToUniversalTime() && i.CreationDate <= end.ToUniversalTime()))
                    .Where(i => string.CompareOrdinal(i.Id, startAfterItemId ?? "") > 0)
                    .OrderBy(i => i.Id, StringComparer.Ordinal)
                    .Take(batchSize)
                    .Select(i => new ZoneFileMetadata
                    {
                        FilePath = CloudData.EncryptForZone(i.FilePath, zone.Secret, aes),
                        ItemId = CloudData.EncryptForZone(i.Id, zone.Secret, aes)
                    })
                    .ToList();
                var batch = new ZoneFileMetadataBatch { ZoneFiles = files };
                batch.AdditionalProperties["Properties"] = new JObject { ["IsSecure"] = aes };
                return batch;
            });
        }

        private static CloudZone OwnZone(Uri url, Caller caller)
        {
            var id = CloudData.IdFromUri(url);
            if (caller.Zone == null || caller.Zone.Id != id)
            {
                throw new ODataException(HttpStatusCode.Forbidden, "Only zone " + id + " itself may read this");
            }
            return caller.Zone;
        }
    }

    public class ItemsEntity
    {
        private readonly IMeldaRixClient _client;

        internal ItemsEntity(IMeldaRixClient client)
        {
            _client = client;
        }

        /// <summary>
        /// The zone's files of the caller's account in the given DLP state created before the date,
        /// newest first, as many as Top asks for; Expand("Creator") adds the creator.
        /// </summary>
        public Query<ODataFeed<Item>> ByDlpStatus(DlpStatus status, string zoneId, DateTime createdBefore)
        {
            return new Query<ODataFeed<Item>>(_client, false, (query, data, caller) =>
            {
                if (caller.Zone == null || caller.Zone.Id != zoneId)
                {
                    throw new ODataException(HttpStatusCode.Forbidden, "Only zone " + zoneId + " itself may read this");
                }
                var before = createdBefore.ToUniversalTime();
                var files = data.Items
                    .Where(i => i.Type == "File" && i.ZoneId == zoneId && i.CreationDate < before
                        && (i.AccountId ?? caller.Zone.AccountId) == caller.Account.Id
                        && string.Equals(i.DlpStatus, status.ToString(), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(i => i.CreationDate)
                    .Take(query.TopCount ?? int.MaxValue)
                    .Select(i => (Item)ToFile(i, data, query.Expands.Contains("Creator")))
                    .ToList();
                return new ODataFeed<Item> { Feed = files };
            });
        }

        private File ToFile(CloudItem stored, CloudData data, bool withCreator)
        {
            var file = new File
            {
                Id = stored.Id,
                url = CloudData.EntityUri(_client, "Items", stored.Id),
                FileName = stored.Name,
                FilePath = stored.FilePath,
                FileSizeBytes = stored.FileSizeBytes,
                CreationDate = stored.CreationDate,
                Path = PathOf(stored, data)
            };
            var creator = withCreator ? data.Users.FirstOrDefault(u => u.Id == stored.CreatorId) : null;
            if (withCreator)
            {
                file.Creator = new User { Id = creator?.Id ?? stored.CreatorId, Email = creator?.Email };
            }
            return file;
        }

        /// <summary>The names of the parents and the item joined with "/".</summary>
        private static string PathOf(CloudItem item, CloudData data)
        {
            var names = new List<string>();
            for (var current = item; current != null && names.Count < 100; current = data.Items.FirstOrDefault(i => i.Id == current.ParentId))
            {
                names.Insert(0, current.Name);
            }
            return "/" + string.Join("/", names);
        }
    }

    public class UsersEntity
    {
        private readonly IMeldaRixClient _client;

        internal UsersEntity(IMeldaRixClient client)
        {
            _client = client;
        }

        public Uri GetEntityUriFromId(string id)
        {
            return CloudData.EntityUri(_client, "Users", id);
        }

        /// <summary>A user of the caller's account, by url or else by email.</summary>
        public Query<User> Get(Uri url, string email)
        {
            return new Query<User>(_client, false, (query, data, caller) =>
            {
                var id = url == null ? null : CloudData.IdFromUri(url);
                var user = data.Users.FirstOrDefault(u => u.AccountId == caller.Account.Id
                    && (id != null ? u.Id == id : string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)));
                if (user == null)
                {
                    throw new ODataException(HttpStatusCode.NotFound, "User " + (id ?? email) + " not found");
                }
                return new User { Id = user.Id, url = GetEntityUriFromId(user.Id), Email = user.Email, Roles = user.Roles };
            });
        }

        /// <summary>Stores a favorite of the user at url; a favorite of the same item (by Id, else Path, else StreamID) is replaced.</summary>
        public Query<Favorite> CreateFavorite(Uri url, Favorite favorite)
        {
            return new Query<Favorite>(_client, true, (query, data, caller) =>
            {
                var userId = OwnUser(url, caller);
                var stored = CloudData.Copy(favorite);
                stored.Id = stored.Id ?? Guid.NewGuid().ToString();
                var storedFavorite = CloudData.ToStored(stored);
                data.Favorites.RemoveAll(f => (string)f["UserId"] == userId && ItemKey(f["Favorite"]) == ItemKey(storedFavorite));
                data.Favorites.Add(new JObject { ["UserId"] = userId, ["Favorite"] = storedFavorite });
                return stored;
            });
        }

        public Query<ODataFeed<Favorite>> GetFavorites(Uri url)
        {
            return new Query<ODataFeed<Favorite>>(_client, false, (query, data, caller) =>
            {
                var userId = OwnUser(url, caller);
                var favorites = data.Favorites.Where(f => (string)f["UserId"] == userId)
                    .Select(f => f["Favorite"].ToObject<Favorite>()).ToList();
                return new ODataFeed<Favorite> { Feed = favorites };
            });
        }

        private static string ItemKey(JToken favorite)
        {
            var item = favorite?["Item"];
            return (string)(item?["Id"] ?? item?["Path"] ?? item?["StreamID"]);
        }

        private static string OwnUser(Uri url, Caller caller)
        {
            var id = CloudData.IdFromUri(url);
            if (caller.User == null || caller.User.Id != id)
            {
                throw new ODataException(HttpStatusCode.Forbidden, "Only user " + id + " may use these favorites");
            }
            return id;
        }
    }

    public class EventPipelineEntity
    {
        private readonly IMeldaRixClient _client;

        internal EventPipelineEntity(IMeldaRixClient client)
        {
            _client = client;
        }

        /// <summary>Stores the event, when a zone sends it.</summary>
        public Query<ConnectorEvent> PublishEvent(ConnectorEvent connectorEvent)
        {
            return new Query<ConnectorEvent>(_client, true, (query, data, caller) =>
            {
                if (caller.Zone == null)
                {
                    throw new ODataException(HttpStatusCode.Forbidden, "Only a zone may publish connector events");
                }
                data.Events.Add(CloudData.ToStored(connectorEvent));
                return connectorEvent;
            });
        }
    }
}
