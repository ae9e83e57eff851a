using System;
using Newtonsoft.Json;

namespace MeldaRix.Api.Models
{
    /// <summary>
    /// Base of every OData entity: an id and the url that addresses it.
    /// </summary>
    public class ODataObject
    {
        public ODataObject()
        {
        }

        public ODataObject(string id)
        {
            Id = id;
        }

        /// <summary>
        /// The url is built from the context's service root and the entity set of this type.
        /// </summary>
        public ODataObject(string id, ODataContext context)
        {
            Id = id;
            if (context != null && id != null)
            {
                url = context.GetEntityUri(EntitySet, id);
            }
        }

        [JsonProperty("odata.type", Order = -3)]
        public string ODataType
        {
            get { return GetType().FullName; }
        }

        [JsonProperty(Order = -2)]
        public string Id { get; set; }

        [JsonProperty(Order = -1)]
        public Uri url { get; set; }

        /// <summary>
        /// A deferred object stands only for its url; the client follows the link to read it.
        /// </summary>
        [JsonProperty("__deferred", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsDeferred { get; private set; }

        public void SetDeferred()
        {
            IsDeferred = true;
        }

        protected virtual string EntitySet
        {
            get { return "Items"; }
        }
    }
}
