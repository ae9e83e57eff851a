using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.Libraries.ConfigService;

/// <summary>
/// Signs a request to the zone's configuration service.
/// </summary>
public interface IConfigServiceUrlSigner
{
    /// <summary>
    /// The signature of the URI's path and query under the passphrase, as lower-case hex; empty when
    /// there is no passphrase to sign with.
    /// </summary>
    string GetHash(string uri, string? passphrase);
}

public class ConfigServiceUrlSignerFactory
{
    public IConfigServiceUrlSigner GetConfigServiceUrlSigner(string configServiceUrl) => new HmacSha256ConfigServiceUrlSigner();
}

public class HmacSha256ConfigServiceUrlSigner : IConfigServiceUrlSigner
{
    public string GetHash(string uri, string? passphrase)
    {
        if (string.IsNullOrEmpty(passphrase))
            return string.Empty;
        var pathAndQuery = new Uri(uri, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(uri).PathAndQuery : uri;
        return Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(passphrase), Encoding.UTF8.GetBytes(pathAndQuery)));
    }
}
