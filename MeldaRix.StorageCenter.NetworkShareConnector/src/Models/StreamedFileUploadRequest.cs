/*
 * Holds a streamed upload request's parameters as raw strings and converts them into typed
 * StreamingUploadParams.
 */
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Models
{
    public class StreamedFileUploadRequest
    {
        /// <summary>
        /// The empty default is the value ValidateParameters rejects as a missing upload id.
        /// </summary>
        public string uploadid { get; set; } = string.Empty;
        public string parentid { get; set; } = string.Empty;
        /// <summary>
        /// A request that names no tool is treated as "Java".
        /// </summary>
        public string tool { get; set; } = "Java";
        public string hash { get; set; } = string.Empty;
        public string finish { get; set; }
        public string filesize { get; set; }
        public string overwrite { get; set; }
        public string filehash { get; set; } = string.Empty;
        public string fmt { get; set; }

        /// <summary>The upload's parameters: finish and overwrite are on for "1" or "true", a missing size is -1.</summary>
        public StreamingUploadParams ToUploadParams()
        {
            // Example: finish "TRUE" or "1" gives true, while "yes" or null gives false. A
            // filesize of "abc" or null gives -1.
            return new StreamingUploadParams
            {
                UploadId = uploadid,
                ParentId = parentid,
                Tool = tool,
                Hash = hash ?? string.Empty,
                FileHash = filehash ?? string.Empty,
                Finish = finish == "1" || string.Equals(finish, "true", System.StringComparison.OrdinalIgnoreCase),
                Overwrite = overwrite == "1" || string.Equals(overwrite, "true", System.StringComparison.OrdinalIgnoreCase),
                FileSize = long.TryParse(filesize, out var size) ? size : -1,
            };
        }
    }
}
