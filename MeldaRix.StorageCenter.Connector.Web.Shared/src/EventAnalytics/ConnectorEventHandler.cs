/*
 * Forwards connector file events (upload, copy, update, direct share, delete, download, and lock
 * create, delete and discard) to one static event publisher shared by every handler instance,
 * reordering arguments to match the publisher's signatures. Copy, update, direct share and delete
 * calls return without publishing when the item is a Folder. Upload, download and lock calls
 * publish for any item.
 */
using System;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics
{
    public class ConnectorEventHandler : IConnectorEventHandler
    {
        /// <summary>
        /// Obtained once, when the type is first used, so every instance publishes through the same
        /// publisher.
        /// </summary>
        private static ConnectorEventPublisher connectorEventPublisher = ConnectorEventPublisher.GetEventPublisherInstance();

        /// <summary>
        /// The optional sfUser is passed through as given, null included.
        /// </summary>
        public async Task PublishConnectorUploadEvent(IInternalMeldaRixClient client, Item item, long fileSize, string hash, string connectorType, User sfUser = null)
        {
            await connectorEventPublisher.PublishConnectorFileUploadEvent(item, connectorType, fileSize, hash, client, sfUser);
        }

        public async Task PublishConnectorCopyEvent(IInternalMeldaRixClient client, Item item, string connectorType)
        {
            // Folder items produce no copy event; the returned task completes without calling the
            // publisher.
            if (item is Folder)
            {
                return;
            }
        
            await connectorEventPublisher.PublishConnectorFileCopyEvent(item, connectorType, client);
        }

        /// <summary>
        /// oldStreamId is forwarded to the publisher together with the updated item, for non-folder
        /// items only.
        /// </summary>
        public async Task PublishConnectorUpdateEvent(IInternalMeldaRixClient client, Item item, string connectorType, string oldStreamId, User sfUser = null)
        {
            if (item is Folder)
            {
                return;
            }

            await connectorEventPublisher.PublishConnectorUpdateEvent(item, connectorType, client, oldStreamId, sfUser);
        }

        public async Task PublishConnectorDirectShareEvent(IInternalMeldaRixClient client, Item item, string connectorType)
        {
            if (item is Folder)
            {
                return;
            }
            await connectorEventPublisher.PublishConnectorDirectShareEvent(item, connectorType, client);
        }

        public async Task PublishConnectorDeleteEvent(IInternalMeldaRixClient client, Item item, string connectorType, User sfUser = null)
        {
            if (item is Folder) 
            {
                return;
            }
            await connectorEventPublisher.PublishConnectorDeleteEvent(item, connectorType, client, sfUser);
        }

        /// <summary>
        /// Start and end times are forwarded unchanged; no ordering between them is checked here.
        /// </summary>
        public async Task PublishConnectorDownloadEvent(IInternalMeldaRixClient client, Item item, DateTime startTime, DateTime endTime, string connectorType, User sfUser = null)
        {
            await connectorEventPublisher.PublishConnectorFileDownloadEvent(item, startTime, endTime, connectorType, client, sfUser);
        }

        /// <summary>
        /// The three lock methods differ only in which publisher call they make. lockedBy is passed
        /// through unchanged.
        /// </summary>
        public async Task PublishConnectorFileLockCreateEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy)
        {
            await connectorEventPublisher.PublishConnectorLockCreateEvent(item, connectorType, client, lockedBy);
        }

        public async Task PublishConnectorFileLockDeleteEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy)
        {
            await connectorEventPublisher.PublishConnectorLockDeleteEvent(item, connectorType, client, lockedBy);
        }

        public async Task PublishConnectorFileLockDiscardEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy)
        {
            await connectorEventPublisher.PublishConnectorLockDiscardEvent(item, connectorType, client, lockedBy);
        }
    }
}
