using Microsoft.Extensions.DependencyInjection;

using Microsoft.Extensions.Logging;

using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.SzcCli.StorageDiagnostic;

using System.Collections.Concurrent;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO.Compression;

namespace MeldaRix.StorageCenter.SzcCli.Commands.StorageDiagnostic
{
	/// <summary>
	/// Action for the storage diagnostic scan: validates options, runs the persistent file check
	/// and maps any failure to a logged exit.
	/// </summary>
	public class StorageDiagnosticScanCommandHandler : AsynchronousCommandLineAction
	{
		readonly Option<string> _psExecPathOption;
		readonly Option<int?> _periodOption;
		readonly Option<int> _httpTimeoutOption;
		readonly Option<int> _batchSizeOption;
		readonly Option<bool> _moveOrphanedFilesOption;
		readonly Option<string> _orphanedFilesDestinationFolderOption;

		public StorageDiagnosticScanCommandHandler(
			Option<string> psExecPathOption,
			Option<int?> periodOption,
			Option<int> httpTimeoutOption,
			Option<int> batchSizeOption,
			Option<bool> moveOrphanedFilesOption,
			Option<string> orphanedFilesDestinationFolderOption)
		{
			_psExecPathOption = psExecPathOption;
			_periodOption = periodOption;
			_httpTimeoutOption = httpTimeoutOption;
			_batchSizeOption = batchSizeOption;
			_moveOrphanedFilesOption = moveOrphanedFilesOption;
			_orphanedFilesDestinationFolderOption = orphanedFilesDestinationFolderOption;
		}

		/// <summary>
		/// Returns 0 only when the scan succeeds; every failure path goes through LogErrorAndExit
		/// instead of returning.
		/// </summary>
		public override async Task<int> InvokeAsync(ParseResult parseResult, CancellationToken ct = default)
		{
			CommandHelpers.LogInputParameters(parseResult);
			var options = GetUserInput(parseResult);

			Program.Logger.LogInformation("Scanning...");

			var processSuccess = false;

			try
			{
				var instance = new PersistentFilesChecker(options);
				processSuccess = await instance.ProcessPersistentFiles().ConfigureAwait(false);
			}
			catch (ApplicationException ex)
			{
				CommandHelpers.LogErrorAndExit($"Error processing persistent files: {ex.Message}", ex);
			}
			catch (Exception ex)
			{
				CommandHelpers.LogErrorAndExit("Error processing persistent files", ex);
			}

			// A false result without an exception still counts as a failed scan.
			if (!processSuccess)
			{
				CommandHelpers.LogErrorAndExit("Scan failed.", null);
			}

			Program.Logger.LogInformation("Scan is DONE.");

			return 0;
		}

		/// <summary>
		/// Reads and range-checks every option before any scanning starts, so bad input never
		/// reaches PersistentFilesChecker.
		/// </summary>
		SDOptions GetUserInput(ParseResult parseResult)
		{
			var psExecPath = parseResult.GetValue(_psExecPathOption);
			var period = parseResult.GetValue(_periodOption);
			var httpTimeout = parseResult.GetValue(_httpTimeoutOption);
			var batchSize = parseResult.GetValue(_batchSizeOption);
			var moveOrphanedFiles = parseResult.GetValue(_moveOrphanedFilesOption);
			var orphanedFilesDestination = parseResult.GetValue(_orphanedFilesDestinationFolderOption);

			if (string.IsNullOrWhiteSpace(psExecPath))
			{
				CommandHelpers.LogErrorAndExit($"Argument '{_psExecPathOption.Name}' is empty");
			}

			// Period is nullable, so an absent value passes this check; only explicit negatives
			// are rejected, and zero is accepted.
			if (period < 0)
			{
				CommandHelpers.LogErrorAndExit($"Argument '{_periodOption.Name}' should be positive value");
			}

			// Bounds are inclusive: 1 and 30 pass, 0 and 31 fail.
			if (httpTimeout < 1 || httpTimeout > 30)
			{
				CommandHelpers.LogErrorAndExit($"Argument '{_httpTimeoutOption.Name}' should be between 1 and 30");
			}

			if (batchSize < 1 || batchSize > 50_000)
			{
				CommandHelpers.LogErrorAndExit($"Argument '{_batchSizeOption.Name}' should be between 1 and 50000");
			}

			if (string.IsNullOrWhiteSpace(orphanedFilesDestination))
			{
				CommandHelpers.LogErrorAndExit($"Argument '{_orphanedFilesDestinationFolderOption.Name}' is empty");
			}

			// The null-forgiving operators rely on the empty checks above having exited on null or
			// whitespace.
			return new SDOptions
			{
				PsExecPath = psExecPath!,
				Period = period,
				HttpTimeout = httpTimeout,
				BatchSize = batchSize,
				MoveOrphanedFiles = moveOrphanedFiles,
				OrphanedFilesDestination = orphanedFilesDestination!
			};
		}
	}
}
