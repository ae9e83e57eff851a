/*
 * Holds every parameter of an item upload request in one immutable object. Each property is
 * get-only and set once from the constructor, so a request cannot change after it is built. Values
 * are stored exactly as passed, with no validation or defaults. Any checks on names, sizes, thread
 * counts or batch flags are left to whatever consumes the request.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Items
{
    public class ItemUploadRequest
    {
        public string ParentId { get; }
        public string Method { get; }
        public bool Raw { get; }
        public string FileName { get; }
        public long FileSize { get; }
        public string BatchId { get; }
        public bool BatchLast { get; }
        public bool CanResume { get; }
        public bool StartOver { get; }
        public bool Unzip { get; }
        public string Tool { get; }
        public bool Overwrite { get; }
        public string Title { get; }
        public string Details { get; }
        public bool IsSend { get; }
        public string SendGuid { get; }
        public string OpId { get; }
        public int ThreadCount { get; }
        public string ResponseFormat { get; }
        public bool Notify { get; }
        public string BaseFileId { get; }

        /// <summary>
        /// The arguments are positional and map one-to-one, in order, onto the properties. Swapping
        /// two adjacent bool or string arguments still compiles and silently sets the wrong fields.
        /// </summary>
        public ItemUploadRequest(string parentId, string method, bool raw, string fileName, long fileSize, string batchId, bool batchLast, bool canResume, bool startOver, bool unzip,
            string tool, bool overwrite, string title, string details, bool isSend, string sendGuid, string opId, int threadCount, string responseFormat, bool notify, string baseFileId)
        {
            ParentId = parentId;
            Method = method;
            Raw = raw;
            FileName = fileName;
            FileSize = fileSize;
            BatchId = batchId;
            BatchLast = batchLast;
            CanResume = canResume;
            StartOver = startOver;
            Unzip = unzip;
            Tool = tool;
            Overwrite = overwrite;
            Title = title;
            Details = details;
            IsSend = isSend;
            SendGuid = sendGuid;
            OpId = opId;
            ThreadCount = threadCount;
            ResponseFormat = responseFormat;
            Notify = notify;
            BaseFileId = baseFileId;
        }
    }
}
