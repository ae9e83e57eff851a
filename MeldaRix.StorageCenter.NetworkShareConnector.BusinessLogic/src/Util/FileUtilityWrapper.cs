/*
 * Puts the static FileUtility helpers behind the IFileUtility instance interface, so callers can
 * depend on the interface instead of the static class. Every member forwards its arguments
 * unchanged to the FileUtility method of the same purpose and returns that result. The wrapper
 * holds no state and needs no call order.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    using MeldaRix.Api.Models;
    using MeldaRix.StorageCenter.Web.Shared;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Threading.Tasks;

    public class FileUtilityWrapper : IFileUtility
    {
        public string GetDecryptedFolderPathById(string id)
        {
            return FileUtility.GetDecryptedFolderPathById(id);
        }

        /// <summary>
        /// The lookup runs synchronously on the caller's thread, and the result is handed back as
        /// an already-completed task, so awaiting it never yields.
        /// </summary>
        public Task<string> GetDecryptedFolderPathByIdAsync(string id)
        {
            return Task.FromResult(FileUtility.GetDecryptedFolderPathById(id));
        }

        public FileSystemInfo Get(string path)
        {
            return FileUtility.Get(path);
        }

        /// <summary>
        /// Two overloads differ only in the third argument: a dictionary of known roots or an HTTP
        /// request. Each passes straight through to the matching FileUtility overload.
        /// </summary>
        public Dictionary<string, RemoteReference> SetCookiesForV1Call(string parentid, FileSystemInfo fsi, Dictionary<string, RemoteReference> knownRoots)
        {
            return FileUtility.SetCookiesForV1Call(parentid, fsi, knownRoots);
        }

        public Dictionary<string, RemoteReference> SetCookiesForV1Call(string parentid, FileSystemInfo fsi, HttpRequestMessage request)
        {
            return FileUtility.SetCookiesForV1Call(parentid, fsi, request);
        }

        public string FormatForFileSystem(string input)
        {
            return FileUtility.FormatForFileSystem(input);
        }

        public bool IsFolder(string path)
        {
            return FileUtility.IsFolder(path);
        }

        /// <summary>
        /// The default overwrite of false is applied here, so callers that omit it get the same
        /// behaviour as calling FileUtility directly with false.
        /// </summary>
        public FileSystemInfo Copy(FileSystemInfo source, FileSystemInfo target, bool overwrite = false)
        {
            return FileUtility.Copy(source, target, overwrite);
        }

        public bool IsVariablePath(string path)
        {
            // The interface name is mapped onto the lowercase-named static isVariablePath.
            return FileUtility.isVariablePath(path);
        }

        public void ThrowExceptionOnDirectoryExists(string path)
        {
            FileUtility.ThrowExceptionOnDirectoryExists(path);
        }

        public void ThrowExceptionOnFileExists(string path)
        {
            FileUtility.ThrowExceptionOnFileExists(path);
        }

        public bool IsValidFilename(string fileName)
        {
            return FileUtility.IsValidFilename(fileName);
        }

        public string GetFileId(string parentId, string fileName)
        {
            return FileUtility.GetFileId(parentId, fileName);
        }

        public string GetFullNameWithImpersonation(FileSystemInfo info)
        {
            return FileUtility.GetFullNameWithImpersonation(info);
        }

        /// <summary>
        /// The search is recursive unless the caller passes false.
        /// </summary>
        public List<FileSystemInfo> GetSearchResults(string folderPath, string query, bool recursive = true)
        {
            return FileUtility.GetSearchResults(folderPath, query, recursive);
        }
    }
}
