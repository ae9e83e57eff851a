/*
 * Exposes two static settings: TempDir, the system temp path passed through
 * EnsureEndsWithDirectorySeparator and EnsureDirectoryExists on every read, and DomainControllers,
 * the StorageCenterOptions list split by FileUtility.ParseCsvList.
 */
using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic
{
    public class Configuration
    {
        public static string TempDir
        {
            get
            {
                var tempDir = System.IO.Path.GetTempPath().EnsureEndsWithDirectorySeparator();
                // Runs on each get, so the directory check repeats on every access.
                tempDir.EnsureDirectoryExists();
                return tempDir;
            }
        }

        /// <summary>
        /// The domain controllers to ask for user properties, from the zone's comma separated list.
        /// </summary>
        public static IEnumerable<string> DomainControllers
            => MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util.FileUtility.ParseCsvList(
                MeldaRix.Libraries.V6Compatibility.V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>().DomainControllers);
    }
}
