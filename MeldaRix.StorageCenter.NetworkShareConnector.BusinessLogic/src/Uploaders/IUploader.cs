/*
 * Configures an upload to an item and produces its upload specification for an OData context.
 */
using MeldaRix.Api.Models;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders
{
    public interface IUploader
    {
        /// <summary>
        /// Only the item id, file name and size are required. By default the upload starts over,
        /// overwrites, uses the "apiv3" tool with a threadCount of 4, and is neither raw,
        /// resumable, unzipped, sent nor notified.
        /// </summary>
        bool Configure(string sfItemId,
                       string fileName,
                       long fileSize,
                       bool raw = false,
                       string batchId = null,
                       bool isBatchLast = false,
                       bool canResume = false,
                       bool startOver = true,
                       bool unzip = false,
                       string tool = "apiv3",
                       bool overwrite = true,
                       string title = null,
                       string details = null,
                       bool isSend = false,
                       string sendGuid = null,
                       string opid = null,
                       int threadCount = 4,
                       string responseFormat = null,
                       bool notify = false);

        UploadSpecification GetSpecification(ODataContext context);

        bool OnPostConfigure();
    }
}
