// Stand-in for the error type of the maker's cloud API client: the stand-in service answers a refused call with it.
using System;
using System.Net;

namespace MeldaRix.Api.Client.Exceptions
{
    public class ODataException : Exception
    {
        public ODataException(HttpStatusCode code, string message) : base(message)
        {
            Code = code;
        }

        public HttpStatusCode Code { get; }
    }
}
