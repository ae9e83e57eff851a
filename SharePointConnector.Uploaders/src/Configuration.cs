using System.IO;
using SharePointConnector.Util;

namespace SharePointConnector
{
    /// <summary>The connector's settings (see OnPremise.ReadFromConfigFile).</summary>
    public static class Configuration
    {
        /// <summary>
        /// The folder of uploads in progress, ending with a separator: the system temp folder, where
        /// BusinessLogic.GetTempDir keeps each upload's folder with its status file.
        /// </summary>
        public static string TempDir
        {
            get { return Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }
        }

        public static bool DisableFlashUploadImprovements
        {
            get { return OnPremise.ReadFromConfigFile("DisableFlashUploadImprovements") == "1"; }
        }
    }
}
