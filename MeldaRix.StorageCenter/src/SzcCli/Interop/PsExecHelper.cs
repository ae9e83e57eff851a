/*
 * Runs programs under another Windows account through PsExec, and uses that to protect or
 * unprotect strings by running WinProtect.exe as that account. RunAs turns a Credentials value
 * into PsExec switches, appends the target program and its arguments, and runs PsExec through
 * ExternalApp, with output sent to the given logger. Both protect entry points go through
 * RunWinProtect, which extracts WinProtect.exe from embedded resources and then calls RunAs, so
 * each call starts one PsExec process.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MeldaRix.StorageCenter.Common.Infrastructure.Logging;
using MeldaRix.StorageCenter.Common.Utilities.ExternalApp;

namespace MeldaRix.StorageCenter.SzcCli.Interop
{
    [SupportedOSPlatform("windows")]
    [ExcludeFromCodeCoverage]
    public class PsExecHelper
    {
        private readonly string _psExecPath;
        private readonly ILogger _logger;

        public PsExecHelper(string psExecPath, ILogger? logger = null)
        {
            _psExecPath = psExecPath;
            _logger = logger ?? NullLogger.Instance;
        }

        public ExternalAppCallResult RunAs(Credentials credentials, string appExe, IEnumerable<string>? arguments = null)
        {
            ExternalApp app = new ExternalApp(new LogRedirector<ExternalApp>(_logger));

            List<string> paramsList = new List<string>();
            // Service accounts pass only a user name and LocalSystem passes -s with no user. Any
            // other account passes both a user name and a password, so its password must be set.
            if (credentials == Credentials.LocalService || credentials == Credentials.NetworkService)
            {
                paramsList.Add("-u");
                paramsList.Add(credentials.UserName);
            }
            else if (credentials == Credentials.LocalSystem)
            {
                paramsList.Add("-s");
            }
            else
            {
                paramsList.Add("-u");
                paramsList.Add(credentials.UserName);
                paramsList.Add("-p");
                paramsList.Add(credentials.Password!);
            }

            // These switches follow the credentials and come before the program path, because
            // PsExec takes its options ahead of the command it runs.
            paramsList.Add("-accepteula");
            paramsList.Add("-nobanner");

            paramsList.Add(appExe);

            if (arguments != null)
            {
                paramsList.AddRange(arguments);
            }

            return app.Run(_psExecPath, paramsList);
        }

        public string ProtectedDataProtect(Credentials credentials, string value, byte[]? entropy = null, string format = "base64")
        {
            return RunWinProtect(credentials, "protect", value, format, entropy);
        }

        public string ProtectedDataUnprotect(Credentials credentials, string value, byte[]? entropy = null, string format = "base64")
        {
            return RunWinProtect(credentials, "unprotect", value, format, entropy);
        }

        private string RunWinProtect(Credentials credentials, string command, string value, string format, byte[]? entropy)
        {
            string winProtectExe = ResourceManager.EnsureInitialized(ResourceManager.WinProtect);

            string entropyString;
            if (entropy == null)
            {
                entropyString = string.Empty;
            }
            else
            {
                // Only the entropy is encoded according to the format; the format string itself is
                // passed to WinProtect unchanged. An unknown format throws only when entropy is
                // supplied.
                switch (format.ToLower())
                {
                    case "base64":
                        entropyString = Convert.ToBase64String(entropy);
                        break;
                    case "utf8":
                        entropyString = System.Text.Encoding.UTF8.GetString(entropy);
                        break;
                    default:
                        throw new NotSupportedException("Format " + format + " is not supported");
                }
            }

            List<string> winProtectArgs = new List<string> { command, format, value };
            // An empty entropy array encodes to an empty string in either format, so it is left
            // out just like null entropy, and WinProtect then gets only command, format and value.
            if (!string.IsNullOrEmpty(entropyString))
            {
                winProtectArgs.Add(entropyString);
            }

            ExternalAppCallResult res = RunAs(credentials, winProtectExe, winProtectArgs);
            // Any nonzero exit code becomes an exception that carries both captured streams.
            if (res.ExitCode != 0)
            {
                throw new ExternalAppInvocationException("WinProtect.exe", string.Empty, "Output: " + res.Output + "; Error:" + res.Error);
            }

            // The result is console output, so trailing CR and LF are stripped, e.g. "abc==\r\n"
            // returns "abc==".
            return res.Output.TrimEnd(new[] { '\r', '\n' });
        }
    }
}
