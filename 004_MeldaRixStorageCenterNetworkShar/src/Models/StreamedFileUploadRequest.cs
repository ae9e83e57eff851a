namespace MeldaRix.StorageCenter.NetworkShareConnector.Models
{
    /// <summary>
    /// Property names are lower case so they match the incoming request parameter names. The tool
    /// defaults to "Java" when absent.
    /// </summary>
    public class StreamedFileUploadRequest
    {
        public string uploadid { get; set; } = string.Empty;
        public string parentid { get; set; } = string.Empty;
        public string tool { get; set; } = "Java";
        public string hash { get; set; } = string.Empty;
        public string finish { get; set; }
        public string filesize { get; set; }
        public string overwrite { get; set; }
        public string filehash { get; set; } = string.Empty;
        public string fmt { get; set; }
    }
}
