/*
 * Works out the API base URL for the current request by trying sources in order: the Origin
 * header, then a Referrer whose host ends with a trusted top-level domain, then, in multi-tenant
 * mode, the symbolic-link parent host of a known root kept in the request items. The first two
 * sources win only when their mapped URL differs from the domain itself. The static auth service
 * and context wrapper are shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Libraries;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.Connector.Web.Shared
{
    using MeldaRix.Api.Models;
    using MeldaRix.Libraries.StorageCenter.V3APIUtils;
    
    public static class ConnectorUtils 
    {
        private static IMeldaRixAuthService _meldaRixService = new MeldaRixAuthService();
        private static readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();
        public static string GetSfApiUrl()
        {
            var request = _httpContext.Request;
            string domainUrl = request.Origin;
            if (!string.IsNullOrEmpty(domainUrl))
            {
                string mappedUrl = _meldaRixService.GetV3MappingUrl(domainUrl);

                if (!domainUrl.Equals(mappedUrl, StringComparison.OrdinalIgnoreCase))
                {
                    return mappedUrl + "/sf/v3";
                }
            }

            if (request.UrlReferrer != null && V6Config.Get<StorageCenterOptions>().GetTrustedTLDsList().Any(request.UrlReferrer.Host.EndsWith))
            {
                domainUrl = request.UrlReferrer.GetLeftPart(UriPartial.Authority);
                string mappedUrl = _meldaRixService.GetV3MappingUrl(domainUrl);

                if (!domainUrl.Equals(mappedUrl, StringComparison.OrdinalIgnoreCase))
                {
                    return mappedUrl + "/sf/v3";
                }
            }

            string sfv3MappedHost = null;
            if (MeldaRix.Libraries.StorageCenter.Configuration.IsMultiTenant)
            {
                var knownRoots = _httpContext.Items[ConnectorRootHandlerConstants.KEY_knownRoots] as Dictionary<string, RemoteReference>;
                if (knownRoots != null)
                {
                    var knownRoot = knownRoots.FirstOrDefault(entry =>
                        entry.Value != null && entry.Value.SymbolicLinkParent != null);
                    // FirstOrDefault on a dictionary returns a default pair with a null Value when
                    // nothing matches, hence this second check.
                    if (knownRoot.Value != null && knownRoot.Value.SymbolicLinkParent != null)
                        sfv3MappedHost = knownRoot.Value.SymbolicLinkParent.Host;
                }

                if (String.IsNullOrWhiteSpace(sfv3MappedHost))
                {
                    throw new MeldaRix.Api.Client.Exceptions.ODataException(HttpStatusCode.InternalServerError, "Unable to determine MeldaRix URL.");
                }
            }

            // Outside multi-tenant mode the host passed here stays null.
            string url = _meldaRixService.GetMeldaRixV3ApiBaseUrl(sfv3MappedHost);
            return url;
        }
    }
}
