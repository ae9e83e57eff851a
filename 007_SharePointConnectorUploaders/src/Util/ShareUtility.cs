using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;

namespace SharePointConnector.Util
{
    public static class ShareUtility
    {
        /// <summary>The cloud client acting for the caller, with the factory's default sign-in.</summary>
        public static Task<IInternalMeldaRixClient> GetMeldaRixClientAsync()
        {
            return new MeldaRixClientFactory().GetMeldaRixClientAsync();
        }
    }
}
