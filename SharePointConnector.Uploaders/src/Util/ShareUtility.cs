using System;
using System.Threading.Tasks;
using System.Web;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Security;

namespace SharePointConnector.Util
{
    public static class ShareUtility
    {
        /// <summary>
        /// The zone's cloud client (settings MeldaRixUrl, ZoneId and ZoneSecret) acting for the
        /// signed-in user, whose account name is the user's email address.
        /// </summary>
        public static async Task<IInternalMeldaRixClient> GetMeldaRixClientAsync()
        {
            var email = HttpContext.Current.User.Identity.Name;
            var url = new Uri(OnPremise.ReadFromConfigFile("MeldaRixUrl")).GetLeftPart(UriPartial.Authority) + "/sf/v3";
            var authentication = new ZoneAuthentication(OnPremise.ReadFromConfigFile("ZoneId"), OnPremise.ReadFromConfigFile("ZoneSecret"));
            IInternalMeldaRixClient client = new InternalMeldaRixClient(url, MeldaRix.Api.Client.Configuration.Default()) { CustomAuthentication = authentication };
            authentication.UserId = (await client.Users.Get(null, email).ExecuteAsync()).Id;
            return client;
        }
    }
}
