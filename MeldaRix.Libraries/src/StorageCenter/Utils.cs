using System.Collections.Specialized;

namespace MeldaRix.Libraries.StorageCenter;

public static class Utils
{
    private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '|', '?', '*', '/', '\\']).Distinct().ToArray();

    /// <summary>
    /// A file name that stays inside its folder: no folder separators, no characters that no file
    /// name may hold, and not "." or "..".
    /// </summary>
    public static string SanitizeFilename(string fileName)
    {
        string name = new string((fileName ?? "").Where(c => !InvalidNameChars.Contains(c) && !char.IsControl(c)).ToArray()).Trim();
        return name is "." or ".." ? "" : name;
    }

    /// <summary>
    /// A relative folder path that stays below the folder it is joined to: no root or drive, no
    /// "." or ".." parts, and each part a sanitized name, joined with this platform's separator.
    /// </summary>
    public static string SanitizeFolderPath(string folderPath)
    {
        var parts = (folderPath ?? "").Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).Select(SanitizeFilename).Where(p => p.Length > 0);
        return string.Join(Path.DirectorySeparatorChar.ToString(), parts);
    }

    /// <summary>
    /// The parameters of an upload request in one collection: the form's values, then the query
    /// string's and the client's own query parameters over them; the signature (zsigz) is left out.
    /// </summary>
    public static NameValueCollection GetUploadParams(NameValueCollection queryString, NameValueCollection clientParameters, NameValueCollection form, object options)
    {
        var uploadParams = new NameValueCollection();
        foreach (var values in new[] { form, queryString, clientParameters })
            foreach (string? key in values ?? new NameValueCollection())
                if (key != null && key != "zsigz")
                    uploadParams.Set(key, values![key]);
        return uploadParams;
    }
}
