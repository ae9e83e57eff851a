using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace MeldaRix.Api.Models
{
    /// <summary>
    /// The request an OData answer is built for: its query options ($expand, $filter, $orderby,
    /// $top, $skip), the navigation property it asked for and the path of nested expansions.
    /// </summary>
    public class ODataContext
    {
        public ODataContext(Uri requestUri) : this(requestUri, null)
        {
        }

        public ODataContext(Uri requestUri, string navigationProperty)
        {
            RequestUri = requestUri;
            NavigationProperty = navigationProperty;
            Path = "";
            Query = requestUri != null ? HttpUtility.ParseQueryString(requestUri.Query) : new NameValueCollection();
            // "$expand=Children/Info,Parent" gives the entries "Children/Info" and "Parent".
            Expand = (Query["$expand"] ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        }

        public ODataContext(ODataContext context, string navigationProperty)
        {
            RequestUri = context.RequestUri;
            Query = context.Query;
            Expand = context.Expand;
            Path = context.Path;
            NavigationProperty = navigationProperty;
        }

        public Uri RequestUri { get; private set; }
        public NameValueCollection Query { get; private set; }
        public List<string> Expand { get; private set; }
        public string Path { get; set; }
        public string NavigationProperty { get; set; }

        /// <summary>
        /// The service root is the request url up to and including its "/v3" segment, so entity
        /// urls keep the host and virtual directory the client called.
        /// </summary>
        public Uri GetEntityUri(string entitySet, string id)
        {
            if (RequestUri == null)
            {
                return null;
            }
            string path = RequestUri.AbsolutePath;
            int v3 = path.IndexOf("/v3/", StringComparison.OrdinalIgnoreCase);
            string root = v3 >= 0 ? path.Substring(0, v3 + 3) : "/v3";
            return new Uri(RequestUri.GetLeftPart(UriPartial.Authority) + root + "/" + entitySet + "(" + id + ")");
        }
    }
}
