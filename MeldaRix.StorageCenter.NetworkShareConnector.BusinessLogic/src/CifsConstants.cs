/*
 * Shared connector type and HTTP client name constants.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;

public static class CifsConstants
{
    public const string ConnectorType = "CIFS";
    public const string CicoHttpClientName = "CicoHttpClient";
}
