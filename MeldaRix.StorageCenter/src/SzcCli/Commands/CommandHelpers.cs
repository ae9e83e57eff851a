/*
 * Shared helpers for the CLI commands: they end the process with exit code 1 when configuration
 * failed to load or a command hits an error, log the parsed command line as an indented tree with
 * secret option values starred out, and resolve an output folder and file name with markers filled
 * in. EnsureDPAPIAccessible builds a DPAPIWrapper whose protection runs directly when the process
 * already is NetworkService or is off Windows, and otherwise through a PsExecHelper acting as
 * NetworkService. The wrapper then moves values between that protection and passphrase encryption
 * once Initialize has set the passphrase.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.SzcCli.Interop;
using static System.Environment;
using OnPremise = MeldaRix.Libraries.StorageCenter.OnPremise;

namespace MeldaRix.StorageCenter.SzcCli.Commands;

public static class CommandHelpers
{
    public const string PsExec = "PsExec.exe";
    public const string PsExec64 = "PsExec64.exe";

    // Markers can be used within the output
    public const string DateTimeMarker = "{datetime}";
    /// <summary>
    /// GetPathFromFileInfo replaces the datetime marker with local time as yyyy-MM-dd-HH-mm-ss and
    /// the version marker with OnPremise.Version, or with nothing when that is null.
    /// </summary>
    public const string VersionMarker = "{version}";

    #region Configuration

    /// <summary>
    /// Checks if any load errors recorded to the <see cref="Program.OptionsManager"/> instance.
    /// If found, outputs those and ends current process with the error code 1.
    /// </summary>
    public static void EnsureConfigurationLoadedWithoutErrors()
    {
        // Each error is logged twice: its message at Error level, then its exception only at Debug
        // level. Because the method exits rather than throws, callers can read options right after
        // it.
        if (Program.OptionsManager.HasLoadErrors == false)
            return;

        Program.Logger.LogError("Configuration loaded with errors. Cannot proceed.");

        foreach (var error in Program.OptionsManager.Errors)
            Program.Logger.LogError($"Source :'{error.Source}' - {error.Message}");

        Program.Logger.LogError("See logs for details");

        foreach (var error in Program.OptionsManager.Errors)
            Program.Logger.LogDebug(error.Exception, $"Source : '{error.Source}'");

        Environment.Exit(1);
    }

    #endregion Configuration

    #region Commands

    /// <summary>
    /// Masking keeps the option name and the next character, then stars out the rest except the
    /// last two characters, so the line keeps its length. Example: '  [ --passphrase &lt;secret&gt;
    /// ]' has 27 characters and startIndex 16, so 27-16-3 = 8 stars cover '&lt;secret&gt;' and ' ]'
    /// stays.
    /// </summary>
    public static void LogInputParameters(System.CommandLine.ParseResult parseResult)
    {
        Program.Logger.LogInformation("Input parameters:");

        #region Output

        string normalized = PrettyPrintParseDiagram(parseResult);
        // Identify the sensitive parameter prefixes to mask
        var sensitiveParams = new[]
        {
            "--passphrase",
            "--sf-password",
            "--storage-password",
            "--azure-account",
            "--azure-secret-key",
            "--s3-access-key",
            "--s3-secret-key"
        };

        using (var reader = new StringReader(normalized))
        {
            while (true)
            {
                var originalLine = reader.ReadLine()?.TrimEnd();

                if (originalLine is null) break;

                if (string.IsNullOrWhiteSpace(originalLine)) continue;

                // Mask any sensitive parameters
                foreach (var param in sensitiveParams)
                {
                    // This is an ordinal substring match, so any line containing one of these
                    // names is masked, even where the name is part of a longer option name.
                    var index = originalLine.IndexOf(param, StringComparison.Ordinal);

                    if (index < 0) continue;

                    // Mask everything following the parameter name
                    var startIndex = index + param.Length;

                    // With two or fewer characters after the name there is nothing to star, so the
                    // line is kept as it is.
                    if (startIndex >= originalLine.Length - 2) continue;

                    originalLine = $"{originalLine[..startIndex]}{originalLine[startIndex]}{new string('*', originalLine.Length - startIndex - 3)}{originalLine[^2..]}";
                }

                Program.Logger.LogInformation(originalLine);
            }
        }

        Console.WriteLine();

        #endregion Output
    }

    /// <summary>
    /// Returns a formatted set of the <see cref="System.CommandLine.ParseResult"/>
    /// </summary>
    private static string PrettyPrintParseDiagram(System.CommandLine.ParseResult parseResult)
    {
        var raw = parseResult.ToString();

        var sb = new StringBuilder();

        // indent gives two spaces per open bracket. inTokenBlock keeps text between '<' and '>'
        // verbatim, so brackets inside values neither open nor close nodes.
        int indent = 0;
        bool inTokenBlock = false; // states ‘inside < > which should be treated as plain text’

        for (var i = 0; i < raw.Length; i++)
        {
            char c = raw[i];

            // Plain text marker block began
            if (c == '<')
            {
                inTokenBlock = true;
                sb.Append(c);
                continue;
            }

            // Plain text marker block ended
            if (c == '>')
            {
                inTokenBlock = false;
                sb.Append(c);
                continue;
            }

            // Skip structural reformatting while inside a token block
            if (inTokenBlock)
            {
                sb.Append(c);
                continue;
            }

            // Example: '[ a [ --p <s> ] ]' becomes '[ a', '  [ --p <s> ]' and ']'. Each '[' starts
            // a line at its level, the inner ']' stays on its line, and the outer one gets its own
            // line because a ']' precedes it. The leading blank line and trailing spaces this
            // leaves are dropped by LogInputParameters.
            switch (c)
            {
                // Opening node: new line, indent, optional name handling
                case '[':
                    // If the previous char was a name char (not space),
                    // treat bracket immediately after name.
                    if (sb.Length > 0 && sb[^1] != ' ')
                    {
                        // Pull last name char & re-emit on its own line then newline before '['
                        char name = sb[^1];
                        sb.Length--; // remove from current line
                        sb.AppendLine();
                        sb.Append(new string(' ', indent * 2));
                        sb.Append(name);
                    }
                    else
                    {
                        sb.AppendLine();
                        sb.Append(new string(' ', indent * 2));
                    }

                    sb.Append(c);
                    indent++; // shift content right
                    break;

                // Closing node: skip trailing spaces, reduce indent, newline if the
                // previous node was closed right before, then closing bracket aligned
                case ']':
                    // Skip trailing spaces first
                    var end = sb.Length - 1;

                    for (; end >= 0 && sb[end] == ' '; end--)
                    {
                    }

                    bool followsClosedNode = end >= 0 && sb[end] == ']';

                    // The level drops before the bracket is placed, so a bracket on its own line
                    // aligns with its opening bracket.
                    indent--;

                    if (followsClosedNode)
                    {
                        sb.AppendLine();
                        sb.Append(new string(' ', indent * 2));
                    }

                    sb.Append(c);
                    break;

                default:
                    sb.Append(c);
                    break;
            }
        }

        return sb.ToString();
    }

    #endregion Commands

    #region Helpers

    /// <summary>
    /// Writes the given error message to the log, optionally logs the exception and then exits the application with
    /// a non-zero code.
    /// </summary>
    public static void LogErrorAndExit(string message, Exception exception = null)
    {
        Console.WriteLine();

        // The exception goes only to Debug level, and after Exit(1) callers never regain control.
        Program.Logger.LogError($"Error: {message}");

        if (exception is not null)
            Program.Logger.LogDebug(exception, message);

        Environment.Exit(1);
    }

    /// <summary>
    /// Prepends the number of spaces equal to number of input steps multiple by 2
    /// </summary>
    public static string Shift(this string str, int step = 1) => "".PadLeft(step * 2) + str;

    /// <summary>
    /// fInfo overrides each part it carries, and a rooted path with no directory name, such as a
    /// drive root, becomes the folder itself. A name without an extension borrows initFileName's:
    /// 'stats.csv' with fInfo 'D:\out\summary' gives folder 'D:\out' and name 'summary.csv'.
    /// Markers are replaced last, so they apply even when fInfo is null.
    /// </summary>
    public static (string sourceFolderPath, string outputFileName) GetPathFromFileInfo(string initDirectory,
                                                                                        string initFileName,
                                                                                        FileInfo fInfo)
    {
        var sourceFolderPath = initDirectory;
        var outputFileName = initFileName;

        if (fInfo != null)
        {
            if (fInfo.DirectoryName.HasValue())
            {
                sourceFolderPath = fInfo.DirectoryName;
            }
            else if (Path.IsPathRooted(fInfo.FullName))
            {
                sourceFolderPath = fInfo.FullName;
            }

            if (fInfo.Name.HasValue())
            {
                outputFileName = fInfo.Name;
            }

            if (Path.GetExtension(outputFileName).HasNoValue())
            {
                outputFileName = outputFileName + Path.GetExtension(initFileName);
            }
        }

        outputFileName = outputFileName.Replace(DateTimeMarker, $"{DateTime.Now:yyyy-MM-dd-HH-mm-ss}");
        outputFileName = outputFileName.Replace(VersionMarker, OnPremise.Version ?? "");

        return (sourceFolderPath.EnsureEndsWithDirectorySeparator(), outputFileName);
    }

    /// <summary>
    /// When the process already is NetworkService, or is not on Windows, the PlatformEncryption
    /// base64 functions are used as they are. Otherwise each call is run as NetworkService by a
    /// PsExecHelper over the located executable. psExecLocation may be a folder or the full path of
    /// either executable.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static DPAPIWrapper EnsureDPAPIAccessible(string psExecLocation, string psExecLocationOptionName)
    {
        Program.Logger.LogInformation("Validating user context:");

        // Impersonation is needed unless the current user is NetworkService; a null user SID
        // counts as needing it. Where DPAPI itself is not at hand, the platform's stand-in
        // protects for this process.
        var isImpersonationNeeded = OperatingSystem.IsWindows() && !(WindowsIdentity.GetCurrent().User?.IsWellKnown(WellKnownSidType.NetworkServiceSid) ?? false);

        Program.Logger.LogInformation(Shift($"Impersonation needed: {isImpersonationNeeded}"));

        if (!isImpersonationNeeded)
            return new DPAPIWrapper()
            {
                Protect = PlatformEncryption.ProtectBase64,
                UnProtect = PlatformEncryption.UnprotectBase64
            };

        if (psExecLocation is null)
            psExecLocation = CurrentDirectory;

        psExecLocation = psExecLocation.Trim();

        Program.Logger.LogInformation(Shift("PsExec search path: " + psExecLocation));

        // A location that already ends with the executable name, in any letter case, is used as it
        // is; otherwise the name is appended.
        var psExecPath = psExecLocation.EndsWith(PsExec, StringComparison.InvariantCultureIgnoreCase)
                       ? psExecLocation
                       : Path.Combine(psExecLocation, PsExec);

        var psExecPath64 = psExecLocation.EndsWith(PsExec64, StringComparison.InvariantCultureIgnoreCase)
                         ? psExecLocation
                         : Path.Combine(psExecLocation, PsExec64);

        string psExecLocationFinal = null;

        // The 64-bit executable wins. When neither exists, LogErrorAndExit ends the process, so
        // psExecLocationFinal is set past this point.
        if (File.Exists(psExecPath64)) psExecLocationFinal = psExecPath64;
        else if (File.Exists(psExecPath)) psExecLocationFinal = psExecPath;
        else
            LogErrorAndExit($"""
                This operation requires {Credentials.NetworkService.UserName} user context to run.
                Download the {PsExec}/{PsExec64} from https://learn.microsoft.com/en-us/sysinternals/downloads/psexec and either:
                - run the tool as {Credentials.NetworkService.UserName} using {PsExec}/{PsExec64} or 
                - use {psExecLocationOptionName} to specify location of {PsExec}/{PsExec64} executable or
                - place {PsExec}/{PsExec64} next at {CurrentDirectory}
                """);

        Program.Logger.LogInformation(Shift("PsExec location: " + psExecLocationFinal));

        var psExecHelper = new PsExecHelper(psExecLocationFinal);

        // Protect hands the helper base64 of the UTF-8 text and asks for base64 output. UnProtect
        // decodes the helper's base64 result back to UTF-8, so plain strings round-trip. Both pass
        // PlatformEncryption.AdditionalEntropy.
        return new DPAPIWrapper()
        {
            Protect = s => psExecHelper.ProtectedDataProtect(Credentials.NetworkService,
                                                             Convert.ToBase64String(Encoding.UTF8.GetBytes(s)),
                                                             PlatformEncryption.AdditionalEntropy,
                                                             "base64"),
            UnProtect = s => Encoding.UTF8.GetString
                             (
                                 Convert.FromBase64String
                                 (
                                     psExecHelper.ProtectedDataUnprotect(Credentials.NetworkService,
                                                                         s,
                                                                         PlatformEncryption.AdditionalEntropy,
                                                                         "base64")
                                 )
                             )
        };
    }

    #endregion Helpers

    #region DPAPIWrapper

    /// <summary>
    /// Initialize must run before either conversion, because both use the stored passphrase.
    /// FromDPAPIToAes unprotects a value and re-encrypts it with the passphrase as base64, and
    /// FromAesToDPAPI does the reverse. Values for which HasNoValue is true give null without
    /// calling either side.
    /// </summary>
    public class DPAPIWrapper
    {
        // ReSharper disable once InconsistentNaming
        private string _passphrase;

        public required Func<string, string> Protect { get; init; }

        public required Func<string, string> UnProtect { get; init; }

        public IEncryptionService EncryptionService { get; } = new EncryptionService(new NullLogger<EncryptionService>());

        public void Initialize(string passphrase) => _passphrase = passphrase;

        public string FromDPAPIToAes(string value)
        {
            if (value.HasNoValue())
                return null;

            var plain = UnProtect(value);

            return EncryptionService.EncryptToBase64(plain, _passphrase);
        }

        public string FromAesToDPAPI(string value)
        {
            if (value.HasNoValue())
                return null;

            var plain = EncryptionService.DecryptFromBase64(value, _passphrase);

            return Protect(plain);
        }
    }

    #endregion DPAPIWrapper
}
