using System;
using System.IO;
using System.Text;
using Microsoft.SharePoint.Client;

namespace SharePointConnector.Util
{
    /// <summary>
    /// The connector's calls to SharePoint, through the client object model, on the site that the
    /// setting SharePointSiteUrl names. An item id is "library:path" (the path inside the library,
    /// "" for its root), in URL-safe Base64.
    /// </summary>
    public static class SharePointUtility
    {
        private static ClientContext GetContext()
        {
            return new ClientContext(OnPremise.ReadFromConfigFile("SharePointSiteUrl"));
        }

        private static string GetServerRelativeUrl(ClientContext context, string libraryName, string path)
        {
            return context.Web.ServerRelativeUrl + "/" + libraryName + path;
        }

        public static string GetId(string libraryName, string path)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(libraryName + ":" + path)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// The library, the path of the item inside it, and the item's own name (the last part of the path).
        /// </summary>
        public static void GetDecryptedPathById(string id, out string libraryName, out string decodedFilePath, out string fileLeafRef)
        {
            var base64 = id.Replace('-', '+').Replace('_', '/');
            var value = Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')));
            var separator = value.IndexOf(':');
            if (separator < 1)
                throw new FormatException("Invalid item id.");
            libraryName = value.Substring(0, separator);
            decodedFilePath = value.Substring(separator + 1);
            fileLeafRef = decodedFilePath.Substring(decodedFilePath.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Uploads a local file into the folder parentId under fileName; an existing file of that
        /// name is kept and the upload fails. On failure, error holds the reason.
        /// </summary>
        public static bool Upload(string fileName, string parentId, string localPath, out string error, out string fileId)
        {
            error = null;
            fileId = null;
            try
            {
                string libraryName, folderPath, folderName;
                GetDecryptedPathById(parentId, out libraryName, out folderPath, out folderName);
                using (var context = GetContext())
                using (var content = System.IO.File.OpenRead(localPath))
                {
                    var folder = context.Web.GetFolderByServerRelativeUrl(GetServerRelativeUrl(context, libraryName, folderPath));
                    folder.Files.Add(new FileCreationInformation { Url = fileName, ContentStream = content, Overwrite = false });
                    context.ExecuteQuery();
                }
                fileId = GetId(libraryName, folderPath.TrimEnd('/') + "/" + fileName);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The file or folder at the path inside the library. An item that is not there throws a
        /// ServerException (HResult -2146233088).
        /// </summary>
        public static ClientObject Get(string libraryName, string decodedFilePath, string fileLeafRef)
        {
            using (var context = GetContext())
            {
                var url = GetServerRelativeUrl(context, libraryName, decodedFilePath);
                ClientObject item = context.Web.GetFileByServerRelativeUrl(url);
                try
                {
                    context.Load(item);
                    context.ExecuteQuery();
                }
                catch (ServerException)
                {
                    item = context.Web.GetFolderByServerRelativeUrl(url);
                    context.Load(item);
                    context.ExecuteQuery();
                }
                return item;
            }
        }
    }

    public static class FileUtility
    {
        /// <summary>The library and path of the folder that the id names, or null for an id that does not decode.</summary>
        public static string GetDecryptedFolderPathById(string id)
        {
            try
            {
                string libraryName, path, name;
                SharePointUtility.GetDecryptedPathById(id, out libraryName, out path, out name);
                return libraryName + path;
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
