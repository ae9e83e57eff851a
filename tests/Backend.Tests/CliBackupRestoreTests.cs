using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.Stubs.Dpapi;
using Xunit;

namespace Backend.Tests;

public class CliBackupRestoreTests
{
    private const string Passphrase = "backup-passphrase";

    /// <summary>
    /// xUnit builds a new instance of the class for every test, so each test gets its own root from
    /// CliRunner.NewRoot and the tests share no Configs, Temp or key file.
    /// </summary>
    private readonly string _root = CliRunner.NewRoot();

    private string Configs => Path.Combine(_root, "Configs");

    /// <summary>
    /// Protect and Unprotect use the same entropy and the same machine.key under the root, so an
    /// Unprotect in an assertion only returns the plain value if the CLI protected it with that
    /// entropy and key file.
    /// </summary>
    private string Protect(string value) => Convert.ToBase64String(DpapiStandIn.Protect(Encoding.UTF8.GetBytes(value), PlatformEncryption.AdditionalEntropy, Path.Combine(_root, "machine.key")));

    private string Unprotect(string value) => Encoding.UTF8.GetString(DpapiStandIn.Unprotect(Convert.FromBase64String(value), PlatformEncryption.AdditionalEntropy, Path.Combine(_root, "machine.key")));

    /// <summary>Settings whose passphrase, zone secret and Azure key are protected, as the zone keeps them.</summary>
    private void WriteSettings()
    {
        Directory.CreateDirectory(Configs);
        // TempData1 holds the backup passphrase itself and TempData2 the zone secret; both go in
        // protected, like AzureSecretKey in the second file.
        File.WriteAllText(Path.Combine(Configs, "storagecenter-settings.json"), new JsonObject
        {
            ["StorageCenter"] = new JsonObject { ["ZoneId"] = "zone1", ["TempData1"] = Protect(Passphrase), ["TempData2"] = Protect("zone-secret") },
        }.ToJsonString());
        File.WriteAllText(Path.Combine(Configs, "storagecenterservice-settings.json"), new JsonObject
        {
            ["CloudStorageUploaderService"] = new JsonObject { ["AzureSecretKey"] = Protect("azure-key") },
        }.ToJsonString());
    }

    /// <summary>
    /// The ! operators only silence nullable warnings; a missing section yields null, and the
    /// caller's next indexer then throws NullReferenceException.
    /// </summary>
    private static JsonNode ReadSection(string file, string section) => JsonNode.Parse(File.ReadAllText(file))![section]!;

    private string Backup()
    {
        WriteSettings();
        var zip = Path.Combine(_root, "backup.zip");
        var (exitCode, output) = CliRunner.Run(_root, "config", "backup", "--output", zip);
        // The CLI's output is the assertion message, so a failed backup shows why it failed.
        Assert.True(exitCode == 0, output);
        return zip;
    }

    [Fact]
    public void Backup_zips_the_settings_with_their_secrets_encrypted_under_the_passphrase()
    {
        var zip = Backup();

        var extracted = Path.Combine(_root, "extracted");
        ZipFile.ExtractToDirectory(zip, extracted);
        var storageCenter = ReadSection(Path.Combine(extracted, "storagecenter-settings.json"), "StorageCenter");
        var uploader = ReadSection(Path.Combine(extracted, "storagecenterservice-settings.json"), "CloudStorageUploaderService");
        Assert.Equal("zone1", (string?)storageCenter["ZoneId"]);
        // Decrypting with EncryptionService under the passphrase, and not with Unprotect, shows
        // the backup swapped the machine protection for passphrase encryption on all three
        // secrets.
        Assert.Equal(Passphrase, EncryptionService.Instance.DecryptFromBase64((string)storageCenter["TempData1"]!, Passphrase));
        Assert.Equal("zone-secret", EncryptionService.Instance.DecryptFromBase64((string)storageCenter["TempData2"]!, Passphrase));
        Assert.Equal("azure-key", EncryptionService.Instance.DecryptFromBase64((string)uploader["AzureSecretKey"]!, Passphrase));
        // The live settings file still holds the machine-protected zone secret, so the backup must
        // not rewrite Configs.
        Assert.Equal("zone-secret", Unprotect((string)ReadSection(Path.Combine(Configs, "storagecenter-settings.json"), "StorageCenter")["TempData2"]!));
        // GetDirectories throws if Temp is absent, so this also needs the Temp folder to exist,
        // with no subfolder left in it after the backup.
        Assert.Empty(Directory.GetDirectories(Path.Combine(_root, "Temp")));
    }

    [Fact]
    public void Restore_from_a_zip_backup_after_reset_brings_back_working_secrets()
    {
        var zip = Backup();
        // The reset has to succeed first; otherwise the restore finds existing settings and
        // refuses without --force.
        Assert.Equal(0, CliRunner.Run(_root, "config", "reset").ExitCode);

        var (exitCode, output) = CliRunner.Run(_root, "config", "restore", zip, Passphrase);

        Assert.True(exitCode == 0, output);
        var storageCenter = ReadSection(Path.Combine(Configs, "storagecenter-settings.json"), "StorageCenter");
        Assert.Equal("zone1", (string?)storageCenter["ZoneId"]);
        // After the restore each secret unprotects with this root's key file, so the restored
        // values are machine-protected again, not left under the passphrase.
        Assert.Equal(Passphrase, Unprotect((string)storageCenter["TempData1"]!));
        Assert.Equal("zone-secret", Unprotect((string)storageCenter["TempData2"]!));
        Assert.Equal("azure-key", Unprotect((string)ReadSection(Path.Combine(Configs, "storagecenterservice-settings.json"), "CloudStorageUploaderService")["AzureSecretKey"]!));
    }

    [Fact]
    public void Restore_refuses_a_wrong_passphrase_and_existing_settings_without_force()
    {
        var zip = Backup();

        // This restore runs while the settings written by Backup are still in place, so it must
        // fail with exit code 1 and point to --force.
        var (withoutForce, forceOutput) = CliRunner.Run(_root, "config", "restore", zip, Passphrase);
        Assert.Equal(1, withoutForce);
        Assert.Contains("--force", forceOutput);

        Assert.Equal(0, CliRunner.Run(_root, "config", "reset").ExitCode);
        var (wrongPassphrase, output) = CliRunner.Run(_root, "config", "restore", zip, "not-the-passphrase");
        Assert.Equal(1, wrongPassphrase);
        Assert.Contains("passphrase", output);
        // A wrong passphrase leaves no settings file at all, so a failed restore writes nothing
        // partial; GetFiles also needs Configs to survive the reset.
        Assert.Empty(Directory.GetFiles(Configs, "*.json"));
    }
}
