// Stand-in for the response logging of the maker's cloud API client (Configuration.LogFullResponse).
using System.Diagnostics;
using Newtonsoft.Json;

namespace MeldaRix.Api.Client.Logging
{
    public static class ResponseLog
    {
        public static void Write(Configuration configuration, object response)
        {
            if (configuration.LogFullResponse)
            {
                Trace.WriteLine(JsonConvert.SerializeObject(response));
            }
        }
    }
}
