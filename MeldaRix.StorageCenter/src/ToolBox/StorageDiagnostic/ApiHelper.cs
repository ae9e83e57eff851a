using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Requests;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common;
using MeldaRix.Security.ZoneAuthentication;
using MeldaRix.Security.ZoneAuthentication.QueryEncryption;
using MeldaRix.StorageCenter.ToolBox.Commands;

namespace MeldaRix.StorageCenter.ToolBox.StorageDiagnostic
{
    public static class ApiHelper
    {
        private const int RecycleBinDaysDefault = 45;
        /// <summary>
        /// 5 * 24 * 60 * 60 = 432000 seconds, the starting window size for the retention queue
        /// queries.
        /// </summary>
        private const long DefaultIntervalTimeSpanInSeconds = 5 * 24 * 60 * 60; // 5 Days
        /// <summary>
        /// A failure streak longer than this many consecutive attempts aborts the current-items
        /// fetch.
        /// </summary>
        private const int ErrorCountLimit = 5;

        public static async Task<SFItemsSet> GetItemsFilePathForZone(IInternalMeldaRixClient sfClient,
            string accountId, string zoneSecret, SDOptions sdOptions)
        {
            // Retention items are fetched before current items; both end up in one SFItemsSet
            // whose Count is logged as the combined total.
            var retentionSet = await FetchAllItemsInRetention(sfClient, accountId, zoneSecret, sdOptions.Period).ConfigureAwait(false);
            var sfItemsSet = new SFItemsSet(
                await FetchAllCurrentItems(sfClient, zoneSecret, sdOptions.BatchSize).ConfigureAwait(false), retentionSet);

            Program.Logger.LogInformation($"Total number of items in MeldaRix (Current + Retention period): {sfItemsSet.Count}");
            return sfItemsSet;
        }

        private static IQueryDecrypter GetQueryDecrypter(string zoneSecret)
        {
            return new RC4QueryDecrypter(new ZoneSecretFinder(new ZoneSecretRepository(ConfigurationHelpers.ZoneId(), zoneSecret)));
        }

