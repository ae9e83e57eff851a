/*
 * Places a received local file into its target folder under the job's file name. UploadFiles moves
 * the file straight in when nothing is at that path. If something is there and overwriting was not
 * asked for, it reports FileAlreadyExists and leaves both files alone. Otherwise it hands over to
 * OverwriteWithUploadedFile, which asks _cicoService for lock details on the target and refuses to
 * replace a file held by a different user.
 */
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;

/// <summary>A received file to be stored under its name in the target folder.</summary>
public class UploadRequest
{
    public UploadRequest(ResumableUploadBase job, string localFile, string targetPath, bool overwrite)
    {
        Job = job;
        LocalFile = localFile;
        TargetPath = targetPath;
        Overwrite = overwrite;
    }

    public ResumableUploadBase Job { get; }
    public string LocalFile { get; }
    public string TargetPath { get; }
    public bool Overwrite { get; }
}

/// <summary>
/// Carries the outcome and the name the file was stored under.
/// </summary>
public class UploadResult
{
    public UploadResult(UploadStatus status, string fileName)
    {
        Status = status;
        FileName = fileName;
    }

    public UploadStatus Status { get; }
    public string FileName { get; }
}

/// <summary>
/// Moves received files into the share; a file that is there already is replaced only when
/// overwrite is asked and the file is not checked out by another user.
/// </summary>
public class UploadService : IUploadService
{
    private readonly ICicoService _cicoService;
    /// <summary>
    /// Created here rather than passed in, so every UploadService gets its own UserUtil over a new
    /// AuthService and HttpContextWrapper.
    /// </summary>
    private readonly IUserUtil _userUtil = new UserUtil(new AuthService(), new HttpContextWrapper());

    public UploadService(ICicoService cicoService)
    {
        _cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
    }

    public UploadResult UploadFiles(UploadRequest uploadRequest)
    {
        var job = uploadRequest.Job;
        // The stored name comes from job.Filename, not from the local file's name.
        var finalFilePath = Path.Combine(uploadRequest.TargetPath, job.Filename);
        // When nothing is at the target, no lock check is made, and the local file no longer
        // exists after the move.
        if (!File.Exists(finalFilePath))
        {
            File.Move(uploadRequest.LocalFile, finalFilePath);
            return new UploadResult(UploadStatus.Success, job.Filename);
        }
        if (!uploadRequest.Overwrite)
        {
            return new UploadResult(UploadStatus.FileAlreadyExists, job.Filename);
        }
        // Blocks on the async overwrite. A lock held by another user reaches the caller here as an
        // ApplicationException, not as a result status.
        var fileName = OverwriteWithUploadedFile(job.Filename, job, uploadRequest.LocalFile, uploadRequest.TargetPath, finalFilePath).GetAwaiter().GetResult();
        return new UploadResult(UploadStatus.Success, fileName);
    }

    public async Task<string> OverwriteWithUploadedFile(string fileName, ResumableUploadBase job, string localFile, string targetPath, string finalFilePath)
    {
        // A null result means no lock and allows the replace. User names are compared ignoring
        // case, so "DOMAIN\Ann" and "domain\ann" count as the same user.
        LockedFileInfo lockedFileInfo = await _cicoService.GetLockedFileInfo(finalFilePath);
        if (lockedFileInfo != null && !string.Equals(lockedFileInfo.UserName, _userUtil.GetCurrentUserName(), StringComparison.OrdinalIgnoreCase))
        {
            throw new ApplicationException(AppResources.ErrFileEditNotAllowedDuringLock);
        }
        // The true flag replaces the existing file in one move. The name returned is the one
        // passed in, unchanged.
        File.Move(localFile, finalFilePath, true);
        return fileName;
    }
}
