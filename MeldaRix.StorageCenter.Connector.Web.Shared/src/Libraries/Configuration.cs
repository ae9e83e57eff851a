using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter
{
    /// <summary>
    /// Settings of the installed zone that the connectors read. The code names it in full, beside
    /// the cloud client's Configuration.
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// A multi-tenant zone serves several accounts, each reached at its own cloud host.
        /// </summary>
        public static bool IsMultiTenant
        {
            get { return V6Config.Get<StorageCenterOptions>().IsMultiTenant; }
        }
    }
}
