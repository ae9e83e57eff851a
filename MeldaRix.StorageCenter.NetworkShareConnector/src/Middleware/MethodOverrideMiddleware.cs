using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Middleware
{
    /// <summary>
    /// If we get a POST request that contains a X-HTTP-Method-Override header, we process the
    /// request like the method override was the HTTP method.
    /// Inspired by: https://aspnetwebstack.codeplex.com/SourceControl/latest#src/WebApi/System.Web.Http/Dispatcher/HttpControllerDispatcher.cs
    /// </summary>
    public class MethodOverrideMiddleware
    {
        private readonly RequestDelegate _next;
        /// <summary>
        /// Only these methods can be substituted; POST, HEAD, OPTIONS and unknown values leave the
        /// request method unchanged.
        /// </summary>
        private static readonly string[] _allowedHttpMethods = new[] { "GET", "PUT", "DELETE", "PATCH", "MERGE" };
        private static readonly string _httpMethodHeader = "X-HTTP-Method-Override";

        public MethodOverrideMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            var request = context.Request;
            // Only POST requests are rewritten, so a header on another method has no effect.
            if (request.Method == HttpMethods.Post && request.Headers.Keys.Contains(_httpMethodHeader))
            {
                var method = request.Headers[_httpMethodHeader].FirstOrDefault() ?? string.Empty;
                if (_allowedHttpMethods.Contains(method, System.StringComparer.InvariantCultureIgnoreCase))
                {
                    // The value is canonicalized so later comparisons against HttpMethods
                    // constants match, e.g. "patch" becomes "PATCH".
                    request.Method = HttpMethods.GetCanonicalizedValue(method);
                }
            }

            // Must run before routing so endpoints are chosen with the overridden method.
            await _next.Invoke(context);
        }

    }

    /// <summary>
    /// Extension method used to add the middleware to the HTTP request pipeline.
    /// </summary>
    public static class MethodOverrideMiddlewareExtensions
    {
        public static IApplicationBuilder UseMethodOverride(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<MethodOverrideMiddleware>();
        }
    }
}
