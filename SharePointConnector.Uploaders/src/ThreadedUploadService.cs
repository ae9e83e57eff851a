/*
 * Provides the entry points for the two upload requests; each builds a fresh ProcessUploadData and
 * calls its steps in the order they depend on. HandleUploadData stores one chunk and replies with
 * a JSON OK. HandleUploadFinish checks the whole-file hash, saves the file to SharePoint, builds
 * the item reply and then tries to publish an upload event. Failures in the steps propagate as
 * exceptions, while a failure to publish the event is only logged.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.Logging;
using SharePointConnector.Mappers;
using SharePointConnector.Util;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models; 
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
namespace SharePointConnector.Uploaders
{
    public class ThreadedUploadService
    {
        private readonly ILogger<ThreadedUploadService> _logger = new SzcLogger<ThreadedUploadService>();
        protected ConnectorEventHandler eventHandler = new ConnectorEventHandler();
        protected SharePointSerializer serializer = SharePointSerializer.GetInstance();

        /// <summary>
        /// Order matters: the job must be loaded before GetTargetPath and GetFileData read its
        /// paths, and SaveJob needs the bytes that GetFileData stored.
        /// </summary>
        public HttpResponseMessage HandleUploadData(HttpRequestMessage request)
        {
            ProcessUploadData processUploadData = new ProcessUploadData();
            processUploadData.ParseParameters(request);
            processUploadData.ValidateParameters();
            processUploadData.GetAndValidateUploadJob();
            processUploadData.GetTargetPath();
            processUploadData.GetFileData(request);
            processUploadData.SaveJob(request);

            return GetResponseMessage(WriteSuccess("OK"));
        }
        
        public async Task<HttpResponseMessage> HandleUploadFinish(HttpRequestMessage request)
        {
            ProcessUploadData processUploadData = new ProcessUploadData();
            processUploadData.ParseParameters(request);
            processUploadData.ValidateParameters();
            processUploadData.GetAndValidateUploadJob();
            processUploadData.GetTargetPath();
            // The hash check runs before the save, so a mismatch throws before anything reaches
            // SharePoint.
            processUploadData.GetUploadedFileHash();
            var fileId = processUploadData.SaveUploadedFile();

            // At this point we have uploaded files.  Pass some info to their browser for display.
            ItemUpload itemUploaded = processUploadData.GetUploadedItem(fileId);
            
            // This call also marks the upload done and deletes its temp directory, before the
            // event is attempted.
            CompoundResponse item = processUploadData.GetCompoundResponseItem(itemUploaded);
            // Publishing is best effort: any exception is logged as a warning, and the success
            // reply is still returned.
            try
            {
                var libraryName = string.Empty;
                var decodedFilePath = string.Empty;
                var fileLeafRef = string.Empty;
                // Looks the saved file up again by its new id to build the item model sent with
                // the event.
                SharePointUtility.GetDecryptedPathById(itemUploaded.FileID, out libraryName, out decodedFilePath, out fileLeafRef);
                var clientObject = SharePointUtility.Get(libraryName, decodedFilePath, fileLeafRef);
                var oDataItem = serializer.ToOData(clientObject, null, null, null, null, null);

                IInternalMeldaRixClient client = await ShareUtility.GetMeldaRixClientAsync();
                IMapper mapper = SFClientModelMapper.GetMapper();
                await eventHandler.PublishConnectorUploadEvent(client, mapper.Map<Item>(oDataItem), itemUploaded.Size,
                    itemUploaded.Hash
                    , "SP", null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish event.");
            } 
            return GetResponseMessage(WriteSuccessCompoundArray("item", item));
        }
        /// <summary>
        /// The status code is left at the HttpResponseMessage default, 200 OK.
        /// </summary>
        private HttpResponseMessage GetResponseMessage(string message)
        {
            var result = new HttpResponseMessage
            {
                Content = new System.Net.Http.StringContent(message, Encoding.UTF8, "application/json")
            };

            return result;
        }

        public string WriteSuccessCompoundArray(string structureName, CompoundResponse item)
        {
            // Wraps the single item in an array for the compound-array format.
            CompoundResponse[] items = { item };
            return ApiHelper.ConvertSuccessCompoundArray(OutputFormat.Json, structureName, items);
        }

        public string WriteSuccess(object value)
        {
            return ApiHelper.ConvertSuccess(OutputFormat.Json, value);
        }
    }
}
