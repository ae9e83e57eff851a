/*
 * Implements the "enqueue" command, which pushes files with a given DLP scan status into the
 * upload queue in batches. The descriptor declares the status argument and three options, then
 * attaches a handler that holds a reference back to it, so the handler reads parsed values through
 * the same option objects. InvokeAsync checks the host and DLP settings and probes the queue
 * server. PopulateUploadQueue then loops: it sizes each batch from the current queue count,
 * fetches files up to a moving date bound, adds one queue item per file, and saves that bound to a
 * temp file so a later run resumes from it.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Entities;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.ScanService;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using static MeldaRix.Libraries.StorageCenter.QueueSvcHelpers;

namespace MeldaRix.StorageCenter.ToolBox.Commands
{
	public class DlpEnqueueExistingItemsCommandDescriptor : Command
	{
		public Argument<DlpStatus> Status { get; }
		public Option<DateTime> CreatedBefore { get; }

		/// <summary>
		/// A value of zero or less turns off the queue size check in PopulateUploadQueue, so the
		/// loop runs until a batch comes back empty.
		/// </summary>
		public Option<int> QueueLimit { get; }

		public Option<Uri> MeldaRixHost { get; }

		public DlpEnqueueExistingItemsCommandDescriptor() : base(name: "enqueue", description: "Enqueue existing items to DLP scan queue")
		{
			Status = new Argument<DlpStatus>(name: "status", description: "DLP scan status of the items to enqueue");

			// The default is local time; InvokeAsync converts it to UTC before it is used as the
			// date bound.
			CreatedBefore = new Option<DateTime>(
				name: "--created-before",
				getDefaultValue: () => DateTime.Now,
				description: "Enqueue documents added before this date/time");

			QueueLimit = new Option<int>(
				name: "--queue-limit",
				getDefaultValue: () => 200000,
				description: "Maximum number of items to in a single run");

			MeldaRixHost = new Option<Uri>(
				name: "--meldarix-host",
				description: "Required for multi-tenant StorageZone. [example: customer1.meldarix.com]");

			AddArgument(Status);
			AddOption(CreatedBefore);
			AddOption(QueueLimit);
			AddOption(MeldaRixHost);

			// The handler keeps this descriptor and reads each parsed value through its Status and
			// option properties.
			Handler = new DlpEnqueueExistingItemsCommandHandler(this);
		}
	}

	public class DlpEnqueueExistingItemsCommandHandler : ICommandHandler
	{
		private readonly DlpEnqueueExistingItemsCommandDescriptor _commandDescriptor;

		public DlpEnqueueExistingItemsCommandHandler(DlpEnqueueExistingItemsCommandDescriptor commandDescriptor)
		{
			_commandDescriptor = commandDescriptor;
		}

		public int Invoke(InvocationContext context)
		{
			// Only the async path is implemented; the synchronous entry point always throws.
			throw new NotSupportedException();
		}

		public async Task<int> InvokeAsync(InvocationContext context)
		{
			CommandHelpers.LogInputParameters(context, _commandDescriptor.Status, _commandDescriptor.CreatedBefore, _commandDescriptor.QueueLimit, _commandDescriptor.MeldaRixHost);

			var status = context.ParseResult.GetValueForArgument(_commandDescriptor.Status);
			var createdBefore = context.ParseResult.GetValueForOption(_commandDescriptor.CreatedBefore);
			var queueLimit = context.ParseResult.GetValueForOption(_commandDescriptor.QueueLimit);
			var sfHost = context.ParseResult.GetValueForOption(_commandDescriptor.MeldaRixHost);

			// A host is required only for multi-tenant zones; a single-tenant zone may leave it
			// null, and the client then gets a null host string.
			if (sfHost == null && ConfigurationHelpers.IsMultiTenant())
			{
				CommandHelpers.LogErrorAndExit($"Argument '{_commandDescriptor.MeldaRixHost.Name}' is required for multi-tenant storage zone");
			}

			if (!ConfigurationHelpers.IsDlpEnabled())
			{
				CommandHelpers.LogErrorAndExit("DLP integration needs to be configured for this utility to run.");
			}

			// The count is discarded here: the call makes an unreachable or erroring queue server
			// stop the run before any API work starts.
			QueueItemsCount();
			await PopulateUploadQueue(status, createdBefore.ToUniversalTime(), queueLimit, sfHost);

			return 0;
		}

		/// <summary>
		/// Asks the queue service for the number of items in the upload queue and parses the
		/// reply's value as an int. A reply flagged as an error, a non-numeric value
		/// (FormatException) and any other failure are each reported through LogErrorAndExit. The
		/// final throw is reached only if that call returns.
		/// </summary>
		private static int QueueItemsCount()
		{
			try
			{
				var qResponse = QueueSvcHelpers.sendQSvcRequest("countqitem", UploadQueueId, null, null, null, 0);
				var result = JsonConvert.DeserializeObject<QueueSvcResponse>(qResponse);

				if (result.error)
				{
					CommandHelpers.LogErrorAndExit("Queue server connection was successful but server returned an error.");
				}

				return int.Parse(result.value);
			}
			catch (FormatException ex)
			{
				CommandHelpers.LogErrorAndExit("Bad response from Queue server.", ex);
			}
			catch (Exception ex)
			{
				CommandHelpers.LogErrorAndExit("Connection to Queue server could not be established.", ex);
			}

			throw new InvalidOperationException("Unreachable point reached.");
		}

		private async Task PopulateUploadQueue(DlpStatus status, DateTime createdBefore, int queueLimit, Uri sfHost)
		{
			var sfClient = SfApiClient.GetMeldaRixClient(null, "dlpbot", sfHost?.ToString());

			var accountPref = await sfClient.Accounts.GetPreferences().ExecuteAsync();
			// The bucket starts as the full base path and is narrowed by the loop below.
			var bucket = accountPref.PrimaryStorageBasePath;
			var accountBasePath = bucket;

			// Keeps the last segment that is neither empty nor "s3": for "\s3\bucketA\" the
			// segments are "", "s3", "bucketA", "" and the bucket becomes "bucketA". If every
			// segment is skipped, the full path stays as the bucket.
			foreach (var s in accountBasePath.Split('\\'))
			{
				if (s != "" && s != "s3")
				{
					bucket = s;
				}
			}

			Program.Logger.LogInformation("Acquiring the list of items for " + sfClient.BaseUri.Host + "...");

			FileSystemExtensions.EnsureDirectoryExists(FileSystemExtensions.EnsureEndsWithDirectorySeparator(CommonAppFolders.TempFolder));
			// A checkpoint file: when it exists and parses, its date replaces --created-before, so
			// a rerun continues where the previous one stopped.
			var dateFile = System.IO.Path.Combine(CommonAppFolders.TempFolder, "DLPExistingFiles-enddate.temp");
			var endDate = createdBefore;
			if (System.IO.File.Exists(dateFile))
			{
				var dateFileContent = await System.IO.File.ReadAllTextAsync(dateFile);
				if (DateTime.TryParse(dateFileContent, out var parsedDate))
				{
					// The saved value is UTC, as the item creation dates it is written from.
					endDate = DateTime.SpecifyKind(parsedDate, DateTimeKind.Utc);

					Program.Logger.LogInformation($"Date read: {endDate:yyyy-MM-dd HH:mm:ss.fff}");
				}
			}

			var nextDate = endDate;
			var count = 1;
			// count starts at 1 only so the loop is entered. The loop ends when a batch enqueues
			// no files or when the queue has reached the limit.
			while (count > 0)
			{
				Program.Logger.LogInformation($"Processing batch starting at creation date (UTC) {endDate.ToUniversalTime():yyyy-MM-dd HH:mm:ss.fff}");

				var topN = 1000;
				var qCount = QueueItemsCount();
				if (queueLimit > 0)
				{
					if (qCount >= queueLimit)
						break;

					// Shrinks the batch near the limit. With a limit of 200000 and 199950 queued,
					// 50 remain, so topN is 50. With 199500 queued, 500 remain, so topN is 100.
					// Otherwise it stays at 1000.
					if (queueLimit - qCount < 100)
					{
						topN = queueLimit - qCount;
					}
					else if (queueLimit - qCount < 1000)
					{
						topN = 100;
					}
				}

				// Creator is expanded so file.Creator.Id can be read for each item below.
				var items = await sfClient.Items.ByDlpStatus(status, ConfigurationHelpers.ZoneId(), endDate)
					.Expand("Creator")
					.Top(topN)
					.ExecuteAsync();

				count = 0;
				// Only File entries are enqueued and counted; other entries in the feed are
				// skipped.
				foreach (var file in items.Feed.OfType<File>())
				{
					Program.Logger.LogInformation("Processing file id: " + file.Id);

					// Prefixing "fi" to the GUID string minus its first two characters keeps the
					// id at 36 characters.
					var jobId = "fi" + System.Guid.NewGuid().ToString().Substring(2);
					string date, userId = file.Creator.Id;
					var dateUtcNow = DateTime.Now;
					dateUtcNow = dateUtcNow.ToUniversalTime();
					// The item's date is the current UTC time as a tick count.
					date = dateUtcNow.Ticks.ToString();

					//no userId for anon*
					if (string.IsNullOrEmpty(userId) || userId.ToLower().Contains("anon"))
					{
						// ToLower makes the "anon" match case-insensitive; such creators and blank
						// ids are queued with an empty user id.
						userId = string.Empty;
					}
					var item = new SFQItem(jobId, "upload", date, "None", "None", userId, string.Empty, "0", string.Empty, "None", "1");
					item.AddToItemBlob("filename", file.FileName);
					item.AddToItemBlob("fileid", file.Id);
					item.AddToItemBlob("filepath", file.FilePath);
					item.AddToItemBlob("bucket", bucket);
					item.AddToItemBlob("basepath", accountBasePath);

					if (sfHost != null)
					{
						item.AddToItemBlob("meldarixhost", sfHost.ToString());
					}
					QueueSvcHelpers.AddItemToUploadQueues(item);

					// nextDate ends up as the creation date of the last file in feed order that
					// has one, and that date becomes the next batch's bound.
					if (file.CreationDate != null)
					{
						nextDate = file.CreationDate.Value;
					}

					count++;
				}

				// After an empty batch, nextDate is unchanged, so the bound and the saved date
				// stay the same.
				endDate = nextDate;

				Program.Logger.LogInformation($"Batch count: {count}");
				// The checkpoint is rewritten after every batch in an invariant format. It is not
				// removed when the job finishes, so a later run starts from this date instead of
				// from --created-before.
				System.IO.File.WriteAllText(dateFile, endDate.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
			}

			// count is 0 only when the loop ended on an empty batch; a nonzero count means it
			// broke because the queue limit was reached.
			Program.Logger.LogInformation(
				count == 0 ?
				$"All files marked as {status} has been populated in the queue by the tool. The job is done now." :
				$"More than {queueLimit} items present in the queue. Stopping queue population.");

			Program.Logger.LogInformation("Done");
		}
	}
}
