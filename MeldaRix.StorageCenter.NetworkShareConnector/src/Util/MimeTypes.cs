using Microsoft.AspNetCore.StaticFiles;

namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// The media type of a file by its name; application/octet-stream when unknown.
    /// </summary>
    public static class MimeTypes
    {
        private static readonly FileExtensionContentTypeProvider Provider = new();

        public static string Get(string fileName) => Provider.TryGetContentType(fileName, out var type) ? type : "application/octet-stream";
    }
}
