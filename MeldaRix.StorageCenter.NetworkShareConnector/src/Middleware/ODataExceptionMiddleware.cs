/*
 * Wraps the rest of the ASP.NET Core pipeline and turns an ODataException thrown further in into
 * an error answer. Because middleware only sees exceptions from the components after it,
 * UseODataExceptions must be registered before the handlers that may throw.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Web.Shared;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Middleware
{
    /// <summary>
    /// Answers an ODataException with its status code and an OData error body; other errors go on
    /// to the host's 500 handling.
    /// </summary>
    public class ODataExceptionMiddleware
    {
        private readonly RequestDelegate _next;

        public ODataExceptionMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            try
            {
                await _next(context);
            }
            catch (ODataException e) when (!context.Response.HasStarted)
            {
                // This step runs only while nothing has been sent yet; once the response has
                // started, the filter lets the exception pass upward. Clear removes any headers
                // and body written so far, so the error answer replaces them.
                context.Response.Clear();
                // ExceptionReason.None sends no reason, and any other reason is sent as its enum
                // name.
                string reason = e.Reason == ExceptionReason.None ? null : e.Reason.ToString();
                await ApiResult.Error((int)e.Code, e.Message, e.Value, reason).ExecuteAsync(context);
            }
        }
    }

    public static class ODataExceptionMiddlewareExtensions
    {
        public static IApplicationBuilder UseODataExceptions(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<ODataExceptionMiddleware>();
        }
    }
}