        /// <summary>
        /// Pages through the zone's file metadata by item id, using the last id of each batch as
        /// the lower bound of the next, and returns decrypted paths with any "ch_" prefix stripped.
        /// </summary>
        private static async Task<HashSet<string>> FetchAllCurrentItems(IInternalMeldaRixClient client, string zoneSecret, int batchSize)
        {
            var currentItemsSet = new HashSet<string>();

            var zoneId = ConfigurationHelpers.ZoneId();
            var zoneUri = client.Zones.GetEntityUriFromId(zoneId);

            long receivedItemsCount = 0;
            var minItemId = "0";
            var zoneFilesBatch = new List<ZoneFileMetadata>();

            var fatalErrorCount = 0;
            var zoneSecretObj = new ZoneSecret(zoneId, zoneSecret);

            Program.Logger.LogInformation("Fetching Current Items from MeldaRix...");
            do
            {
                try
                {
                    // The upper bound is one second before now, so files written during the scan
                    // are left out of this pass.
                    var response =
                        await client.Zones.GetFileMetadataByZoneId(zoneUri, DateTime.MinValue, DateTime.UtcNow.AddSeconds(-1), batchSize, minItemId)
                            .ExecuteAsync().ConfigureAwait(false);
                
                    zoneFilesBatch = response.ZoneFiles.ToList();
                    var queryDecrypter = GetQueryDecrypter(zoneSecret);
                    foreach (var zoneFile in zoneFilesBatch)
                    {
                        // The decrypted value may carry trailing query-style parameters after '&';
                        // only the part before the first '&' is kept.
                        var path = queryDecrypter.Decrypt(zoneFile.FilePath, zoneSecretObj).Split('&')[0];
                        var itemId = queryDecrypter.Decrypt(zoneFile.ItemId, zoneSecretObj).Split('&')[0];

                        // Path is expected to have the format of `/datoDirection/client1/directories/f8/ee/dc/fi324283388643891.txt` (or ends with ch_fi)
                        // If the path is like `/datoDirection/client1/directories/f8/ee/dc/ch_fi324283388643891.txt  then remove the ch_ prefix
                        var fileName = Path.GetFileName(path);
                        if (fileName.StartsWith("ch_"))
                        {
                            // Cuts everything before the first "fi", e.g. "ch_fi123.txt" becomes
                            // "fi123.txt". Replace acts on the whole path, so a directory
                            // containing the same text would also change.
                            var newPath = fileName.Substring(fileName.IndexOf("fi", StringComparison.Ordinal));
                            path = path.Replace(fileName, newPath);
                        }
                        currentItemsSet.Add(path);
                        Program.Logger.LogDebug($"Added {path} with ItemId {itemId} to current items set");
                    }

                    receivedItemsCount += zoneFilesBatch.Count;
                    Program.Logger.LogInformation($"Received {receivedItemsCount} current items from MeldaRix");

                    // An empty batch leaves minItemId unchanged and, with no error pending, ends
                    // the loop.
                    if (zoneFilesBatch.Count > 0)
                    {
                        minItemId = queryDecrypter.Decrypt(zoneFilesBatch[zoneFilesBatch.Count - 1].ItemId, zoneSecretObj).Split('&')[0];
                    }

                    // Reset fatalErrorCount on a successful attempt. This is to continue retrying if
                    // larger numbers of records are returned and timeouts occur
                    fatalErrorCount = 0;
                }
                catch (TaskCanceledException e)
                {
                    // Only a cancellation that was actually requested is fatal at once; other
                    // cancellations are treated as HTTP timeouts and retried until ErrorCountLimit
                    // is passed.
                    if (e.CancellationToken.IsCancellationRequested)
                    {
                        throw new TaskCanceledException("Task cancellation requested");
                    }

                    // Log this as it very likely means there is a timeout occurring
                    fatalErrorCount++;
                    if (fatalErrorCount > ErrorCountLimit)
                    {
                        throw;
                    }
                    Program.Logger.LogError($"Task fetching files until after {minItemId} was cancelled. Could be due to http Timeout. \nRetrying...");
                }
                catch (Exception e)
                {
                    fatalErrorCount++;
                    // The sixth consecutive failure is rethrown; a successful batch in between
                    // resets the count.
                    if (fatalErrorCount > ErrorCountLimit)
                    {
                        throw;
                    }
                    Program.Logger.LogError($"Exception while fetching files after {minItemId}: {e}. \nRetrying...");
                }
            } while (zoneFilesBatch.Count > 0 || fatalErrorCount > 0); // keep requesting more batches until no more results or a fatal error has been reached

            Program.Logger.LogInformation($"Total number of current items in MeldaRix: {receivedItemsCount}");
            return currentItemsSet;
        }

