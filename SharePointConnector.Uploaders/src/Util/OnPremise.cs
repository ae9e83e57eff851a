using System;
using System.Configuration;

namespace SharePointConnector.Util
{
    public static class OnPremise
    {
        /// <summary>A setting of the connector: the environment variable of that name, else web.config's appSettings.</summary>
        public static string ReadFromConfigFile(string key)
        {
            return Environment.GetEnvironmentVariable(key) ?? ConfigurationManager.AppSettings[key];
        }
    }
}
