/*
 * Deletes a directory tree depth-first. Files in each folder are reset to normal attributes so
 * read-only ones can be removed, subfolders are emptied recursively, and then the now-empty folder
 * is deleted.
 */
using System.IO;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.Util
{
    public class FileManager : IFileManager
    {
        public void DeleteDirectory(string path)
        {
            //Now Delete all the fiels recursively from the folder
            string[] files = Directory.GetFiles(path);
            string[] dirs = Directory.GetDirectories(path);
            foreach (string file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }
            Directory.Delete(path, false);
        }
    }
}
