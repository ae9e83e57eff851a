/*
 * After a controller action runs, writes each entry of HttpContext.Items["knownRoots"] back as a
 * cookie named "sfroot" plus the item id, which is the name form ConnectorRootMiddleware reads on
 * the next request. Cookies are written only for a 200 response to a method other than OPTIONS.
 * When no roots are known, a ResponseCookie stored in Items["rootCookie"] is written instead.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Middleware
{
    public class SaveConnectorRootsFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // The action runs first so the final status code is known before any cookie is
            // written.
            await next();

            var httpContext = context.HttpContext;
            if (httpContext.Response.StatusCode == StatusCodes.Status200OK && httpContext.Request.Method != HttpMethods.Options)
            {
                var knownRoots = httpContext.Items["knownRoots"] as Dictionary<string, RemoteReference>;
                var cookies = new List<ResponseCookie>();
                foreach (var childItemId in knownRoots.Keys)
                {
                    var cookieName = $"sfroot{childItemId}";
                    var remoteRef = knownRoots[childItemId];
                    // Every root cookie is scoped to the request path base and expires one day
                    // after the server's local current time.
                    var cookie = new ResponseCookie()
                    {
                        Name = cookieName,
                        Value = remoteRef.Encode(true),
                        Path = httpContext.Request.PathBase,
                        Secure = true,
                        HttpOnly = true,
                        SameSite = SameSiteMode.None,
                        Expires = System.DateTime.Now.AddDays(1)
                    };
                    cookies.Add(cookie);
                }

                // The fallback cookie is used only when the dictionary is empty, never added
                // alongside root cookies.
                if (cookies.Count == 0 && httpContext.Items.ContainsKey("rootCookie"))
                    cookies.Add(httpContext.Items["rootCookie"] as ResponseCookie);

                if (cookies.Count > 0)
                {
                    foreach (var cookie in cookies)
                    {
                        // Only Path and Expires are taken from the ResponseCookie, and the
                        // security flags are set again here, so the fallback cookie also gets
                        // Secure, HttpOnly and SameSite None.
                        var cookieOptions = new CookieOptions
                        {
                            Path = cookie.Path,
                            Secure = true,
                            HttpOnly = true,
                            SameSite = SameSiteMode.None,
                            Expires = cookie.Expires
                        };

                        httpContext.Response.Cookies.Append(cookie.Name, cookie.Value, cookieOptions);
                    }
                }
            }
        }
    }
}
