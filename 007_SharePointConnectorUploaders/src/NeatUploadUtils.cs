using MeldaRix.StorageCenter.Connector.Web.Shared.Util;

namespace SharePointConnector.Uploaders
{
    public static class NeatUploadUtils
    {
        public static void DeleteDirectory(string path)
        {
            new FileManager().DeleteDirectory(path);
        }
    }
}
