using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic
{
    internal static class ODataContextExtensionMethods
    {
        // a brand new instance to be thread safe
        private static readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();

        /// <summary>
        /// Determines if ODATA context requests should expand the navigation properties
        /// included in UrlPathHelper. For example if context.NavigationProperty == "Children" and
        /// the request url is /items(id)/Children
        /// </summary>
        /// <param name="context"></param>
        /// <param name="property"></param>
        /// <returns></returns>
        public static bool ShouldExpand(this ODataContext context, string property)
        {
            // No expands and no navigation property means nothing is expanded.
            if (context == null || (context.Expand.Count == 0 && context.NavigationProperty == null))
            {
                return false;
            }

            if (context.NavigationProperty == property)
            {
                return true;
            }

            var propertyPath = string.IsNullOrEmpty(context.Path) ? "/" + property : context.Path + "/" + property;
            propertyPath = propertyPath.TrimStart('/');

            //hack to properly support links with and without context in query string
            var requestPath = _httpContext.Request.Url.AbsolutePath.TrimEnd('/');
            // Strips a leading Children/ or Parent/ segment when the URL already ends in that
            // segment, so the same expand works with or without the segment in the query string.
            if (requestPath.EndsWith("/Children") && propertyPath.StartsWith("Children/"))
            {
                propertyPath = propertyPath.Substring("Children/".Length);
            }
            else if (requestPath.EndsWith("/Parent") && propertyPath.StartsWith("Parent/"))
            {
                propertyPath = propertyPath.Substring("Parent/".Length);
            }

            foreach (var expand in context.Expand)
            {
                var expandPath = expand.EndsWith("*") == false ? expand : expand.Substring(0, expand.Length - 1) + property;
                if (expandPath.StartsWith(propertyPath))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
