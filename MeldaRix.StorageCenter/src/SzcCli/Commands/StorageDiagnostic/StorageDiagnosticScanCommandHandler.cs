/*
 * Runs the storage diagnostic scan. The caller supplies the six option objects, and the handler
 * reads their values from the ParseResult. It logs the raw inputs, validates the values and packs
 * them into SDOptions. Then it awaits PersistentFilesChecker.ProcessPersistentFiles. Exceptions
 * and a false result are reported through LogErrorAndExit, and 0 is returned after "Scan is DONE."
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.SzcCli.StorageDiagnostic;

namespace MeldaRix.StorageCenter.SzcCli.Commands.StorageDiagnostic
{
    /// <summary>
    /// The handler does not create options; it uses the instances the command registered, which is
    /// needed for GetValue to find them.
    /// </summary>
    public class StorageDiagnosticScanCommandHandler : AsynchronousCommandLineAction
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

        /// <summary>
        /// Inputs are logged before validation, so rejected values still show up in the log.
        /// </summary>
        public override async Task<int>  InvokeAsync(ParseResult parseResult, System.Threading.CancellationToken ct = new())
        {
            CommandHelpers.LogInputParameters(parseResult);

            var options = GetUserInput(parseResult);
            Program.Logger.LogInformation("Scanning...");
            
            var processSuccess = false;
            try
            {
                var pfChecker = new PersistentFilesChecker(options);
                // ConfigureAwait(false) means the rest of the method does not need to return to
                // the original context.
                processSuccess = await pfChecker.ProcessPersistentFiles().ConfigureAwait(false);
            }
            catch (ApplicationException ae)
            {
                CommandHelpers.LogErrorAndExit($"Error processing persistent files: {ae.Message}", ae);
            }
            catch (Exception ex)
            {
                CommandHelpers.LogErrorAndExit("Error processing persistent files", ex);
            }

            // Also triggered when the checker ran without throwing but returned false.
            if (!processSuccess)
            {
                CommandHelpers.LogErrorAndExit("Scan failed.", null);
            }

            Program.Logger.LogInformation("Scan is DONE.");
            return 0;
        }

        private SDOptions GetUserInput(ParseResult parseResult)
        {
            var psExecPath = parseResult.GetValue(_psExecPathOption);
            var period = parseResult.GetValue(_periodOption);
            var httpTimeout = parseResult.GetValue(_httpTimeoutOption);
            var batchSize = parseResult.GetValue(_batchSizeOption);
            var moveOrphanedFiles = parseResult.GetValue(_moveOrphanedFilesOption);
            var orphanedFilesDestinationFolder = parseResult.GetValue(_orphanedFilesDestinationFolderOption);

            if (string.IsNullOrWhiteSpace(psExecPath))
            {
                CommandHelpers.LogErrorAndExit($"Argument '{_psExecPathOption.Name}' is empty", null);
            }

            // A null period (option omitted) compares as false and passes, and 0 is accepted too.
            if (period < 0)
            {
                CommandHelpers.LogErrorAndExit($"Argument '{_periodOption.Name}' should be positive value", null);
            }

            // Inclusive range: 1 and 30 pass, while 0 and 31 are rejected.
            if (httpTimeout is < 1 or > 30)
            {
                CommandHelpers.LogErrorAndExit($"Argument '{_httpTimeoutOption.Name}' should be between 1 and 30", null);
            }

            // Inclusive range: 1 to 50000 batch size, so 50001 is rejected.
            if (batchSize is < 1 or > 50000)
            {
                CommandHelpers.LogErrorAndExit($"Argument '{_batchSizeOption.Name}' should be between 1 and 50000", null);
            }

            // Checked even when moving orphaned files is off, so the destination must always be
            // non-blank.
            if (string.IsNullOrWhiteSpace(orphanedFilesDestinationFolder))
            {
                CommandHelpers.LogErrorAndExit($"Argument '{_orphanedFilesDestinationFolderOption.Name}' is empty", null);
            }

            // Only values that passed the checks above reach the checker through this object.
            return new SDOptions()
            {
                PsExecPath = psExecPath,
                Period = period,
                HttpTimeout = httpTimeout,
                BatchSize = batchSize,
                MoveOrphanedFiles = moveOrphanedFiles,
                OrphanedFilesDestination= orphanedFilesDestinationFolder
            };
        }
    }
}
