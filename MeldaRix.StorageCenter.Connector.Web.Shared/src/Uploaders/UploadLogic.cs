using System.Collections;
using System.IO;
using SharePointConnector.Uploaders;

namespace MeldaRix.Libraries.StorageCenter
{
    public static class UploadLogic
    {
#if NETFRAMEWORK
        /// <summary>
        /// The upload's parameters from the request's form and query string (the query string's
        /// value wins): uploadid (or sid), parentid, filename, and the flags unzip, zerobyte, raw
        /// and overwrite ("true" or "1").
        /// </summary>
        public static MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders.UploadParams GetUploadParams(System.Web.HttpContext context)
        {
            System.Func<string, string> value = name => context.Request.QueryString[name] ?? context.Request.Form[name];
            System.Func<string, bool> flag = name => value(name) == "1" || string.Equals(value(name), "true", System.StringComparison.OrdinalIgnoreCase);
            return new MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders.UploadParams
            {
                UploadId = value("uploadid") ?? value("sid") ?? "",
                ParentId = value("parentid"),
                FileName = value("filename"),
                UnZip = flag("unzip"),
                ZeroByte = flag("zerobyte"),
                Raw = flag("raw"),
                Overwrite = flag("overwrite"),
                OutputFormat = value("fmt")
            };
        }

#endif
        /// <summary>
        /// A new upload is kept as one plain file in its temp folder, named by its upload id.
        /// </summary>
        public static void SetFileNameAndStreamProperties(ResumableUploadBase upload)
        {
            upload.NewFileName = upload.UploadId;
            upload.StreamEncrypt = false;
            upload.ChunkedFile = false;
            upload.ChunkCount = 0;
        }

        public static void RecursiveClearAttributes(string directory)
        {
            foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
        }

        /// <summary>
        /// Adds each file below the directory to files, its full path to its path relative to the
        /// directory, and gives the number of files added.
        /// </summary>
        public static int RecursiveIteratePath(string directory, Hashtable files)
        {
            var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var count = 0;
            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                files.Add(file, file.Substring(root.Length));
                count++;
            }
            return count;
        }
    }
}
