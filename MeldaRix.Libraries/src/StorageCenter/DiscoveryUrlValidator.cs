using System.Net;
using System.Net.Sockets;

namespace MeldaRix.Libraries.StorageCenter;

public record DiscoveryUrlValidationResult(bool IsValid, string? Reason, IPAddress[]? ValidatedAddresses);

/// <summary>
/// Decides whether an Office Online discovery URL may be approved, and on which addresses it is
/// reached.
/// </summary>
public static class DiscoveryUrlValidator
{
    /// <summary>
    /// The URL must be an absolute http(s) URL without user info, reached directly (not through
    /// the proxy), whose host resolves. A host named in <paramref name="trustedHosts"/> (comma- or
    /// semicolon-separated) may resolve to any address; any other host only to addresses that are
    /// not loopback, link-local, multicast or unspecified.
    /// </summary>
    public static DiscoveryUrlValidationResult ValidateForApproval(string url, Func<string, IPAddress[]?> resolve, IWebProxy? proxy, string? trustedHosts)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return Invalid("the discovery URL is not an absolute http or https URL.");
        if (!string.IsNullOrEmpty(uri.UserInfo))
            return Invalid("the discovery URL must not carry user information.");
        if (proxy != null && !proxy.IsBypassed(uri))
            return Invalid($"the discovery host {uri.Host} is reached through a proxy; add it to the proxy bypass list.");

        var trusted = (trustedHosts ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                          .Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
        var addresses = IPAddress.TryParse(uri.Host.Trim('[', ']'), out var literal) ? [literal] : resolve(uri.Host);
        if (addresses == null || addresses.Length == 0)
            return Invalid($"the discovery host {uri.Host} does not resolve.");

        var refused = addresses.FirstOrDefault(a => !trusted && !IsPublicEnough(a));
        if (refused != null)
            return Invalid($"the discovery host {uri.Host} resolves to {refused}, which is not allowed for a host that is not trusted.");

        return new DiscoveryUrlValidationResult(true, null, addresses);
    }

    private static DiscoveryUrlValidationResult Invalid(string reason) => new(false, reason, null);

    private static bool IsPublicEnough(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            return false;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return !address.IsIPv6LinkLocal && !address.IsIPv6Multicast;
        var bytes = address.GetAddressBytes();
        return !(bytes[0] == 169 && bytes[1] == 254) && bytes[0] < 224 && bytes[0] != 0;
    }
}
