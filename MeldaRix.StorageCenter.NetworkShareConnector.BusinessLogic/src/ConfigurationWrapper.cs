namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic
{
    public static class ConfigurationWrapper
    {
        /// <summary>
        /// The token becomes a subfolder of the temp directory, ending with the directory separator.
        /// </summary>
        public static string GetTempDir(string downloadToken)
        {
            return MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Configuration.TempDir + downloadToken + Path.DirectorySeparatorChar;
        }
    }
}
