using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic
{
    public class Configuration
    {
        public static string TempDir
        {
            get
            {
                // The returned path always ends with a separator, so callers can append names
                // directly, and the folder is created on first read if missing.
                var tempDir = System.IO.Path.GetTempPath().EnsureEndsWithDirectorySeparator();
                tempDir.EnsureDirectoryExists();
                return tempDir;
            }
        }
    }
}
