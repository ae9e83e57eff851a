using System;
using System.Web;
using MeldaRix.Api.Models;
using SharePointConnector.Util;
using ClientObject = Microsoft.SharePoint.Client.ClientObject;

namespace SharePointConnector.Mappers
{
    /// <summary>Turns SharePoint files and folders into the API's items.</summary>
    public class SharePointSerializer
    {
        private static readonly SharePointSerializer Instance = new SharePointSerializer();

        public static SharePointSerializer GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// The item's url is built from the request (requestUri, else the current one) through the
        /// OData context; parentPath, when given, replaces the item's library path as its Path.
        /// </summary>
        public Item ToOData(ClientObject clientObject, Uri requestUri = null, string parentPath = null, ODataContext context = null, string navigationProperty = null, string requestedId = null)
        {
            var web = clientObject.Context.Web.ServerRelativeUrl;
            var relative = clientObject.ServerRelativeUrl.Substring(web.Length + 1);
            var separator = relative.IndexOf('/');
            var libraryName = separator < 0 ? relative : relative.Substring(0, separator);
            var path = separator < 0 ? "" : relative.Substring(separator);
            var id = requestedId ?? SharePointUtility.GetId(libraryName, path);
            context = context ?? new ODataContext(requestUri ?? HttpContext.Current.Request.Url, navigationProperty);

            Item item;
            var file = clientObject as Microsoft.SharePoint.Client.File;
            if (file != null)
                item = new File(id, context) { FileSizeBytes = file.Length };
            else
                item = new Folder(id, context);
            item.Name = clientObject.Name;
            item.FileName = clientObject.Name;
            item.Path = parentPath ?? "/" + libraryName + path;
            item.CreationDate = clientObject.TimeCreated;
            return item;
        }
    }
}
