using System.Security.Cryptography;
using System.Text;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.Stubs.Dpapi;

namespace MeldaRix.StorageCenter.Common.Security;

/// <summary>
/// Protects secrets for the account that runs the program, with Windows DPAPI. Elsewhere it uses the
/// DPAPI stand-in from stubs/, whose machine key file sits beside the configuration folder.
/// </summary>
public static class PlatformEncryption
{
    public static byte[] AdditionalEntropy { get; } = Encoding.UTF8.GetBytes("MeldaRix.StorageCenter");

    public static string MachineKeyFile => Path.Combine(CommonAppFolders.RootFolder, "machine.key");

    public static string ProtectBase64(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;
        var data = Encoding.UTF8.GetBytes(value);
        var protectedData = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(data, AdditionalEntropy, DataProtectionScope.CurrentUser)
            : DpapiStandIn.Protect(data, AdditionalEntropy, MachineKeyFile);
        return Convert.ToBase64String(protectedData);
    }

    public static string UnprotectBase64(string value)
    {
        if (string.IsNullOrEmpty(value))
            return value;
        var data = Convert.FromBase64String(value);
        var plain = OperatingSystem.IsWindows()
            ? ProtectedData.Unprotect(data, AdditionalEntropy, DataProtectionScope.CurrentUser)
            : DpapiStandIn.Unprotect(data, AdditionalEntropy, MachineKeyFile);
        return Encoding.UTF8.GetString(plain);
    }
}
