using System;
using System.IO;
using SharePointConnector.Util;

namespace SharePointConnector
{
    /// <summary>The connector's settings (see OnPremise.ReadFromConfigFile).</summary>
    public static class Configuration
    {
        /// <summary>The folder of uploads in progress, ending with a separator: the setting TempDir, else the system temp folder.</summary>
        public static string TempDir
        {
            get
            {
                var dir = OnPremise.ReadFromConfigFile("TempDir");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Path.GetTempPath(), "SharePointConnector");
                return dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
        }

        public static bool DisableFlashUploadImprovements
        {
            get { return OnPremise.ReadFromConfigFile("DisableFlashUploadImprovements") == "1"; }
        }
    }
}
