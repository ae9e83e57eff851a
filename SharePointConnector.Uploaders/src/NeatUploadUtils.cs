/*
 * Deletes a directory through FileManager and does nothing when the path does not exist.
 */
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;

namespace SharePointConnector.Uploaders
{
    public static class NeatUploadUtils
    {
        public static void DeleteDirectory(string path)
        {
            if (System.IO.Directory.Exists(path))
                new FileManager().DeleteDirectory(path);
        }
    }
}
