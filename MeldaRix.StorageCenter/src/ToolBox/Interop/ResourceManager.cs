/*
 * Writes embedded resources of the executing assembly to files in the common temp folder when they
 * are needed, and deletes them when the process exits. EnsureInitialized works out the target path
 * and writes the resource only if no file exists there yet. Unless told not to, it records the
 * file for removal. The static constructor hooks ProcessExit to delete every recorded file. One
 * lock covers both extraction and the record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace MeldaRix.StorageCenter.ToolBox.Interop
{
    public static class ResourceManager
    {
        
        public const string WinProtect = "WinProtect.exe";
        private static readonly object SyncLock = new();
        /// <summary>
        /// Maps a resource name to its extracted path; each entry here is deleted at exit.
        /// </summary>
        private static readonly Dictionary<string, string> ExtractedFiles = new Dictionary<string, string>();

        public static string EnsureInitialized(string name, bool doNotRemove = false)
        {
            string path = Path.Combine(CommonAppFolders.TempFolder, name);
            path.EnsureDirectoryExists();
            lock (SyncLock)
            {
                // An existing file at the path is reused without checking its content.
                if (!File.Exists(path))
                {
                    // The doubled braces keep a {0} placeholder, which string.Format fills with
                    // the specific cause below.
                    string errorMessage = $"Unpack of {name} to {path} failed: {{0}}";
                    // The resource is matched by suffix, and the first manifest name ending with
                    // the given name wins. If none matches, an ApplicationException is thrown.
                    string resName = Assembly.GetExecutingAssembly().GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(name))
                        ?? throw new ApplicationException(string.Format(errorMessage, "Resource Id for "+ name +" not found."));
                    using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName) ?? 
                                          throw new ApplicationException(string.Format(errorMessage, "Resource stream " + resName + " not found.")))
                    {
                        using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write))
                        {
                            input.CopyTo(output);
                        }
                    }
                    
                }
                // doNotRemove only skips adding the entry. If an earlier call already recorded the
                // name, the file is still deleted at exit.
                if (!doNotRemove)
                {
                    ExtractedFiles[name] = path;   
                }
            }
            return path;
        }

        static ResourceManager()
        {
            // The handler reads the dictionary without taking SyncLock.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                foreach (var item in ExtractedFiles)
                {
                    File.Delete(item.Value);
                }
            };
        }

    }
}
