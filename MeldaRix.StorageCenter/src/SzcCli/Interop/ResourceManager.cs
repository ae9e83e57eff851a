/*
 * Extracts embedded assembly resources to files under a base folder and returns their paths. The
 * base folder is the app temp folder unless SetBasePath changed it first. A file already at the
 * target path is reused without extracting again, and each path requested without doNotRemove is
 * recorded so a process-exit handler deletes it.
 */
using System.Reflection;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace MeldaRix.StorageCenter.SzcCli.Interop
{
    public static class ResourceManager
    {
        public const string WinProtect = "WinProtect.exe";

        private static readonly object SyncLock = new object();
        /// <summary>
        /// Key and value are the same path, so repeated requests record a file once.
        /// </summary>
        private static readonly Dictionary<string, string> ExtractedFiles = new Dictionary<string, string>();

        private static string _basePath;

        static ResourceManager()
        {
            _basePath = CommonAppFolders.TempFolder;
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                foreach (var kvp in ExtractedFiles)
                {
                    File.Delete(kvp.Value);
                }
            };
        }

        /// <summary>
        /// Applies only to later EnsureInitialized calls; paths already handed out keep the old
        /// folder.
        /// </summary>
        public static void SetBasePath(string path)
        {
            _basePath = path;
        }

        public static string EnsureInitialized(string name, bool doNotRemove = false)
        {
            string path = Path.Combine(_basePath, name);
            path.EnsureDirectoryExists();

            // The existence check and the write share one lock, so two callers cannot extract the
            // same file at once.
            lock (SyncLock)
            {
                if (!File.Exists(path))
                {
                    string errorFmt = $"Unpack of {name} to {path} failed: {{0}}";
                    var assembly = Assembly.GetExecutingAssembly();
                    // Matches by name suffix and the first match wins, whatever namespace prefix
                    // the resource name carries.
                    string? resName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(name));
                    if (resName == null)
                    {
                        throw new ApplicationException(string.Format(errorFmt, "Resource Id for " + name + " not found."));
                    }

                    using (Stream stream = assembly.GetManifestResourceStream(resName) ??
                                           throw new ApplicationException(string.Format(errorFmt, "Resource stream " + resName + " not found.")))
                    using (FileStream outputStream = new FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(outputStream);
                    }
                }

                // A file that was already on disk is registered too, so it is also deleted at
                // exit.
                if (!doNotRemove)
                {
                    ExtractedFiles[path] = path;
                }
            }

            return path;
        }
    }
}
