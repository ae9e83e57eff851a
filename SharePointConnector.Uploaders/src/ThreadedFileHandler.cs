/*
 * Turns a classic ASP.NET request into an HttpRequestMessage for ThreadedUploadService, then
 * copies the service's status, content type and body back into the response.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web;
using MeldaRix.Api.Models;

namespace SharePointConnector.Uploaders
{
    /// <summary>
    /// Serves the chunk and finish URLs that ThreadedUploader hands out, v3/ThreadedFile and
    /// v3/ThreadedFileFinish (registered in web.config), through ThreadedUploadService, for a
    /// signed-in caller (401 otherwise). An error
    /// answers with the exception's status code (500 when it has none) and its message.
    /// </summary>
    public class ThreadedFileHandler : IHttpHandler
    {
        /// <summary>
        /// ASP.NET may reuse one instance for many requests, because the handler keeps no fields.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // A null impersonation means the session cookie gave no usable identity. Otherwise it
            // is undone straight away, before the request is handled.
            SharePointConnector.Util.Auth.SetCurrentPrincipalFromSessionCookie();
            var impersonation = SharePointConnector.Util.Auth.Impersonate();
            if (impersonation == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                context.Response.Write("Invalid Auth");
                return;
            }
            SharePointConnector.Util.Auth.UnImpersonate(impersonation);

            // The body stream is wrapped rather than buffered, so the service reads the upload
            // straight from the incoming request.
            var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url)
            {
                Content = new StreamContent(context.Request.InputStream)
            };
            // Added without validation, so a Content-Type value that the header parser would
            // reject is still passed on.
            if (!string.IsNullOrEmpty(context.Request.ContentType))
                request.Content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType);

            var service = new ThreadedUploadService();
            try
            {
                // The path match ignores case, so any path ending in "finish" is routed to
                // HandleUploadFinish through RequestThread.Run. Chunk data is handled directly on
                // this thread.
                var response = context.Request.Path.EndsWith("Finish", StringComparison.OrdinalIgnoreCase)
                    ? RequestThread.Run(() => service.HandleUploadFinish(request))
                    : service.HandleUploadData(request);
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ContentType = response.Content.Headers.ContentType.MediaType;
                context.Response.Write(response.Content.ReadAsStringAsync().Result);
            }
            catch (Exception ex)
            {
                // Failures while copying the service's answer fall inside the try as well, so they
                // also reach this handler.
                var odataException = ex as ODataException;
                context.Response.StatusCode = (int)(odataException != null ? odataException.Code : HttpStatusCode.InternalServerError);
                context.Response.Write(ex.Message);
            }
        }
    }
}
