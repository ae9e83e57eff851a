/*
 * Contract for a handler that takes a streamed upload's request data: the request URI, its
 * parameters, the file list, a byte count and the body stream. It returns a FileUploadResponse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Services
{
    /// <summary>Receives the chunks and the finish of a streamed upload.</summary>
    public interface IStreamedUploadHandler
    {
        Task<FileUploadResponse> HandleUploadData(Uri requestUri, StreamingUploadParams uploadParams, List<InputFile> files, int totalBytes, Stream inputStream);
    }
}
