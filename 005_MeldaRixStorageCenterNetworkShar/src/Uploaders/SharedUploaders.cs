using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

// The Standard and Streamed uploaders are the SharePoint connector's files, built here on this
// part's Uploader base (see the project file).
namespace SharePointConnector.Uploaders
{
    /// <summary>The current request, as the shared uploaders name it.</summary>
    internal static class HttpContext
    {
        public static IHttpContextWrapper Current => new HttpContextWrapper();
    }
}

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels
{
    /// <summary>Marks the namespace of the upload models, which are SharePointConnector.Uploaders' (built in the shared connector code).</summary>
    public static class UploadModelsNamespace
    {
    }
}

namespace MeldaRix.StorageCenter.Common.Interfaces
{
    /// <summary>Marks the namespace of the common interfaces.</summary>
    public static class CommonInterfacesNamespace
    {
    }
}
