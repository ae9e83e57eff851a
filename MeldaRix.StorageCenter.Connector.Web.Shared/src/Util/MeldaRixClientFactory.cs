/*
 * Creates API clients that authenticate with the zone id and secret and, unless the zone identity
 * itself is wanted, act as a specific user. When no user id is given, the request's Windows or
 * signed-in name is resolved to an email through Active Directory and then to a user through the
 * API. The resulting id is set on the zone authentication, and a redirect handler is added that
 * refuses redirects to the proxy service.
 */
using System;
using System.Security.Principal;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Events;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security;
using MeldaRix.Libraries;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using System.Net;
using System.Net.Http;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.Util
{
    public class MeldaRixClientFactory : IMeldaRixClientFactory
    {
        private static readonly object ConfigurationLock = new object();
        private readonly ILogger<MeldaRixClientFactory> _logger = new SzcLogger<MeldaRixClientFactory>();
        private readonly IAuthService _authService = new AuthService();
        private readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();

        /// <summary>
        /// Runs on domain-change redirects. Any target path under /ProxyService/ raises a 403;
        /// every other redirect is followed.
        /// </summary>
        private static readonly ChangeDomainCallback ProxyServiceCallback =
            (HttpRequestMessage requestMessage, Redirection redirection) =>
            {
                if (redirection.Uri != null && redirection.Uri.AbsolutePath.StartsWith("/ProxyService/", StringComparison.OrdinalIgnoreCase))
                {
                    // redirect to proxy service, not allowed
                    throw new MeldaRix.Api.Models.ODataException(HttpStatusCode.Forbidden, "Cannot share files from a connector if your Default Storage Zone is Restricted.");
                }
                return EventHandlerResponse.Redirect(redirection);
            };

        public async Task<IInternalMeldaRixClient> GetMeldaRixClientAsync(bool useZoneUser = false,
            string sfUserId = null)
        {
            var (sfInternalClient, _) = await GetMeldaRixClientDetailsAsync(useZoneUser, sfUserId);
            return sfInternalClient;
        }

        public async Task<(IInternalMeldaRixClient, User)> GetMeldaRixClientDetailsAsync(bool useZoneUser = false,
            string sfUserId = null)
        {
            var email = String.Empty;
            // This path runs only when neither the zone user nor an explicit user id was asked
            // for. For example, a null sfUserId with useZoneUser false takes this path.
            if (!useZoneUser && string.IsNullOrEmpty(sfUserId))
            {
                string windowsName = null;
                _authService.RunImpersonated(() =>
                {
                    // Without a Windows sign-in the work runs as the service account, so the
                    // caller is the signed-in request user.
                    var identity = _httpContext.User.Identity;
                    windowsName = identity is WindowsIdentity ? WindowsIdentity.GetCurrent().Name : identity.Name;
                    _logger.LogDebug("GetMeldaRixClientAsync: Username acquired - " + windowsName);
                });
                // Acquire User Email From AD
                if (!OnPremise.GetEmailIdFromADContext(ref email, windowsName))
                {
                    throw new MeldaRix.Api.Models.ODataException(HttpStatusCode.Forbidden,
                        "Failed to get email address from Active Directory.");
                }
            }

            var sfInternalClient = CreateSFClient();

            // Stays null when useZoneUser is true or a user id was supplied, so callers of the
            // details method must allow a null user.
            User user = null;
            // If not impersonating a specific Id, look it up
            if (!useZoneUser && string.IsNullOrEmpty(sfUserId))
            {
                user = await sfInternalClient.Users.Get(null, email).ExecuteAsync();
                sfUserId = user.Id;
            }

            // The cast relies on CreateSFClient having set a ZoneAuthentication. The zone-user
            // client keeps no user id and gets no proxy redirect handler.
            if (!useZoneUser)
            {
                ((ZoneAuthentication) sfInternalClient.CustomAuthentication).UserId = sfUserId;

                sfInternalClient.AddChangeDomainHandler(ProxyServiceCallback);
            }

            return (sfInternalClient, user);
        }

        public IInternalMeldaRixClient CreateSFClient()
        {
            // URL resolution may throw for multi-tenant requests with no resolvable root, before
            // the zone secret is read.
            string url = ConnectorUtils.GetSfApiUrl();

            string zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
            string zoneSecret = OnPremise.GetZoneSecret();
            IInternalMeldaRixClient sfclient;

            // Default configuration creation and proxy assignment happen under a static lock, so
            // concurrent calls build clients one at a time.
            lock (ConfigurationLock)
            {
                var configuration = MeldaRix.Api.Client.Configuration.Default();
                configuration.ProxyConfiguration = OnPremise.GetProxyObject();

                sfclient = new InternalMeldaRixClient(url, configuration)
                {
                    CustomAuthentication = new ZoneAuthentication(zoneId, zoneSecret)
                };
            }

            return sfclient;
        }
    }
}
