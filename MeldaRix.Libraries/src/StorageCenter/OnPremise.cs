using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.Libraries.StorageCenter;

/// <summary>
/// The storage zone controller as installed on this machine: its version, proxy and signing.
/// </summary>
public static partial class OnPremise
{
    public static string Version { get; } = typeof(OnPremise).Assembly.GetName().Version?.ToString(3) ?? "";

    public static bool IsProxyConfigured()
    {
        var proxy = V6Config.Get<StorageCenterOptions>().Proxy;
        return proxy.IsEnabled && proxy.Address.HasValue();
    }

    /// <summary>
    /// The configured proxy, with its credentials when it asks for them; null when none is configured.
    /// </summary>
    public static IWebProxy? GetProxyObject()
    {
        if (!IsProxyConfigured())
            return null;
        var options = V6Config.Get<StorageCenterOptions>().Proxy;
        var address = options.Address!.Contains("://") ? new Uri(options.Address) : new Uri($"http://{options.Address}");
        if (options.Port > 0)
            address = new UriBuilder(address) { Port = options.Port }.Uri;

        var proxy = new WebProxy(address, options.BypassOnLocal,
                                 (options.BypassList ?? "").Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (options.AuthType != HttpProxyAuthType.None)
            proxy.Credentials = new NetworkCredential(options.UserName, PlatformEncryption.UnprotectBase64(options.Password!), options.Domain);
        return proxy;
    }

    /// <summary>
    /// The signature of a request to the zone's own services: the base64 HMAC-SHA256 of the URI's
    /// path and query, keyed with the zone secret.
    /// </summary>
    public static string Sign(Uri uri, string zoneSecret)
        => Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(zoneSecret), Encoding.UTF8.GetBytes(uri.PathAndQuery)));

    /// <summary>
    /// Loads the discovery document from the given URL, connecting only to the addresses that were
    /// validated for it, so a name that resolves elsewhere in between is not followed.
    /// </summary>
    public static XmlDocument LoadXmlDocForApproval(string url, IPAddress[] addresses)
    {
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectCallback = async (context, ct) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(addresses, context.DnsEndPoint.Port, ct);
                    return new NetworkStream(socket, true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            },
        };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        using var response = client.GetAsync(url).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();

        var document = new XmlDocument { XmlResolver = null };
        using var stream = response.Content.ReadAsStream();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        document.Load(reader);
        return document;
    }
}
