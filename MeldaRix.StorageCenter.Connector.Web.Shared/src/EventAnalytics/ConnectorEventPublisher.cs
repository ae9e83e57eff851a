/*
 * Builds file-activity analytics events (upload, copy, delete, update, direct share, download and
 * three lock operations) and sends them through the API client's event pipeline on a background
 * loop, away from the caller's path. Each public Publish method gets the caller's user id from the
 * client's zone authentication, caches that user's account id in a process-wide dictionary, fills
 * an event object from the item, and wraps it with the client into a details record. The record
 * goes onto a static concurrent queue, and an auto-reset event wakes the loop started by the
 * private constructor of the single shared instance. The loop dequeues records one at a time and
 * publishes them, logging any publish failure instead of rethrowing it.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Client.Models;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using MeldaRix.StorageCenter.Web.Shared;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics
{
    /// <summary>
    /// Single-instance publisher: the constructor is private and callers reach the one object
    /// through GetEventPublisherInstance, so only one background consumer drains the shared queue.
    /// </summary>
    public class ConnectorEventPublisher
    {
        /// <summary>
        /// Auto-reset signal between producers and the consumer loop: each Set releases one waiting
        /// WaitOne and then resets, so several Sets made before the loop waits collapse into a
        /// single wake-up.
        /// </summary>
        EventWaitHandle handle = new AutoResetEvent(false);
        /// <summary>
        /// Static queue of pending records, filled by the Publish methods on caller threads and
        /// drained only by DequeueEventAsync, which gives first-in, first-out publishing order.
        /// </summary>
        private static ConcurrentQueue<ConnectorEventDetails> connectorEventDetailsQueue = new ConcurrentQueue<ConnectorEventDetails>();
        /// <summary>
        /// Cache from user id to account id, shared by every Publish call in the process. Entries
        /// are only added here, so each user's account is fetched from the API at most once in the
        /// normal case.
        /// </summary>
        private static ConcurrentDictionary<string, string> userAccountDictionary = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Created eagerly when the class is first used. It is declared after the queue and the
        /// dictionary, so static initialization has already set both fields by the time this
        /// constructor starts the consumer loop that reads them.
        /// </summary>
        private static readonly ConnectorEventPublisher eventProcessor = new ConnectorEventPublisher();
        /// <summary>
        /// The logger is constructed directly rather than supplied by the caller, so the background
        /// loop can log without any request context.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<ConnectorEventPublisher> _logger = new MeldaRix.Libraries.Logging.SzcLogger<ConnectorEventPublisher>();
        private IMeldaRixClientUtility _meldaRixClientUtility;
        /// <summary>
        /// Lazily creates the default utility on first read. The setter lets a caller substitute
        /// another implementation, which the Publish methods then use to compute EventUserTypes.
        /// </summary>
        public IMeldaRixClientUtility MeldaRixClientUtility { get
            {
                if (_meldaRixClientUtility == null)
                {
                    _meldaRixClientUtility = new MeldaRixClientUtility();
                }
                return _meldaRixClientUtility;
            }
            set => _meldaRixClientUtility = value;
        }

        /// <summary>
        /// Returns the shared instance. Every caller gets the same object and so feeds the same
        /// queue and consumer loop.
        /// </summary>
        public static ConnectorEventPublisher GetEventPublisherInstance()
        {
            return eventProcessor;
        }

        /// <summary>
        /// Runs once, when the static field is initialized.
        /// </summary>
        private ConnectorEventPublisher()
        {
            // Starts the consumer loop on the thread pool and discards the task, so construction
            // returns at once while the loop runs for the life of the process.
            _ = Task.Run(() => DequeueEventAsync());
        }

        /// <summary>
        /// Builds the metadata address by appending a suffix to the item's url and adding a
        /// separating slash only when one is missing. For example, a url ending in "Items(x)" gives
        /// "Items(x)/" plus the suffix, while "Items(x)/" gets the suffix directly. When the item
        /// has no url the result is an empty string and the suffix is not used.
        /// </summary>
        private string GetMetadataUrl(Item item, string addToUrl)
        {
            if (item.url == null)
            {
                return "";
            }
            string metadataUrl = item.url.ToString();
            if (!metadataUrl.EndsWith("/"))
            {
                metadataUrl += "/";
            }
            metadataUrl += addToUrl;
            return metadataUrl;
        }

        /// <summary>
        /// Enqueues before signalling. If the order were reversed, the woken loop could find the
        /// queue still empty, retry TryDequeue without success and wait again with the record left
        /// behind until the next Set.
        /// </summary>
        private void EnqueueEvent(ConnectorEventDetails connectorEventDetails)
        {
            connectorEventDetailsQueue.Enqueue(connectorEventDetails);
            handle.Set();
        }

        /// <summary>
        /// The consumer loop. It never exits, and it awaits each publish before taking the next
        /// record, so events go out one at a time in queue order.
        /// </summary>
        public async Task DequeueEventAsync()
        {
            while (true)
            {
                // The loop blocks only when nothing is queued. Because it checks Count before
                // every wait, it drains any backlog even when several enqueues produced only one
                // signal.
                if (connectorEventDetailsQueue.Count == 0)
                {
                    handle.WaitOne();
                }
                ConnectorEventDetails connectorEventDetails;
                // On a failed dequeue the loop simply goes round again and checks Count once more.
                if (connectorEventDetailsQueue.TryDequeue(out connectorEventDetails))
                {
                    // PublishEvent catches and logs its own exceptions, so a failed publish does
                    // not end this loop.
                    await PublishEvent(connectorEventDetails);
                }
            }
        }

        /// <summary>
        /// Returns the user id, not the account id. As a side effect it makes sure the user's
        /// account id is in userAccountDictionary, and every Publish method then reads it from
        /// there. A null client returns null, which callers log as an error and then stop.
        /// </summary>
        private async Task<string> GetUserForEventPublishingAsync(IInternalMeldaRixClient client)
        {
            if (client == null)
            {
                return null;
            }
            // The user id comes from the client's custom authentication, which is expected to be a
            // ZoneAuthentication.
            var zoneAuthentication = client.CustomAuthentication as ZoneAuthentication;
            var userId = zoneAuthentication.UserId;
            string accountId;

            // Only a cache miss costs an API call. Any exception from the account request is not
            // caught here and reaches the Publish method's caller.
            if (!userAccountDictionary.TryGetValue(userId, out accountId))
            {
                //Getting account ID for the current user account
                var accountsEntity = await client.Accounts.Get().ExecuteAsync();
                accountId = accountsEntity.Id;
                // GetOrAdd keeps whichever value was stored first if two callers fetched the same
                // user's account at the same time, so the cache holds one account id per user.
                userAccountDictionary.GetOrAdd(userId, accountId);
            }

            return userId;
        }

        /// <summary>
        /// Queues an upload event. fileSize and hash come from the caller and are sent alongside
        /// the item's own FileSizeBytes. The optional user adds an email and user types, and the
        /// client IP is captured at call time.
        /// </summary>
        public async Task PublishConnectorFileUploadEvent(Item item, string connectorType, long fileSize, string hash,
            IInternalMeldaRixClient client, User sfUser = null)
        {
            // Fills the account cache as well as returning the id, and this is what makes the
            // TryGetValue below find an entry.
            var userID = await GetUserForEventPublishingAsync(client);
            if (string.IsNullOrEmpty(userID))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }
            string accountId;

            // The else branch logs a warning and queues nothing, so the caller cannot tell from
            // the returned task whether an event was produced.
            if (userAccountDictionary.TryGetValue(userID, out accountId))
            {
                // Path.GetExtension keeps the leading dot, so a name like "report.pdf" gives
                // ".pdf". A name with no dot gives an empty string, and a null name gives null.
                string fileName = item.FileName;
                // EventUserEmail and EventUserTypes stay null when no user is passed. The utility
                // is only asked for user types when a user is present.
                var uploadEvent = new ConnectorFileUploadEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileUploadEvent",
                    MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileUploadEvent"),
                    OperationName = "Upload",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userID,
                    ConnectorType = connectorType,
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = fileName,
                    FileExtension = Path.GetExtension(fileName),
                    StreamId = item.StreamID,
                    FileSize = fileSize,
                    Hash = hash,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,
                    EventUserEmail = sfUser?.Email,
                    EventUserTypes = sfUser != null ? MeldaRixClientUtility.GetConnectorEventUserTypes(sfUser) : null,
                };
                // ParentId and UrlPath are set only when the item has them and otherwise stay
                // unset.
                if (item.Parent != null)
                {
                    uploadEvent.ParentId = item.Parent.Id;
                }
                if (item.url != null)
                {
                    uploadEvent.UrlPath = item.url.ToString();
                }

                // The client IP is read now, while the caller is active. The background loop only
                // copies this stored value into ClientInfo and never calls SharedUtils itself.
                var connectorEventDetails = new ConnectorEventDetails
                {
                    ConnectorEvent = uploadEvent,
                    ZoneAuthClient = client,
                    ClientIPAddress = SharedUtils.GetClientIpAddress()
                };
                // Returns once the record is queued. Publishing happens later on the consumer
                // loop.
                this.EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no upload event logged");
            }
        }

        /// <summary>
        /// Queues a copy event. Unlike upload, it carries no user email, user types or client IP,
        /// but it does record the item's zone id.
        /// </summary>
        public async Task PublishConnectorFileCopyEvent(Item item, string connectorType, IInternalMeldaRixClient client)
        {
            var userID = await GetUserForEventPublishingAsync(client);
            if (string.IsNullOrEmpty(userID))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }
            string accountId;

            // The lookup succeeds once GetUserForEventPublishingAsync has cached the account.
            // Otherwise only a warning is logged.
            if (userAccountDictionary.TryGetValue(userID, out accountId))
            {
                string fileName = item.FileName;
                var copyEvent = new ConnectorFileCopyEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileCopyEvent",
                    MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileCopyEvent"),
                    OperationName = "Copy",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userID,
                    ConnectorType = connectorType,
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = fileName,
                    FileExtension = Path.GetExtension(fileName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,
                };
                if (item.Parent != null)
                {
                    copyEvent.ParentId = item.Parent.Id;
                }
                if (item.url != null)
                {
                    copyEvent.UrlPath = item.url.ToString();
                }
                // ZoneId is set only when the item carries a zone, so the event may go out without
                // one.
                if (item.Zone != null)
                {
                    copyEvent.ZoneId = item.Zone.Id;
                }
                // No ClientIPAddress is set here, so the published ClientInfo will have a null
                // ClientIp.
                var connectorEventDetails = new ConnectorEventDetails
                {
                    ConnectorEvent = copyEvent,
                    ZoneAuthClient = client,
                };
                this.EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no generic event logged");
            }
        }

        /// <summary>
        /// Queues a delete event with the same fields as upload apart from fileSize and hash. The
        /// optional user and the client IP are handled in the same way.
        /// </summary>
        public async Task PublishConnectorDeleteEvent(Item item, string connectorType, IInternalMeldaRixClient client, User sfUser = null)
        {
            var userID = await GetUserForEventPublishingAsync(client);
            if (string.IsNullOrEmpty(userID))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }
            string accountId;

            // The event is built only when the account id is cached. Otherwise a warning is logged
            // and nothing is queued.
            if (userAccountDictionary.TryGetValue(userID, out accountId))
            {
                string fileName = item.FileName;
                var deleteEvent = new ConnectorFileDeleteEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileDeleteEvent",
                    MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileDeleteEvent"),
                    OperationName = "Delete",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userID,
                    ConnectorType = connectorType,
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = fileName,
                    FileExtension = Path.GetExtension(fileName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,
                    EventUserEmail = sfUser?.Email,
                    EventUserTypes = sfUser != null ? MeldaRixClientUtility.GetConnectorEventUserTypes(sfUser) : null,
                };
                if (item.Parent != null)
                {
                    deleteEvent.ParentId = item.Parent.Id;
                }
                if (item.url != null)
                {
                    deleteEvent.UrlPath = item.url.ToString();
                }

                // The client IP is captured at call time, as for upload.
                var connectorEventDetails = new ConnectorEventDetails
                {
                    ConnectorEvent = deleteEvent,
                    ZoneAuthClient = client,
                    ClientIPAddress = SharedUtils.GetClientIpAddress()
                };
                this.EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no delete event logged");
            }
        }

        /// <summary>
        /// Queues an update event. It records the new stream id from the item and the caller's
        /// oldStreamId, so both versions are identified, and it uses the file name as the
        /// description.
        /// </summary>
        public async Task PublishConnectorUpdateEvent(Item item, string connectorType, IInternalMeldaRixClient client, string oldStreamId, User sfUser = null)
        {
            var userID = await GetUserForEventPublishingAsync(client);
            if (string.IsNullOrEmpty(userID))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }
            string accountId;

            // The event is built only when the account id is cached. Otherwise a warning is logged
            // and nothing is queued.
            if (userAccountDictionary.TryGetValue(userID, out accountId))
            {
                string fileName = item.FileName;
                var updateEvent = new ConnectorFileUpdateEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileUpdateEvent",
                    MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileUpdateEvent"),
                    OperationName = "Update",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userID,
                    ConnectorType = connectorType,
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = fileName,
                    FileExtension = Path.GetExtension(fileName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,
                    Description = fileName,
                    OldStreamId = oldStreamId,
                    EventUserEmail = sfUser?.Email,
                    EventUserTypes = sfUser != null ? MeldaRixClientUtility.GetConnectorEventUserTypes(sfUser) : null,
                };
                if (item.Parent != null)
                {
                    updateEvent.ParentId = item.Parent.Id;
                }
                if (item.url != null)
                {
                    updateEvent.UrlPath = item.url.ToString();
                }

                // The client IP is captured at call time, as for upload and delete.
                var connectorEventDetails = new ConnectorEventDetails
                {
                    ConnectorEvent = updateEvent,
                    ZoneAuthClient = client,
                    ClientIPAddress = SharedUtils.GetClientIpAddress()
                };
                this.EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no delete event logged");
            }
        }

        /// <summary>
        /// Queues a direct-share event built from the item alone, with no user details and no
        /// client IP.
        /// </summary>
        public async Task PublishConnectorDirectShareEvent(Item item, string connectorType, IInternalMeldaRixClient client)
        {
            var userID = await GetUserForEventPublishingAsync(client);
            if (string.IsNullOrEmpty(userID))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }
            string accountId;

            // The event is built only when the account id is cached. Otherwise a warning is logged
            // and nothing is queued.
            if (userAccountDictionary.TryGetValue(userID, out accountId))
            {
                string fileName = item.FileName;
                var directShareEvent = new ConnectorFileDirectShareEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileDirectShareEvent",
                    MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileDirectShareEvent"),
                    OperationName = "DirectShare",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userID,
                    ConnectorType = connectorType,
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = fileName,
                    FileExtension = Path.GetExtension(fileName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,
                };
                if (item.Parent != null)
                {
                    directShareEvent.ParentId = item.Parent.Id;
                }
                if (item.url != null)
                {
                    directShareEvent.UrlPath = item.url.ToString();
                }

                // ClientIPAddress is left unset, as for copy.
                var connectorEventDetails = new ConnectorEventDetails
                {
                    ConnectorEvent = directShareEvent,
                    ZoneAuthClient = client,
                };
                this.EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no delete event logged");
            }
        }

        /// <summary>
        /// Queues a download event with the caller's start and end times. BytesDownloaded is taken
        /// from the item's full FileSizeBytes rather than from a transfer count.
        /// </summary>
        public async Task PublishConnectorFileDownloadEvent(Item item, DateTime startTime, DateTime endTime, string connectorType, IInternalMeldaRixClient client, User sfUser = null)
        {
            var userID = await GetUserForEventPublishingAsync(client);
            if (string.IsNullOrEmpty(userID))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }
            string accountId;

            // The event is built only when the account id is cached. Otherwise a warning is logged
            // and nothing is queued.
            if (userAccountDictionary.TryGetValue(userID, out accountId))
            {
                string fileName = item.FileName;
                var downloadEvent = new ConnectorFileDownloadEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileDownloadEvent",
                    MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileDownloadEvent"),
                    OperationName = "Download",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userID,
                    ConnectorType = connectorType,
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = fileName,
                    FileExtension = Path.GetExtension(fileName),
                    StreamId = item.StreamID,
                    BytesDownloaded = item.FileSizeBytes,
                    StartTime = startTime,
                    EndTime = endTime,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,
                    EventUserEmail = sfUser?.Email,
                    EventUserTypes = sfUser != null ? MeldaRixClientUtility.GetConnectorEventUserTypes(sfUser) : null,
                };
                if (item.Parent != null)
                {
                    downloadEvent.ParentId = item.Parent.Id;
                }
                if (item.url != null)
                {
                    downloadEvent.UrlPath = item.url.ToString();
                }

                // The client IP is captured at call time, together with the client that will
                // publish the event.
                var connectorEventDetails = new ConnectorEventDetails
                {
                    ConnectorEvent = downloadEvent,
                    ZoneAuthClient = client,
                    ClientIPAddress = SharedUtils.GetClientIpAddress()
                };
                this.EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no download event logged");
            }
        }

        /// <summary>
        /// Queues a lock-create event whose LockOwnerId is the caller's lockedBy value. It carries
        /// no user details and no client IP.
        /// </summary>
        public async Task PublishConnectorLockCreateEvent(Item item, string connectorType, IInternalMeldaRixClient client, string lockedBy)
        {
            var userID = await GetUserForEventPublishingAsync(client);
            if (string.IsNullOrEmpty(userID))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }
            string accountId;

            // The event is built only when the account id is cached. Otherwise a warning is logged
            // and nothing is queued.
            if (userAccountDictionary.TryGetValue(userID, out accountId))
            {
                string fileName = item.FileName;
                var lockCreateEvent = new ConnectorFileLockCreateEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileLockCreateEvent",
                    MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileLockCreateEvent"),
                    OperationName = "LockCreate",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userID,
                    ConnectorType = connectorType,
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = fileName,
                    FileExtension = Path.GetExtension(fileName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,
                    LockOwnerId = lockedBy
                };
                if (item.Parent != null)
                {
                    lockCreateEvent.ParentId = item.Parent.Id;
                }
                if (item.url != null)
                {
                    lockCreateEvent.UrlPath = item.url.ToString();
                }

                var connectorEventDetails = new ConnectorEventDetails
                {
                    ConnectorEvent = lockCreateEvent,
                    ZoneAuthClient = client,
                };
                this.EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no delete event logged");
            }
        }

        /// <summary>
        /// Queues a lock-delete event with only the common item fields. The lockedBy argument is
        /// not copied into the event.
        /// </summary>
        public async Task PublishConnectorLockDeleteEvent(Item item, string connectorType, IInternalMeldaRixClient client, string lockedBy)
        {
            var userID = await GetUserForEventPublishingAsync(client);
            if (string.IsNullOrEmpty(userID))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }
            string accountId;

            // The event is built only when the account id is cached. Otherwise a warning is logged
            // and nothing is queued.
            if (userAccountDictionary.TryGetValue(userID, out accountId))
            {
                string fileName = item.FileName;
                var lockDeleteEvent = new ConnectorFileLockDeleteEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileLockDeleteEvent",
                    MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileLockDeleteEvent"),
                    OperationName = "LockDelete",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userID,
                    ConnectorType = connectorType,
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = fileName,
                    FileExtension = Path.GetExtension(fileName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate,
                };
                if (item.Parent != null)
                {
                    lockDeleteEvent.ParentId = item.Parent.Id;
                }
                if (item.url != null)
                {
                    lockDeleteEvent.UrlPath = item.url.ToString();
                }

                var connectorEventDetails = new ConnectorEventDetails
                {
                    ConnectorEvent = lockDeleteEvent,
                    ZoneAuthClient = client,
                };
                this.EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no delete event logged");
            }
        }

        /// <summary>
        /// Queues a lock-discard event with the same common item fields as lock delete and no lock
        /// owner.
        /// </summary>
        public async Task PublishConnectorLockDiscardEvent(Item item, string connectorType, IInternalMeldaRixClient client, string lockedBy)
        {
            var userID = await GetUserForEventPublishingAsync(client);
            if (string.IsNullOrEmpty(userID))
            {
                _logger.LogError("Invalid or Null User Id. Unable to create an event");
                return;
            }
            string accountId;

            // The event is built only when the account id is cached. Otherwise a warning is logged
            // and nothing is queued.
            if (userAccountDictionary.TryGetValue(userID, out accountId))
            {
                string fileName = item.FileName;
                var lockDiscardEvent = new ConnectorFileLockDiscardEvent
                {
                    __type = "MeldaRix.Api.Models.ConnectorFileLockDiscardEvent",
                    MetadataUrl = this.GetMetadataUrl(item, "$metadata#MeldaRix.Api.Models.ConnectorFileLockDiscardEvent"),
                    OperationName = "LockDiscard",
                    ResourceType = "File",
                    AccountId = accountId,
                    UserId = userID,
                    ConnectorType = connectorType,
                    FileId = item.Id,
                    FilePath = item.Path,
                    FileName = fileName,
                    FileExtension = Path.GetExtension(fileName),
                    StreamId = item.StreamID,
                    FileSizeBytes = item.FileSizeBytes,
                    CreationDate = item.CreationDate
                };
                if (item.Parent != null)
                {
                    lockDiscardEvent.ParentId = item.Parent.Id;
                }
                if (item.url != null)
                {
                    lockDiscardEvent.UrlPath = item.url.ToString();
                }

                var connectorEventDetails = new ConnectorEventDetails
                {
                    ConnectorEvent = lockDiscardEvent,
                    ZoneAuthClient = client,
                };
                this.EnqueueEvent(connectorEventDetails);
            }
            else
            {
                _logger.LogWarning("Unable to get account id, no delete event logged");
            }
        }

        /// <summary>
        /// Runs on the consumer loop. It stamps fields shared by all event kinds onto the event and
        /// then sends it through the client stored with the record, so each event is published
        /// under the credentials of the caller who queued it.
        /// </summary>
        private async Task PublishEvent(ConnectorEventDetails connectorEventDetails)
        {
            ConnectorEvent connectorEvent = connectorEventDetails.ConnectorEvent;
            IInternalMeldaRixClient client = connectorEventDetails.ZoneAuthClient;
            try
            {
                // Component, product and server names are fixed here rather than in each Publish
                // method, so every event kind carries the same values.
                connectorEvent.ComponentName = "Connector";
                connectorEvent.ProductName = "MeldaRix";
                connectorEvent.ServerName = "Obrotro-SZC";
                // ControlPlane is the client's host with everything up to and including the first
                // dot removed, so a host of "api.region.example" gives "region.example". A host
                // with no dot gives IndexOf of -1, which plus one is zero, so the whole host is
                // kept.
                connectorEvent.ClientInfo = new EventClientInfo
                {
                    ControlPlane = client.BaseUri.Host.Substring(client.BaseUri.Host.IndexOf(".") + 1),
                    Os = Environment.OSVersion.ToString(),
                    ClientIp = connectorEventDetails.ClientIPAddress
                };
                // The publish request is awaited to completion before the loop takes the next
                // record.
                await client.EventPipeline.PublishEvent(connectorEvent).ExecuteAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Logging here instead of rethrowing keeps the consumer loop alive. The failed
                // event is dropped and not re-queued.
                _logger.LogError(ex, "Event connector 'Publish Event' error");
            }
        }
    }
}
