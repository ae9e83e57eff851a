using System.Text;
using System.Text.Json.Nodes;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.Stubs.Dpapi;

namespace Backend.Tests;

/// <summary>
/// A zone rooted at a temp folder for SzcCli runs: its settings (the zone secret protected as the
/// program keeps it), the cloud stand-in's data file and the zone services stand-in's data file.
/// The cloud serves the account "acc1" at acme.cloud.test with the zone "zone1" and the user "u1".
/// </summary>
public sealed class CliZone
{
    public const string Secret = "zone-secret";

    public string Root { get; } = CliRunner.NewRoot();

    public string CloudFile => Path.Combine(Root, "cloud.json");

    public string ZoneServicesFile => Path.Combine(Root, "zone-services.json");

    public void WriteSettings(JsonObject storageCenter, bool dlpEnabled = true)
    {
        var configs = Directory.CreateDirectory(Path.Combine(Root, "Configs")).FullName;
        storageCenter["ZoneId"] = "zone1";
        storageCenter["StorageCenterId"] = "sc1";
        storageCenter["MeldaRixUrl"] = "https://acme.cloud.test";
        storageCenter["TempData2"] = Convert.ToBase64String(DpapiStandIn.Protect(Encoding.UTF8.GetBytes(Secret), PlatformEncryption.AdditionalEntropy, Path.Combine(Root, "machine.key")));
        File.WriteAllText(Path.Combine(configs, "storagecenter-settings.json"), new JsonObject { ["StorageCenter"] = storageCenter }.ToJsonString());
        File.WriteAllText(Path.Combine(configs, "storagecenterservice-settings.json"), $$$"""{"DlpFileScanTask":{"IsEnabled":{{{(dlpEnabled ? "true" : "false")}}}}}""");
        foreach (var file in new[] { "networkshareconnector-settings.json", "sharepointconnector-settings.json", "storagecenter-state.json" })
            File.WriteAllText(Path.Combine(configs, file), "{}");
    }

    /// <summary>The cloud's data with the given files of acc1 in zone1: (id, DLP status, creation date).</summary>
    public void WriteCloud(params (string Id, string DlpStatus, string Created)[] files)
    {
        var items = new JsonArray(files.Select(f => (JsonNode)new JsonObject
        {
            ["Id"] = f.Id, ["Type"] = "File", ["Name"] = f.Id + ".docx", ["AccountId"] = "acc1", ["ZoneId"] = "zone1",
            ["FilePath"] = $@"acc1\fo1\{f.Id}", ["CreationDate"] = f.Created, ["CreatorId"] = "u1", ["DlpStatus"] = f.DlpStatus,
        }).ToArray());
        File.WriteAllText(CloudFile, new JsonObject
        {
            ["Accounts"] = JsonNode.Parse("""[{"Id":"acc1","Subdomain":"acme","CompanyName":"Acme","Preferences":{"PrimaryStorageBasePath":"\\s3\\bucketA\\","RecycleBinDays":30}}]"""),
            ["Zones"] = JsonNode.Parse($$"""[{"Id":"zone1","Secret":"{{Secret}}","AccountId":"acc1"}]"""),
            ["Users"] = JsonNode.Parse("""[{"Id":"u1","Email":"u1@acme.test","AccountId":"acc1"}]"""),
            ["Items"] = items,
        }.ToJsonString());
    }

    public (int ExitCode, string Output) Run(IDictionary<string, string> environment, params string[] args)
    {
        environment["MELDARIX_CLOUD"] = CloudFile;
        environment["SSL_CERT_FILE"] = ZoneServicesServer.CertificateFile(ZoneServicesFile);
        return CliRunner.Run(Root, environment, args);
    }
}
