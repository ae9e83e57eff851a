using Xunit;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MeldaRix.StorageCenter.Common.Security;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Backend.Tests;

/// <summary>
/// The network-share connector running in the test host, on a zone rooted at a temp folder whose
/// settings allow one share folder, addressed as //tmp/.../share. The share holds docs/report.txt
/// and notes.txt. The cloud stand-in serves the account "acc1" with the zone "zone1" and the user
/// alice@example.com, who signs in through the Windows sign-in stand-in.
/// </summary>
public sealed class ConnectorHost : IDisposable
{
    public const string Secret = "zone-secret";

    private readonly WebApplicationFactory<Program> _factory;
    private readonly ZoneServicesServer _zoneServices;

    public ConnectorHost()
    {
        Environment.SetEnvironmentVariable("MELDARIX_SZC_ROOT", Root);
        Environment.SetEnvironmentVariable("MELDARIX_CLOUD", CloudFile);
        Directory.CreateDirectory(Path.Combine(LocalShare, "docs"));
        File.WriteAllText(Path.Combine(LocalShare, "docs", "report.txt"), "quarterly report");
        File.WriteAllText(Path.Combine(LocalShare, "notes.txt"), "0123456789");
        _zoneServices = new ZoneServicesServer(Path.Combine(Root, "zone-services.json"));
        var configs = Directory.CreateDirectory(Path.Combine(Root, "Configs")).FullName;
        File.WriteAllText(Path.Combine(configs, "storagecenter-state.json"), new JsonObject
        {
            ["CicoServiceState"] = new JsonObject { ["Endpoint"] = LockService },
        }.ToJsonString());
        File.WriteAllText(Path.Combine(configs, "storagecenter-settings.json"), new JsonObject
        {
            ["StorageCenter"] = new JsonObject { ["ZoneId"] = "zone1", ["MeldaRixUrl"] = "https://acme.cloud.test", ["TempData2"] = PlatformEncryption.ProtectBase64(Secret) },
        }.ToJsonString());
        File.WriteAllText(Path.Combine(configs, "networkshareconnector-settings.json"), new JsonObject
        {
            ["NetworkShareConnector"] = new JsonObject
            {
                ["IsReadEnabled"] = true, ["IsWriteEnable"] = true, ["WhiteList"] = Share, ["TempData3"] = PlatformEncryption.ProtectBase64("item-id-key"),
            },
            ["CicoService"] = new JsonObject { ["IsEnabled"] = true },
        }.ToJsonString());
        File.WriteAllText(CloudFile, new JsonObject
        {
            ["Accounts"] = JsonNode.Parse("""[{"Id":"acc1","Subdomain":"acme","CompanyName":"Acme"}]"""),
            ["Zones"] = JsonNode.Parse($$"""[{"Id":"zone1","Secret":"{{Secret}}","AccountId":"acc1"}]"""),
            ["Users"] = JsonNode.Parse("""[{"Id":"u1","Email":"alice@example.com","AccountId":"acc1","Roles":["Employee"]}]"""),
        }.ToJsonString());
        _factory = new WebApplicationFactory<Program>();
        Client = _factory.CreateClient();
        Anonymous = _factory.CreateClient();
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("alice@example.com:alice-password")));
    }

    public string Root { get; } = CliRunner.NewRoot();

    public string CloudFile => Path.Combine(Root, "cloud.json");

    /// <summary>The lock service of the zone services stand-in.</summary>
    public string LockService => _zoneServices.Url + "/cico/";

    /// <summary>The share folder on this machine.</summary>
    public string LocalShare => Path.Combine(Root, "share");

    /// <summary>The share folder as the connector addresses it, a UNC path.</summary>
    public string Share => "/" + LocalShare;

    /// <summary>Signed in as alice@example.com.</summary>
    public HttpClient Client { get; }

    public HttpClient Anonymous { get; }

    /// <summary>GETs the url and gives back the JSON answer, failing on any status but 200.</summary>
    public async Task<JsonElement> GetJson(string url)
    {
        var response = await Client.GetAsync(url);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {body}");
        return JsonDocument.Parse(body).RootElement;
    }

    /// <summary>The id of the item at the path below the share, as ByPath gives it.</summary>
    public async Task<string> IdOf(string relativePath = "") =>
        (await GetJson("/v3/Items/ByPath?path=" + Uri.EscapeDataString(Path.Combine(Share, relativePath).TrimEnd('/')))).GetProperty("Id").GetString()!;

    /// <summary>Makes the folder below the share and gives its id.</summary>
    public async Task<string> NewFolder(string name)
    {
        Directory.CreateDirectory(Path.Combine(LocalShare, name));
        return await IdOf(name);
    }

    /// <summary>Waits for the cloud stand-in to hold an event of the operation on the named file.</summary>
    public async Task<JsonObject> CloudEvent(string operation, string fileName)
    {
        for (var i = 0; i < 100; i++)
        {
            var events = JsonNode.Parse(File.ReadAllText(CloudFile))!["Events"]?.AsArray() ?? [];
            var found = events.OfType<JsonObject>().FirstOrDefault(e => (string?)e["OperationName"] == operation && (string?)e["FileName"] == fileName);
            if (found != null)
                return found;
            await Task.Delay(100);
        }
        throw new Xunit.Sdk.XunitException($"No {operation} event for {fileName} in the cloud stand-in.");
    }

    public void Dispose()
    {
        Client.Dispose();
        Anonymous.Dispose();
        _factory.Dispose();
        _zoneServices.Dispose();
    }
}

[CollectionDefinition(Name, DisableParallelization = true)]
public class ConnectorCollection : ICollectionFixture<ConnectorHost>
{
    public const string Name = "Connector";
}
