/*
 * Options for the persistent-storage check: PsExec location for DPAPI access, period, batch size,
 * HTTP timeout in minutes, and whether and where orphaned files are moved.
 */
namespace MeldaRix.StorageCenter.ToolBox.StorageDiagnostic
{
    public class SDOptions
    {
        public string PsExecPath { get; set; }

        public int? Period { get; set; }

        public int BatchSize { get; set; } = 0;

        public int HttpTimeout { get; set; } = 0;

        public bool MoveOrphanedFiles { get; set; }= false;

        public string OrphanedFilesDestination { get; set; } 
    }
}
