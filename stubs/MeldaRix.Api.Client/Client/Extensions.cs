// Stand-in for the model extensions of the maker's cloud API client (MeldaRix.Api.Client.Extensions).
using MeldaRix.Api.Client.Models;
using Newtonsoft.Json.Linq;

namespace MeldaRix.Api.Client.Extensions
{
    public static class ODataObjectExtensions
    {
        /// <summary>Reads a property that the model's typed members don't hold.</summary>
        public static bool TryGetProperty<T>(this ODataObject value, string name, out T property)
        {
            JToken token;
            if (value.AdditionalProperties != null && value.AdditionalProperties.TryGetValue(name, out token) && token.Type != JTokenType.Null)
            {
                property = token.ToObject<T>();
                return true;
            }
            property = default(T);
            return false;
        }
    }
}
