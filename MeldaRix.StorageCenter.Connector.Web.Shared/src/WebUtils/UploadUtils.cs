using System.Collections.Specialized;
using System.Web;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.WebUtils
{
    /// <summary>
    /// Upload params utility reading the current request's form and query string.
    /// </summary>
    public class UploadUtils : IUploadUtils
    {
        private readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();
        
        /// <summary>
        /// Query string values override form values with the same key, because they are Set after
        /// the form.
        /// </summary>
        public NameValueCollection GetUploadParamsFromCurrentHttpContext()
        {
            return GetUploadParams(_httpContext.Request.Form, _httpContext.Request.QueryString);
        }

        /// <summary>
        /// Converting HttpRequest form and querystring into easy to use single NameValueCollection
        /// </summary>
        private static NameValueCollection GetUploadParams(NameValueCollection form, NameValueCollection queryString)
        {
            var uploadParms = new NameValueCollection();
            foreach (string key in form)
            {
                // For a repeated key, the indexer returns the values joined by commas, so each key
                // ends up with one combined entry.
                uploadParms.Set(key, form[key]);
            }

            foreach (string key in queryString)
            {
                uploadParms.Set(key, queryString[key]);
            }

            // The signature is dropped so it is not passed on as an item parameter.
            uploadParms.Remove("zsigz"); // removing signature from item parameters
            return uploadParms;
        }
    }
}
