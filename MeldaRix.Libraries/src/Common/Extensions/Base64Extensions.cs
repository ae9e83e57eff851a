/*
 * Extension shortcuts over Convert's Base64 methods; FromBase64 throws FormatException on text
 * that is not valid Base64.
 */
namespace MeldaRix.Libraries.Common.Extensions;

public static class Base64Extensions
{
    public static string ToBase64(this byte[] data) => Convert.ToBase64String(data);

    public static byte[] FromBase64(this string base64) => Convert.FromBase64String(base64);
}
