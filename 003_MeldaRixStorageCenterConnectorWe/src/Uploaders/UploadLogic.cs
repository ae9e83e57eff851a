using System.Collections;
using System.IO;
using SharePointConnector.Uploaders;

namespace MeldaRix.Libraries.StorageCenter
{
    public static class UploadLogic
    {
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
