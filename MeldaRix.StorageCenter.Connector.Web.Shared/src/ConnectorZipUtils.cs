/*
 * Extracts every file entry of a zip archive into a destination directory, overwriting existing
 * files. Before extraction, each entry's folder part and file name are passed through separate
 * sanitizers and recombined.
 */
using System.IO;
using MeldaRix.Libraries.StorageCenter;
using Ionic.Zip;
using ExtractExistingFileAction = Ionic.Zip.ExtractExistingFileAction;

namespace MeldaRix.StorageCenter.Connector.Web.Shared
{
    public static class ConnectorZipUtils
    {
        public static void UnzipToDirectory(string zipFilePath, string destinationPath)
        {
            UnzipToDirectoryIonic(zipFilePath, destinationPath);
        }

        static void UnzipToDirectoryIonic(string zipFilePath, string destinationPath)
        {
            using (var zipFile = ZipFile.Read(zipFilePath))
            {
                foreach (ZipEntry entry in zipFile.EntriesSorted)
                {
                    // Directory entries are skipped here; only file entries are renamed and
                    // extracted.
                    if (entry.IsDirectory)
                    {
                        continue;
                    }
                    var directoryPath = Path.GetDirectoryName(entry.FileName);
                    if (!string.IsNullOrEmpty(directoryPath))
                    {
                        // Strips the folder prefix so only the name part reaches the filename
                        // sanitizer. For example, docs/a.txt keeps docs for the folder and leaves
                        // /a.txt for the name.
                        entry.FileName = entry.FileName.Remove(0, directoryPath.Length);
                    }
                    entry.FileName = Path.Combine(Utils.SanitizeFolderPath(directoryPath), Utils.SanitizeFilename(entry.FileName));
                    entry.Extract(destinationPath, ExtractExistingFileAction.OverwriteSilently);
                }
            }
        }

    }
}
