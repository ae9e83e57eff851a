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
