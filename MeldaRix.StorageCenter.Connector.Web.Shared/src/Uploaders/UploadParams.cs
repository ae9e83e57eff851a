/*
 * Plain data holder for one upload request: identifiers, target file name, output format, and
 * flags for unzip, zero-byte, raw and overwrite handling.
 */
namespace MeldaRix.StorageCenter.Connector.Web.Shared.Uploaders
{
    public class UploadParams
    {
        public string UploadId { get; set; }
        public string ParentId { get; set; }
        public string FileName { get; set; }
        public bool UnZip { get; set; }
        public bool ZeroByte { get; set; }
        public bool Raw { get; set; }
        public bool Overwrite { get; set; }
        public string OutputFormat { get; set; }
    }
}
