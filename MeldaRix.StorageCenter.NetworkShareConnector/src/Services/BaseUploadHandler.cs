/*
 * Base for the upload handlers, giving them their success and error answers and the step that runs
 * after files are stored. PublishUploadFinished sends one upload event per stored item and then
 * builds the item list returned to the client. A failure while publishing never fails the upload:
 * it is logged, and the list is built anyway. All four constructor dependencies are required, and
 * a null one throws ArgumentNullException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using Microsoft.Extensions.Logging;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services
{
    /// <summary>What the upload handlers share: their answers and the upload events.</summary>
    public abstract class BaseUploadHandler
    {
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly INetworkShareSerializer _networkShareSerializer;
        private readonly IConnectorEventHandler _eventHandler;

        protected BaseUploadHandler(IMeldaRixClientFactory meldaRixClientFactory, INetworkShareSerializer networkShareSerializer, IConnectorEventHandler eventHandler, ILogger logger)
        {
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            _networkShareSerializer = networkShareSerializer ?? throw new ArgumentNullException(nameof(networkShareSerializer));
            _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        protected ILogger Logger { get; }

        /// <summary>
        /// Message falls back to the error's message, and a missing error is built from the
        /// message. For example, ErrorResponse(null, err) gives Message = err.Message, and
        /// ErrorResponse("x") gives Error = new ApiError("x").
        /// </summary>
        protected FileUploadResponse ErrorResponse(string message, ApiError error = null)
        {
            return new FileUploadResponse { IsSuccess = false, Message = message ?? error?.Message, Error = error ?? new ApiError(message) };
        }

        protected FileUploadResponse SuccessResponse(string message = null, Dictionary<string, CompoundResponse[]> data = null)
        {
            return new FileUploadResponse { IsSuccess = true, Message = message, Data = data };
        }

        /// <summary>
        /// Publishes an upload event for each stored file (best effort: a failure is logged) and
        /// gives the answer's items under "item".
        /// </summary>
        protected async Task<Dictionary<string, CompoundResponse[]>> PublishUploadFinished(Uri requestUri, List<ItemUpload> itemsUploaded, int fileCount)
        {
            try
            {
                // Client and user are fetched once and shared by every event in the loop.
                var (client, user) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync().ConfigureAwait(false);
                // The catch wraps the whole loop, so a failure on one item also skips the events
                // for all the items after it.
                foreach (var upload in itemsUploaded)
                {
                    // Each item is read back through FileUtility from its FileID, turned into the
                    // OData item model, and mapped to the client Item model for the event. The
                    // connector label is the fixed value "CIFS".
                    var item = _networkShareSerializer.ToOData(FileUtility.Get(FileUtility.GetDecryptedFolderPathById(upload.FileID)), requestUri);
                    await _eventHandler.PublishConnectorUploadEvent(client, SFClientModelMapper.GetMapper().Map<MeldaRix.Api.Client.Models.Item>(item), upload.Size, upload.Hash, "CIFS", user).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // Only a warning is logged; execution goes on to build the answer.
                Logger.LogWarning(ex, "Failed to publish upload event.");
            }

            // The list comes from itemsUploaded alone, so it is complete even when no event was
            // sent. Two uploads give {"item": [two entries]}, and an empty list gives an empty
            // array under "item". The displayname field repeats the file name.
            var items = itemsUploaded.Select(upload => new CompoundResponse
            {
                { "id", upload.FileID },
                { "filename", upload.Filename },
                { "displayname", upload.Filename },
                { "size", upload.Size },
                { "md5", upload.Hash },
            }).ToArray();
            return new Dictionary<string, CompoundResponse[]> { { "item", items } };
        }
    }
}
