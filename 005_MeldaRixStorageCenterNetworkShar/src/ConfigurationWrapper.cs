namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic
{
    public static class ConfigurationWrapper
    {
        /// <summary>
        /// Appends a backslash, so the result is only a valid directory path on Windows; the token
        /// becomes a subfolder of the temp directory.
        /// </summary>
        public static string GetTempDir(string downloadToken)
        {
            return MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Configuration.TempDir + downloadToken + "\\";
        }
    }
}
