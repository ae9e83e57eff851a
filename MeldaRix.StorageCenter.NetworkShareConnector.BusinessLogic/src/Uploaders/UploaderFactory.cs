/*
 * Maps an upload method, given as a name or as an enum value, to a new uploader instance, so no
 * two callers ever share one.
 */
using System.Net;
using MeldaRix.Api.Models;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

/// <summary>
/// Creates the uploader of an upload method.
/// </summary>
public class UploaderFactory : IUploaderFactory
{
    public IUploader Create(string method)
    {
        // Names match in any letter case. Enum.TryParse also accepts numeric text, so "99" passes
        // this check and then fails below with 501; text that is neither a name nor a number gives
        // 400.
        if (!Enum.TryParse(method, true, out UploadMethod uploadMethod))
        {
            throw new ODataException(HttpStatusCode.BadRequest, $"Unknown upload method '{method}'.");
        }
        return Create(uploadMethod);
    }

    public IUploader Create(UploadMethod method)
    {
        // Standard and Streamed use the SharePointConnector uploaders, and Threaded uses the local
        // one; any other value gives 501 Not Implemented.
        return method switch
        {
            UploadMethod.Standard => new SharePointConnector.Uploaders.StandardUploader(),
            UploadMethod.Streamed => new SharePointConnector.Uploaders.StreamedUploader(),
            UploadMethod.Threaded => new ThreadedUploader(),
            _ => throw new ODataException(HttpStatusCode.NotImplemented, $"Upload method '{method}' is not available."),
        };
    }
}
