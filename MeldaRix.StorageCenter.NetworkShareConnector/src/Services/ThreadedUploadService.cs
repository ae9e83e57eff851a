/*
 * Serves the two calls of a threaded upload: HandleUploadData stores one piece of a file, and
 * HandleUploadFinish saves the complete file and answers with the stored item. Each call builds a
 * new ProcessUploadData over the CICO service and runs its steps in order, so this service keeps
 * nothing between calls. What links the calls is the upload job they load and save. After the
 * finish, an upload event is published through the event handler, using a client from the client
 * factory, and a failure there does not fail the upload.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadHandlers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services
{
    public class ThreadedUploadService : IThreadedUploadService
    {
        private readonly ICicoService _cicoService;
        private readonly IConnectorEventHandler _eventHandler;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly ILogger<ThreadedUploadService> _logger;

        public ThreadedUploadService(ICicoService cicoService, IConnectorEventHandler connectorEventHandler, IMeldaRixClientFactory meldaRixClientFactory, ILogger<ThreadedUploadService> logger)
        {
            // A missing dependency fails construction at once instead of on the first upload.
            _cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
            _eventHandler = connectorEventHandler ?? throw new ArgumentNullException(nameof(connectorEventHandler));
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<IResult> HandleUploadData(IHttpContextWrapper httpContext)
        {
            // Each step works on state left by the one before, so this order must be kept: parse,
            // validate, load job, resolve target path, read data, save job.
            var processupload = new ProcessUploadData(_cicoService);
            processupload.ParseParameters(httpContext);
            processupload.ValidateParameters();
            processupload.GetAndValidateUploadJob();
            processupload.GetTargetPath();
            await processupload.GetFileData(httpContext);
            processupload.SaveJob(httpContext);
            // The reply is the JSON success wrapper around the text OK.
            return ApiResult.Ok(ApiHelper.ConvertSuccess(OutputFormat.Json, "OK"), "application/json");
        }

        public async Task<IResult> HandleUploadFinish(IHttpContextWrapper httpContext)
        {
            // A fresh ProcessUploadData holds nothing from the data calls, so the first four steps
            // are repeated to rebuild the parameters, job and target path.
            var processupload = new ProcessUploadData(_cicoService);
            processupload.ParseParameters(httpContext);
            processupload.ValidateParameters();
            processupload.GetAndValidateUploadJob();
            processupload.GetTargetPath();
            processupload.GetUploadedFileHash();
            // The file hash is read before saving so the saved file can be checked against it.
            await processupload.SaveUploadedFile();

            // The item and its compound reply are built before the event block, so the answer does
            // not depend on the event succeeding.
            var uploadedItem = processupload.GetUploadedItem();
            var compoundItem = processupload.GetCompoundResponseItem(uploadedItem);
            // Event publishing is best effort: any failure is only logged as a warning and the
            // finished upload is still reported as OK.
            try
            {
                NetworkShareSerializer networkShareSerializer = new NetworkShareSerializer();
                var fileName = FileUtility.GetDecryptedFolderPathById(uploadedItem.FileID);
                var fsItem = FileUtility.Get(fileName);
                // The item is resolved again from the decrypted path of the file id so the event
                // describes the stored file.
                var (client, user) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync(false, null);
                // The OData model gets links built from this request's URL, and the mapper then
                // turns it into the client's Item for the event.
                var item = networkShareSerializer.ToOData(fsItem, httpContext.Request.Url);
                var mapper = SFClientModelMapper.GetMapper();
                // The event carries the size and hash of the uploaded item and the connector name
                // CIFS.
                await _eventHandler.PublishConnectorUploadEvent(client, mapper.Map<MeldaRix.Api.Client.Models.Item>(item), uploadedItem.Size, uploadedItem.Hash, "CIFS", user);

            } catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish event.");
            }

            // The single compound item is sent as a one-element array named item.
            return ApiResult.Ok(ApiHelper.ConvertSuccessCompoundArray(OutputFormat.Json, "item", new[] { compoundItem }), "application/json");
        }

        private System.Net.Http.HttpResponseMessage GetResponseMessage(string message)
        {
            return new System.Net.Http.HttpResponseMessage()
            {
                Content = new System.Net.Http.StringContent(message, System.Text.Encoding.UTF8, "application/json")
            };
        }

        /// <summary>
        /// Wraps the one item in an array, the same shape that HandleUploadFinish sends.
        /// </summary>
        public string WriteSuccessCompoundArray(string structureName, CompoundResponse item)
        {
            var result = new CompoundResponse[] { item };
            return ApiHelper.ConvertSuccessCompoundArray(OutputFormat.Json, structureName, result);
        }

        /// <summary>
        /// The JSON success wrapper around the given value.
        /// </summary>
        public string WriteSuccess(object value)
        {
            return ApiHelper.ConvertSuccess(OutputFormat.Json, value);
        }

    }
}
