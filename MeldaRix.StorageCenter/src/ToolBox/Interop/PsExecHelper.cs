/*
 * Runs external programs under a chosen Windows identity by launching them through the PsExec
 * executable whose path is given to the constructor. It also wraps an embedded WinProtect tool to
 * protect or unprotect a value under that identity. RunAs builds the credential switches and the
 * PsExec command line. RunWinProtect extracts the tool through ResourceManager, passes it the
 * command, format, value and optional entropy, and turns a nonzero exit code into an exception. It
 * is marked as supported on Windows only.
 */
using System;
using System.Runtime.Versioning;
using MeldaRix.StorageCenter.Common.Logging;
using MeldaRix.StorageCenter.Common.Utilities.ExternalApp;

namespace MeldaRix.StorageCenter.ToolBox.Interop
{
    [SupportedOSPlatform("windows")]
    public class PsExecHelper
    {
        private readonly string _psExecPath;

        public PsExecHelper(string psExecPath)
        {
            _psExecPath = psExecPath;
        }
        public ExternalAppCallResult RunAs(Credentials credentials, string appExe, string arguments = null)
        {
            // The ExternalApp gets a NullLogger, so its own log output is discarded.
            var externalApp = new ExternalApp(new Microsoft.Extensions.Logging.Abstractions.NullLogger<ExternalApp>());
            string credentialArg;
            // The service accounts are passed by user name only, with no password. LocalSystem
            // uses PsExec's -s switch. Any other credentials pass both user name and password,
            // each in double quotes.
            if (credentials == Credentials.LocalService || credentials == Credentials.NetworkService)
            {
                credentialArg = "-u \"" + credentials.UserName + "\"";

            }
            else if (credentials == Credentials.LocalSystem)
            {
                credentialArg = "-s";
            }
            else
            {
                credentialArg = $"-u \"{credentials.UserName}\" -p \"{credentials.Password}\"";
            }

            // Only appExe is quoted. The arguments are appended as they are, so callers must quote
            // any argument that contains spaces; null arguments leave a trailing space.
            return externalApp.Run(_psExecPath,
                $"{credentialArg} -accepteula -nobanner \"{appExe}\" {arguments}"
                , null);
        }

        /// <summary>
        /// The format is sent to the tool and also picks how the entropy bytes are written on the
        /// command line.
        /// </summary>
        public string ProtectedDataProtect(Credentials credentials, string value, byte[] entropy = null, string format = "base64")
        {
            return RunWinProtect(credentials, "protect", value, format, entropy);
        }
        public string ProtectedDataUnprotect(Credentials credentials, string value, byte[] entropy = null, string format = "base64")
        {
            return RunWinProtect(credentials, "unprotect", value, format, entropy);

        }
        private string RunWinProtect(Credentials credentials, string command, string value, string format, byte[] entropy)
        {
            string winProtect = ResourceManager.EnsureInitialized(ResourceManager.WinProtect);
            string entropyArg;
            if (entropy == null)
            {
                entropyArg = string.Empty;
            }
            else
            {
                // The format is matched ignoring case but is passed to the tool unchanged. For
                // example, entropy bytes 1, 2, 3 become "AQID" in base64. A format other than
                // base64 or utf8 throws only when entropy is given.
                entropyArg = format.ToLower() switch
                {
                    "base64" => Convert.ToBase64String(entropy),
                    "utf8" => System.Text.Encoding.UTF8.GetString(entropy),
                    _ => throw new NotSupportedException("Format " + format + " is not supported")
                };
            }

            // This produces, for example, "protect base64 <value> <entropy>". The value is not
            // quoted, so it must not contain spaces.
            var externalAppCallResult = RunAs(credentials, winProtect, $"{command} {format} {value} {entropyArg}");

            if (externalAppCallResult.ExitCode != 0)
            {
                throw new ExternalAppInvocationException("WinProtect.exe", string.Empty,
                    "Output: " + externalAppCallResult.Output + "; Error:" + externalAppCallResult.Error);
            }

            // Trailing CR/LF from the tool's console output are removed, so callers get only the
            // value.
            return externalAppCallResult.Output.TrimEnd('\r', '\n');
        }

    }



}
