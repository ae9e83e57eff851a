// Stand-in for the redirect hooks of the maker's cloud API client (MeldaRix.Api.Client.Events).
using System;
using System.Net.Http;

namespace MeldaRix.Api.Client.Events
{
    public delegate EventHandlerResponse ChangeDomainCallback(HttpRequestMessage requestMessage, Redirection redirection);

    public class Redirection
    {
        public Uri Uri { get; set; }
    }

    public class EventHandlerResponse
    {
        public Redirection Redirection { get; private set; }

        public static EventHandlerResponse Redirect(Redirection redirection)
        {
            return new EventHandlerResponse { Redirection = redirection };
        }
    }
}
