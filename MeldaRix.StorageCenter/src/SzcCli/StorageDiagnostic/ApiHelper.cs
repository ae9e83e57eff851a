/*
 * Collects every file path MeldaRix knows for this zone, both current items and items still within
 * the recycle-bin retention window, for storage diagnostics. GetItemsFilePathForZone fetches the
 * retention set first, then pages through current zone file metadata, decrypting each path, and
 * merges both sets into an SFItemsSet. Both loops retry. The current-items loop gives up after
 * ErrorCountLimit consecutive failures, and the retention loop halves its time window until it
 * reaches one second. An error flag in a retention response aborts the run rather than returning a
 * partial set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Common;
using MeldaRix.Security.ZoneAuthentication;
using MeldaRix.Security.ZoneAuthentication.QueryEncryption;
using MeldaRix.StorageCenter.SzcCli.Commands;

namespace MeldaRix.StorageCenter.SzcCli.StorageDiagnostic
{
    public static class ApiHelper
    {
        #region Fields
        /// <summary>
        /// Used when the account's RecycleBinDays preference is null.
        /// </summary>
        private const int RecycleBinDaysDefault = 45;
        
        /// <summary>
        /// 432000 seconds, or five days: the starting width of each retention query window.
        /// </summary>
        private const long DefaultIntervalTimeSpanInSeconds = 3600 * 24 * 5;
        /// <summary>
        /// The check is "greater than", so the sixth consecutive failure rethrows.
        /// </summary>
        private const int ErrorCountLimit = 5;
        #endregion

        #region Methods
        /// <summary>
        /// sdOptions.Period narrows the retention query, and sdOptions.BatchSize is the page size
        /// for current items.
        /// </summary>
        public static async Task<SFItemsSet> GetItemsFilePathForZone(IInternalMeldaRixClient sfClient, string accountId, string zoneSecret, SDOptions sdOptions)
        {
            HashSet<string> retentionSet = await FetchAllItemsInRetention(sfClient, accountId, zoneSecret, sdOptions.Period)
                .ConfigureAwait(false);

            SFItemsSet sfItemsSet = new SFItemsSet(
                await FetchAllCurrentItems(sfClient, zoneSecret, sdOptions.BatchSize).ConfigureAwait(false),
                retentionSet);

            Program.Logger.LogInformation($"Total number of items in MeldaRix (Current + Retention period): {sfItemsSet.Count}");

            return sfItemsSet;
        }

        /// <summary>
        /// Both decrypters use a repository built from the configured zone id and the given secret.
        /// RC4 is chosen unless the batch reports itself as secure.
        /// </summary>
        private static IQueryDecrypter GetQueryDecrypter(string zoneSecret, bool shouldUseAes)
        {
            var zoneSecretRepository = new ZoneSecretRepository(ConfigurationHelpers.ZoneId(), zoneSecret, null);
            var zoneSecretFinder = new ZoneSecretFinder(zoneSecretRepository);
            if (!shouldUseAes)
            {
                return new RC4QueryDecrypter(zoneSecretFinder);
            }
            return new AesQueryDecrypter(zoneSecretFinder);
        }

        /// <summary>
        /// Keyset paging: each request asks for items after minItemId, starting at "0", up to one
        /// second before now. The last decrypted item id of each batch becomes the next cursor. The
        /// loop ends on an empty batch that arrived without error.
        /// </summary>
        private static async Task<HashSet<string>> FetchAllCurrentItems(IInternalMeldaRixClient client, string zoneSecret, int batchSize)
        {
            var currentItemsSet = new HashSet<string>();

            var zoneId = ConfigurationHelpers.ZoneId();
            var zoneUri = client.Zones.GetEntityUriFromId(zoneId);

            long receivedItemsCount = 0;
            var minItemId = "0";
            var zoneFilesBatch = new List<ZoneFileMetadata>();

            // Counts consecutive failures only. It is reset after every successful batch.
            var fatalErrorCount = 0;
            var zoneSecretObj = new ZoneSecret(zoneId, zoneSecret, null);

            Program.Logger.LogInformation("Fetching Current Items from MeldaRix...");
            do
            {
                try
                {
                    // The header offers AES, and ShouldUseAes reads the response to decide which
                    // decrypter applies to this batch.
                    var zoneFilesBatchResponse =
                        await client.Zones.GetFileMetadataByZoneId(zoneUri, DateTime.MinValue, DateTime.UtcNow.AddSeconds(-1), batchSize, minItemId)
                            .AddHeader("X-SFAPI-Accept-Enc", "aes")
                            .ExecuteAsync().ConfigureAwait(false);
                    zoneFilesBatch = zoneFilesBatchResponse.ZoneFiles.ToList();

                    var useAes = ShouldUseAes(zoneFilesBatchResponse);
                    var queryDecrypter = GetQueryDecrypter(zoneSecret, useAes);

                    foreach (var zoneFile in zoneFilesBatch)
                    {
                        // A decrypted value may carry '&'-separated extras. Only the part before
                        // the first '&' is kept.
                        var filepath = queryDecrypter.Decrypt(zoneFile.FilePath, zoneSecretObj).Split('&')[0];
                        var itemid = queryDecrypter.Decrypt(zoneFile.ItemId, zoneSecretObj).Split('&')[0];

                        // Share paths are separated by '\\' on every platform.
                        var file = System.IO.Path.GetFileName(filepath.Replace('\\', System.IO.Path.DirectorySeparatorChar));

                        // For names starting "ch_", everything before the first "fi" is removed,
                        // so "ch_7_fiabc" becomes "fiabc" within the path.
                        if (file.StartsWith("ch_"))
                        {
                            var fileName = file.Substring(file.IndexOf("fi", StringComparison.Ordinal));
                            filepath = filepath.Replace(file, fileName);
                        }

                        currentItemsSet.Add(filepath);

                        Program.Logger.LogDebug($"Added {filepath} with ItemId {itemid} to current items set");
                    }

                    // Counts every returned record, so this total can exceed the set size when
                    // paths repeat.
                    receivedItemsCount += zoneFilesBatch.Count;
                    Program.Logger.LogInformation($"Received {receivedItemsCount} current items from MeldaRix");

                    // avoids index out of bounds error when zone file batch is empty hence no items to parse
                    if (zoneFilesBatch.Count > 0)
                    {
                        minItemId = queryDecrypter.Decrypt(zoneFilesBatch[^1].ItemId, zoneSecretObj).Split('&')[0]; //Last item in the list
                    }

                    //resetting the fatal error count
                    fatalErrorCount = 0;
                }
                catch (TaskCanceledException ex)
                {
                    //check of the cancellation is requested by the caller 
                    if (ex.CancellationToken.IsCancellationRequested)
                    {
                        // Cancellation by the caller is not retried and does not count as an
                        // error.
                        throw new TaskCanceledException("Task cancellation requested");
                    }

                    // A timeout counts against ErrorCountLimit like any other error.
                    fatalErrorCount += 1;
                    if (fatalErrorCount > ErrorCountLimit)
                    {
                        throw;
                    }
                    Program.Logger.LogError($"Task fetching files until after {minItemId} was cancelled. Could be due to http Timeout. \nRetrying...");
                }
                catch (Exception ex)
                {
                    // After a failure, zoneFilesBatch still holds the previous batch and minItemId
                    // is unchanged, so the same page is requested again.
                    fatalErrorCount += 1;
                    if (fatalErrorCount > ErrorCountLimit)
                    {
                        throw;
                    }
                    Program.Logger.LogError($"Exception while fetching files after {minItemId}: {ex}. \nRetrying...");
                }
            } while (zoneFilesBatch.Count > 0 || fatalErrorCount > 0); // keep retrying in cases of failures until terminate condition (EOF is reached)

            Program.Logger.LogInformation($"Total number of current items in MeldaRix: {receivedItemsCount}");

            return currentItemsSet;
        }

        private static bool ShouldUseAes(ZoneFileMetadataBatch zoneFileMetaDataBatch)
        {
            // A missing Properties entry, a missing IsSecure key or a null value all give false,
            // which selects RC4.
            if (zoneFileMetaDataBatch.TryGetProperty("Properties", out Dictionary<string, JToken> properties) && properties.TryGetValue("IsSecure", out var isSecureProperty))
            {
                return (bool?)isSecureProperty ?? false;
            }
            return false;
        }

        /// <summary>
        /// Walks from now minus the retention period up to now in local-time tick windows. A 45-day
        /// period with the 5-day window takes nine requests if none fail.
        /// </summary>
        private static async Task<HashSet<string>> FetchAllItemsInRetention(
            IInternalMeldaRixClient client,
            string accountId,
            string zoneSecret,
            int? period)
        {
            var retentionPeriod = await GetRetentionPeriod(client, accountId).ConfigureAwait(false);
            Program.Logger.LogInformation($"Fetching items in retention. Retention Period for the account: {retentionPeriod} days");

            var allFilesPath = new HashSet<string>();
            var startDateTime = DateTime.Now.AddDays(-retentionPeriod).Ticks;
            long interval = DefaultIntervalTimeSpanInSeconds;
            string periodOption = string.Empty;

            if (period != null)
            {
                Program.Logger.LogInformation($"Filtering items in retention. Specified Retention Period: {period} days");
                periodOption = $"&period={period}";
            }

            var zoneId = ConfigurationHelpers.ZoneId();
            var recycleBin = $"&includeRecycleBin=true";
            string queueOptions = $"op=list&zoneid={zoneId}&id=filecleanup&fmt=json{periodOption}{recycleBin}";

            // The end point is the current time, re-read on each pass, so the last window may
            // extend past it.
            while (startDateTime < DateTime.Now.Ticks)
            {
                try
                {
                    // The interval is never reset after a success, so once halved it stays smaller
                    // for the rest of the walk.
                    var endDateTime = (new DateTime(startDateTime, DateTimeKind.Local).AddSeconds(interval)).Ticks;

                    var queueUri = $"https://{client.BaseUri.Host}/rest/queue.aspx?{queueOptions}&start={startDateTime}&end={endDateTime}";

                    Program.Logger.LogDebug("Fetching files in retention period with URI: " + queueUri );

                    // The signature covers the full query URI and is appended, escaped, as the h
                    // parameter.
                    var signature = MeldaRix.Libraries.StorageCenter.OnPremise.Sign(new Uri(queueUri), zoneSecret);
                    // 15 * 60 * 1000 = 900000 ms, a 15-minute request timeout.
                    string response = Utils.SendRequest(queueUri + "&h=" + Uri.EscapeDataString(signature), 15 * 60 * 1000);
                    Program.Logger.LogDebug($"Response with files in retention: response.Length={response?.Length}");

                    allFilesPath.UnionWith(JsonParseFilePaths(response));
                    // The start advances only after a successful window. A failed window is
                    // retried from the same start with half the width.
                    startDateTime = endDateTime;
                }
                catch (Exception ex)
                {
                    // Integer halving from 432000 goes 216000, 108000, …, 6, 3, 1. A failure at 1
                    // second rethrows.
                    if (interval > 1)
                    {
                        Program.Logger.LogError($"Exception fetching retention items. StartTicks: {startDateTime} Interval: {interval} seconds. " +
                            $"Error Message: {ex.Message}. Trying again after halving the interval");
                        interval /= 2;
                    }
                    else
                    {
                        Program.Logger.LogError(
                            $"Could not fetch items in retention period. Interval ({interval} seconds) reached lower limit. " +
                            $"Please increase the HttpTimeout config value and try again");
                        throw;
                    }
                }
            }

            Program.Logger.LogInformation($"Total number of items in retention period: {allFilesPath.Count}");
            return allFilesPath;
        }

        /// <summary>
        /// Throws InvalidOperationException when the response is not JSON or reports an error, so
        /// the caller's retry loop handles it.
        /// </summary>
        private static HashSet<string> JsonParseFilePaths(string response)
        {
            var allFilesPath = new HashSet<string>();
            JObject queryResponse;
            try
            {
                queryResponse = SafeJsonConverter.Deserialize<JObject>(response);
            }
            catch (Exception ex)
            {
                Program.Logger.LogError(ex, "Exception while parsing API response: {ErrorMessage}", ex.Message);
                throw new InvalidOperationException($"Failed to parse retention items response: {ex.Message}", ex);
            }

            // Convert.ToBoolean of a null string is false, so a response with no "error" field
            // counts as success. A non-boolean value throws FormatException.
            if (Convert.ToBoolean(queryResponse["error"]?.ToString()))
            {
                var errorMessage = queryResponse["errorMessage"]?.ToString();
                var errorCode = queryResponse["errorCode"]?.ToString();

                Program.Logger.LogError(
                    "API returned error while fetching retention items. Error: {ErrorMessage} | Code: {ErrorCode}",
                    errorMessage,
                    errorCode);

                throw new InvalidOperationException(
                    $"Failed to fetch retention items from API. " +
                    $"Error: {errorMessage} (Code: {errorCode}). " +
                    $"Cannot proceed with orphaned file detection to avoid false positives.");
            }

            var values = queryResponse["value"];

            // A missing or empty "value" array yields an empty set.
            if (values != null && values.HasValues)
            {
                foreach (var value in values)
                {
                    try
                    {
                        // A missing data or FilePath gives null, which is still added to the set.
                        var path = value["data"]?["FilePath"]?.ToString();

                        allFilesPath.Add(path);
                        Program.Logger.LogDebug("Added " + path + " to retention set");
                    }
                    catch (Exception ex)
                    {
                        // A malformed entry is logged and skipped, and the remaining entries are
                        // still read.
                        Program.Logger.LogError($"Exception while parsing {value}\n {ex}");
                    }
                }
            }
            return allFilesPath;
        }

        private static async Task<int> GetRetentionPeriod(IInternalMeldaRixClient client, string accountId = null)
        {
            // A null account id is resolved through Utils.GetAccountId.
            accountId ??= Utils.GetAccountId();

            var account = await client.Accounts.Get(accountId, false).Expand("Preferences").ExecuteAsync();
            return account.Preferences.RecycleBinDays ?? RecycleBinDaysDefault;
        }
        #endregion
    }
}
