/*
 * Contract for a resumable upload that loads and saves its status file.
 */
namespace SharePointConnector.Uploaders
{
    public interface IResumableUpload
    {
        void LoadStatusFile();
        void Save();
        string ToString();
    }
}
