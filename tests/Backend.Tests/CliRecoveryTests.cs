/*
 * Runs config recovery through CliRunner, with an environment variable pointing the tool at a
 * cloud.json that defines one account, one zone with its secret and one administrator user. The
 * constructor writes a minimal installed settings file and that cloud data. Recover always passes
 * the same account URL, zone id and user, then appends each test's own options. Successful runs
 * are checked by reading sections back with Settings and reversing the secret protection with
 * Unprotect; failing runs are checked to have left the settings untouched.
 */
using System.Text;
using System.Text.Json.Nodes;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.Stubs.Dpapi;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// `config recovery` run through the built SzcCli against the cloud stand-in: the account "acme"
/// with the zone "zone1" and its administrator's password.
/// </summary>
public class CliRecoveryTests
{
    /// <summary>
    /// The secret recovery must fetch from the cloud data and store, protected, as TempData2.
    /// </summary>
    private const string ZoneSecret = "zone-secret-1";

    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own root and Configs
    /// folder.
    /// </summary>
    private readonly string _root = CliRunner.NewRoot();

    private string Configs => Path.Combine(_root, "Configs");

    public CliRecoveryTests()
    {
        Directory.CreateDirectory(Configs);
        // A settings file with a ConfigServiceUrl lets recovery proceed; the refusal test replaces
        // it with an empty object, which makes recovery stop with "Storage Center not installed.".
        File.WriteAllText(Path.Combine(Configs, "storagecenter-settings.json"), """{"StorageCenter":{"ConfigServiceUrl":"http://localhost/ConfigService/"}}""");
        // The $$ raw string makes {{ZoneSecret}} the interpolation while single braces stay
        // literal JSON.
        File.WriteAllText(Path.Combine(_root, "cloud.json"), $$"""
            {
              "Accounts": [ { "Id": "acc1", "Subdomain": "acme", "CompanyName": "Acme" } ],
              "Zones": [ { "Id": "zone1", "Secret": "{{ZoneSecret}}", "AccountId": "acc1" } ],
              "Users": [ { "Id": "u1", "Email": "admin@acme.test", "Password": "right", "AccountId": "acc1" } ]
            }
            """);
    }

    /// <summary>
    /// The collection expression puts the fixed arguments first and spreads the test's options
    /// after them.
    /// </summary>
    private (int ExitCode, string Output) Recover(params string[] options) =>
        CliRunner.Run(_root, new Dictionary<string, string> { ["MELDARIX_CLOUD"] = Path.Combine(_root, "cloud.json") },
            ["config", "recovery", "--account-url", "https://acme.cloud.test", "--zone-id", "zone1", "--sf-user", "admin@acme.test", .. options]);

    private JsonNode Settings(string file, string section) => JsonNode.Parse(File.ReadAllText(Path.Combine(Configs, file)))![section]!;

    /// <summary>
    /// Base64-decodes the stored value, unprotects it with the shared entropy and this root's
    /// machine.key, and reads the bytes as UTF-8.
    /// </summary>
    private string Unprotect(JsonNode value) =>
        Encoding.UTF8.GetString(DpapiStandIn.Unprotect(Convert.FromBase64String((string)value!), PlatformEncryption.AdditionalEntropy, Path.Combine(_root, "machine.key")));

    [Fact]
    public void Recovery_writes_the_zone_with_its_protected_secret_and_the_S3_keys()
    {
        var (exitCode, output) = Recover("--sf-password", "right", "--passphrase", "pass1", "--storage-center-id", "sc1",
            "--s3-access-key", "AK", "--s3-secret-key", "SK", "--s3-container", "bucket");

        Assert.True(exitCode == 0, output);
        var storageCenter = Settings("storagecenter-settings.json", "StorageCenter");
        Assert.Equal("zone1", (string)storageCenter["ZoneId"]!);
        Assert.Equal("sc1", (string)storageCenter["StorageCenterId"]!);
        // The account URL is stored with /rest/ appended.
        Assert.Equal("https://acme.cloud.test/rest/", (string)storageCenter["MeldaRixUrl"]!);
        Assert.Equal("S3", (string)storageCenter["StorageProvider"]!);
        // TempData2 holds the zone secret fetched from the cloud and TempData1 the passphrase,
        // both stored protected rather than as plain text.
        Assert.Equal(ZoneSecret, Unprotect(storageCenter["TempData2"]!));
        Assert.Equal("pass1", Unprotect(storageCenter["TempData1"]!));
        var uploader = Settings("storagecenterservice-settings.json", "CloudStorageUploaderService");
        Assert.Equal("AK", Unprotect(uploader["S3AccessKey"]!));
        Assert.Equal("SK", Unprotect(uploader["S3SecretKey"]!));
        Assert.Equal("bucket", Unprotect(uploader["S3BucketName"]!));
    }

    [Fact]
    public void Recovery_stores_the_Azure_keys_under_the_provider_name_it_writes()
    {
        var (exitCode, output) = Recover("--sf-password", "right", "--passphrase", "pass1", "--storage-center-id", "sc1",
            "--azure-account", "store1", "--azure-secret-key", "AZK", "--azure-container", "box");

        Assert.True(exitCode == 0, output);
        // Azure options set StorageProvider to Azure, and the account, key and container land in
        // the Azure-named uploader fields.
        Assert.Equal("Azure", (string)Settings("storagecenter-settings.json", "StorageCenter")["StorageProvider"]!);
        var uploader = Settings("storagecenterservice-settings.json", "CloudStorageUploaderService");
        Assert.Equal("store1", Unprotect(uploader["AzureAccountName"]!));
        Assert.Equal("AZK", Unprotect(uploader["AzureSecretKey"]!));
        Assert.Equal("box", Unprotect(uploader["AzureContainerName"]!));
    }

    [Fact]
    public void Recovery_refuses_a_zone_controller_that_is_not_installed()
    {
        File.WriteAllText(Path.Combine(Configs, "storagecenter-settings.json"), "{}");

        var (exitCode, output) = Recover("--sf-password", "right", "--passphrase", "pass1", "--storage-center-id", "sc1");

        Assert.Equal(1, exitCode);
        Assert.Contains("Storage Center not installed.", output);
        // The file is unchanged byte for byte, so the install check comes before any write.
        Assert.Equal("{}", File.ReadAllText(Path.Combine(Configs, "storagecenter-settings.json")));
    }

    [Fact]
    public void Recovery_refuses_a_missing_passphrase_before_writing()
    {
        var (exitCode, output) = Recover("--sf-password", "right", "--storage-center-id", "sc1");

        Assert.Equal(1, exitCode);
        Assert.Contains("Argument '--passphrase' is empty", output);
        // The empty passphrase is caught while arguments are checked, so ZoneId is never written.
        Assert.Null(Settings("storagecenter-settings.json", "StorageCenter")["ZoneId"]);
    }

    [Fact]
    public void Recovery_with_a_wrong_cloud_password_gets_no_zone_and_writes_nothing()
    {
        var (exitCode, output) = Recover("--sf-password", "wrong", "--passphrase", "pass1", "--storage-center-id", "sc1");

        Assert.NotEqual(0, exitCode);
        // A rejected cloud password stops at the token fetch; the success message is absent and
        // TempData2 stays unset.
        Assert.Contains("Failed to fetch OAuthToken", output);
        Assert.DoesNotContain("Recovered Successfully", output);
        Assert.Null(Settings("storagecenter-settings.json", "StorageCenter")["TempData2"]);
    }
}
