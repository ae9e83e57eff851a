// Stand-in for the authentication types of the maker's cloud API client
// (MeldaRix.Api.Client.Security, .Authentication.OAuth2).
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Exceptions;

namespace MeldaRix.Api.Client.Security
{
    /// <summary>
    /// Signs a client in as a zone: the name is the zone id, optionally followed by "*" and a
    /// zone system user (e.g. "dlpbot"); UserId, once set, makes the client act as that user.
    /// </summary>
    public class ZoneAuthentication
    {
        public ZoneAuthentication(string zoneUser, string secret)
        {
            ZoneUser = zoneUser;
            Secret = secret;
        }

        public string ZoneUser { get; }
        public string Secret { get; }
        public string UserId { get; set; }
    }
}

namespace MeldaRix.Api.Client.Security.Authentication.OAuth2
{
    public class OAuthToken
    {
        public string AccessToken { get; set; }
    }

    public class OAuthService
    {
        private readonly IMeldaRixClient _client;

        public OAuthService(IMeldaRixClient client, string clientId, string clientSecret)
        {
            _client = client;
        }

        /// <summary>Checks the user's password in the account of the subdomain and hands out a token.</summary>
        public Task<OAuthToken> PasswordGrantAsync(string username, string password, string subdomain, string applicationControlPlane)
        {
            return Task.Run(() => CloudData.Update(data =>
            {
                var account = data.Accounts.FirstOrDefault(a => string.Equals(a.Subdomain, subdomain, StringComparison.OrdinalIgnoreCase));
                var user = account == null ? null : data.Users.FirstOrDefault(u => u.AccountId == account.Id
                    && string.Equals(u.Email, username, StringComparison.OrdinalIgnoreCase));
                if (user == null || user.Password != password)
                {
                    throw new ODataException(HttpStatusCode.BadRequest, "invalid_grant: the user name or password is incorrect");
                }
                var token = Guid.NewGuid().ToString("N");
                data.Tokens[token] = user.Id;
                return new OAuthToken { AccessToken = token };
            }));
        }
    }
}
