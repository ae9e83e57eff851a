/*
 * Defines the 'diagnostic' command: six options with their defaults are created here, added to the
 * command and handed straight to StorageDiagnosticScanCommandHandler, which reads their values.
 */
using System;
using System.CommandLine;

namespace MeldaRix.StorageCenter.SzcCli.Commands.StorageDiagnostic;

public class StorageDiagnosticScanCommandDescriptor : Command
{
    public StorageDiagnosticScanCommandDescriptor() : base("diagnostic", "Scans your persistent storage and provides stats pertaining to orphaned and retention period files")
    {
        var psExecLocation = new Option<string>("--ps-exec-location")
        {
            Description = "PsExec location if differs from current directory.",
            DefaultValueFactory = _ => Environment.CurrentDirectory
        };
        // There is no default, so an omitted period parses as null rather than zero.
        var retentionPeriodDays = new Option<int?>("--period")
        {
            Description = "Number of days to keep data blob in active storage after deletion. Set it up to use this value instead of account retention period."
        };

        // The limits of 30 minutes and 50000 files appear only in the descriptions. No validator
        // is attached here, so larger values still parse.
        var httpTimeout = new Option<int>("--http-timeout")
        {
            Description = "Timeout for http calls in minutes. Should not be more than 30.",
            DefaultValueFactory = _ => 10
        };

        var batchSize = new Option<int>("--batch-size")
        {
            Description = "Size of file list fetched from MeldaRix at once. To be reduced if calls are timing out. Should not be more than 50000.",
            DefaultValueFactory = _ => 50000
        };

        var moveOrphanedFiles = new Option<bool>("--move-orphaned-files")
        {
            Description = "If you wish to move orphaned files to separate folder, set this to 'True'.",
            DefaultValueFactory = _ => false
        };

        // The destination default applies even when moving is off, and the two options are not
        // checked against each other here.
        var destinationPath = new Option<string>("--orphaned-files-destination")
        {
            Description = "Destination folder path. Must specify this if '--move-orphaned-files' is set to 'True'.",
            DefaultValueFactory = _ => @"C:\OrphanedFiles"
        };

        Add(psExecLocation);
        Add(retentionPeriodDays);
        Add(httpTimeout);
        Add(batchSize);
        Add(moveOrphanedFiles);
        Add(destinationPath);
        // Options are passed as constructor arguments in declaration order rather than exposed as
        // properties.
        Action = new StorageDiagnosticScanCommandHandler(psExecLocation, retentionPeriodDays, httpTimeout, batchSize, moveOrphanedFiles, destinationPath);
    }
}
