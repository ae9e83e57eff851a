/*
 * File system helpers for the connector. They resolve folder ids to decrypted paths, look up
 * entries, validate names and paths, copy, search, and build remote-reference cookies for V1
 * calls.
 */
using MeldaRix.Api.Models;

using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    public interface IFileUtility
    {
        string GetDecryptedFolderPathById(string id);
        Task<string> GetDecryptedFolderPathByIdAsync(string id);
        FileSystemInfo Get(string path);
        /// <summary>
        /// The two SetCookiesForV1Call overloads take either known roots or an HTTP request
        /// message, and both return a remote-reference dictionary.
        /// </summary>
        Dictionary<string, RemoteReference> SetCookiesForV1Call(string parentid, FileSystemInfo fsi, Dictionary<string, RemoteReference> knownRoots);
        Dictionary<string, RemoteReference> SetCookiesForV1Call(string parentid, FileSystemInfo fsi, HttpRequestMessage request);
        string FormatForFileSystem(string input);
        bool IsFolder(string path);
        /// <summary>
        /// Copy does not overwrite unless asked to, and search is recursive by default.
        /// </summary>
        FileSystemInfo Copy(FileSystemInfo source, FileSystemInfo target, bool overwrite = false);
        bool IsVariablePath(string path);
        void ThrowExceptionOnDirectoryExists(string path);
        void ThrowExceptionOnFileExists(string path);
        bool IsValidFilename(string fileName);
        string GetFileId(string parentId, string fileName);
        string GetFullNameWithImpersonation(FileSystemInfo info);
        List<FileSystemInfo> GetSearchResults(string folderPath, string query, bool recursive = true);
    }
}
