/*
 * An exception type carrying an HTTP status, an optional value and a reason; ODataFeed throws it
 * with BadRequest for filters it cannot read.
 */
using System;
using System.Net;

namespace MeldaRix.Api.Models
{
    public enum ExceptionReason
    {
        None,
        FileVersionNotUpdatedToLatest
    }

    /// <summary>
    /// An error that the service answers with its HTTP status code and message.
    /// </summary>
    public class ODataException : Exception
    {
        /// <summary>
        /// The short form leaves Value null and Reason set to None.
        /// </summary>
        public ODataException(HttpStatusCode code, string message) : this(code, message, null, ExceptionReason.None)
        {
        }

        public ODataException(HttpStatusCode code, string message, object value, ExceptionReason reason) : base(message)
        {
            Code = code;
            Value = value;
            Reason = reason;
        }

        public HttpStatusCode Code { get; private set; }
        public object Value { get; private set; }
        public ExceptionReason Reason { get; private set; }
    }
}
