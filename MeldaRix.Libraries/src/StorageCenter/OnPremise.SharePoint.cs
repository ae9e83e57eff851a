using MeldaRix.StorageCenter.Common.Infrastructure;
using Newtonsoft.Json.Linq;

namespace MeldaRix.Libraries.StorageCenter;

public static partial class OnPremise
{
    /// <summary>
    /// The SharePoint connector's switch, IsEnabled of the SharePointConnector section in the zone's
    /// sharepointconnector-settings.json; off when the file or the value is missing.
    /// </summary>
    public static bool IsSPEnabled()
    {
        var file = Path.Combine(CommonAppFolders.ConfigsFolder, "sharepointconnector-settings.json");
        return File.Exists(file) && (bool?)JObject.Parse(File.ReadAllText(file))["SharePointConnector"]?["IsEnabled"] == true;
    }
}
