/*
 * Helpers for the storage diagnostic: formatting GB totals, plain HTTP GETs, moving files, and
 * resolving the service API base URL and the current account id. GetAccountId combines
 * GetSfApiBaseUrl and SendRequest to read the branding endpoint of the configured service URL.
 */
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.StorageCenter.SzcCli.Commands;

namespace MeldaRix.StorageCenter.SzcCli.StorageDiagnostic
{
    public static class Utils
    {
        private static readonly IMeldaRixAuthService MeldaRixAuthService = new MeldaRixAuthService();

        /// <summary>
        /// Takes a size in GB. Zero, or one and above, stays in GB; smaller values are multiplied
        /// by 1024 to MB, and again to KB if still below 1, then rounded to three places. Examples:
        /// 0.5 gives 512 MB and 0.0005 gives 524.288 KB.
        /// </summary>
        public static string RelevantSize(double size)
        {
            if (size == 0.0 || size >= 1.0)
            {
                return $"{Math.Round(size, 3)} GB";
            }

            size *= 1024;
            if (size >= 1.0)
            {
                return $"{Math.Round(size, 3)} MB";
            }

            size *= 1024;
            return $"{Math.Round(size, 3)} KB";
        }

        /// <summary>
        /// The default timeout is 15 minutes in ms, and a proxy is set only when one is configured.
        /// The whole body is read as UTF-8. GetResponse throws WebException on error status codes,
        /// and it reaches the caller.
        /// </summary>
        public static string SendRequest(string uri, int timeout = 15 * 60 * 1000)
        {
            string jsonResult;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Timeout = timeout;
            if (Libraries.StorageCenter.OnPremise.IsProxyConfigured())
            {
                request.Proxy = Libraries.StorageCenter.OnPremise.GetProxyObject();
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    jsonResult = sr.ReadToEnd();
                }
            }

            return jsonResult;
        }

        /// <summary>
        /// Never throws: any exception, including a destination that already exists, is logged and
        /// returned as false. Success also requires the destination file to exist after the move.
        /// </summary>
        public static bool MoveFile(string sourceFilePath, string destFilePath)
        {
            Program.Logger.LogDebug("Moving file: " + sourceFilePath + " to " + destFilePath);
            try
            {
                new FileInfo(destFilePath).Directory.Create();
                File.Move(sourceFilePath, destFilePath);

                if (File.Exists(destFilePath))
                {
                    Program.Logger.LogDebug("Moved successfully: " + sourceFilePath + " to " + destFilePath);
                    return true;
                }
                else
                {
                    Program.Logger.LogError("File not exist after moved: " + sourceFilePath + " to " + destFilePath);
                    return false;
                }
            }
            catch (Exception exc)
            {
                Program.Logger.LogError($"Exception: {exc.Message} while moving file from {sourceFilePath} to {destFilePath}");
                return false;
            }
        }

        public static string GetAccountId()
        {
            string url = GetSfApiBaseUrl() + "/accounts/branding";
            Program.Logger.LogDebug("Fetching account id by URL: " + url);
            JObject brandingDetail = SafeJsonConverter.Deserialize<JObject>(SendRequest(url));
            // Null when the response has no Id property.
            return brandingDetail["Id"]?.ToString();
        }

        public static string GetSfApiBaseUrl(string? sfHost = null)
        {
            // A given host other than localhost is used over HTTPS; otherwise the configured
            // service URL is used.
            bool useHostFromOptions = !string.IsNullOrEmpty(sfHost) && !string.Equals(sfHost, "localhost", StringComparison.OrdinalIgnoreCase);
            UriBuilder baseDomainUri = useHostFromOptions
                ? new UriBuilder(Uri.UriSchemeHttps, sfHost) // this is just for testing and for upload payload generation
                : new UriBuilder(ConfigurationHelpers.MeldaRixUrl());

            string baseUri = baseDomainUri.Uri.GetLeftPart(UriPartial.Authority);
            string sfApiUrl = MeldaRixAuthService.GetV3MappingUrl(baseUri) + "/sf/v3";

            return sfApiUrl;
        }
    }
}
