namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;

/// <summary>
/// Ids are encrypted with a fresh salt each time, so one path has many ids. Two ids are the same
/// item when they decrypt to the same path; the known-roots map uses this to find an item's root.
/// </summary>
public class ItemIdComparer : IEqualityComparer<string>
{
    public static readonly ItemIdComparer Instance = new();

    public bool Equals(string x, string y) => x == y || (x != null && y != null && PathOf(x) == PathOf(y));

    public int GetHashCode(string id) => PathOf(id).GetHashCode();

    /// <summary>
    /// The path an id stands for; an id that stands for no path stands for itself.
    /// </summary>
    private static string PathOf(string id)
    {
        try
        {
            string path = FileUtility.GetDecryptedFolderPathById(id);
            return string.IsNullOrEmpty(path) ? id : path;
        }
        catch (Exception)
        {
            return id;
        }
    }
}
