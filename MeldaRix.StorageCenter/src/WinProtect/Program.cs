using System;
using System.Security.Cryptography;
using System.Text;

namespace MeldaRix.StorageCenter.WinProtect
{
    /// <summary>
    /// Protects or unprotects one value with Windows DPAPI for the account it runs as, with the same
    /// scope as PlatformEncryption:
    ///     WinProtect protect|unprotect base64|utf8 &lt;value&gt; [&lt;entropy&gt;]
    /// The value and the entropy are given in the format named; protected data is always printed as
    /// base64, unprotected data in the format named. The exit code is 0 on success.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 3 || args.Length > 4)
            {
                Console.Error.WriteLine("Usage: WinProtect protect|unprotect base64|utf8 <value> [<entropy>]");
                return 2;
            }

            try
            {
                var format = args[1].ToLowerInvariant();
                var entropy = args.Length == 4 ? Decode(args[3], format) : null;
                switch (args[0].ToLowerInvariant())
                {
                    case "protect":
                        Console.WriteLine(Convert.ToBase64String(ProtectedData.Protect(Decode(args[2], format), entropy, DataProtectionScope.CurrentUser)));
                        return 0;
                    case "unprotect":
                        var plain = ProtectedData.Unprotect(Convert.FromBase64String(args[2]), entropy, DataProtectionScope.CurrentUser);
                        Console.WriteLine(format == "utf8" ? Encoding.UTF8.GetString(plain) : Convert.ToBase64String(plain));
                        return 0;
                    default:
                        Console.Error.WriteLine("Unknown command " + args[0]);
                        return 2;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }

        private static byte[] Decode(string value, string format)
        {
            switch (format)
            {
                case "base64":
                    return Convert.FromBase64String(value);
                case "utf8":
                    return Encoding.UTF8.GetBytes(value);
                default:
                    throw new NotSupportedException("Format " + format + " is not supported");
            }
        }
    }
}
