namespace MeldaRix.StorageCenter.Common.Extensions;

public static class FileSystemExtensions
{
    public static string EnsureEndsWithDirectorySeparator(this string path)
        => Path.EndsInDirectorySeparator(path) ? path : path + Path.DirectorySeparatorChar;

    /// <summary>
    /// Creates the folder of the path: the path itself when it ends with a separator, else the
    /// folder of the file it names.
    /// </summary>
    public static string EnsureDirectoryExists(this string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        return path;
    }
}
