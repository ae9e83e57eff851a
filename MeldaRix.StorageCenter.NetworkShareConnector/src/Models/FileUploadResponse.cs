/*
 * Carries the outcome of an upload request to the caller: success or failure, with an error or
 * result data.
 */
using System.Collections.Generic;
using MeldaRix.StorageCenter.Web.Shared.ApiCommon;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Models
{
    public class FileUploadResponse
    {
        public bool IsSuccess { get; set; }

        public string Message { get; set; }

        public ApiError Error { get; set; }

        public Dictionary<string, CompoundResponse[]> Data { get; set; }
    }
}
