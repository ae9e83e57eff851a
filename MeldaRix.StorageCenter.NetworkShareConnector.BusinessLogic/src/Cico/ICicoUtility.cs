/*
 * Endpoint lookup and refresh for the lock service, plus its enabled flag.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

public interface ICicoUtility
{
    bool RefreshCICOEndpoint(out string errorMessage);
    void RefreshCicoEndpointFromRegistry();
    string GetCicoEndpoint();
    bool IsCICOEnabled();
}
