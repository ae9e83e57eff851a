/*
 * Gives classes that cannot be handed an HttpContext access to the current ASP.NET Core request
 * through a static IHttpContextAccessor. Every member reads the context afresh, so one wrapper
 * instance can be kept and used across requests, and each Request access builds a new
 * HttpRequestWrapper over the live request. HttpRequestWrapper copies the URL, headers, query and
 * form into the older Uri and NameValueCollection shapes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

namespace MeldaRix.StorageCenter.Web.Shared.HttpContextUtils
{
    public interface IHttpContextWrapper
    {
        HttpRequestWrapper Request { get; }
        IDictionary<object, object> Items { get; }
        IPrincipal User { get; }
    }

    /// <summary>
    /// The current request, for code that is created with new rather than handed the context.
    /// The web host sets Accessor once at start.
    /// </summary>
    public class HttpContextWrapper : IHttpContextWrapper
    {
        public static IHttpContextAccessor Accessor { get; set; }

        private static HttpContext Current
        {
            get
            {
                // Throws instead of returning null when no accessor was set or when called outside
                // a request, for example from background work.
                HttpContext context = Accessor != null ? Accessor.HttpContext : null;
                if (context == null)
                {
                    throw new InvalidOperationException("There is no current HTTP request.");
                }
                return context;
            }
        }

        public HttpRequestWrapper Request
        {
            get { return new HttpRequestWrapper(Current.Request); }
        }

        public IDictionary<object, object> Items
        {
            get { return Current.Items; }
        }

        public IPrincipal User
        {
            get { return Current.User; }
        }
    }

    public class HttpRequestWrapper
    {
        private readonly HttpRequest _request;

        public HttpRequestWrapper(HttpRequest request)
        {
            _request = request;
        }

        public Uri Url
        {
            // Built from the encoded URL, so reserved characters in the path and query stay
            // escaped.
            get { return new Uri(_request.GetEncodedUrl()); }
        }

        public string ApplicationPath
        {
            get { return _request.PathBase.Value; }
        }

        public string Origin
        {
            // The first Origin header value, or null when the header is absent.
            get { return _request.Headers["Origin"].FirstOrDefault(); }
        }

        public Uri UrlReferrer
        {
            get
            {
                Uri referrer;
                // Null when the Referer header is missing or is not an absolute URI.
                return Uri.TryCreate(_request.Headers["Referer"].FirstOrDefault(), UriKind.Absolute, out referrer) ? referrer : null;
            }
        }

        public NameValueCollection QueryString
        {
            get
            {
                // A new collection is built on each access; a key repeated in the query keeps its
                // values joined by commas, as StringValues.ToString returns them.
                var values = new NameValueCollection();
                foreach (var pair in _request.Query)
                {
                    values.Add(pair.Key, pair.Value.ToString());
                }
                return values;
            }
        }

        public NameValueCollection Form
        {
            get
            {
                var values = new NameValueCollection();
                // Only form-encoded or multipart requests are read; any other request gives an
                // empty collection, because reading Form on it throws.
                if (_request.HasFormContentType)
                {
                    foreach (var pair in _request.Form)
                    {
                        values.Add(pair.Key, pair.Value.ToString());
                    }
                }
                return values;
            }
        }
    }
}
