/*
 * Implements the "diagnostic" command (alias "diag"), which scans persistent storage for orphaned
 * files and files in their retention period. The descriptor creates six options with short aliases
 * and passes the option objects straight to the handler, which keeps them to read parsed values.
 * InvokeAsync logs the inputs and builds an SDOptions through GetUserInput, which rejects blank
 * paths and out-of-range numbers. It then runs PersistentFilesChecker.ProcessPersistentFiles.
 * Exceptions and a false result are each reported through LogErrorAndExit, and 0 is returned after
 * a successful scan.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.ToolBox.StorageDiagnostic;
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.ToolBox.Commands
{
    public class StorageDiagnosticScanCommandDescriptor : Command
    {
        public StorageDiagnosticScanCommandDescriptor() : base(name: "diagnostic", description: "Scans your persistentstorage and provides stats pertaining to orphaned and retention period files")
        {
            AddAlias("diag");

            // Defaults to the working directory; GetUserInput rejects a blank value.
            var psExecPathOption =
                new Option<string>(name: "--ps-exec-location",
                    getDefaultValue: () => Environment.CurrentDirectory,
                    description: "PsExec location if differs from current directory.");

            // Nullable with no default, so it is null when omitted, and the null value passes the
            // negative check in GetUserInput.
            var periodOption =
                new Option<int?>(name: "--period",
                    description: @"Number of days to keep data blob in active storage after deletion. Set it up to use this value instead of account retention period.");

            // Minutes; GetUserInput accepts only 1 to 30.
            var httpTimeoutOption =
                new Option<int>(name: "--http-timeout",
                    getDefaultValue: () => 10,
                    description: @"Timeout for http calls in minutes. Should not be more than 30.");

            // GetUserInput accepts only 1 to 50000.
            var batchSizeOption =
                new Option<int>(name: "--batch-size",
                    getDefaultValue: () => 50000,
                    description: @"Size of file list fetched from MeldaRix at once. To be reduced if calls are timing out. Should not be more than 50000.");

            var moveOrphanedFilesOption =
                new Option<bool>(name: "--move-orphaned-files",
                    getDefaultValue: () => false,
                    description: @"If you wish to move orphaned files to separate folder, set this to 'True'.");

            // This option is checked for blankness even when moving is off. Because it has a
            // default, it fails only if the user passes a blank value.
            var orphanedFilesDestinationFolderOption =
                new Option<string>(name: "--orphaned-files-destination",
                    getDefaultValue: () => @"C:\OrphanedFiles",
                    description: @"Destination folder path. Must specify this if '--move-orphaned-files' is set to 'True'.");

            // Each alias is an extra name for the same option; the handler still reads values
            // through the option object.
            psExecPathOption.AddAlias("--ps");
            periodOption.AddAlias("--p");
            httpTimeoutOption.AddAlias("--t");
            batchSizeOption.AddAlias("--b");
            moveOrphanedFilesOption.AddAlias("--m");
            orphanedFilesDestinationFolderOption.AddAlias("--md");

            AddOption(psExecPathOption);
            AddOption(periodOption);
            AddOption(httpTimeoutOption);
            AddOption(batchSizeOption);
            AddOption(moveOrphanedFilesOption);
            AddOption(orphanedFilesDestinationFolderOption);

            // The handler receives the option instances themselves, because GetValueForOption
            // looks values up by option object.
            Handler = new StorageDiagnosticScanCommandHandler(psExecPathOption, periodOption, httpTimeoutOption, batchSizeOption, moveOrphanedFilesOption, orphanedFilesDestinationFolderOption);
        }
    }

    public class StorageDiagnosticScanCommandHandler : ICommandHandler
    {
        private readonly Option<string> _psExecPathOption;
        private readonly Option<int?> _periodOption;
        private readonly Option<int> _httpTimeoutOption;
        private readonly Option<int> _batchSizeOption;
        private readonly Option<bool> _moveOrphanedFilesOption;
        private readonly Option<string> _orphanedFilesDestinationFolderOption;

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

        public int Invoke(InvocationContext context)
        {
            throw new NotSupportedException();
        }

        public async Task<int> InvokeAsync(InvocationContext context)
        {
            CommandHelpers.LogInputParameters(context,
                _psExecPathOption,
                _periodOption,
                _httpTimeoutOption,
                _batchSizeOption,
                _moveOrphanedFilesOption,
                _orphanedFilesDestinationFolderOption);

            // Validation runs before anything is scanned, so invalid input stops the command
            // before the checker is created.
            var options = GetUserInput(context);
            Program.Logger.LogInformation("Scanning...");
            //
            // Process Orphaned and Retention Period Files
            //
            var processSuccess = false;
            try
            {
                var filesChecker = new PersistentFilesChecker(options);
                // The result is true only when the checker reports success; it stays false if the
                // checker throws.
                processSuccess = await filesChecker.ProcessPersistentFiles().ConfigureAwait(false);
            }
            catch (ApplicationException ex)
            {
                // The text of an ApplicationException is added to the log message. Any other
                // exception gets a generic message with the exception attached.
                CommandHelpers.LogErrorAndExit($"Error processing persistent files: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                CommandHelpers.LogErrorAndExit("Error processing persistent files", ex);
            }

            // A false result from the checker, or a caught exception if LogErrorAndExit returns,
            // ends here as "Scan failed."
            if (!processSuccess)
            {
                CommandHelpers.LogErrorAndExit("Scan failed.");
            }

            Program.Logger.LogInformation("Scan is DONE.");

            return 0;
        }

        /// <summary>
        /// Reads all six option values, checks each constrained one, and copies them into an
        /// SDOptions for PersistentFilesChecker.
        /// </summary>
        private SDOptions GetUserInput(InvocationContext context)
        {
            var psExecPath = context.ParseResult.GetValueForOption(_psExecPathOption);
            var period = context.ParseResult.GetValueForOption(_periodOption);
            var httpTimeout = context.ParseResult.GetValueForOption(_httpTimeoutOption);
            var batchSize = context.ParseResult.GetValueForOption(_batchSizeOption);
            var moveOrphanedFiles = context.ParseResult.GetValueForOption(_moveOrphanedFilesOption);
            var orphanedFilesDestinationFolder = context.ParseResult.GetValueForOption(_orphanedFilesDestinationFolderOption);

            if (string.IsNullOrWhiteSpace(psExecPath))
            {
                CommandHelpers.LogErrorAndExit($"Argument '{_psExecPathOption.Name}' is empty");
            }
            // period is int?, so when it is null the comparison is false and an omitted period is
            // accepted.
            if (period < 0)
            {
                CommandHelpers.LogErrorAndExit($"Argument '{_periodOption.Name}' should be positive value");
            }
            if (httpTimeout < 1 || httpTimeout > 30)
            {
                CommandHelpers.LogErrorAndExit($"Argument '{_httpTimeoutOption.Name}' should be between 1 and 30");
            }
            if (batchSize < 1 || batchSize > 50000)
            {
                CommandHelpers.LogErrorAndExit($"Argument '{_batchSizeOption.Name}' should be between 1 and 50000");
            }
            if (string.IsNullOrWhiteSpace(orphanedFilesDestinationFolder))
            {
                CommandHelpers.LogErrorAndExit($"Argument '{_orphanedFilesDestinationFolderOption.Name}' is empty");
            }

            // MoveOrphanedFiles is not validated; the destination is carried over even when moving
            // is off.
            return new SDOptions
            {
                PsExecPath = psExecPath,
                Period = period,
                HttpTimeout = httpTimeout,
                BatchSize = batchSize,
                MoveOrphanedFiles = moveOrphanedFiles,
                OrphanedFilesDestination = orphanedFilesDestinationFolder
            };
        }
    }
}
