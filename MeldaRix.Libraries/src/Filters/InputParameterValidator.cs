using System.Text.RegularExpressions;

namespace MeldaRix.Libraries.Filters;

public interface IInputParameterValidator
{
    bool IsUploadIdValid(string uploadId);
    string SanitizeFileName(string fileName);
}

/// <summary>
/// Checks the parameters that callers send before they reach the file system.
/// </summary>
public partial class InputParameterValidator : IInputParameterValidator
{
    /// <summary>
    /// Upload ids are made by the service: letters, digits, '-' and '_' only.
    /// </summary>
    public bool IsUploadIdValid(string uploadId) => !string.IsNullOrEmpty(uploadId) && UploadIdPattern().IsMatch(uploadId);

    /// <summary>
    /// The name without any folder part and without characters that no file name may hold.
    /// </summary>
    public string SanitizeFileName(string fileName)
    {
        return MeldaRix.Libraries.StorageCenter.Utils.SanitizeFilename((fileName ?? "").Split('/', '\\')[^1]);
    }

#if NETFRAMEWORK
    private static Regex UploadIdPattern() => new Regex("^[A-Za-z0-9_-]+$");
#else
    [GeneratedRegex("^[A-Za-z0-9_-]+$")]
    private static partial Regex UploadIdPattern();
#endif
}
