/*
 * Holds the settings of one upload and copies them into an UploadSpecification for the client.
 * Configure stores the options, creates a new batch ID when none is given and clears any resume
 * state. It then resolves the target folder path from the item ID and returns the result of the
 * subclass's OnPostConfigure. GetSpecification copies whatever URIs and resume values are set when
 * it is called.
 */
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

public abstract class Uploader : IUploader
{
    #region IUploader Summary Implementation

    public UploadMethod Method { get; protected set; }
    public string UploadId { get; protected set; }
    public Uri PrepareUri { get; protected set; }
    public Uri ChunkUri { get; protected set; }
    public Uri FinishUri { get; protected set; }
    public bool IsResume { get; protected set; }
    public long ResumeIndex { get; protected set; }
    public long ResumeFileSize { get; protected set; }
    public string ResumeFileHash { get; protected set; }

    public string UploadPath { get; protected set; }

    public string ParentId { get; protected set; }

    /// <summary>
    /// True for zero or any negative size, such as -1.
    /// </summary>
    public bool IsEmptyFile => FileSize <= 0;
    public string FileName { get; set; }
    public long FileSize { get; set; }
    public bool IsRaw { get; set; }

    public string BatchId { get; set; }
    public bool IsBatchLast { get; set; }

    public bool CanResume { get; set; }
    public bool StartOver { get; set; }
    public bool Unzip { get; set; }
    public string Tool { get; set; }
    public bool Overwrite { get; set; }
    public string Title { get; set; }
    public string Details { get; set; }

    public bool IsSend { get; set; }
    public string SendGuid { get; set; }
    public string OpId { get; set; }
    public int ThreadCount { get; set; }
    public string ResponseFormat { get; set; }

    public bool Notify { get; set; }

    private IFileUtility _fileUtility;

    /// <summary>
    /// A null fileUtility falls back to FileUtilityWrapper.
    /// </summary>
    public Uploader(UploadMethod method, IFileUtility? fileUtility = null)
    {
        Method = method;
        _fileUtility = fileUtility ?? new FileUtilityWrapper();
    }

    public bool Configure(
        string sfItemId,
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
        bool notify = false)
    {
        this.FileName = fileName;
        this.FileSize = fileSize;
        this.IsRaw = raw;
        this.BatchId = batchId;
        this.IsBatchLast = isBatchLast;
        this.CanResume = canResume;
        this.StartOver = startOver;
        this.Unzip = unzip;
        this.Tool = tool;
        this.Overwrite = overwrite;
        this.Title = title;
        this.Details = details;
        this.IsSend = isSend;

        this.SendGuid = sendGuid;
        this.OpId = opid;
        this.ThreadCount = threadCount;
        this.ResponseFormat = responseFormat;

        this.Notify = notify;

        // Every call without a batchId gets a fresh GUID, so uploads configured separately are
        // never grouped by default.
        if (this.BatchId == null)
        {
            this.BatchId = Guid.NewGuid().ToString();
        }

        // Resume values are reset on every Configure, so any resume state has to be set after this
        // point, for example in OnPostConfigure, which runs last.
        this.IsResume = false;
        this.ResumeIndex = 0L;
        this.ResumeFileSize = 0L;
        this.ResumeFileHash = "";

        this.UploadPath = _fileUtility.GetDecryptedFolderPathById(sfItemId);
        this.ParentId = sfItemId;

        return this.OnPostConfigure();
    }

    public abstract bool OnPostConfigure();

    /// <summary>
    /// ResumeFileSize is passed as ResumeOffset.
    /// </summary>
    public UploadSpecification GetSpecification(ODataContext context)
    {
        return new UploadSpecification
        {
            Context = context,
            Method = this.Method,
            PrepareUri = this.PrepareUri,
            ChunkUri = this.ChunkUri,
            FinishUri = this.FinishUri,
            IsResume = this.IsResume,
            ResumeIndex = this.ResumeIndex,
            ResumeOffset = this.ResumeFileSize,
            ResumeFileHash = this.ResumeFileHash
        };
    }

    #endregion
}
