/*
 * Handles one request of a streamed upload. It validates the upload and parent ids, hands the
 * first input file and the body stream to the streaming upload service, and maps the result status
 * to a FileUploadResponse. A finished upload is published through the base class and its data
 * returned, while a failed one gets an error message chosen by error code. On a request that sets
 * Finish, and once validation has passed, the upload list entry is closed and the temporary
 * folders are removed whatever the outcome. Exceptions other than thread aborts become error
 * responses that include the exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Microsoft.Extensions.Logging;
using OnPremise = MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util.OnPremise;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services
{
    public class StreamedUploadHandler : BaseUploadHandler, IStreamedUploadHandler
    {
        private readonly IInputParameterValidator _inputParameterValidator;
        private readonly IStreamingUploadService _uploadService;
        private readonly IAuthService _authService;

        public StreamedUploadHandler(IStreamingUploadService uploadService, IInputParameterValidator inputParameterValidator, IAuthService authService, IMeldaRixClientFactory meldaRixClientFactory,
            INetworkShareSerializer networkShareSerializer, IConnectorEventHandler eventHandler, ILogger<StreamedUploadHandler> logger)
            : base(meldaRixClientFactory, networkShareSerializer, eventHandler, logger)
        {
            // Each dependency is required, and a null one fails construction at once.
            _uploadService = uploadService ?? throw new ArgumentNullException(nameof(uploadService));
            _inputParameterValidator = inputParameterValidator ?? throw new ArgumentNullException(nameof(inputParameterValidator));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        }

        public async Task<FileUploadResponse> HandleUploadData(Uri requestUri, StreamingUploadParams uploadParams, List<InputFile> files, int totalBytes, Stream inputStream)
        {
            // An invalid request returns here, before the try block, so neither the upload service
            // nor the finally cleanup runs for it.
            var fileUploadResponse = ValidateParameters(uploadParams.UploadId, uploadParams.ParentId);
            if (!fileUploadResponse.IsSuccess)
                return fileUploadResponse;

            // Stays empty unless the service reports Finish, so a failed or interrupted finishing
            // request closes its upload list entry with an empty status.
            var finalStatus = string.Empty;
            // Declared outside the try so the finally block can reach the job's folders even when
            // WriteResponse throws.
            StreamingUploadResult uploadResult = null;
            try
            {
                // Only the first input file is passed, and an empty list passes null.
                uploadResult = _uploadService.UploadFiles(new StreamingUploadRequest(uploadParams, files.Any() ? files[0] : null, totalBytes, inputStream));
                var response = await WriteResponse(requestUri, uploadResult, uploadParams.UploadId).ConfigureAwait(false);

                if (uploadResult.Status == StreamingUploadStatus.Finish)
                    finalStatus = !uploadResult.Job.UnZip ? "(success)" : $"({uploadResult.FileCount} file{(uploadResult.FileCount == 1 ? "" : "s")})";

                return response;
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (ApplicationException ex)
            {
                // ApplicationException is caught before the general handler so its error text
                // names it as an application error rather than an unhandled one.
                Logger.LogError(ex, "upload-streaming-2 :: Application Exception thrown");
                return ErrorResponse($"Error in upload-streaming-2.aspx - '{ex.Message}'");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "upload-streaming-2 :: Exception thrown");
                return ErrorResponse($"Unhandled exception in upload-streaming-2.aspx - '{ex.Message}'");
            }
            finally
            {
                // Runs on every exit path, including returns and caught errors, so a finishing
                // request is always marked done in the upload list and its temp folders removed
                // (the one in the target folder only when a job came back).
                if (uploadParams.Finish)
                {
                    // The same FileSize is passed for both size arguments of the upload list call.
                    UploadList.FinishedOneStepUpload(uploadParams.UploadId, uploadParams.FileSize, uploadParams.FileSize, finalStatus);
                    if (uploadResult?.Job?.TempDir != null)
                    {
                        // The job's temp folder is deleted under impersonation through the auth
                        // service, while the per-upload temp folders below are deleted without it.
                        _authService.RunImpersonated<bool>(() => OnPremise.DeleteDirectory(uploadResult.Job.TempDir), null);
                        OnPremise.DeleteDirectory(ConfigurationWrapper.GetTempDir(uploadResult.Job.UploadId));
                        // A zip that was unpacked leaves its extraction folder.
                        if (Directory.Exists(ConfigurationWrapper.GetTempDir("ulz-" + uploadResult.Job.UploadId)))
                            OnPremise.DeleteDirectory(ConfigurationWrapper.GetTempDir("ulz-" + uploadResult.Job.UploadId));
                    }
                    // Without a job, the per-upload temp folder is still known by the upload id.
                    else if (Directory.Exists(ConfigurationWrapper.GetTempDir(uploadParams.UploadId)))
                        OnPremise.DeleteDirectory(ConfigurationWrapper.GetTempDir(uploadParams.UploadId));
                }
            }

            // Reached only by falling out of the empty ThreadAbortException catch, since every
            // other path in the try returns or goes to a returning catch.
            return SuccessResponse();
        }

        /// <summary>
        /// Fails on an empty upload id, a null or empty parent id, or an id the validator rejects.
        /// The same text is logged and used as both message and ApiError.
        /// </summary>
        private FileUploadResponse ValidateParameters(string uploadId, string parentId)
        {
            if (uploadId == "" || parentId.IsNullOrEmpty() || !_inputParameterValidator.IsUploadIdValid(uploadId))
            {
                string error = "upload-streaming-2.aspx: ID='" + uploadId + "' Missing or invalid parameters.";
                Logger.LogError(error);
                return ErrorResponse(error, new ApiError(error));
            }

            return SuccessResponse();
        }

        /// <summary>
        /// Ok and ChunkReceived give a plain success, Finish publishes the uploaded items and
        /// returns their data, and Failed maps its error code to a specific error.
        /// </summary>
        private async Task<FileUploadResponse> WriteResponse(Uri requestUri, StreamingUploadResult uploadResult, string uploadId)
        {
            if (uploadResult.Status is StreamingUploadStatus.Ok or StreamingUploadStatus.ChunkReceived)
                return SuccessResponse();

            if (uploadResult.Status == StreamingUploadStatus.Finish)
            {
                // The data returned by the base class's publish step becomes the Data of the
                // success response.
                var data = await PublishUploadFinished(requestUri, uploadResult.ItemsUploaded, uploadResult.FileCount).ConfigureAwait(false);
                return SuccessResponse(null, data);
            }

            if (uploadResult.Status == StreamingUploadStatus.Failed)
            {
                switch (uploadResult.Exception.ErrorCode)
                {
                    case StreamingUploadErrorCode.FileNameMissing:
                        return ErrorResponse(null, new ApiError($"upload-streaming-2.aspx: ID='{uploadId}' FileName is not specified"));
                    case StreamingUploadErrorCode.FileHashMissing:
                        return ErrorResponse(null, new ApiError($"upload-streaming-2.aspx: ID='{uploadId}' Cannot call upload-streaming-2 with finish=1 without having specified the fileHash!"));
                    case StreamingUploadErrorCode.FileSizeMissing:
                        return ErrorResponse(null, new ApiError($"upload-streaming-2.aspx: ID='{uploadId}' Cannot call upload-streaming-2 with finish=1 without having specified the fileSize!"));
                    case StreamingUploadErrorCode.TargetPathMissing:
                        return ErrorResponse(null, new ApiError("File uploaded with no target id"));
                    case StreamingUploadErrorCode.UnexpectedException:
                        return ErrorResponse(null, new ApiError($"upload-streaming-2.aspx: ID='{uploadId}' {uploadResult.Exception.ErrorDetails}"));
                    case StreamingUploadErrorCode.NullChunkReceived:
                        return ErrorResponse(null, new ApiError($"upload-streaming-2.aspx: ID='{uploadId}' StorageCenter Error - Null chunk received in upload-streaming-2.aspx."));
                    case StreamingUploadErrorCode.ChunkHashMismatch:
                        return ErrorResponse(null, new ApiError("Chunk hash mismatch."));
                    case StreamingUploadErrorCode.NoFilesProcessed:
                        return ErrorResponse(null, new ApiError($"upload-streaming-2.aspx: ID='{uploadId}' No files processed successfully!"));
                    case StreamingUploadErrorCode.FileAlreadyExists:
                        // This case and the unauthorized case pass an explicit numeric
                        // ApiErrorCode, while the others build ApiError from a message alone.
                        return ErrorResponse(null, new ApiError((ApiErrorCode)450, "upload-streaming-2 :: FileData not saved, File already exists in target path"));
                    case StreamingUploadErrorCode.UnauthorizedAccess:
                        return ErrorResponse(null, new ApiError((ApiErrorCode)420, uploadResult.Exception.ErrorDetails));
                }
            }

            // Reached for a Failed result whose error code has no case above, or for any other
            // status.
            return ErrorResponse(null, new ApiError("An error occurred"));
        }
    }
}
