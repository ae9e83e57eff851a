/*
 * Path and owner of a file the service account unlocks.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

public class RequestedFile
{
    public string FilePath { get; set; }
    public string Owner { get; set; }
}
