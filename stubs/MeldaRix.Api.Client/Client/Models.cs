// Stand-in for the models of the maker's cloud API client (MeldaRix.Api.Client.Models):
// only the members that the project's code reads or sets.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldaRix.Api.Client.Models
{
    public class ODataObject
    {
        public string Id { get; set; }
        public Uri url { get; set; }

        /// <summary>Properties the typed members don't hold, as the service sent them.</summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalProperties { get; set; } = new Dictionary<string, JToken>();
    }

    public class ODataFeed<T> : ODataObject
    {
        public IEnumerable<T> Feed { get; set; }
    }

    public class Item : ODataObject
    {
        public string FileName { get; set; }
        public string Path { get; set; }
        public string StreamID { get; set; }
        public long? FileSizeBytes { get; set; }
        public DateTime? CreationDate { get; set; }
        public Item Parent { get; set; }
        public Zone Zone { get; set; }
        public User Creator { get; set; }
    }

    public class Folder : Item
    {
    }

    public class File : Item
    {
        public string FilePath { get; set; }
    }

    public class User : ODataObject
    {
        public string Email { get; set; }
        public List<string> Roles { get; set; }
    }

    public class Zone : ODataObject
    {
        public string Secret { get; set; }
    }

    public class Account : ODataObject
    {
        public string Subdomain { get; set; }
        public string CompanyName { get; set; }
        public bool? IsSuspended { get; set; }
        public bool? IsCancelled { get; set; }
        public AccountPreferences Preferences { get; set; }
    }

    public class AccountPreferences : ODataObject
    {
        public string PrimaryStorageBasePath { get; set; }
        public int? RecycleBinDays { get; set; }
        public bool? EnableSharingConnectorItems { get; set; }
    }

    public class Favorite : ODataObject
    {
        public Item Item { get; set; }
    }

    public enum DlpStatus
    {
        Pending,
        Allowed,
        Blocked,
        Failed
    }

    public class ZoneFileMetadata : ODataObject
    {
        public string FilePath { get; set; }
        public string ItemId { get; set; }
    }

    public class ZoneFileMetadataBatch : ODataObject
    {
        public IEnumerable<ZoneFileMetadata> ZoneFiles { get; set; }
    }

    public class EventClientInfo
    {
        public string ControlPlane { get; set; }
        public string Os { get; set; }
        public string ClientIp { get; set; }
    }

    public class ConnectorEvent
    {
        public string __type { get; set; }
        public string MetadataUrl { get; set; }
        public string OperationName { get; set; }
        public string ResourceType { get; set; }
        public string AccountId { get; set; }
        public string UserId { get; set; }
        public string ConnectorType { get; set; }
        public string ComponentName { get; set; }
        public string ProductName { get; set; }
        public string ServerName { get; set; }
        public EventClientInfo ClientInfo { get; set; }
        public string EventUserEmail { get; set; }
        public List<string> EventUserTypes { get; set; }
    }

    public class ConnectorFileEvent : ConnectorEvent
    {
        public string FileId { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public string FileExtension { get; set; }
        public string StreamId { get; set; }
        public long? FileSizeBytes { get; set; }
        public DateTime? CreationDate { get; set; }
        public string ParentId { get; set; }
        public string UrlPath { get; set; }
    }

    public class ConnectorFileUploadEvent : ConnectorFileEvent
    {
        public long FileSize { get; set; }
        public string Hash { get; set; }
    }

    public class ConnectorFileCopyEvent : ConnectorFileEvent
    {
        public string ZoneId { get; set; }
    }

    public class ConnectorFileUpdateEvent : ConnectorFileEvent
    {
        public string Description { get; set; }
        public string OldStreamId { get; set; }
    }

    public class ConnectorFileDeleteEvent : ConnectorFileEvent { }

    public class ConnectorFileDirectShareEvent : ConnectorFileEvent { }

    public class ConnectorFileDownloadEvent : ConnectorFileEvent
    {
        public long? BytesDownloaded { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class ConnectorFileLockCreateEvent : ConnectorFileEvent
    {
        public string LockOwnerId { get; set; }
    }

    public class ConnectorFileLockDeleteEvent : ConnectorFileEvent { }

    public class ConnectorFileLockDiscardEvent : ConnectorFileEvent { }
}
