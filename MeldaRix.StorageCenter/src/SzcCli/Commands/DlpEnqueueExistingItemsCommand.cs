/*
 * Adds an 'enqueue' command that puts existing files with a given DLP status into the upload queue
 * for scanning. The descriptor declares the argument and options and installs the handler. The
 * handler reads them from the ParseResult, stops the process when a multi-tenant zone lacks a host
 * or DLP is off, and probes the queue server. PopulateUploadQueue then pages files older than a
 * moving cut-off date from the API client, adds one queue item per file and saves the cut-off in a
 * temp file, so a later run resumes where this one stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.CommandLine;
using System.CommandLine.Invocation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.ScanService;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;
using File = System.IO.File;

namespace MeldaRix.StorageCenter.SzcCli.Commands;

public class DlpEnqueueExistingItemsCommandDescriptor : Command
{
    public Argument<DlpStatus> Status { get; }

    public Option<DateTime> CreatedBefore { get; }

    public Option<int> QueueLimit { get; }

    public Option<Uri> MeldaRixHost { get; }

    public DlpEnqueueExistingItemsCommandDescriptor() : base("enqueue", "Enqueue existing items to DLP scan queue")
    {
        Status = new Argument<DlpStatus>("status")
        {
            Description = "DLP scan status of the items to enqueue"
        };

        // The default is the moment of parsing. A saved resume date in the temp folder, when
        // present and readable, takes priority over this value.
        CreatedBefore = new Option<DateTime>("--created-before")
        {
            Description = "Enqueue documents added before this date/time",
            DefaultValueFactory = _ => DateTime.Now
        };

        // Zero or a negative value turns off the queue-size check in PopulateUploadQueue.
        QueueLimit = new Option<int>("--queue-limit")
        {
            Description = "Maximum number of items to in a single run",
            DefaultValueFactory = _ => 200000
        };

        // RelativeOrAbsolute lets a bare host name such as 'customer1.files.example' parse, and
        // Single() demands exactly one token.
        MeldaRixHost = new Option<Uri>("--meldarix-host")
        {
            Description = "Required for multi-tenant StorageZone. [example: customer1.files.example]",
            CustomParser = result => new Uri(result.Tokens.Single().Value, UriKind.RelativeOrAbsolute)
        };

        Add(Status);
        Add(CreatedBefore);
        Add(QueueLimit);
        Add(MeldaRixHost);

        Action = new DlpEnqueueExistingItemsCommandHandler(this);
    }
}

public class DlpEnqueueExistingItemsCommandHandler : AsynchronousCommandLineAction
{
    private readonly DlpEnqueueExistingItemsCommandDescriptor _commandDescriptor;

    public DlpEnqueueExistingItemsCommandHandler(DlpEnqueueExistingItemsCommandDescriptor commandDescriptor)
    {
        _commandDescriptor = commandDescriptor;
    }

    public override async Task<int> InvokeAsync(ParseResult parseResult, CancellationToken ct = default)
    {
        CommandHelpers.LogInputParameters(parseResult);

        var status = parseResult.GetValue(_commandDescriptor.Status);
        var createdBefore = parseResult.GetValue(_commandDescriptor.CreatedBefore);
        var queueLimit = parseResult.GetValue(_commandDescriptor.QueueLimit);
        var sfHost = parseResult.GetValue(_commandDescriptor.MeldaRixHost);

        // IsMultiTenant is consulted only when no host was given. IsDlpEnabled below loads and
        // checks configuration either way, and either failure ends the process.
        if (sfHost == null && ConfigurationHelpers.IsMultiTenant())
        {
            CommandHelpers.LogErrorAndExit($"Argument '{_commandDescriptor.MeldaRixHost.Name}' is required for multi-tenant storage zone");
        }


        if (!ConfigurationHelpers.IsDlpEnabled())
        {
            CommandHelpers.LogErrorAndExit("DLP integration needs to be configured for this utility to run.");
        }

        // The count is discarded: this call only proves the queue server answers, and the process
        // exits if it does not.
        QueueItemsCount();

        // Converted to UTC before the query; the resume date is kept in the file as UTC too.
        await PopulateUploadQueue(status, createdBefore.ToUniversalTime(), queueLimit, sfHost);

        return 0;
    }

    #region Helpers

    /// <summary>
    /// An error flag, a non-numeric value or any other failure, including a null response, ends the
    /// process through LogErrorAndExit. The final throw only satisfies the int return path, since
    /// Exit never returns.
    /// </summary>
    private static int QueueItemsCount()
    {
        try
        {
            var result = JsonConvert.DeserializeObject<QueueSvcResponse>(QueueSvcHelpers.sendQSvcRequest("countqitem",
                                                                                                          UploadQueueId,
                                                                                                          null));

            if (result.error) CommandHelpers.LogErrorAndExit("Queue server connection was successful but server returned an error.");

            return int.Parse(result.value);
        }
        catch (FormatException e)
        {
            CommandHelpers.LogErrorAndExit("Bad response from Queue server.", e);
        }
        catch (Exception e)
        {
            CommandHelpers.LogErrorAndExit("Connection to Queue server could not be established.", e);
        }
        throw new InvalidOperationException("Unreachable point reached.");
    }

    /// <summary>
    /// Each pass sizes a batch against queueLimit, fetches that many files older than endDate and
    /// queues them. endDate then moves to the last file's creation date and is saved. The loop ends
    /// on an empty batch or a full queue.
    /// </summary>
    private async Task PopulateUploadQueue(DlpStatus status, DateTime createdBefore, int queueLimit, Uri sfHost)
    {
        var sfClient = SfApiClient.GetMeldaRixClient(null, "dlpbot", sfHost?.ToString());

        #region get prefix

        var preference = await sfClient.Accounts.GetPreferences().ExecuteAsync();

        var basePath = preference.PrimaryStorageBasePath;
        var bucket = basePath;

        // The bucket is the last backslash-separated segment that is neither empty nor 's3'. For
        // example, '\s3\data\' splits into '', 's3', 'data', '' and gives 'data'. If no segment
        // qualifies, bucket keeps the whole base path.
        var pathSegments = basePath.Split('\\');

        // Iterate through the path segments to find the bucket
        foreach (var segment in pathSegments)
        {
            if (segment != "" && segment != "s3")
            { // Not an empty string and not part of the 's3' structure
                bucket = segment;
            }
        }

        #endregion get prefix

        Program.Logger.LogInformation("Acquiring the list of items for " + sfClient.BaseUri.Host + "...");

        FileSystemExtensions.EnsureDirectoryExists(CommonAppFolders.TempFolder.EnsureEndsWithDirectorySeparator());

        var dateFile = Path.Combine(CommonAppFolders.TempFolder, "DLPExistingFiles-enddate.temp");

        DateTime endDate = createdBefore;

        // A readable date in the file replaces createdBefore and is marked UTC; an unreadable one
        // is ignored.
        if (File.Exists(dateFile))
        {
            if (DateTime.TryParse(await File.ReadAllTextAsync(dateFile), out DateTime result))
            {
                endDate = DateTime.SpecifyKind(result, DateTimeKind.Utc);

                Program.Logger.LogInformation($"Date read: {endDate:yyyy-MM-dd HH:mm:ss.fff}");
            }
        }

        var nextDate = endDate;

        // count starts at 1 only to enter the loop; each batch then resets it to the number of
        // files queued.
        var count = 1;

        #region create batches

        while (count > 0)
        {
            Program.Logger.LogInformation($"Processing batch starting at creation date (UTC) {endDate.ToUniversalTime():yyyy-MM-dd HH:mm:ss.fff}");

            var batchSize = 1000;

            var queueCount = QueueItemsCount();

            #region prepare batchSize for next batch processing

            // Batch size shrinks near the limit. With a limit of 200000, a queue of 199950 leaves
            // 50 and fetches 50, a queue of 199500 leaves 500 and fetches 100, and otherwise 1000
            // is fetched.
            if (queueLimit > 0)
            {
                if (queueCount >= queueLimit)
                {
                    break;
                }

                if (queueLimit - queueCount < 100)
                {
                    batchSize = queueLimit - queueCount;
                }
                else if (queueLimit - queueCount < 1000)
                {
                    batchSize = 100;
                }
            }

            #endregion prepare batchSize for next batch processing

            // ZoneId re-checks configuration on each batch. Creator is expanded because the queue
            // item's user id comes from it.
            var data = await sfClient.Items.ByDlpStatus(status, ConfigurationHelpers.ZoneId(), endDate).Expand("Creator").Top(batchSize).ExecuteAsync();

            count = 0;

            // Only File entries count, so a batch holding only other item types gives count 0 and
            // ends the loop.
            foreach (var item in data.Feed.OfType<MeldaRix.Api.Client.Models.File>())
            {
                #region construct queue item

                Program.Logger.LogInformation("Processing file id: " + item.Id);
                // 'fi' replaces the first two GUID characters, keeping the id 36 characters long.
                // The timestamp is the current UTC time in ticks.
                var strID = "fi" + Guid.NewGuid().ToString().Substring(2);
                string strTS;
                string strUserID;
                strTS = DateTime.Now.ToUniversalTime().Ticks.ToString();
                strUserID = item.Creator.Id;
                // A missing creator id, or one containing 'anon' in any letter case, is queued
                // with an empty user id.
                if (string.IsNullOrEmpty(strUserID) || strUserID.ToLower().Contains("anon"))
                {
                    strUserID = string.Empty;
                }

                SFQItem queueItem = new SFQItem(strID, // ID
                                                "upload", //Action
                                                strTS, // timestamp
                                                "None", // Item type
                                                "None", // Source type
                                                strUserID, // User id
                                                string.Empty, // event request data
                                                "0", // Number of failure attempts
                                                string.Empty, //failure reading
                                                "None", // Item status
                                                "1"); // Item state

                queueItem.AddToItemBlob("filename", item.FileName);
                queueItem.AddToItemBlob("fileid", item.Id);
                queueItem.AddToItemBlob("filepath", item.FilePath);
                queueItem.AddToItemBlob("bucket", bucket);
                queueItem.AddToItemBlob("basepath", basePath);
                if (sfHost != null)
                {
                    queueItem.AddToItemBlob("meldarixhost", sfHost.ToString());
                }

                #endregion construct queue item

                QueueSvcHelpers.AddItemToUploadQueues(queueItem);

                if (item.CreationDate.HasValue)
                {
                    nextDate = item.CreationDate.Value;
                }

                count += 1;
            }

            endDate = nextDate;
            Program.Logger.LogInformation($"Batch count: {count}");

            // save the last date to a file for a re-run
            File.WriteAllText(dateFile, endDate.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
        }

        #endregion create batches

        // count is 0 only after an empty batch. Any other value means the loop broke on the queue
        // limit, including the first pass, when count still holds 1.
        Program.Logger.LogInformation(count == 0
                                      ? $"All files marked as {status} has been populated in the queue by the tool. The job is done now."
                                      : $"More than {queueLimit} items present in the queue. Stopping queue population.");

        Program.Logger.LogInformation("Done");
    }

    #endregion Helpers
}
