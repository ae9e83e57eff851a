/*
 * Finds orphaned files in the zone's persistent storage, meaning files on disk that appear in
 * neither the current nor the retention item listing from the service. ProcessPersistentFiles
 * reads the storage folder as bucket directories, each holding account directories. It looks up
 * the current account, and also the zone's tenants when more than one account directory exists.
 * For each active account it builds a client for that tenant's host, fetches the item sets and
 * runs CheckPersistentFiles. Clients authenticate with the zone id and an unprotected zone secret,
 * and a failed check for any account makes the whole result false.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.StorageCenter.SzcCli.Commands;

namespace MeldaRix.StorageCenter.SzcCli.StorageDiagnostic
{
    public class PersistentFilesChecker
    {
        private SDOptions _sdOptions;
        public PersistentFilesChecker(SDOptions sdOptions)
        {
            _sdOptions = sdOptions ??
                         throw new ArgumentNullException("_sdOptions: options were not set");
        }

        public async Task<bool> ProcessPersistentFiles()
        {
            string persistentstoragePath = Path.Combine(ConfigurationHelpers.StorageLocation(), "persistentstorage");
            Program.Logger.LogInformation("Persistent storage: " + persistentstoragePath);

            // Every directory directly under persistentstorage counts as a bucket. GetDirectories
            // throws if the folder is missing, and that is not caught here.
            DirectoryInfo[] bucketDirs = new DirectoryInfo(persistentstoragePath).GetDirectories();
            IList<DirectoryInfo> accountsInZone = GetAccountsInZone(bucketDirs);
            if (accountsInZone.Count == 0)
            {
                Program.Logger.LogError("Could not find files of any MeldaRix Account in this zone.");
                return false;
            }

            string zoneId = ConfigurationHelpers.ZoneId();
            string currentAccountId = Utils.GetAccountId();
            Program.Logger.LogInformation($"ZoneId: {zoneId}, AccountId: {currentAccountId}");

            IInternalMeldaRixClient sfClient = GetMeldaRixClient(zoneId);
            Account? currentAccount =
                await sfClient.Accounts.Get(currentAccountId, false).ExecuteAsync().ConfigureAwait(false);
            // The host comes from the fetched account's URL. A null account or URL leaves the host
            // empty, and the check stops below.
            string? currentHost = currentAccount?.url?.Host;

            if (string.IsNullOrWhiteSpace(currentHost))
            {
                Program.Logger.LogError(
                    $"Unable to fetch current account details. Corresponding host is empty. Account ID: {currentAccountId}");
                return false;
            }

            // currentAccount cannot be null here, because a non-empty host was read from it.
            IList<Account> accountsToProcess =
                await GetAccountsToProcessAsync(currentAccount, sfClient, zoneId, accountsInZone.Count);

            bool isCheckSuccess = true;
            // A single cutoff, one day before the run, is shared by all accounts; files created
            // after it are never judged orphaned.
            DateTime newFileDateTime = DateTime.Now.AddDays(-1);
            foreach (Account account in accountsToProcess)
            {
                Program.Logger.LogInformation("\n-------------------------------------------------------");
                Program.Logger.LogInformation(
                    $"Scanning items for the Account: {account.CompanyName}. Subdomain: {account.Subdomain}, Id: {account.Id}");

                // A null flag counts as active.
                if ((account.IsSuspended.HasValue && account.IsSuspended.Value) ||
                    (account.IsCancelled.HasValue && account.IsCancelled.Value))
                {
                    Program.Logger.LogWarning("Current account is suspended or canceled. Scanning items skipped!");
                    continue;
                }

                // Matches by exact, case-sensitive name against the account id. If several buckets
                // hold the same id, the first one listed wins.
                DirectoryInfo? accountDirectory =
                    accountsInZone.FirstOrDefault(accountDir => accountDir.Name.Equals(account.Id));
                if (accountDirectory == null)
                {
                    Program.Logger.LogError($"Could not find directory {account.Id} in persistentstorage");
                    continue;
                }

                // Swaps the current account's subdomain, the host's leading label, for the
                // tenant's; matched case-insensitively with a 100 ms timeout.
                string? hostnameToConnect = Regex.Replace(currentHost, "^" + Regex.Escape(currentAccount.Subdomain) + @"(?=\.)", account.Subdomain,
                    RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(100));
                // Example: host acme.example.com with current subdomain acme and tenant subdomain
                // beta gives beta.example.com. A host that does not start with the current
                // subdomain is used unchanged.
                IInternalMeldaRixClient meldaRixClient = GetMeldaRixClient(zoneId, hostnameToConnect);

                SFItemsSet? sfItemsSet = await GetMeldaRixItemsSet(meldaRixClient, account.Id);
                // An empty listing stops the remaining accounts and fails the run at once, whereas
                // a missing directory only skips that account.
                if (sfItemsSet == null || sfItemsSet.Count == 0)
                {
                    Program.Logger.LogError(
                        $"No items could be fetched from MeldaRix for the account: {account.Id}");
                    return false; // This condition should not occur, hence returning.
                }
                // &= keeps the result false after any failed account, while the remaining accounts
                // are still scanned.
                isCheckSuccess &= CheckPersistentFiles(accountDirectory, sfItemsSet, newFileDateTime);
            }

            return isCheckSuccess;
        }

        /// <summary>
        /// Flattens buckets into their account directories, so the count reflects directories
        /// rather than distinct accounts.
        /// </summary>
        private static IList<DirectoryInfo> GetAccountsInZone(IEnumerable<DirectoryInfo> bucketDirs)
        {
            List<DirectoryInfo> accountDirs = new List<DirectoryInfo>();

            foreach (DirectoryInfo bucketDir in bucketDirs)
            {
                Program.Logger.LogInformation($"Bucket directory: {bucketDir}");
                accountDirs.AddRange(bucketDir.GetDirectories());
            }

            return accountDirs;
        }

        private static async Task<IList<Account>> GetAccountsToProcessAsync(Account currentAccount,
            IInternalMeldaRixClient sfClient, string zoneId, int accountsInZoneCount)
        {
            // The current account always comes first. Tenants are fetched only when more than one
            // account directory exists, so a single directory skips the tenants call.
            List<Account> accountsToProcess = new List<Account> { currentAccount }; // Start with currentAccount
            if (accountsInZoneCount > 1)
            {
                Program.Logger.LogInformation("This is a multi tenant zone. Fetching all the tenants...");

                Uri zoneUri = sfClient.Zones.GetEntityUriFromId(zoneId);
                ODataFeed<Account>? zoneTenants =
                    await sfClient.Zones.GetTenants(zoneUri).ExecuteAsync().ConfigureAwait(false);
                accountsToProcess.AddRange(zoneTenants.Feed);
            }

            return accountsToProcess;
        }

        /// <summary>
        /// Errors are logged with the account id and then rethrown, so they propagate out of
        /// ProcessPersistentFiles.
        /// </summary>
        private async Task<SFItemsSet?> GetMeldaRixItemsSet(IInternalMeldaRixClient meldaRixClient, string accountId)
        {
            try
            {
                string zoneSecret = GetZoneSecret();
                return await ApiHelper.GetItemsFilePathForZone(meldaRixClient, accountId, zoneSecret, _sdOptions);
            }
            catch (Exception e)
            {
                Program.Logger.LogError(
                    $"An exception occurred while trying to fetch items from MeldaRix for account Id :{accountId}, exception: {e}");
                throw;
            }
        }

        /// <summary>
        /// Maps each file under the account directory to its share path and sorts it into current,
        /// retention, recent or orphaned, summing sizes in GB and optionally moving orphans. Errors
        /// on single files are counted and logged; false is returned only when the scan as a whole
        /// throws.
        /// </summary>
        private bool CheckPersistentFiles(DirectoryInfo accountDirectory, SFItemsSet itemsSet,
            DateTime newFileDateTime)
        {
            try
            {
                // 2^30 bytes, so the totals are in binary gigabytes.
                const double GB = 1073741824.0;
                string orphanedFilesFolder = _sdOptions.OrphanedFilesDestination;
                // The bucket path is cut from each file path to form the share path, and replaced
                // by the destination when moving. Example: bucket D:\ps\b1 with destination folder
                // E:\orph moves D:\ps\b1\acct\x to E:\orph\b1\acct\x.
                string bucketPath = accountDirectory.Parent.FullName;
                string bucketName = accountDirectory.Parent.Name;

                // When enabled, orphaned files will be moved to this folder.
                string destination = Path.Combine(orphanedFilesFolder, bucketName);

                double currentUsage = 0.0;
                double retentionUsage = 0.0;
                double orphanedUsage = 0.0;
                double movedUsage = 0.0;
                long orphanedCount = 0;
                long movedCount = 0;
                long processedCount = 0;
                long errorCount = 0;

                // A foreach over a ParallelQuery runs its body on the calling thread, one file at
                // a time, so the plain counters are never updated concurrently.
                foreach (FileInfo file in accountDirectory.EnumerateFiles("*", SearchOption.AllDirectories).AsParallel())
                {
                    // Incremented before the try, so files that hit an error still count as
                    // processed.
                    processedCount++;
                    try
                    {
                        string filePath = file.FullName;
                        // fileName loses its extension, while filePath keeps it unless the
                        // extension is one of the two encrypted suffixes.
                        string fileName = Path.GetFileNameWithoutExtension(filePath);

                        if (filePath.EndsWith(".s3enc") || filePath.EndsWith(".aenc"))
                        {
                            // Drops the encryption suffix so the path matches the item name, e.g.
                            // ...\fo1\fi123.s3enc becomes ...\fo1\fi123.
                            filePath = Path.Combine(Path.GetDirectoryName(filePath), fileName);
                        }

                        // Clone handler - `_` can not be used in SharePath. `-` is accepted, hence converted to it
                        if (fileName.StartsWith("ch_"))
                        {
                            // Keeps the name from its first "fi" onward, e.g. ch_7_fi123 becomes
                            // fi123, and replaces every occurrence of the old name in the path. A
                            // clone name without "fi" makes Substring throw, and the file is then
                            // counted as an error.
                            string strippedFileName = fileName.Substring(fileName.IndexOf("fi", StringComparison.Ordinal));
                            filePath = filePath.Replace(fileName, strippedFileName);
                        }

                        //Remove the parent path portion to get the sharepath, whose separator is '\\' on every platform
                        filePath = filePath.Replace(bucketPath, string.Empty)
                            .Replace('_', '-').Replace(Path.DirectorySeparatorChar, '\\').TrimStart('\\'); //trimming is not required, just for sanity
                        // By now, for example, D:\ps\b1\acct\fo_1\fi123 with bucket D:\ps\b1 has
                        // become acct\fo-1\fi123. Underscores anywhere in the path become dashes,
                        // not only those in the file name.
                        double size = file.Length / GB;
                        string filePathNow = file.FullName;

                        // Current is checked before Retention, so a path listed in both counts as
                        // current.
                        if (itemsSet.Current.Contains(filePath))
                        {
                            Program.Logger.LogDebug($"VALID current file: {filePathNow}");
                            currentUsage += size;
                        }
                        else if (itemsSet.Retention.Contains(filePath))
                        {
                            Program.Logger.LogDebug($"VALID retention file: {filePathNow}");
                            retentionUsage += size;
                        }
                        else if (file.CreationTime > newFileDateTime) // File creation too-close to run-time. Too early to decide.
                        {
                            Program.Logger.LogDebug($"IGNORING recently uploaded file: {filePathNow}");
                            currentUsage += size; // Skip, would appear orphaned to other files created few minutes ago
                        }
                        else
                        {
                            Program.Logger.LogDebug($"ORPHANED file: {filePathNow}");
                            orphanedCount++;
                            orphanedUsage += size;
                            string destFile = filePathNow.Replace(bucketPath, destination);
                            // With moving disabled MoveFile is never called. A failed move leaves
                            // the file in place and raises only the orphan counters.
                            if (_sdOptions.MoveOrphanedFiles && Utils.MoveFile(filePathNow, destFile))
                            {
                                movedCount++;
                                movedUsage += size;
                            }
                        }

                        // Let the progress be visible in CLI, process will last for long
                        if ((processedCount % 1000) == 0)
                        {
                            // Example: progress is logged after the 1000th and 2000th file and so
                            // on, and once more after the loop.
                            InformCounts(processedCount, orphanedCount, movedCount, errorCount);
                        }
                    }
                    catch (Exception exc)
                    {
                        errorCount++;
                        Program.Logger.LogError($"Exception while checking whether {file} is orphaned file. {exc}");
                    }
                }

                InformCounts(processedCount, orphanedCount, movedCount, errorCount);
                InformSizes(currentUsage, retentionUsage, orphanedUsage, movedUsage);

                // The gap between the two counts is the number of failed moves, e.g. 10 orphaned
                // with 7 moved warns about 3.
                if (_sdOptions.MoveOrphanedFiles && (movedCount != orphanedCount))
                {
                    Program.Logger.LogWarning(
                        $"{orphanedCount - movedCount} Orphaned Files could not be moved out of persistent storage. Please rerun the tool to move them.");
                }
            }
            catch (Exception exc)
            {
                Program.Logger.LogError(exc, "Error");
                return false;
            }

            return true;
        }

        /// <summary>
        /// The moved count is reported only when moving is enabled, just as in InformSizes.
        /// </summary>
        private void InformCounts(long processedCount, long orphanedCount, long movedCount, long errorCount)
        {
            string counts = $"Processed: {processedCount} files. Error Count: {errorCount} & Orphaned Count: {orphanedCount}";
            if (_sdOptions.MoveOrphanedFiles)
            {
                counts += $" & Moved Count: {movedCount}";
            }

            Program.Logger.LogInformation(counts);
        }

        private void InformSizes(double currentSize, double retentionSize, double orphanedSize, double movedSize)
        {
            // Each GB total goes through Utils.RelevantSize, which switches to MB or KB below one
            // GB.
            string sizes = $"Current SF Usage: {Utils.RelevantSize(currentSize)} & Retention Size: {Utils.RelevantSize(retentionSize)} " +
                           $"& Orphaned Size: {Utils.RelevantSize(orphanedSize)}";
            if (_sdOptions.MoveOrphanedFiles)
            {
                sizes += " & Moved Size: " + Utils.RelevantSize(movedSize);
            }

            Program.Logger.LogInformation(sizes);
        }

        private IInternalMeldaRixClient GetMeldaRixClient(string zoneId, string? sfHost = null)
        {
            string sfBaseUrl = Utils.GetSfApiBaseUrl(sfHost);
            Program.Logger.LogInformation("Creating MeldaRix client with base URL: " + sfBaseUrl);

            // The user name is the zone id followed by *dlpbot, and the password is the
            // unprotected zone secret.
            string authUsername = $"{zoneId}*dlpbot";
            string currentSecret = GetZoneSecret();

            // Configuration is built under a static lock, so clients from any instance are
            // configured one at a time.
            lock (ConfigurationLock)
            {
                // HttpTimeout is in minutes and capped at 30, e.g. 45 becomes 30, giving 1,800,000
                // ms, and 10 gives 600,000 ms.
                int httpTimeout = _sdOptions.HttpTimeout > 30 ? 30 : _sdOptions.HttpTimeout;  // Limit to 30 mins
                var configuration = MeldaRix.Api.Client.Configuration.Default();
                configuration.HttpTimeout = httpTimeout * MilliSecondsPerMinute;
                Program.Logger.LogInformation(
                    $"Set HttpTimeout to {configuration.HttpTimeout} milli seconds ({httpTimeout} minutes)");
                configuration.ProxyConfiguration = Libraries.StorageCenter.OnPremise.GetProxyObject();

                return new MeldaRix.Api.Client.InternalMeldaRixClient(sfBaseUrl, configuration)
                {
                    CustomAuthentication = new MeldaRix.Api.Client.Security.ZoneAuthentication(authUsername,
                        currentSecret)
                };
            }
        }

        private string GetZoneSecret()
        {
            // Each call gets the DPAPI wrapper again from PsExecPath and unprotects the stored
            // secret again; nothing is cached between calls.
            CommandHelpers.DPAPIWrapper dpapi = CommandHelpers.EnsureDPAPIAccessible(_sdOptions.PsExecPath, "--ps-exec-location");
            string protectedString = ConfigurationHelpers.ZoneSecret_TempData2();
            return dpapi.UnProtect(protectedString);
        }

        private const int MilliSecondsPerMinute = 60 * 1000;
        private static readonly object ConfigurationLock = new object();
    }

    // Class to manage optional parameters required only for Test & Development
    public class SDOptions
    {
        public SDOptions()
        {
        }

        /// <summary>
        /// This and OrphanedFilesDestination are non-nullable but start out null, so callers must
        /// set both before the checker uses them.
        /// </summary>
        public string PsExecPath { get; set; } = null!;
        public int? Period { get; set; }
        public int BatchSize { get; set; }
        /// <summary>
        /// In minutes; GetMeldaRixClient caps it at 30.
        /// </summary>
        public int HttpTimeout { get; set; }
        /// <summary>
        /// Controls both whether orphans are moved and whether moved figures appear in the progress
        /// and size reports.
        /// </summary>
        public bool MoveOrphanedFiles { get; set; }
        public string OrphanedFilesDestination { get; set; } = null!;
    }

    // Class to manage two different file listing endpoint results in a common data structure
    public class SFItemsSet
    {
        internal readonly HashSet<string> Current;
        internal readonly HashSet<string> Retention;

        public SFItemsSet(HashSet<string> currentSet, HashSet<string> retentionSet)
        {
            Current = currentSet;
            Retention = retentionSet;
        }

        /// <summary>
        /// Sums both sets, so a path in both is counted twice; zero makes ProcessPersistentFiles
        /// fail.
        /// </summary>
        public long Count => Current.Count + Retention.Count;
    }
}
