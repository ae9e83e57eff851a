using System.Net;

namespace MeldaRix.Libraries.StorageCenter;

public class ProxyServiceHelpers
{
    /// <summary>
    /// The configured proxy; null when none is configured or it cannot be built.
    /// </summary>
    public IWebProxy? GetProxyObject()
    {
        try
        {
            return OnPremise.GetProxyObject();
        }
        catch (Exception ex) when (ex is UriFormatException or FormatException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}
