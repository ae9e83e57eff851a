/*
 * Shared helpers for the ToolBox commands. They end the process with exit code 1 on configuration
 * load errors or fatal input, and log parsed command-line values with hidden ones masked. They
 * also build output paths from defaults plus an optional user-supplied file, and create a
 * DPAPIWrapper that converts secrets between DPAPI protection and passphrase encryption.
 * EnsureDPAPIAccessible runs protection in-process when the current account is NetworkService, and
 * otherwise runs it through the PsExec executable as that account. All logging goes through
 * Program.Logger, indented with Shift.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.ToolBox.Interop;
using static MeldaRix.StorageCenter.ToolBox.Interop.Credentials;
using MeldaRix.StorageCenter.Common.Extensions;

namespace MeldaRix.StorageCenter.ToolBox.Commands;

public static class CommandHelpers
{
    /// <summary>
    /// File names probed in the PsExec search path; the 64-bit name is checked first.
    /// </summary>
    public const string PsExec = "PsExec.exe";
    public const string PsExec64 = "PsExec64.exe";

    /// <summary>
    /// Placeholders that GetPathFromFileInfo replaces in output file names.
    /// </summary>
    public const string DateTimeMarker = "{datetime}";
    public const string VersionMarker = "{version}";

    /// <summary>
    /// Returns at once when the options manager reports no load errors; otherwise it logs every
    /// error and ends the process with exit code 1, so later code can read options without checking
    /// again.
    /// </summary>
    public static void EnsureConfigurationLoadedWithoutErrors()
    {
        if (!Program.OptionsManager.HasLoadErrors)
            return;

        Program.Logger.LogError("Configuration loaded with errors. Cannot proceed.");

        foreach (SzcConfigurationManager.SourceLoadError error in Program.OptionsManager.Errors)
            Program.Logger.LogError($"Source :'{error.Source}' - {error.Message}");

        Program.Logger.LogError("See logs for details");
        // A second pass logs each error's exception at debug level only, so stack traces reach the
        // detailed logs without cluttering normal output.
        foreach (SzcConfigurationManager.SourceLoadError error in Program.OptionsManager.Errors)
            Program.Logger.LogDebug(error.Exception, $"Source : '{error.Source}'");

        Environment.Exit(1);
    }

    /// <summary>
    /// Returns protect and unprotect delegates bound to the NetworkService account. They run
    /// in-process when the current user already is NetworkService, and otherwise through PsExec
    /// started as that account. Exits with code 1 when impersonation is needed and neither
    /// executable is found.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static DPAPIWrapper EnsureDPAPIAccessible(string? psExecLocation, string psExecLocationOptionName)
    {

        Program.Logger.LogInformation("Validating user context:");
        // A null user SID counts as not NetworkService, so impersonation is then required.
        bool needsImpersonation = !(WindowsIdentity.GetCurrent().User?.IsWellKnown(WellKnownSidType.NetworkServiceSid) ?? false);
        Program.Logger.LogInformation(Shift($"Impersonation needed: {needsImpersonation}", 1));

        if (!needsImpersonation)
            return new DPAPIWrapper() { Protect = PlatformEncryption.ProtectBase64, UnProtect = PlatformEncryption.UnprotectBase64 };


        psExecLocation ??= Environment.CurrentDirectory;

        Program.Logger.LogInformation(Shift($"PsExec search path: {psExecLocation}", 1));

        // The location may be a directory or a full path to one of the executables. For a
        // directory such as C:\tools, both C:\tools\PsExec64.exe and C:\tools\PsExec.exe are
        // probed. When the location already ends in one name, that path is used as is for that
        // name.
        string psExecPath = psExecLocation.EndsWith(PsExec, StringComparison.InvariantCultureIgnoreCase) ? psExecLocation : Path.Combine(psExecLocation, PsExec);
        string psExecPath64 = psExecLocation.EndsWith(PsExec64, StringComparison.InvariantCultureIgnoreCase) ? psExecLocation : Path.Combine(psExecLocation, PsExec64);
        string? psExec = null;
        // The 64-bit executable wins when both exist.
        if (File.Exists(psExecPath64))
        {
            psExec = psExecPath64;
        }
        else if (File.Exists(psExecPath))
        {
            psExec = psExecPath;
        }
        else
        {
            // LogErrorAndExit ends the process, so psExec is set whenever execution continues past
            // this branch.
            LogErrorAndExit($"This operation requires {NetworkService.UserName} user context to run.\r\nDownload the {PsExec}/{PsExec64} from https://learn.microsoft.com/en-us/sysinternals/downloads/psexec and either:\r\n- run the tool as {NetworkService.UserName} using {PsExec}/{PsExec64} or \r\n- use {psExecLocationOptionName} to specify location of {PsExec}/{PsExec64} executable or\r\n- place {PsExec}/{PsExec64} next at {Environment.CurrentDirectory}");
        }

        Program.Logger.LogInformation(Shift($"PsExec location: {psExec}", 1));

        PsExecHelper helper = new PsExecHelper(psExec);

        // Both delegates pass the same additional entropy as the in-process branch. Protect sends
        // the text's UTF-8 bytes as Base64, and UnProtect decodes the Base64 result back into
        // UTF-8 text, so strings round-trip through the external process.
        return new DPAPIWrapper()
        {
            Protect = s => helper.ProtectedDataProtect(NetworkService, Convert.ToBase64String(Encoding.UTF8.GetBytes(s)), PlatformEncryption.AdditionalEntropy, "base64"),
            UnProtect = s => Encoding.UTF8.GetString(Convert.FromBase64String(helper.ProtectedDataUnprotect(NetworkService, s, PlatformEncryption.AdditionalEntropy, "base64")))
        };
    }
    
    /// <summary>
    /// Logs one indented "name: value" line per descriptor. Options go through GetOptionValue, so
    /// set hidden ones print as *****. Arguments print their parsed value. Any other descriptor
    /// kind and any null value print &lt;not set&gt;.
    /// </summary>
    public static void LogInputParameters(InvocationContext context, params IValueDescriptor[] descriptors)
    {

        Program.Logger.LogInformation("Input parameters: ");
        foreach (IValueDescriptor descriptor in descriptors)
        {
            object? value = descriptor switch
            {
                Option option => GetOptionValue(context, option),
                Argument argument => context.ParseResult.GetValueForArgument(argument),
                _ => null
            };

            Program.Logger.LogInformation($"{descriptor.ValueName}: {value ?? "<not set>"}".Shift());
        }
        Console.WriteLine();
    }

    /// <summary>
    /// The exception, when given, is logged at debug level only; the process then exits with code
    /// 1, so this never returns.
    /// </summary>
    public static void LogErrorAndExit(string message, Exception? exception = null)
    {
        Console.WriteLine();
        Program.Logger.LogError($"Error: {message}");
        if (exception is not null)
        {
            Program.Logger.LogDebug(exception, message);
        }

        Environment.Exit(1);
    }

    /// <summary>
    /// Prefixes two spaces per step: Shift("x", 2) gives four spaces then x. A negative step makes
    /// PadLeft throw ArgumentOutOfRangeException.
    /// </summary>
    public static string Shift(this string str, int step = 1)
    {
        return "".PadLeft(step * 2) + str;
    }
    
    private static object? GetOptionValue(InvocationContext context, Option option)
    {
        object? value = context.ParseResult.GetValueForOption(option);
        // Values are masked only when set; unset hidden options stay null and log as <not set>.
        return option.IsHidden && value is not null ? "*****" : value;
    }

    /// <summary>
    /// Starts from the default directory and file name and overrides each part the FileInfo
    /// supplies. Example: defaults C:\out and backup.zip with a FileInfo for D:\data\cfg give
    /// directory D:\data and file cfg.zip, because a name without an extension takes the default's
    /// extension.
    /// </summary>
    public static (string Dir, string File) GetPathFromFileInfo(string initDirectory, string initFileName, FileInfo? fInfo)
    {
        string dir = initDirectory;
        string file = initFileName;
        if (fInfo is not null)
        {
            if (fInfo.DirectoryName.HasValue())
            {
                dir = fInfo.DirectoryName;
            }
            else if (Path.IsPathRooted(fInfo.FullName))
            {
                dir = fInfo.FullName;
            }

            if (fInfo.Name.HasValue())
            {
                file = fInfo.Name;
            }

            if (Path.GetExtension(file).HasNoValue())
            {
                file += Path.GetExtension(initFileName);
            }
        }

        // Markers are replaced after the name is chosen, so they work in both default and
        // user-given names. {datetime} becomes local time as yyyy-MM-dd-HH-mm-ss, and {version}
        // becomes an empty string when the version is null.
        file = file.Replace(DateTimeMarker, $"{System.DateTime.Now:yyyy-MM-dd-HH-mm-ss}");
        file = file.Replace(VersionMarker, MeldaRix.Libraries.StorageCenter.OnPremise.Version ?? "");
        
        return (Dir: dir.EnsureEndsWithDirectorySeparator(), File: file);
    }


    /// <summary>
    /// Carries the two DPAPI delegates plus a passphrase for the AES side. Initialize must run
    /// before either conversion so the passphrase is set. Null or empty input to either conversion
    /// returns null without calling the delegates.
    /// </summary>
    public class DPAPIWrapper
    {
        public required Func<string, string> Protect { get; init; }
        public required Func<string, string> UnProtect { get; init; }

        private string _passphrase;
        
        public void Initialize(string passphrase) => _passphrase = passphrase;
        /// <summary>
        /// Unprotects with DPAPI, then re-encrypts the plain text with the passphrase into Base64;
        /// FromAesToDPAPI is the reverse.
        /// </summary>
        public string? FromDPAPIToAes(string? value)
        {
            if (value.HasNoValue())
                return null;

            string unprotected = UnProtect(value);
            return EncryptionService.EncryptToBase64(unprotected, _passphrase);
        }
        
        public string? FromAesToDPAPI(string? value)
        {
            if (value.HasNoValue())
                return null;

            string plaintext = EncryptionService.DecryptFromBase64(value, _passphrase);
            return Protect(plaintext);
        }

        /// <summary>
        /// Built with a NullLogger, so the encryption service's own logging is discarded.
        /// </summary>
        public IEncryptionService EncryptionService { get; } = new EncryptionService(new Microsoft.Extensions.Logging.Abstractions.NullLogger<EncryptionService>());

    }
}
