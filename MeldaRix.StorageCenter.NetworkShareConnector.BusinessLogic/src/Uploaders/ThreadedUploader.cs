/*
 * Prepares a threaded upload: it creates and saves an upload record, registers it in UploadList,
 * and builds two URLs, ChunkUri for sending the parts and FinishUri for closing the upload.
 * OnPostConfigure reads properties inherited from Uploader, such as FileName, ThreadCount,
 * FileSize, BatchId, Tool, ParentId and the flags, so these must be set before it runs. It then
 * writes UploadId, ChunkUri and FinishUri back for the caller. Both URLs are built from the
 * current request's authority and application path.
 */
using System.Web;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

public class ThreadedUploader : Uploader
{
    private readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();

    public ThreadedUploader() : base(UploadMethod.Threaded)
    {
    }

    /// <summary>
    /// Always builds a fresh record with BytesReceivedSoFar at zero. An empty batchID is replaced
    /// by the first ten characters of a new GUID in "n" format, which has no hyphens. A null
    /// batchID is kept as null, because only "" is tested.
    /// </summary>
    private static ThreadedUpload GetResumeOrNewUpload(string filename, int numberOfUploadThreads, long fileSize, string batchID, string tool)
    {
        var upload = new ThreadedUpload
        {
            Filename = filename,
            FileSize = fileSize
        };
        upload.BatchId = batchID == "" ? Guid.NewGuid().ToString("n").Substring(0, 10) : batchID;
        upload.BytesReceivedSoFar = 0;
        upload.NumberOfUploadThreads = numberOfUploadThreads;
        upload.Tool = tool;
        UploadLogic.SetFileNameAndStreamProperties(upload);
        return upload;
    }

    public override bool OnPostConfigure()
    {
        var upload = GetResumeOrNewUpload(FileName, ThreadCount, FileSize, BatchId, Tool);
        // Makes UploadPath end in one backslash, so a name can be appended directly; calling this
        // again does not add a second one.
        if (!UploadPath.EndsWith("\\"))
        {
            UploadPath += "\\";
        }
        upload.Save();

        // Only a FileSize of -1 is registered without a length; every other value, zero included,
        // is passed on as the size.
        if (upload.FileSize != -1)
        {
            UploadList.AddStreamingUpload(upload.UploadId, upload.FileSize);
        }
        else
        {
            UploadList.AddStreamingUpload(upload.UploadId);
        }

        // UploadId is read only after Save, and both URLs below embed it.
        UploadId = upload.UploadId;

        var request = _httpContext.Request;
        // The scheme is always https, whatever scheme the request itself used.
        var domainUrl = $"https://{request.Url.Authority}{request.ApplicationPath}";

        var uri = new System.Text.StringBuilder();
        uri.Append(domainUrl + "/v3/ThreadedFile?uploadid=" +UploadId + "&batchid=" + upload.BatchId + "&parentid=" + ParentId);
        ConnectorQueryStringUtils.AppendTool(uri, Tool);
        ConnectorQueryStringUtils.AppendIsBatchLast(uri, BatchId, IsBatchLast);
        ConnectorQueryStringUtils.AppendOverwrite(uri, Overwrite);
        ConnectorQueryStringUtils.AppendIsRaw(uri, IsRaw);
        ConnectorQueryStringUtils.AppendDetails(uri,Details);
        ConnectorQueryStringUtils.AppendTitle(uri, Title);

        var finish = new System.Text.StringBuilder();
        // Unlike the chunk URL, the finish URL also carries the thread count as t and the
        // URL-encoded file name.
        finish.Append(domainUrl + "/v3/ThreadedFileFinish?uploadid=" + UploadId + "&batchid=" + upload.BatchId + "&parentid=" + ParentId + "&t=" + ThreadCount + "&filename=" + HttpUtility.UrlEncode(FileName));

        // With no tool, the finish URL is tagged uploadtool=API; otherwise the tool value is added
        // under tool.
        if (string.IsNullOrEmpty(Tool))
        {
            finish.Append("&uploadtool=API");
        }
        else
        {
            finish.AppendFormat("&tool={0}", Tool);
        }
        if (Overwrite)
        {
            finish.Append("&overwrite=true");
        }
        if (IsRaw)
        {
            finish.Append("&raw=1");
        }
        // Details is added whenever it is non-null, even when empty, while Title needs some
        // non-whitespace text.
        if (Details != null)
        {
            finish.Append("&details=" + HttpUtility.UrlEncode(Details));
        }
        if (!string.IsNullOrWhiteSpace(Title))
        {
            finish.Append("&title=" + HttpUtility.UrlEncode(Title));
        }
        // The filesize parameter is left out only for an empty file.
        if (!IsEmptyFile)
        {
            finish.AppendFormat("&filesize={0}", HttpUtility.UrlEncode(FileSize.ToString()));
        }

        ChunkUri = new Uri(uri.ToString());
        FinishUri = new Uri(finish.ToString());
        return true;
    }
}
