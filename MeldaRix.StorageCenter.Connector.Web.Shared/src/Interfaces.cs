/*
 * Contracts the connector web code depends on: an event handler that publishes analytics for each
 * kind of item operation through a client it is given, a factory that builds that client, a
 * directory remover, and a reader of the current request's upload parameters. Each handler method
 * takes the IInternalMeldaRixClient explicitly, and that client type is what
 * IMeldaRixClientFactory returns.
 */
using System;
using System.Collections.Specialized;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics
{
    public interface IConnectorEventHandler
    {
        /// <summary>
        /// sfUser is optional and defaults to null on the upload, update, delete and download
        /// events; the copy and lock events take no user.
        /// </summary>
        Task PublishConnectorUploadEvent(IInternalMeldaRixClient client, Item item, long fileSize, string hash, string connectorType, User sfUser = null);
        Task PublishConnectorCopyEvent(IInternalMeldaRixClient client, Item item, string connectorType);
        Task PublishConnectorUpdateEvent(IInternalMeldaRixClient client, Item item, string connectorType, string oldStreamId, User sfUser = null);
        Task PublishConnectorDeleteEvent(IInternalMeldaRixClient client, Item item, string connectorType, User sfUser = null);
        Task PublishConnectorDownloadEvent(IInternalMeldaRixClient client, Item item, DateTime startTime, DateTime endTime, string connectorType, User sfUser = null);
        Task PublishConnectorFileLockCreateEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy);
        Task PublishConnectorFileLockDeleteEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy);
        Task PublishConnectorFileLockDiscardEvent(IInternalMeldaRixClient client, Item item, string connectorType, string lockedBy);
    }
}

namespace MeldaRix.StorageCenter.Connector.Web.Shared.Util
{
    public interface IMeldaRixClientFactory
    {
        Task<IInternalMeldaRixClient> GetMeldaRixClientAsync(bool useZoneUser = false, string sfUserId = null);
        /// <summary>
        /// Takes the same arguments as GetMeldaRixClientAsync and also returns the User paired with
        /// the client.
        /// </summary>
        Task<(IInternalMeldaRixClient, User)> GetMeldaRixClientDetailsAsync(bool useZoneUser = false, string sfUserId = null);
    }

    public interface IFileManager
    {
        void DeleteDirectory(string path);
    }
}

namespace MeldaRix.StorageCenter.Connector.Web.Shared.WebUtils
{
    public interface IUploadUtils
    {
        NameValueCollection GetUploadParamsFromCurrentHttpContext();
    }
}
