/*
 * Scans a zone's persistent storage for files that the MeldaRix API no longer lists as current or
 * retained, reports their counts and sizes, and can move these orphaned files elsewhere.
 * ProcessPersistentFiles lists the account directories under each bucket directory. It loads the
 * current account and, when more than one account directory exists, the zone's tenants. For each
 * active account it builds a client for that tenant's host, fetches the item paths and runs
 * CheckPersistentFiles. Clients authenticate with the zone id and a zone secret unprotected
 * through DPAPI via PsExec. SFItemsSet holds the fetched paths, and Utils supplies the HTTP, URL,
 * size-formatting and file-move helpers.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.FluentQuery.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.StorageCenter.Common;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Logging;
using MeldaRix.StorageCenter.ToolBox.Commands;
using MeldaRix.StorageCenter.ToolBox.Context;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.ToolBox.StorageDiagnostic
{

    /// <summary>
    /// This class is responsible for initiating inspection process
    /// </summary>
    public class PersistentFilesChecker
    {
        private SDOptions _sdOptions;
        /// <summary>
        /// Static, so client configuration is built under one lock across all instances.
        /// </summary>
        private static readonly object ConfigurationLock = new object();
        /// <summary>
        /// This is a double, so file.Length / GB gives fractional gigabytes; for example, 536870912
        /// bytes becomes 0.5.
        /// </summary>
        private const double GB = 1024 * 1024 * 1024;
        private const int MilliSecondsPerMinute = 60 * 1000;

        public PersistentFilesChecker(SDOptions sdOptions)
        {
            _sdOptions = sdOptions ?? throw new ArgumentNullException("_sdOptions: options were not set");
        }
     
        /// <summary>
        /// Returns false when no account directory exists, when the current host can't be found, or
        /// as soon as any account yields no items, which skips the remaining accounts. Otherwise it
        /// returns true only if every checked account passed. Exceptions from fetching items
        /// propagate to the caller.
        /// </summary>
        public async Task<bool> ProcessPersistentFiles()
        {
            var persistentPath = Path.Combine(ConfigurationHelpers.StorageLocation(), "persistentstorage");
            Program.Logger.LogInformation("Persistent storage: " + persistentPath);

            var bucketDirs = new DirectoryInfo(persistentPath).GetDirectories();

            // Account directories are the second level: persistentstorage/<bucket>/<accountId>.
            var accountsInZone = GetAccountsInZone(bucketDirs);
            if (accountsInZone.Count == 0)
            {
                Program.Logger.LogError("Could not find files of any MeldaRix Account in this zone.");
                return false;
            }

            string zoneId = ConfigurationHelpers.ZoneId();

            string currentAccountId = Utils.GetAccountId();
            Program.Logger.LogInformation($"ZoneId: {zoneId}, AccountId: {currentAccountId}");

            var sfClient = GetMeldaRixClient(zoneId);

            var currentAccount = await sfClient.Accounts.Get(currentAccountId).ExecuteAsync().ConfigureAwait(false); 

            // The null-conditional chain turns a missing account or URL into an empty host, which
            // the check below rejects.
            string currentHost = currentAccount?.url?.Host;

            if (string.IsNullOrWhiteSpace(currentHost))
            {
                Program.Logger.LogError($"Unable to fetch current account details. Corresponding host is empty. Account ID: {currentAccountId}");
                return false;
            }

            // The current account comes first; more than one account directory triggers the tenant
            // lookup.
            var accountsToProcess = await GetAccountsToProcessAsync(currentAccount, sfClient, zoneId, accountsInZone.Count);
            bool isCheckSuccess = true;

            // The cutoff is taken once, one day before the scan starts, and applies to every
            // account. Files created after it are never treated as orphaned.
            DateTime newFileDateTime = DateTime.Now.AddDays(-1);
            foreach (var account in accountsToProcess)
            {
                Program.Logger.LogInformation($"\n-------------------------------------------------------");
                Program.Logger.LogInformation($"Scanning items for the Account: {account.CompanyName}. Subdomain: {account.Subdomain}, Id: {account.Id}");

                // A null IsSuspended or IsCancelled counts as active.
                if ((account.IsSuspended.HasValue && account.IsSuspended.Value) || (account.IsCancelled.HasValue && account.IsCancelled.Value))
                {
                    Program.Logger.LogWarning("Current account is suspended or canceled. Scanning items skipped!");
                    continue;
                }

                // The directory name must equal the account id exactly.
                var accountDirectory = accountsInZone.FirstOrDefault(accountDir => accountDir.Name.Equals(account.Id));
                if (accountDirectory == null)
                {
                    Program.Logger.LogError("Could not find directory " + account.Id + " in persistentstorage");
                    continue;
                    
                }

                // The tenant host is built by swapping the subdomain, the current host's leading
                // label, ignoring case; "alpha.host.com" becomes "beta.host.com" for tenant "beta".
                // A match running past 100 ms throws.
                var subHost = Regex.Replace(currentHost, "^" + Regex.Escape(currentAccount.Subdomain) + @"(?=\.)", account.Subdomain, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));

                var meldaRixClient = GetMeldaRixClient(zoneId, subHost);

                var itemsSet = await GetMeldaRixItemsSet(meldaRixClient, account.Id);

                if (itemsSet == null || itemsSet.Count == 0)
                {
                    Program.Logger.LogError("No items could be fetched from MeldaRix for the account: " + account.Id);
                    return false;
                }


                // CheckPersistentFiles is called before the &&, so every account is still checked
                // after an earlier one has failed.
                isCheckSuccess = CheckPersistentFiles(accountDirectory, itemsSet, newFileDateTime) && isCheckSuccess;
            }

            return isCheckSuccess;
        }
    
        /// <summary>
        /// A bucket with no subdirectories adds nothing, and all buckets are flattened into one
        /// list.
        /// </summary>
        private static IList<DirectoryInfo> GetAccountsInZone(IEnumerable<DirectoryInfo> bucketDirs)
        {
            var directories = new List<DirectoryInfo>();
            foreach (var bucket in bucketDirs)
            {
                Program.Logger.LogInformation($"Bucket directory: {bucket}");
                directories.AddRange(bucket.GetDirectories());
            }

            return directories;
        }

        private static async Task<IList<Account>> GetAccountsToProcessAsync(Account currentAccount, IInternalMeldaRixClient sfClient, string zoneId, int accountsInZoneCount)
        {
            var accountsToProcess = new List<Account> { currentAccount };
            if (accountsInZoneCount > 1)
            {
                Program.Logger.LogInformation("This is a multi tenant zone. Fetching all the tenants...");
                var zoneUri = sfClient.Zones.GetEntityUriFromId(zoneId);
                var tenants = await sfClient.Zones.GetTenants(zoneUri).ExecuteAsync().ConfigureAwait(false);
                accountsToProcess.AddRange(tenants.Feed);
            }

            return accountsToProcess;
        }

        /// <summary>
        /// The exception is logged and then rethrown, so it ends the whole run in
        /// ProcessPersistentFiles.
        /// </summary>
        private async Task<SFItemsSet> GetMeldaRixItemsSet(IInternalMeldaRixClient meldaRixClient, string accountId)
        {
            try
            {
                var zoneSecret = GetZoneSecret();

                return await ApiHelper.GetItemsFilePathForZone(meldaRixClient, accountId, zoneSecret, _sdOptions);
            }
            catch (Exception ex)
            {
                Program.Logger.LogError($"An exception occurred while trying to fetch items from MeldaRix for account Id :{accountId}, exception: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Classifies every file under the account directory by turning its disk path into the
        /// API's path form. A failing file is counted and logged, and the loop continues. False is
        /// returned only when an exception escapes the loop, for example while the files are being
        /// enumerated.
        /// </summary>
        private bool CheckPersistentFiles(DirectoryInfo accountDirectory, SFItemsSet itemsSet, DateTime newFileDateTime)
        {
            try
            {
                var orphanedDestRootDir = _sdOptions.OrphanedFilesDestination;
                var accountDirParentPath = accountDirectory.Parent.FullName;
                var folderName = accountDirectory.Parent.Name;
                // Orphans keep their path below the bucket directory. For example,
                // <bucket>\acc\x\f moves to <destination>\<bucketName>\acc\x\f.
                var orphanedDestPath = Path.Combine(orphanedDestRootDir, folderName);

                var currentSize = 0.0;
                var retentionSize = 0.0;
                var orphanedSize = 0.0;
                var movedSize = 0.0;
                long orphanedCount = 0;
                long movedCount = 0;
                long processedCount = 0;
                long errorCount = 0;

                // A foreach over a ParallelQuery runs its body on the enumerating thread, one file
                // at a time, so the counters are updated in sequence.
                foreach (var file in accountDirectory.EnumerateFiles("*", SearchOption.AllDirectories).AsParallel())
                {
                    // The file is counted before its try block, so files that fail are still
                    // counted as processed.
                    processedCount++;
                    try
                    {
                        var sfPath = file.FullName;
                        var filename = Path.GetFileNameWithoutExtension(sfPath);

                        // The .s3enc and .aenc suffixes are dropped; other extensions stay in the
                        // path.
                        if (sfPath.EndsWith(".s3enc") || sfPath.EndsWith(".aenc"))
                        {
                            sfPath = Path.Combine(Path.GetDirectoryName(sfPath), filename);
                        }
                        if (filename.StartsWith("ch_"))
                        {
                            // A "ch_" name is cut from its first "fi". A "ch_" name with no "fi"
                            // makes Substring throw, and that file is counted as an error.
                            var prefixStripedFilename = filename.Substring(filename.IndexOf("fi", StringComparison.Ordinal));
                            sfPath = sfPath.Replace(filename, prefixStripedFilename);
                        }
                        // Trace: bucket D:\ps\b1 and file D:\ps\b1\acc1\fo_1\ch_1fi_2.s3enc give
                        // D:\ps\b1\acc1\fo_1\fi_2. Removing the bucket path gives \acc1\fo_1\fi_2,
                        // which becomes acc1\fo-1\fi-2.
                        sfPath = sfPath.Replace(accountDirParentPath, string.Empty).Replace('_', '-').TrimStart('\\');

                        var size = file.Length / GB;
                        var filePath = file.FullName;

                        // The checks run in order: current, then retention, then recent. Recent
                        // unlisted files are added to the current size.
                        if (itemsSet.Current.Contains(sfPath))
                        {
                            Program.Logger.LogDebug("VALID current file: " + filePath);
                            currentSize += size;
                        }
                        else if (itemsSet.Retention.Contains(sfPath))
                        {
                            Program.Logger.LogDebug("VALID retention file: " + filePath);
                            retentionSize += size;
                        }
                        else if (file.CreationTime > newFileDateTime)
                        {
                            // Files uploaded in the last 24 hours are ignored
                            Program.Logger.LogDebug("IGNORING recently uploaded file: " + filePath);
                            currentSize += size;
                        }
                        else
                        {
                            Program.Logger.LogDebug("ORPHANED file: " + filePath);
                            orphanedCount++;
                            orphanedSize += size;

                            var orphanedPath = filePath.Replace(accountDirParentPath, orphanedDestPath);

                            // Because of the short-circuit, MoveFile is called only when moving is
                            // enabled.
                            if (_sdOptions.MoveOrphanedFiles && Utils.MoveFile(filePath, orphanedPath))
                            {
                                movedCount++;
                                movedSize += size;
                            }
                        }

                        // Progress is logged every 1000 files, for example at 1000 and 2000.
                        if (processedCount % 1000 == 0)
                        {
                            InformCounts(processedCount, orphanedCount, movedCount, errorCount);
                        }
                    }
                    catch (Exception exFile)
                    {
                        errorCount++;
                        Program.Logger.LogError($"Exception while checking whether {file} is orphaned file. {exFile}");
                    }
                }
                InformCounts(processedCount, orphanedCount, movedCount, errorCount);

                InformSizes(currentSize, retentionSize, orphanedSize, movedSize);

                // Warn when some orphaned files could not be moved
                if (_sdOptions.MoveOrphanedFiles && movedCount != orphanedCount)
                {
                    Program.Logger.LogWarning($"{orphanedCount - movedCount} Orphaned Files could not be moved out of " +
                        $"persistent storage. Please rerun the tool to move them.");
                }
            }
            catch (Exception ex)
            {
                Program.Logger.LogError(ex, "Error");
                return false;
            }

            return true;
        }

        private void InformCounts(long processedCount, long orphanedCount, long movedCount, long errorCount)
        {
            var message = $"Processed: {processedCount} files. Error Count: {errorCount} & Orphaned Count: {orphanedCount}";
            if (_sdOptions.MoveOrphanedFiles)
                message += $" & Moved Count: {movedCount}";

            Program.Logger.LogInformation(message);
        }

        private void InformSizes(double currentSize, double retentionSize, double orphanedSize, double movedSize)
        {
            var msg = $"Current SF Usage: {Utils.RelevantSize(currentSize)} & Retention Size: {Utils.RelevantSize(retentionSize)} " +
                $"& Orphaned Size: {Utils.RelevantSize(orphanedSize)}";

            if (_sdOptions.MoveOrphanedFiles)
                msg += " & Moved Size: " + Utils.RelevantSize(movedSize);

            Program.Logger.LogInformation(msg);
        }

        /// <summary>
        /// HttpTimeout is in minutes and capped at 30. For example, 45 becomes 30, which is 1800000
        /// ms, and 10 becomes 600000 ms. A value of 0 stays 0. The zone secret is unprotected
        /// outside the lock, once for each client.
        /// </summary>
        private IInternalMeldaRixClient GetMeldaRixClient(string zoneId, string sfHost = null)
        {
            var url = Utils.GetSfApiBaseUrl(sfHost);

            Program.Logger.LogInformation("Creating MeldaRix client with base URL: " + url);

            var zoneString = zoneId + "*dlpbot";

            string zoneSecret = GetZoneSecret();

            lock (ConfigurationLock)
            {
                var timeout = _sdOptions.HttpTimeout > 30 ? 30 : _sdOptions.HttpTimeout;
                var config = Configuration.Default();
                config.HttpTimeout = timeout * MilliSecondsPerMinute; // Setting timeout to the config parameter, max-upto 1800000 ms (30 mins)

                Program.Logger.LogInformation($"Set HttpTimeout to {config.HttpTimeout} milli seconds ({timeout} minutes)");

                config.ProxyConfiguration = MeldaRix.Libraries.StorageCenter.OnPremise.GetProxyObject();
                return new InternalMeldaRixClient(url, config)
                {
                    // Prepare the authentication object.
                    CustomAuthentication = new ZoneAuthentication(zoneString, zoneSecret)
                };
            }
        }

        /// <summary>
        /// Reads the stored protected zone secret from configuration and unprotects it with the
        /// DPAPI helper obtained through PsExecPath. This runs for every client and for every items
        /// fetch.
        /// </summary>
        private string GetZoneSecret()
        {
            var dpapi = CommandHelpers.EnsureDPAPIAccessible(_sdOptions.PsExecPath, "--ps-exec-location");

            var configZoneSecret = ConfigurationHelpers.ZoneSecret_TempData2();
            return dpapi.UnProtect.Invoke(configZoneSecret);
        }

    }

    /// <summary>
    /// Holds the API paths in the same form that CheckPersistentFiles builds from disk paths. Count
    /// adds both sets, so a path present in both is counted twice.
    /// </summary>
    public class SFItemsSet
    {
        internal readonly HashSet<string> Retention;
        internal readonly HashSet<string> Current;

        public SFItemsSet(HashSet<string> currentSet, HashSet<string> retentionSet)
        {
            Current = currentSet;
            Retention = retentionSet;
        }

        public long Count => Current.Count + Retention.Count;
    }

    public static class Utils
    {
        private static readonly IMeldaRixAuthService MeldaRixAuthService = new MeldaRixAuthService();

        /// <summary>
        /// Takes a size in GB. Zero or values of at least 1 stay in GB. For example, 0.5 becomes
        /// 512 MB, and 0.0005 becomes 0.512 MB, then 524.288 KB. Results are rounded to 3 decimals.
        /// </summary>
        public static string RelevantSize(double size)
        {
            if (size == 0 || size >= 1)
            {
                return $"{Math.Round(size, 3)} GB";
            }

            size *= 1024; //now its MB
            if (size >= 1)
            {
                return $"{Math.Round(size, 3)} MB";
            }

            size *= 1024; //now its KB
            return $"{Math.Round(size, 3)} KB";
        }

        /// <summary>
        /// Sends a blocking GET with a timeout in milliseconds (default 15 minutes) and reads the
        /// body as UTF-8, honoring a byte order mark. A proxy is used only if one is configured.
        /// GetResponse throws a WebException on error statuses.
        /// </summary>
        public static string SendRequest(string uri, int timeout = 15 * 60 * 1000 /* 15 mins */)
        {
            string responseText;

            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Timeout = timeout;

            if (MeldaRix.Libraries.StorageCenter.OnPremise.IsProxyConfigured())
            {
                request.Proxy = MeldaRix.Libraries.StorageCenter.OnPremise.GetProxyObject();
            }

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true))
                    responseText = reader.ReadToEnd();
            }

            return responseText;
        }

        /// <summary>
        /// Creates the target directory, moves the file and confirms it exists at the target. Any
        /// exception, such as a file already at the target, is logged and returns false.
        /// </summary>
        public static bool MoveFile(string sourceFilePath, string destFilePath)
        {
            Program.Logger.LogDebug("Moving file: " + sourceFilePath + " to " + destFilePath);
            try
            {
                var destFile = new FileInfo(destFilePath);
                destFile.Directory.Create();

                File.Move(sourceFilePath, destFilePath);

                if (File.Exists(destFilePath))
                {
                    Program.Logger.LogDebug("Moved successfully: " + sourceFilePath + " to " + destFilePath);

                    return true;
                }

                Program.Logger.LogError("File not exist after moved: " + sourceFilePath + " to " + destFilePath);
                return false;
            }
            catch (Exception ex)
            {
                Program.Logger.LogError($"Exception: {ex.Message} while moving file from {sourceFilePath} to {destFilePath}");
                return false;
            }
        }

        /// <summary>
        /// Calls the branding endpoint on the configured base URL and returns its "Id" value, or
        /// null if the response has none.
        /// </summary>
        public static string GetAccountId()
        {
            var uri = GetSfApiBaseUrl() + "/accounts/branding";
            Program.Logger.LogDebug("Fetching account id by URL: " + uri);

            var result = SendRequest(uri);
            var jObject = SafeJsonConverter.Deserialize<JObject>(result);

            return jObject["Id"]?.ToString();
        }

        public static string GetSfApiBaseUrl(string sfHost = null)
        {
            var baseDomainUri = !string.IsNullOrEmpty(sfHost) && !string.Equals(sfHost, "localhost",
            StringComparison.OrdinalIgnoreCase)
            ? new UriBuilder(Uri.UriSchemeHttps, sfHost)
            : new UriBuilder(ConfigurationHelpers.MeldaRixUrl());
            var url = baseDomainUri.Uri.GetLeftPart(UriPartial.Authority);
            return MeldaRixAuthService.GetV3MappingUrl(url) + "/sf/v3";

        }
    }
}
