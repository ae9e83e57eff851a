/*
 * Uploads the files of a request, and overwrites a target path with an uploaded local file for a
 * resumable job.
 */
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders;
public interface IUploadService
{
    UploadResult UploadFiles(UploadRequest uploadRequest);
    Task<string> OverwriteWithUploadedFile(string fileName, ResumableUploadBase job, string localFile, string targetPath, string finalFilePath);
}

public enum UploadStatus
{
    Success,
    FileAlreadyExists
}
