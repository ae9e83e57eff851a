namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Uploaders.UploadModels;

/// <summary>
/// An upload whose chunks arrive on several threads; its chunks are kept in TempDir until the
/// upload finishes.
/// </summary>
public class ThreadedUpload
{
    public string TempDir { get; set; }
}