        // Meldarix's Queue API output call returns a list of files in retention period
        // in such a way that, the response JSON with all files within a time interval
        // will not be returned - rather table names (JSON format) which must be parsed
        // to extract file paths. The metadata_on_prem table has a maximum
        // of 1000 records, hence the time interval must be small enough such that
        // all files within that interval can be fetched with not more than 1000 records.
        // API output for a smaller interval will present smaller number of table names
        // to be parsed, resulting in lesser amount of time to complete the scan.
        private static async Task<HashSet<string>> FetchAllItemsInRetention(IInternalMeldaRixClient client,
            string accountId, string zoneSecret, int? period)
        {
            //Retrieve retention period for the account
            var retentionPeriodTask = GetRetentionPeriod(client, accountId).ConfigureAwait(false);
            // Retention days come from the account preferences, or 45 when the preference is
            // unset.
            int retentionPeriod = await retentionPeriodTask;
            Program.Logger.LogInformation($"Fetching items in retention. Retention Period for the account: {retentionPeriod} days");
            var retentionSet = new HashSet<string>();

            // Current date-time - retentionPeriod in days
            var startTicks = DateTime.Now.AddDays(-retentionPeriod).Ticks;

            // Interval corresponds to the time interval for the Queue API (in seconds)
            // It's best to start with a default of 5 days, because, if
            // the search returns a value greater than 1000 records, then halving the
            // interval will yield better results close to 1000 records
            var interval = DefaultIntervalTimeSpanInSeconds;

            var periodParam = string.Empty;
            if (period != null)
            {
                Program.Logger.LogInformation($"Filtering items in retention. Specified Retention Period: {period} days");
                // The optional period is passed to the queue service as an extra query parameter;
                // without it none is added.
                periodParam = $"&period={period}";
            }
            var zoneId = ConfigurationHelpers.ZoneId();
            var uriParamsString = "op=list&zoneid=" + zoneId + "&id=filecleanup&fmt=json" + periodParam;

            while (startTicks < DateTime.Now.Ticks)
            {

                // Try catch block for handling timeout exception.
                try
                {
                    // The window end is start plus interval seconds; the last window may extend
                    // past now.
                    var endTicks = new DateTime(startTicks).AddSeconds(interval).Ticks;
                    string queueUriString = $"https://{client.BaseUri.Host}/rest/queue.aspx?{uriParamsString}" +
                                            $"&start={startTicks}&end={endTicks}";
                    Program.Logger.LogDebug($"Fetching files in retention period with URI: {queueUriString}");

                    // The full URI is signed with the zone secret, and the signature is escaped
                    // and appended as "h"; the signed URI must match the sent one except for that
                    // parameter.
                    var sig = Libraries.StorageCenter.OnPremise.Sign(new Uri(queueUriString), zoneSecret);
                    // Request timeout argument of 900000, i.e. 15 minutes if given in
                    // milliseconds.
                    var response = Utils.SendRequest(queueUriString + "&h=" + Uri.EscapeDataString(sig), 900000);
                    Program.Logger.LogDebug($"Response with files in retention: response.Length={response?.Length}");
                    retentionSet.UnionWith(JsonParseFilePaths(response));

                    // startTicks advances only on success, so a failed window is retried from the
                    // same start with the smaller interval.
                    startTicks = endTicks;
                }
                catch (Exception e)
                {
                    // If the time interval exceeds 1000, then there will be timeout exception
                    // In that case, halve the interval size and try again
                    // Note that halving the interval will add additional overhead as API has to be called twice for the same time period
                    if (interval > 1)
                    {
                        Program.Logger.LogError($"Exception fetching retention items. StartTicks: {startTicks} Interval: {interval} seconds. " +
                                                $"Error Message: {e.Message}. Trying again after halving the interval");
                        // Integer halving: 432000 → 216000 → … down to 1. The interval never grows
                        // back after a success, so later windows stay small.
                        interval /= 2;
                    }
                    else
                    {
                        Program.Logger.LogError($"Could not fetch items in retention period. " +
                                                $"Interval ({interval} seconds) reached lower limit. " +
                                                "Please increase the HttpTimeout config value and try again");
                        throw;
                    }
                }
            }

            Program.Logger.LogInformation($"Total number of items in retention period: {retentionSet.Count}");
            return retentionSet;
        }

        // JSON Parsing
        private static HashSet<string> JsonParseFilePaths(string response)
        {
            var parseSet = new HashSet<string>();

            JObject json;
            try
            {
                json = SafeJsonConverter.Deserialize<JObject>(response);
                // A response flagged as an error throws, like one that does not parse, because a
                // window's missing items would class retained files as orphaned.
                if (Convert.ToBoolean(json["error"]?.ToString()))
                {
                    Program.Logger.LogError("Error in checking a queue.");
                    var errorMessage = json["errorMessage"];
                    var errorCode = json["errorCode"];
                    throw new InvalidOperationException($"Error in queue response. Error: {errorMessage} | {errorCode}");
                }
            }
            catch (Exception e)
            {
                Program.Logger.LogError($"Exception while parsing {response}\n {e}");
                throw;
            }

            var values = json["value"];

            // A missing or empty "value" node yields an empty set.
            if (values is {HasValues: true})
            {
                foreach (var value in values)
                {
                    // Extracting 'File Path' keyword
                    try
                    {
                        // A missing data or FilePath node gives null, which is still added to the
                        // set.
                        var filePath = value["data"]?["FilePath"]?.ToString();

                        parseSet.Add(filePath);
                        Program.Logger.LogDebug($"Added {filePath} to retention set");
                    }
                    catch (Exception e)
                    {
                        Program.Logger.LogError($"Exception while parsing {value}\n {e}");
                    }
                }
            }

            return parseSet;
        }

        private static async Task<int> GetRetentionPeriod(IInternalMeldaRixClient client, string accountId = null)
        {
            accountId = accountId ?? Utils.GetAccountId();
            var account = await client.Accounts.Get(accountId, false).Expand("Preferences").ExecuteAsync();
            var retentionDays = account.Preferences.RecycleBinDays;
            // Falls back to RecycleBinDaysDefault (45) when the account has no RecycleBinDays
            // preference.
            return retentionDays ?? RecycleBinDaysDefault;
        }
    }
}
