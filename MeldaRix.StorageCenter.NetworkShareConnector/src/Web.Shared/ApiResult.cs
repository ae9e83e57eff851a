using System;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using Microsoft.AspNetCore.Http;

namespace MeldaRix.StorageCenter.Web.Shared
{
    /// <summary>
    /// The replies the controllers give. Errors carry the OData error body.
    /// </summary>
    public static class ApiResult
    {
        public static IResult Ok(string body, string contentType) => Results.Content(body, contentType);

        public static IResult Html(string html) => Results.Content(html, "text/html");

        public static IResult BadRequest(string message, object value) => Error(StatusCodes.Status400BadRequest, message, value);

        public static IResult NotFound() => Results.NotFound();

        public static IResult NoContent() => Results.NoContent();

        public static IResult CompletedTask() => Results.Ok();

        public static IResult CompletedTask(int status) => Results.StatusCode(status);

        /// <summary>
        /// The whole stream as an attachment named name.
        /// </summary>
        public static IResult File(Stream stream, string mime, string name) => Results.File(stream, mime, name);

        /// <summary>
        /// The part of the stream that the request's Range header asks for, as 206. A range that is
        /// malformed or lies past the end throws InvalidByteRangeException.
        /// </summary>
        public static IResult PartialContent(Stream stream, string mime)
        {
            string header = HttpContextWrapper.Accessor.HttpContext.Request.Headers.Range.ToString();
            if (!RangeHeaderValue.TryParse(header, out var range) || !"bytes".Equals(range.Unit, StringComparison.OrdinalIgnoreCase) || range.Ranges.Count == 0)
            {
                throw new InvalidByteRangeException($": '{header}' is not a byte range.");
            }
            if (range.Ranges.Any(r => (r.From ?? 0) >= stream.Length || (r.From == null && r.To == 0) || (r.To != null && r.From > r.To)))
            {
                throw new InvalidByteRangeException($": '{header}' lies outside the {stream.Length} bytes of the file.");
            }
            return Results.File(stream, mime, enableRangeProcessing: true);
        }

        public static IResult Error(int status, string message, object value = null, string reason = null) =>
            Results.Json(new { code = ((System.Net.HttpStatusCode)status).ToString(), message = new { lang = "en-US", value = message }, reason, value }, statusCode: status);
    }

    public class InvalidByteRangeException : Exception
    {
        public InvalidByteRangeException(string message) : base(message)
        {
        }
    }
}
