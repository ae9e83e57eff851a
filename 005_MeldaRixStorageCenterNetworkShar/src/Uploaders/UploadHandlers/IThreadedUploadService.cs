using System.Net.Http;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadHandlers;

/// <summary>
/// Receives upload data parts and then the finishing request.
/// </summary>
public interface IThreadedUploadService
{
    HttpResponseMessage HandleUploadData(HttpRequestMessage request);
    Task<HttpResponseMessage> HandleUploadFinish(HttpRequestMessage request);
}
