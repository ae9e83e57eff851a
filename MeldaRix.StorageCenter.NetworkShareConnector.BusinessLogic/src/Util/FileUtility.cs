using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using System.DirectoryServices;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    /// <summary>
    /// These static helpers map share paths to encrypted ids and back, and guard every path with
    /// the allow and deny lists. File system access runs as the impersonated user.
    /// </summary>
    public class FileUtility
    {
        #region private constants
        private const string VAR_USERNAME = "%username%";
        private const string VAR_USERDOMAIN = "%userdomain%";
        private const string VAR_HOMEDRIVE = "%HomeDrive%";
        private const string VAR_TSHOMEDRIVE = "%TSHomeDrive%";
        private const string VAR_ASSETALREADYEXISTS_MSG_FORMAT = "Cannot create a {0} when that {0} already exists.";
        #endregion

        #region private fields

        private static readonly IAuthService _authService = new AuthService();
        private static readonly ILogger<FileUtility> _logger = new SzcLogger<FileUtility>();

        #endregion

        #region ctors

        /// <summary>
        /// Initializes a new instance of the <see cref="FileUtility"/> class.
        /// </summary>
        protected FileUtility()
        {
        }

        #endregion

        /// <summary>
        /// The deny list is checked first, so a path on both lists is refused. An empty allow list
        /// refuses everything, and an empty deny list refuses nothing.
        /// </summary>
        public static bool CheckIfPathAllowed(string pathToCheck)
        {
            bool IsInList(List<string> list)
            {
                // Both sides are turned into unescaped absolute URIs with no trailing slash, so
                // "\\srv\share\" and "\\srv\share" compare equal.
                var pathUri = Uri.UnescapeDataString(new Uri(pathToCheck).AbsoluteUri).TrimEnd('/');

                // An entry of "*" matches every path. Any other entry matches the path itself and
                // what lies below it, case-insensitively, so allowing "\\srv\share" also allows
                // "\\srv\share\docs\a.txt" but not "\\srv\share2".
                return !list.Any(x => x == "*") ? list.Select(str => Uri.UnescapeDataString(new Uri(str).AbsoluteUri).TrimEnd('/')).Any(x => (pathUri + "/").StartsWith(x + "/", StringComparison.CurrentCultureIgnoreCase)) : true;
            }

            // A null or empty path is refused before any URI is built from it.
            var IsAllowed = pathToCheck.HasValue()
                && !IsInList(ParseCsvList(V6Config.Get<NetworkShareConnectorOptions>().BlackList))
                && IsInList(ParseCsvList(V6Config.Get<NetworkShareConnectorOptions>().WhiteList));

            _logger.LogDebug($"BW Check IsPathAllowed: {IsAllowed}, Path: {pathToCheck}");

            return IsAllowed;
        }

        /// <summary>
        /// Validates if path is not null or empty and returns file or folder
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static FileSystemInfo Get(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                _logger.LogError("Missing 'id' or 'path' parameter.");
                // An empty path is reported as not found, not as a bad request, in line with the
                // other resolution failures.
                throw new ODataException(HttpStatusCode.NotFound, "File path could not be resolved.");
            }
            try
            {
                return GetItem(path);
            }
            catch (ODataException)
            {
                // ODataExceptions pass through unchanged so their status, such as Forbidden,
                // survives. Any other error becomes NotFound.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred");
                throw new ODataException(HttpStatusCode.NotFound, ex.Message);
            }
            finally
            {
                _logger.LogDebug($"Get Exit.");
            }
        }

        /// <summary>
        /// Converts the path to encrypted path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Item GetEncryptedPath(string path)
        {
            Item item = new Item();

            // The id is only issued for an allowed path, so an id cannot be minted for a denied
            // share.
            if (!CheckIfPathAllowed(path))
            {
                throw new ODataException(System.Net.HttpStatusCode.Forbidden, "Path not allowed.");
            }

            string key = OnPremise.GetEncryptionKey(),
                id = OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64(path, key));

            if (IsFolder(path))
            {
                item.Id = id;
            }
            else
            {
                // A file id also encrypts the last write time, so it changes whenever the file is
                // written. StreamID stays the path-only id.
                DateTime lastModified = System.IO.File.GetLastWriteTimeUtc(path);
                item.Id = OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64($"{path}?{lastModified}", key));
            }

            item.StreamID = id;
            return item;
        }


        /// <summary>
        /// Converts the id to decrypt path
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string GetDecryptedFolderPathById(string id)
        {
            string decodedIdString = OnPremise.DecodeId(id);
            string key = OnPremise.GetEncryptionKey();
            // An empty decryption result is returned as is, without variable resolution or the
            // local path check.
            string initialPath;
            try
            {
                initialPath = EncryptionService.Instance.DecryptFromBase64(decodedIdString, key);
            }
            catch (Exception ex) when (ex is EncryptionException || ex is FormatException || ex is ArgumentException)
            {
                // An id that this service did not make stands for no path.
                return string.Empty;
            }
            if (string.IsNullOrEmpty(initialPath))
            {
                return initialPath;
            }
            string path;
            string domainSegment = null;
            string userSegment = null;
            if (isVariablePath(initialPath))
            {
                var identity = _authService.RunImpersonated(() =>
                {
                    return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                });

                if (identity != null)
                {
                    var identityParts = identity.Split('\\');
                    if (identityParts.Length > 0)
                    {
                        domainSegment = identityParts[0];
                    }

                    if (identityParts.Length > 1)
                    {
                        userSegment = identityParts[1];
                    }
                }
            }
            path = initialPath;
            // The variables are replaced case-insensitively, in a fixed order. A variable whose
            // value cannot be found fails the whole call with NotFound rather than leaving the
            // token in the path.
            if (isUserNamePath(path))
            {
                if (string.IsNullOrEmpty(userSegment))
                {
                    throw new ODataException(System.Net.HttpStatusCode.NotFound, "%username% variable in path could not be resolved.");
                }
                path = Regex.Replace(path, VAR_USERNAME, userSegment, RegexOptions.IgnoreCase);
            }

            if (isUserDomainPath(path))
            {
                if (string.IsNullOrEmpty(domainSegment))
                {
                    throw new ODataException(System.Net.HttpStatusCode.NotFound, "%userdomain% variable in path could not be resolved.");
                }
                path = Regex.Replace(path, VAR_USERDOMAIN, domainSegment, RegexOptions.IgnoreCase);
            }

            if (isHomeDrivePath(path))
            {
                string driveVal = null;
                // Home drive lookup needs both the domain and the user. It queries the configured
                // domain controllers, or the WinNT provider when none are configured.
                if (!string.IsNullOrEmpty(domainSegment) && !string.IsNullOrEmpty(userSegment))
                {
                    string homeDirectoryProperty = "HomeDirectory";

                    var dcs = Configuration.DomainControllers;
                    if (dcs.Count() > 0)
                    {
                        driveVal = OnPremise.GetUserPropertyFromDomainController(dcs, userSegment, homeDirectoryProperty);
                    }
                    else
                    {
                        using DirectoryEntry entry = new DirectoryEntry("WinNT://" + domainSegment + "/" + userSegment);
                        var prop = entry.Properties[homeDirectoryProperty];
                        if (prop != null && prop.Value != null)
                        {
                            driveVal = prop.Value.ToString();
                        }
                    }
                }
                if (string.IsNullOrEmpty(driveVal))
                {
                    throw new ODataException(System.Net.HttpStatusCode.NotFound, "%HomeDrive% variable in path could not be resolved.");
                }
                path = Regex.Replace(path, VAR_HOMEDRIVE, driveVal, RegexOptions.IgnoreCase);
            }

            if (isTSHomeDrivePath(path))
            {
                string driveVal = null;
                if (!string.IsNullOrEmpty(domainSegment) && !string.IsNullOrEmpty(userSegment))
                {
                    string userParameters = null;
                    string parametersProperty = "Parameters";

                    var dcs = Configuration.DomainControllers;
                    if (dcs.Count() > 0)
                    {
                        userParameters = OnPremise.GetUserPropertyFromDomainController(dcs, userSegment, parametersProperty);
                    }
                    else
                    {
                        using DirectoryEntry entry = new DirectoryEntry("WinNT://" + domainSegment + "/" + userSegment);
                        var prop = entry.Properties[parametersProperty];
                        if (prop != null && prop.Value != null)
                        {
                            userParameters = prop.Value.ToString();
                        }
                    }

                    // The Parameters attribute is searched for the CtxWFHomeDir value. A parse
                    // failure is only logged and then surfaces as the NotFound below.
                    if (userParameters != null)
                    {
                        try
                        {
                            driveVal = GetUserParamsValue(userParameters, "CtxWFHomeDir");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "An error occurred");
                        }
                    }
                }

                if (string.IsNullOrEmpty(driveVal))
                {
                    throw new ODataException(System.Net.HttpStatusCode.NotFound, "%TSHomeDrive% variable in path could not be resolved.");
                }
                path = Regex.Replace(path, VAR_TSHOMEDRIVE, driveVal, RegexOptions.IgnoreCase);
            }

            // Ids built by GetFileId add "?" and the last write time after the path. That suffix
            // is cut off here, so the path alone comes back.
            var parametersIndex = path.IndexOf('?');
            if (parametersIndex > 0)
            {
                path = path.Substring(0, parametersIndex);
            }

            // Paths on a local, non-network drive are rejected, so ids can only reach network
            // shares.
            if (IsLocalPath(path))
            {
                throw new ODataException(System.Net.HttpStatusCode.NotFound, "Invalid Path: " + path);
            }

            return path;
        }

        /// <summary>
        /// Returns true if the path refers to a local drive, if it is null or empty, or if it is a UNC path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static bool IsLocalPath(string path)
        {
            var isLocal = false;
            if (!String.IsNullOrEmpty(path))
            {
                Uri uriPath = new Uri(path);
                if (!uriPath.IsUnc)
                {
                    var rootPath = Path.GetPathRoot(path);
                    if (!String.IsNullOrEmpty(rootPath))
                    {
                        DriveInfo pathDrive = new DriveInfo(rootPath);
                        isLocal = pathDrive.DriveType != DriveType.Network;
                    }
                }
            }
            return isLocal;
        }

        /// <summary>
        /// Get single parameter from user parameters byte array
        /// </summary>
        /// <param name="userParametersText">Bytes array returned from j.user Parameters</param>
        /// <param name="propertyName">Property to search for</param>
        /// <param name="isInteger">Set tru if property is an integer, otherwise it will be returned as hex string</param>
        /// <returns></returns>
        public static string GetUserParamsValue(string userParametersText, string propertyName, bool isInteger = false)
        {

            //  Note: in the follwoing code (GetUserParamsValue) some char values are decimals and have no reason or , get in the code
            // the code is from while ago, it just works so why change it.
            // if it's not brocker, why fix it!

            int propIndex = userParametersText.IndexOf(propertyName);
            // A property that does not appear gives null, which callers treat as unresolved.
            if (propIndex < 0)
            {
                return null;
            }

            var encodedText = Encoding.Unicode.GetBytes(userParametersText);
            // The value starts right after the property name. For example, a name of 12 characters
            // at character 10 starts the value at byte (10+12)*2 = 44.
            var bufferIndex = (propIndex + propertyName.Length) * 2;
            UInt16 bufferLength = Convert.ToUInt16(encodedText[propIndex * 2 - 4]);

            var values = new List<byte>();
            if (isInteger)
            {
                // Each value byte is read from a pair of encoded bytes, so the loop steps by 2.
                for (var i = bufferIndex; i <= Convert.ToInt32(bufferIndex + (bufferLength - 1)); i += 2)
                {
                    var hexString = ((char)encodedText[i]) + "" + ((char)encodedText[i + 1]);

                    values.Add(Convert.ToByte(Int32.Parse(hexString)));

                }
                return BitConverter.ToUInt32(values.ToArray(), 0).ToString();
            }
            else
            {
                for (var i = bufferIndex; i <= Convert.ToInt32(bufferIndex + (bufferLength - 3)); i += 2)
                {
                    var hexString = ((char)encodedText[i]) + "" + ((char)encodedText[i + 1]);
                    var intValue = Convert.ToInt32(hexString, 16);

                    values.Add(Convert.ToByte(intValue));

                }
                return Encoding.ASCII.GetString(values.ToArray());
            }
        }
        #region private methods

        private static FileSystemInfo GetItem(string path)
        {
            _logger.LogDebug($"GetItem Enter.");
            // Every item lookup passes the allow and deny check, including each search hit.
            if (!CheckIfPathAllowed(path))
            {
                throw new ODataException(System.Net.HttpStatusCode.Forbidden, "Path not allowed.");
            }

            if (IsFolder(path))
            {
                return _authService.RunImpersonated(() =>
                {
                    return new DirectoryInfo(path);
                });

            }

            return _authService.RunImpersonated(() =>
            {
                return new FileInfo(path);
            });
        }

        #endregion

        /// <summary>
        /// The "?" before the timestamp is the separator that GetDecryptedFolderPathById strips
        /// again.
        /// </summary>
        public static string GetFileId(string fileSystemPath)
        {
            DateTime lastModified = _authService.RunImpersonated(() =>
            {
                var fileInfo = new FileInfo(fileSystemPath);
                return fileInfo.LastWriteTimeUtc;
            });
            string key = OnPremise.GetEncryptionKey();
            return OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64(fileSystemPath + "?" + lastModified, key));
        }

        /// <summary>
        /// Gets id for a fole in a parent folder
        /// </summary>
        /// <param name="parentId">Id of parent folder</param>
        /// <param name="fileName">Child file name</param>
        /// <returns></returns>
        public static string GetFileId(string parentId, string fileName)
        {
            // The name must be a single path component. Separators, the volume separator, "." and
            // ".." are refused so the id cannot point outside the parent folder.
            if (string.IsNullOrEmpty(fileName)
                || fileName == "." || fileName == ".."
                || fileName.IndexOf(Path.DirectorySeparatorChar) >= 0
                || fileName.IndexOf(Path.AltDirectorySeparatorChar) >= 0
                || fileName.IndexOf(Path.VolumeSeparatorChar) >= 0)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Invalid file name.");
            }

            var folderPath = GetDecryptedFolderPathById(parentId);
            // Any trailing separator on the parent is trimmed, so exactly one separator joins the
            // two parts.
            return GetFileId($"{folderPath.TrimEnd(Path.DirectorySeparatorChar)}{Path.DirectorySeparatorChar}{fileName}");
        }

        /// <summary>
        /// Checks whether the given path refers to an existing directory on disk.
        /// </summary>
        /// <param name="path">The path to test.</param>
        /// <returns><c>true</c> if path refers to a directory; otherwise <c>false</c>.</returns>
        /// <exception cref="ODataException">Thrown if the attributes of the path cannot be retrieved.</exception>
        public static bool IsFolder(string path)
        {
            try
            {
                return _authService.RunImpersonated(() =>
                   {
                       return ((System.IO.File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory);
                   });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check folder");
                // A path that is missing or unreadable surfaces as NotFound, and callers such as
                // GetEncryptedPath rely on that.
                throw new ODataException(System.Net.HttpStatusCode.NotFound, ex.Message);
            }
        }

        /// <summary>
        /// Returns true is any one of the variable path format is detected in the given path
        /// </summary>
        /// <param name="path">Path that needs to be verified. It will return false if null and in case of any other random path.</param>
        /// <returns></returns>
        public static bool isVariablePath(string path)
        {
            // Null or empty gives false without calling the helpers below, which would throw on
            // null.
            return !String.IsNullOrEmpty(path) && (isUserNamePath(path) || isUserDomainPath(path) || isHomeDrivePath(path) || isTSHomeDrivePath(path));
        }

        /// <summary>
        /// Checks if the given path contains %username% variable in it.
        /// </summary>
        /// <param name="path">Path that needs to be verified.</param>
        /// <returns>True/False based on availability of the format in the given path</returns>
        public static bool isUserNamePath(string path)
        {
            return path.IndexOf(VAR_USERNAME, System.StringComparison.OrdinalIgnoreCase) > -1;
        }
        /// <summary>
        /// Checks if the given path contains %userdomain% variable in it.
        /// </summary>
        /// <param name="path">Path that needs to be verified.</param>
        /// <returns>True/False based on availability of the format in the given path</returns>
        public static bool isUserDomainPath(string path)
        {
            return path.IndexOf(VAR_USERDOMAIN, System.StringComparison.OrdinalIgnoreCase) > -1;
        }
        /// <summary>
        /// Checks if the given path contains %homedrive% variable in it.
        /// </summary>
        /// <param name="path">Path that needs to be verified.</param>
        /// <returns>True/False based on availability of the format in the given path</returns>
        public static bool isHomeDrivePath(string path)
        {
            return path.IndexOf(VAR_HOMEDRIVE, System.StringComparison.OrdinalIgnoreCase) > -1;
        }
        /// <summary>
        /// Checks if the given path contains %TSHomedrive% variable in it.
        /// </summary>
        /// <param name="path">Path that needs to be verified.</param>
        /// <returns>True/False based on availability of the format in the given path</returns>
        public static bool isTSHomeDrivePath(string path)
        {
            return path.IndexOf(VAR_TSHOMEDRIVE, System.StringComparison.OrdinalIgnoreCase) > -1;
        }


        /// <summary>
        /// Copies a file or folder to another location
        /// </summary>
        /// <param name="source">The file or folder to be copied</param>
        /// <param name="target">The target destination folder or file</param>
        /// <param name="overwrite">If false and target exists an exception will be thrown</param>
        public static FileSystemInfo Copy(FileSystemInfo source, FileSystemInfo target, bool overwrite = false)
        {
            //target must always exist when moving or copying
            if (!target.Exists) throw new ODataException(HttpStatusCode.NotFound, "Target folder not found");
            //if file
            if ((source.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
            {
                string targetName = Path.Combine(target.FullName, source.Name);
                return ((FileInfo)source).CopyTo(targetName, overwrite);
            }

            //if source is a folder and target is a file, then a folder by the same name as target will be searched for/created.
            DirectoryInfo sourceFolder = (DirectoryInfo)source,
                targetFolder = null;
            // A folder copied onto an existing file replaces that file with a folder of the same
            // name only when overwrite is set, and the copy goes into that folder.
            if ((target.Attributes & FileAttributes.Directory) != FileAttributes.Directory)
            {
                targetFolder = ((FileInfo)target).Directory;
                if (overwrite)
                {
                    var targetFolderName = target.Name;
                    target.Delete();
                    targetFolder = targetFolder.CreateSubdirectory(targetFolderName);
                }
                else
                {
                    throw new ODataException(HttpStatusCode.Conflict, $"Cannot create directory: a file named {target.Name} already exists");
                }

            }
            else targetFolder = (DirectoryInfo)target;

            var newFolder = targetFolder.CreateSubdirectory(source.Name);
            foreach (FileSystemInfo fsi in sourceFolder.EnumerateFileSystemInfos())
            {
                // Children are always copied with overwrite off, so a name collision inside the
                // new folder throws.
                Copy(fsi, newFolder, false);
            }
            return newFolder;
        }

        /// <summary>
        /// A new id is linked to the root of its parent id, so later calls can find the real root.
        /// Unknown parents and ids already present are left alone.
        /// </summary>
        public static Dictionary<string, RemoteReference> SetCookiesForV1Call(string parentid, FileSystemInfo fsi, Dictionary<string, RemoteReference> knownRoots)
        {
            string key = OnPremise.GetEncryptionKey(),
                id = OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64(GetFullNameWithImpersonation(fsi), key));

            if (!string.IsNullOrEmpty(id) && id != parentid && knownRoots.ContainsKey(parentid) && !knownRoots.ContainsKey(id))
            {
                RemoteReference currentRealRoot = knownRoots[parentid];
                knownRoots.Add(id, currentRealRoot);
            }

            return knownRoots;
        }

        public static Dictionary<string, RemoteReference> SetCookiesForV1Call(string parentid, FileSystemInfo fsi, System.Net.Http.HttpRequestMessage request)
        {
            // This expects the request to carry a "knownRoots" entry and updates that same
            // dictionary.
            Dictionary<string, RemoteReference> knownRoots = (Dictionary<string, RemoteReference>)request.Properties["knownRoots"];

            string key = OnPremise.GetEncryptionKey(),
                id = OnPremise.EncodeId(EncryptionService.Instance.EncryptToBase64(GetFullNameWithImpersonation(fsi), key));

            if (!string.IsNullOrEmpty(id) && id != parentid && knownRoots.ContainsKey(parentid) && !knownRoots.ContainsKey(id))
            {
                RemoteReference currentRealRoot = knownRoots[parentid];
                knownRoots.Add(id, currentRealRoot);
            }

            return knownRoots;
        }


        public static bool IsValidFilename(string fileName)
        {
            return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) == -1;
        }

        /// <summary>
        /// Removes illegal characters from a file or folder name.
        /// </summary>
        /// <param name="input">File or folder name to be formatted.</param>
        /// <returns>A formatted file or folder name.</returns>
        public static string FormatForFileSystem(string input)
        {
            // Common illegal characters get readable substitutes first. Anything still invalid is
            // then dropped by the regex.
            input = input.Replace("\\", "-");
            input = input.Replace("/", "-");
            input = input.Replace(":", "-");
            input = input.Replace("*", "");
            input = input.Replace("?", "");
            input = input.Replace("\"", "'");
            input = input.Replace("<", "");
            input = input.Replace(">", "");
            input = input.Replace("|", "-");

            string regexpPattern = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            string invalidCharactersRegex = string.Format("[{0}]+", regexpPattern);
            input = Regex.Replace(input, invalidCharactersRegex, "");

            // remove any trailing dots as MeldaRix does not allow them in file or folder names
            do
            {
                input = input.Trim().TrimEnd(new char[] { '.' });
            } while (input.Length > 0 && Char.IsWhiteSpace(input[input.Length - 1]));

            return input;
        }

        /// <summary>
        /// Recursively search for path with wild cards or a portion of path without wild cards specifeid by query.
        /// </summary>
        /// <param name="folderPath">starting path of search</param>
        /// <param name="query">if query string starts and ends with quotes then consiered an exact match on file/folder name otherwise
        /// the query is surrounded with wild cards to do a contains on file/folder name</param>
        /// <returns></returns>
        public static List<FileSystemInfo> GetSearchResults(string folderPath, string query, bool recursive = true)
        {
            var fsis = new List<FileSystemInfo>();
            query = query.Trim();

            // A query wrapped in quotes is an exact name match. A lone quote character is not
            // treated as quoted.
            if (query.Length > 1 && query.StartsWith("\"") && query.EndsWith("\""))
            {
                //if exact match, trim the preceding and trailing quote
                query = query.Substring(1, query.Length - 2);
            }
            else
            {
                //this is a "contains" search. add * to front and end if not there.
                if (!query.StartsWith("*"))
                {
                    query = $"*{query}";
                }
                if (!query.EndsWith("*"))
                {
                    query = $"{query}*";
                }
            }

            SearchOption so = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

            // Folders are listed before files. Each hit goes through GetItem, so a denied path
            // throws and aborts the whole search.
            foreach (string dirPath in Directory.GetDirectories(folderPath, query, so))
            {
                fsis.Add(GetItem(dirPath));
            }

            foreach (string filePath in Directory.GetFiles(folderPath, query, so))
            {
                fsis.Add(GetItem(filePath));
            }

            return fsis;
        }

        public static string GetFullNameWithImpersonation(FileSystemInfo info)
        {
            try
            {
                return _authService.RunImpersonated(() =>
                {
                    return ToSharePath(info.FullName);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "GetFullNameWithImpersonation error");
                // If impersonation fails, the name is read under the process identity instead.
                return ToSharePath(info.FullName);
            }
        }

        /// <summary>
        /// A share path such as //server/share/dir keeps its form. Where "/" separates paths the
        /// file system shortens it to /server/share/dir, so the leading slash is put back.
        /// </summary>
        public static string ToSharePath(string fullName)
        {
            return Path.DirectorySeparatorChar == '/' && fullName.StartsWith("/") && !fullName.StartsWith("//") ? "/" + fullName : fullName;
        }

        public static void ThrowExceptionOnDirectoryExists(string path)
        {
            if (Directory.Exists(path))
            {
                throw new ODataException(System.Net.HttpStatusCode.Conflict, string.Format(VAR_ASSETALREADYEXISTS_MSG_FORMAT, "directory"));
            }
        }

        public static void ThrowExceptionOnFileExists(string path)
        {
            if (System.IO.File.Exists(path))
            {
                throw new ODataException(System.Net.HttpStatusCode.Conflict, string.Format(VAR_ASSETALREADYEXISTS_MSG_FORMAT, "file"));
            }
        }

        /// <summary>
        /// Splits a comma separated list into its trimmed, non-empty items.
        /// </summary>
        /// <param name="listItemsCSV">Comma separated list; may be null.</param>
        /// <returns>The items of the list, or an empty list.</returns>
        internal static List<string> ParseCsvList(string listItemsCSV)
        {
            // A null input gives an empty list, and blank entries are dropped.
            var list = listItemsCSV?.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
            return list ?? new List<string>();
        }
    }
}
