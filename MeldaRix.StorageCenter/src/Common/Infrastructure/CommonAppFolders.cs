namespace MeldaRix.StorageCenter.Common.Infrastructure;

/// <summary>
/// The folders the storage zone controller keeps its settings and work files in. They sit under
/// one root: the product's own folder in the common application data, or the folder named by the
/// MELDARIX_SZC_ROOT environment variable, so that a run can be pointed at a folder of its own.
/// </summary>
public static class CommonAppFolders
{
    public const string RootVariable = "MELDARIX_SZC_ROOT";

    public static string RootFolder
    {
        get
        {
            var root = Environment.GetEnvironmentVariable(RootVariable);
            return string.IsNullOrWhiteSpace(root)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MeldaRix", "StorageCenter")
                : Path.GetFullPath(root);
        }
    }

    public static string ConfigsFolder => Path.Combine(RootFolder, "Configs");

    public static string ConfigsBackupFolder => Path.Combine(RootFolder, "ConfigsBackup");

    public static string ConfigsPreviousVersionFolder => Path.Combine(RootFolder, "ConfigsPreviousVersion");

    public static string TempFolder => Path.Combine(RootFolder, "Temp");
}
