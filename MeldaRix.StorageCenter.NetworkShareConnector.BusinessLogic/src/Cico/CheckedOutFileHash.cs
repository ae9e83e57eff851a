namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

/// <summary>
/// The MD5 checksum (hex) and size of a file as it was checked out.
/// </summary>
public class CheckedOutFileHash
{
    public string Md5Checksum { get; set; }
    public long FileSize { get; set; }
}
