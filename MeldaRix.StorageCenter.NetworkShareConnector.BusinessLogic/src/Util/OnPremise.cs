/*
 * Static helpers for the on-premise connector: URL-safe ID encoding and decoding, a cached
 * encryption key, retrying directory deletion, a user-property lookup across domain controllers,
 * and upload cleanup. The key, the logger and the auth service are static, so every caller in the
 * process shares them. CleanupUploadTempFolders builds on DeleteDirectory, running it once under
 * the current identity and once inside RunImpersonated.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util
{
    using Microsoft.Extensions.Logging;
    using MeldaRix.Libraries;
    using MeldaRix.Libraries.Logging;
    using MeldaRix.Libraries.V6Compatibility;
    using MeldaRix.StorageCenter.Common.Configuration;
    using MeldaRix.StorageCenter.Common.Security;
    using MeldaRix.StorageCenter.Web.Shared.Authentication;
    using System;
    using System.IO;
    using System.Threading;
    using ILogger = Microsoft.Extensions.Logging.ILogger;

    public class OnPremise
    {
        /// <summary>
        /// Holds the key after the first load by GetEncryptionKey; assigning through the public
        /// setter replaces what later calls return.
        /// </summary>
        public static string _encryptionKey { get; set; } = string.Empty;
        private static readonly ILogger<OnPremise> _logger = new SzcLogger<OnPremise>();
        private static readonly IAuthService _authService = new AuthService();

        /// <summary>
        /// Swaps the base64 characters that clash with URLs before escaping, for example "a+b/c=="
        /// becomes "a-b!c__". DecodeId reverses this, which holds only because '!', '-' and '_'
        /// never occur in standard base64 input.
        /// </summary>
        public static string EncodeId(string base64)
        {
            if (String.IsNullOrEmpty(base64))
                return String.Empty;

            return Uri.EscapeUriString(base64.Replace('/', '!')
                .Replace('+', '-')
                .Replace('=', '_'));
        }

        public static string DecodeId(string encodedBase64)
        {
            if (String.IsNullOrEmpty(encodedBase64))
                return String.Empty;

            // Unescaping must come first so that percent-escaped characters are restored before
            // the character swap reverses EncodeId.
            encodedBase64 = Uri.UnescapeDataString(encodedBase64);
            return encodedBase64.Replace('!', '/')
                .Replace('-', '+')
                .Replace('_', '=');
        }

        public static string GetEncryptionKey()
        {
            if (String.IsNullOrEmpty(_encryptionKey))
            {
                // The stored option value is unprotected once here, and the result is reused by
                // every later call until the property is reset.
                _encryptionKey = PlatformEncryption.UnprotectBase64(V6Config.Get<NetworkShareConnectorOptions>().TempData3);
            }
            return _encryptionKey;
        }

        public static bool DeleteDirectory(string path)
        {
            var retryCount = 0;
            bool success = false;
            string error = "";
            // Attempts a recursive delete up to 11 times: the first try plus 10 retries, with a
            // 100 ms sleep before each retry. If every attempt throws, the loop exits with success
            // still false.
            while (true)
            {
                try
                {
                    Directory.Delete(path, true);
                    success = true;
                }
                catch (Exception e)
                {
                    error = $"Exception trying to delete {path}.";
                    _logger.LogError(e, error);
                    // The check happens before the increment, so the failure on the attempt where
                    // retryCount is already 10 ends the loop without another sleep.
                    if (retryCount == 10)
                        break;

                    retryCount++;
                    Thread.Sleep(100);
                    continue;
                }
                break;
            }

            error = $"The result of trying a delete on {path} is {success}";
            _logger.LogDebug(error);
            return success;
        }

        /// <summary>
        /// Reads a property of a user account from the first domain controller that has it.
        /// </summary>
        public static string GetUserPropertyFromDomainController(IEnumerable<string> domainControllers, string userName, string propertyName)
        {
            foreach (var dc in domainControllers)
            {
                try
                {
                    // The filter matches person objects by sAMAccountName, and the searcher loads
                    // only the requested property.
                    using var searcher = new System.DirectoryServices.DirectorySearcher(new System.DirectoryServices.DirectoryEntry("LDAP://" + dc),
                        $"(&(objectCategory=person)(sAMAccountName={userName}))", new[] { propertyName });
                    var value = searcher.FindOne()?.Properties[propertyName];
                    if (value != null && value.Count > 0)
                    {
                        // A non-empty property returns at once, even when its first value is null.
                        // Controllers later in the list are then not queried.
                        return value[0]?.ToString();
                    }
                }
                catch (Exception e)
                {
                    // A failing controller is logged and skipped, and the loop moves on to the
                    // next one.
                    _logger.LogError(e, $"Reading {propertyName} of {userName} from {dc} failed.");
                }
            }
            // Reached when the list is empty or no controller returned a value.
            return null;
        }

        public static void CleanupUploadTempFolders(string uploadID, long fileSize, string finalStatus, ThreadedUpload job, string tempFolderInTarget)
        {
            // The upload is reported as finished before any deletion, and fileSize is passed as
            // both size arguments.
            MeldaRix.Libraries.StorageCenter.UploadList.FinishedOneStepUpload(uploadID, fileSize, fileSize, finalStatus);
            DeleteDirectory(job.TempDir);
            // The target-side temp folder is deleted inside RunImpersonated, while job.TempDir
            // above is deleted under the process's own identity.
            _authService.RunImpersonated(() =>
            {
                return DeleteDirectory(tempFolderInTarget);
            }, null);
        }
    }
}
