using System.Collections.Generic;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Util
{
    /// <summary>
    /// User-facing texts of the web service by key; an unknown key is answered with itself.
    /// </summary>
    public static class _I18N
    {
        private static readonly Dictionary<string, string> Texts = new()
        {
            ["InvalidItemId"] = "The item id is missing or invalid.",
            ["FileNotFound"] = "The file could not be found.",
            ["CannotLockFolder"] = "Folders cannot be locked.",
        };

        public static string Get(string key) => Texts.TryGetValue(key, out var text) ? text : key;
    }
}
